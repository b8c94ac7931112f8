using System;
using System.IO;

namespace CableInterface
{
	/// <summary>
	/// Talks to the first cable on FTDI's D2XX driver. Each command is one write: a command byte
	/// and its data; the cable answers with the serial number ('S') or with ACK or NAK ('K', 'E', 'W').
	/// CBUS0 drives the cable's reset line (low holds it in reset) and CBUS1 its boot line, which
	/// the cable reads as it leaves reset.
	/// </summary>
	public class CableInterface3
	{
		private const byte ACK = 0x06;

		/// <summary>
		/// Common key sets, chosen by index when the serial keys are calculated.
		/// </summary>
		private ushort[][] commonKeys = new ushort[][] {new ushort[] {0x0000, 0x0000, 0x0000, 0x0000},
			new ushort[] {0x0000, 0x0000, 0x0000, 0x0000}};

		public bool BootMode { get; set; }

		public bool CableConnected
		{
			get
			{
				IntPtr handle;
				if(FTDIInterface.FT_Open(0, out handle) != FTDIInterface.FT_OK)
				{
					return false;
				}
				FTDIInterface.FT_Close(handle);
				return true;
			}
		}

		public uint SerialNumber
		{
			get
			{
				byte[] answer = new byte[4];
				if(!sendCommand(new byte[] {(byte)'S'}, answer))
				{
					throw new IOException("Could not read the cable's serial number");
				}
				return (uint)((answer[0] << 24) + (answer[1] << 16) + (answer[2] << 8) + answer[3]);
			}
		}

		/// <summary>
		/// Key packet: the four words of key set A XORed with the serial number, then the four words
		/// of key set B added to it (word i takes the serial number shifted right by 8*i bits), all high
		/// byte first, then the serial number itself.
		/// </summary>
		public byte[] calculateSerialKeys(uint serialNumber, int keySetA, int keySetB)
		{
			byte[] packet = new byte[20];
			for(int i = 0;i < 4;i++)
			{
				ushort serialWord = (ushort)(serialNumber >> (i*8));
				ushort keyA = (ushort)(commonKeys[keySetA][i] ^ serialWord);
				ushort keyB = (ushort)(commonKeys[keySetB][i] + serialWord);
				packet[i*2] = (byte)(keyA >> 8);
				packet[i*2+1] = (byte)(keyA & 0xff);
				packet[8+i*2] = (byte)(keyB >> 8);
				packet[8+i*2+1] = (byte)(keyB & 0xff);
				packet[16+i] = (byte)(serialNumber >> (24-i*8));
			}
			return packet;
		}

		public bool programSerialKeys(uint serialNumber, int keySetA, int keySetB)
		{
			byte[] packet = calculateSerialKeys(serialNumber, keySetA, keySetB);
			byte[] command = new byte[packet.Length+1];
			command[0] = (byte)'K';
			Array.Copy(packet, 0, command, 1, packet.Length);
			return sendCommand(command, new byte[1]);
		}

		public void EraseFirmware()
		{
			if(!sendCommand(new byte[] {(byte)'E'}, new byte[1]))
			{
				throw new IOException("The cable's firmware was not erased");
			}
		}

		public bool programFirmwareData(ushort address, byte[] block)
		{
			byte[] command = new byte[block.Length+3];
			command[0] = (byte)'W';
			command[1] = (byte)(address >> 8);
			command[2] = (byte)(address & 0xff);
			Array.Copy(block, 0, command, 3, block.Length);
			return sendCommand(command, new byte[1]);
		}

		public void ResetCable()
		{
			IntPtr handle;
			if(FTDIInterface.FT_Open(0, out handle) != FTDIInterface.FT_OK)
			{
				throw new IOException("No cable to reset");
			}
			byte bootLine = (byte)(BootMode ? 0x02 : 0x00);
			uint status = FTDIInterface.FT_SetBitMode(handle, (byte)(0x30 | bootLine), FTDIInterface.FT_BITMODE_CBUS_BITBANG);
			status |= FTDIInterface.FT_SetBitMode(handle, (byte)(0x31 | bootLine), FTDIInterface.FT_BITMODE_CBUS_BITBANG);
			FTDIInterface.FT_Close(handle);
			if(status != FTDIInterface.FT_OK)
			{
				throw new IOException("The cable was not reset");
			}
		}

		/// <summary>
		/// Sends one command and reads its whole answer. A one-byte answer must be ACK.
		/// </summary>
		private bool sendCommand(byte[] command, byte[] answer)
		{
			IntPtr handle;
			if(FTDIInterface.FT_Open(0, out handle) != FTDIInterface.FT_OK)
			{
				return false;
			}
			uint bytesWritten = 0;
			uint bytesRead = 0;
			bool success = FTDIInterface.FT_Write(handle, command, (uint)command.Length, ref bytesWritten) == FTDIInterface.FT_OK
				&& bytesWritten == command.Length
				&& FTDIInterface.FT_Read(handle, answer, (uint)answer.Length, ref bytesRead) == FTDIInterface.FT_OK
				&& bytesRead == answer.Length
				&& (answer.Length != 1 || answer[0] == ACK);
			FTDIInterface.FT_Close(handle);
			return success;
		}
	}
}
