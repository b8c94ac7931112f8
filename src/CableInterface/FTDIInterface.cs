using System;
using System.Runtime.InteropServices;

namespace CableInterface
{
	/// <summary>
	/// The functions of FTDI's D2XX driver that the cable library uses.
	/// </summary>
	public class FTDIInterface
	{
		/// <summary>
		/// Every D2XX call returns a status; only zero means success.
		/// </summary>
		public const uint FT_OK = 0;
		/// <summary>
		/// With FT_ListDevices, pvArg1 receives the device count as a 32-bit value, so it needs
		/// four bytes.
		/// </summary>
		public const uint FT_LIST_NUMBER_ONLY = 0x80000000;
		/// <summary>
		/// In this mode the upper nibble of the mask sets CBUS directions and the lower nibble sets
		/// their levels.
		/// </summary>
		public const byte FT_BITMODE_CBUS_BITBANG = 0x20;

		[DllImport("ftd2xx")]
		public static extern uint FT_ListDevices(byte[] pvArg1, byte[] pvArg2, uint dwFlags);

		/// <summary>
		/// deviceNumber is a zero-based index; 0 opens the first device.
		/// </summary>
		[DllImport("ftd2xx")]
		public static extern uint FT_Open(int deviceNumber, out IntPtr pHandle);

		[DllImport("ftd2xx")]
		public static extern uint FT_Close(IntPtr ftHandle);

		[DllImport("ftd2xx")]
		public static extern uint FT_Write(IntPtr ftHandle, byte[] lpBuffer, uint dwBytesToWrite, ref uint lpdwBytesWritten);

		[DllImport("ftd2xx")]
		public static extern uint FT_Read(IntPtr ftHandle, byte[] lpBuffer, uint dwBytesToRead, ref uint lpdwBytesReturned);

		[DllImport("ftd2xx")]
		public static extern uint FT_SetBitMode(IntPtr ftHandle, byte ucMask, byte ucEnable);
	}
}
