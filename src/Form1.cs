/*
 * Provides a Windows Forms tool that works on a cable through one CableInterface3 instance,
 * created in the constructor and shared by every button handler. Firmware is read from a file into
 * a 0xFF-filled image, stamped with a checksum trailer, and written in 128-byte blocks after an
 * erase. Serial numbers typed as hex are parsed into four bytes and passed to the interface, which
 * computes and programs the keys. When the serial box loses focus, its contents are reformatted
 * into spaced byte pairs, which the Program handler skips again while parsing. All progress and
 * errors are written to the log box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;

using CableInterface;

namespace CableFirmwareInitializer
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{

		/// <summary>
		/// These serial keys are uses to verify informition from the cable.
		/// </summary>
		private ushort[] commonKeysA = new ushort[] {0x0000, 0x0000, 0x0000, 0x0000};
		private ushort[] commonKeysB = new ushort[] {0x0000, 0x0000, 0x0000, 0x0000};


		private System.Windows.Forms.Button buttonFTDIScan;
		private System.Windows.Forms.Button buttonProgramFirmware;
		private System.Windows.Forms.Button buttonProgramSerial;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Created once in the constructor and used by the scan, flash, serial and boot-mode
		/// handlers.
		/// </summary>
		private CableInterface3 ftdiInterface;
		private System.Windows.Forms.GroupBox groupBoxFirmware;
		private System.Windows.Forms.GroupBox groupBoxPrivateKeys;
		private System.Windows.Forms.Label labelSerial;
		private System.Windows.Forms.TextBox textBoxFirmware;
		private System.Windows.Forms.TextBox textBoxSerial;
		private System.Windows.Forms.Button buttonBootMode;
		private System.Windows.Forms.Button buttonBrowseFirmware;
		private System.Windows.Forms.RichTextBox richTextBoxLog;


		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			ftdiInterface = new CableInterface3();
			

			// The default image path is in the same directory as the running executable, not the
			// current working directory.
			String directory = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
			textBoxFirmware.Text = Path.Combine(directory,"FirmwareImage182.bin");
		}

		private void buttonFTDIScan_Click(object sender, System.EventArgs e)
		{
			byte[] numOfDevices = new byte[4];
			// With FT_LIST_NUMBER_ONLY, the device count is written into the four-byte buffer, and
			// only its first byte is logged below.
			FTDIInterface.FT_ListDevices(numOfDevices,null,FTDIInterface.FT_LIST_NUMBER_ONLY);

			richTextBoxLog.AppendText(numOfDevices[0].ToString() + "\n");

			if(ftdiInterface.CableConnected)
			{
				richTextBoxLog.AppendText("Found Serial #: 0x" + ftdiInterface.SerialNumber.ToString("X8") + "\n");
			}
			else
			{
				richTextBoxLog.AppendText("No Device Found\n");
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}			

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		

		private void Form1_Closed(object sender, System.EventArgs e)
		{
			
		}

		/// <summary>
		/// Returns 0 for any character outside 0-9, a-f and A-F, so callers filter with
		/// isValidHexChar first.
		/// </summary>
		private int getHexCharValue(char checkCharacter)
		{
			if(checkCharacter >= '0' && checkCharacter <= '9')
			{
				return checkCharacter -'0';
			}
			else if(checkCharacter >= 'a' && checkCharacter <= 'f')
			{
				return ((checkCharacter - 'a')+10);
			}
			else if(checkCharacter >= 'A' && checkCharacter <= 'F')
			{
				return ((checkCharacter - 'A')+10);
			}
			else
				return 0;
		} 

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.groupBoxPrivateKeys = new System.Windows.Forms.GroupBox();
            this.buttonProgramSerial = new System.Windows.Forms.Button();
            this.labelSerial = new System.Windows.Forms.Label();
            this.textBoxSerial = new System.Windows.Forms.TextBox();
            this.groupBoxFirmware = new System.Windows.Forms.GroupBox();
            this.textBoxFirmware = new System.Windows.Forms.TextBox();
            this.buttonProgramFirmware = new System.Windows.Forms.Button();
            this.buttonFTDIScan = new System.Windows.Forms.Button();
            this.richTextBoxLog = new System.Windows.Forms.RichTextBox();
            this.buttonBootMode = new System.Windows.Forms.Button();
            this.buttonBrowseFirmware = new System.Windows.Forms.Button();
            this.groupBoxPrivateKeys.SuspendLayout();
            this.groupBoxFirmware.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxPrivateKeys
            // 
            this.groupBoxPrivateKeys.Controls.Add(this.buttonProgramSerial);
            this.groupBoxPrivateKeys.Controls.Add(this.labelSerial);
            this.groupBoxPrivateKeys.Controls.Add(this.textBoxSerial);
            this.groupBoxPrivateKeys.Location = new System.Drawing.Point(12, 12);
            this.groupBoxPrivateKeys.Name = "groupBoxPrivateKeys";
            this.groupBoxPrivateKeys.Size = new System.Drawing.Size(280, 46);
            this.groupBoxPrivateKeys.TabIndex = 19;
            this.groupBoxPrivateKeys.TabStop = false;
            this.groupBoxPrivateKeys.Text = "Calculate Private Keys";
            // 
            // buttonProgramSerial
            // 
            this.buttonProgramSerial.Location = new System.Drawing.Point(195, 16);
            this.buttonProgramSerial.Name = "buttonProgramSerial";
            this.buttonProgramSerial.Size = new System.Drawing.Size(79, 23);
            this.buttonProgramSerial.TabIndex = 7;
            this.buttonProgramSerial.Text = "Program";
            this.buttonProgramSerial.Click += new System.EventHandler(this.buttonProgramSerial_Click);
            // 
            // labelSerial
            // 
            this.labelSerial.Location = new System.Drawing.Point(6, 16);
            this.labelSerial.Name = "labelSerial";
            this.labelSerial.Size = new System.Drawing.Size(48, 23);
            this.labelSerial.TabIndex = 1;
            this.labelSerial.Text = "Serial #";
            // 
            // textBoxSerial
            // 
            this.textBoxSerial.Location = new System.Drawing.Point(60, 16);
            this.textBoxSerial.Name = "textBoxSerial";
            this.textBoxSerial.Size = new System.Drawing.Size(129, 20);
            this.textBoxSerial.TabIndex = 0;
            this.textBoxSerial.Leave += new System.EventHandler(this.textBoxSerial_Leave);
            // 
            // groupBoxFirmware
            // 
            this.groupBoxFirmware.Controls.Add(this.buttonBrowseFirmware);
            this.groupBoxFirmware.Controls.Add(this.textBoxFirmware);
            this.groupBoxFirmware.Controls.Add(this.buttonProgramFirmware);
            this.groupBoxFirmware.Location = new System.Drawing.Point(12, 64);
            this.groupBoxFirmware.Name = "groupBoxFirmware";
            this.groupBoxFirmware.Size = new System.Drawing.Size(280, 73);
            this.groupBoxFirmware.TabIndex = 23;
            this.groupBoxFirmware.TabStop = false;
            this.groupBoxFirmware.Text = "Program Firmware";
            // 
            // textBoxFirmware
            // 
            this.textBoxFirmware.Location = new System.Drawing.Point(7, 16);
            this.textBoxFirmware.Name = "textBoxFirmware";
            this.textBoxFirmware.ReadOnly = true;
            this.textBoxFirmware.Size = new System.Drawing.Size(235, 20);
            this.textBoxFirmware.TabIndex = 1;
            // 
            // buttonProgramFirmware
            // 
            this.buttonProgramFirmware.Location = new System.Drawing.Point(6, 42);
            this.buttonProgramFirmware.Name = "buttonProgramFirmware";
            this.buttonProgramFirmware.Size = new System.Drawing.Size(75, 23);
            this.buttonProgramFirmware.TabIndex = 0;
            this.buttonProgramFirmware.Text = "Flash";
            this.buttonProgramFirmware.Click += new System.EventHandler(this.buttonProgramFirmware_Click);
            // 
            // buttonFTDIScan
            // 
            this.buttonFTDIScan.Location = new System.Drawing.Point(12, 177);
            this.buttonFTDIScan.Name = "buttonFTDIScan";
            this.buttonFTDIScan.Size = new System.Drawing.Size(75, 23);
            this.buttonFTDIScan.TabIndex = 0;
            this.buttonFTDIScan.Text = "Scan";
            this.buttonFTDIScan.Click += new System.EventHandler(this.buttonFTDIScan_Click);
            // 
            // richTextBoxLog
            // 
            this.richTextBoxLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.richTextBoxLog.Location = new System.Drawing.Point(298, 12);
            this.richTextBoxLog.Name = "richTextBoxLog";
            this.richTextBoxLog.Size = new System.Drawing.Size(324, 188);
            this.richTextBoxLog.TabIndex = 3;
            this.richTextBoxLog.Text = "";
            // 
            // buttonBootMode
            // 
            this.buttonBootMode.Location = new System.Drawing.Point(217, 177);
            this.buttonBootMode.Name = "buttonBootMode";
            this.buttonBootMode.Size = new System.Drawing.Size(75, 23);
            this.buttonBootMode.TabIndex = 24;
            this.buttonBootMode.Text = "BootMode";
            this.buttonBootMode.Click += new System.EventHandler(this.buttonBootMode_Click);
            // 
            // buttonBrowseFirmware
            // 
            this.buttonBrowseFirmware.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.buttonBrowseFirmware.AutoSize = true;
            this.buttonBrowseFirmware.Location = new System.Drawing.Point(248, 13);
            this.buttonBrowseFirmware.Name = "buttonBrowseFirmware";
            this.buttonBrowseFirmware.Size = new System.Drawing.Size(26, 23);
            this.buttonBrowseFirmware.TabIndex = 2;
            this.buttonBrowseFirmware.Text = "...";
            this.buttonBrowseFirmware.Click += new System.EventHandler(this.buttonBrowseFirmware_Click);
            // 
            // Form1
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(634, 212);
            this.Controls.Add(this.buttonBootMode);
            this.Controls.Add(this.groupBoxFirmware);
            this.Controls.Add(this.groupBoxPrivateKeys);
            this.Controls.Add(this.richTextBoxLog);
            this.Controls.Add(this.buttonFTDIScan);
            this.MinimumSize = new System.Drawing.Size(650, 250);
            this.Name = "Form1";
            this.Text = "Form1";
            this.Closed += new System.EventHandler(this.Form1_Closed);
            this.groupBoxPrivateKeys.ResumeLayout(false);
            this.groupBoxPrivateKeys.PerformLayout();
            this.groupBoxFirmware.ResumeLayout(false);
            this.groupBoxFirmware.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion

		private void buttonProgramFirmware_Click(object sender, System.EventArgs e)
		{
			string fileName = textBoxFirmware.Text;

			// The firmware box is read-only, so its text comes only from the constructor or from
			// the Browse dialog.
			if(fileName != "")
			{
				// Flash is re-enabled after the catch, so it comes back even when reading or
				// writing throws.
				buttonProgramFirmware.Enabled = false;
				try
				{				
					
					FileStream firmwareStream = new FileStream(fileName,FileMode.Open,FileAccess.Read);
					//File Structure 
					//Absolute address of code start in the file 0x2000 - 0xE780
					byte[] firmwareDataBase = new byte[0xc800];
					for(int i = 0;i<firmwareDataBase.Length;i++)
					{
						firmwareDataBase[i] = 0xff; //Make all the files as blank as possible
					}
					// Buffer pre-filled with 0xFF, so any bytes past the end of a short file keep
					// the blank value. A file longer than 0xC800 bytes makes Read throw, and the
					// exception is logged after the file is closed.
					try
					{
						firmwareStream.Read(firmwareDataBase,0,(int)firmwareStream.Length);
					}
					finally
					{
						firmwareStream.Close();
					}
					
					// Both values wrap at 16 bits. For example, the words 0x1234 and 0xFFFF give a
					// sum of 0x1233 and an XOR of 0xEDCB.
					ushort imageSum = 0;
					ushort imageXor = 0;
					// Covers the 0xC780 image bytes in front of the trailer as 0x63C0 big-endian
					// words, including 0xFF padding past a short file.
					for(int teller = 0;teller < 0xe780-0x2000; teller+=2)
					{
						ushort currentData = (ushort)((firmwareDataBase[teller]*256) + firmwareDataBase[teller+1]);

						imageSum += currentData;
						imageXor ^= currentData;
					}
				
					// The trailer starts at buffer offset 0xC780, device address 0xE780, and
					// overwrites whatever the file held there. The XOR goes first and the sum
					// second, both high byte first.
					firmwareDataBase[0xE780-0x2000] = (byte)(imageXor >> 8);
					firmwareDataBase[0xE780-0x2000+1] = (byte)(imageXor & 0xff);

					firmwareDataBase[0xE780-0x2000+2] = (byte)(imageSum >> 8);
					firmwareDataBase[0xE780-0x2000+3] = (byte)(imageSum & 0xff);

					firmwareDataBase[0xE780-0x2000+4] = 0xF0;				//Write copyright data
					firmwareDataBase[0xE780-0x2000+5] = 0x0D;
				
					//File creation time (from .Net)
					FileInfo fileInfo = new FileInfo(fileName);
					// The file's creation time in .NET ticks is stored big-endian at trailer
					// offsets 16 to 23. Offsets 6 to 15 keep their loaded or 0xFF values.
					ulong creationTime = (ulong)fileInfo.CreationTime.Ticks;

					firmwareDataBase[0xE780-0x2000+16] = (byte)(creationTime >> 56);
					firmwareDataBase[0xE780-0x2000+17] = (byte)(creationTime >> 48);
					firmwareDataBase[0xE780-0x2000+18] = (byte)(creationTime >> 40);
					firmwareDataBase[0xE780-0x2000+19] = (byte)(creationTime >> 32);
					firmwareDataBase[0xE780-0x2000+20] = (byte)(creationTime >> 24);
					firmwareDataBase[0xE780-0x2000+21] = (byte)(creationTime >> 16);
					firmwareDataBase[0xE780-0x2000+22] = (byte)(creationTime >> 8);
					firmwareDataBase[0xE780-0x2000+23] = (byte)(creationTime >> 0);

					// Erasing happens before any block is written. If it throws, no block is
					// written and only the exception is logged.
					ftdiInterface.EraseFirmware();
				
					// Writes 128-byte blocks from address 0x2000 up to, not including, 0xE800:
					// the code and the trailer stamped at 0xE780.
					for(int i = 0x2000;i<0xE800;i+=128)
					{
						byte[] firmwareData = new byte[128];
						Array.Copy(firmwareDataBase,i-0x2000,firmwareData,0,128);
						// A failed block is marked "X" and the loop goes on, so one run always
						// tries all 400 blocks.
						if(ftdiInterface.programFirmwareData((ushort)i,firmwareData))
						{
							richTextBoxLog.AppendText(".");
						}
						else
						{
							richTextBoxLog.AppendText("X");
						}
						// Keeps the log updating during the flash. Flash stays disabled while it
						// runs, so a second click cannot re-enter this handler.
						Application.DoEvents();
					}
					
				}
				catch(Exception excep)
				{
					richTextBoxLog.AppendText(excep.ToString() + "\n");
				}
				buttonProgramFirmware.Enabled = true;
				
				richTextBoxLog.AppendText("Finished.");			
			}
			else
			{
				MessageBox.Show("No Firmware file specified.");
			}
		}

		/// <summary>
		/// Parses the serial text into a UInt32, logs the first 16 bytes of the computed key
		/// packet, then programs the keys.
		/// </summary>
		private void buttonProgramSerial_Click(object sender, System.EventArgs e)
		{
			richTextBoxLog.Clear();
			int hexCharsInString = 0;
			foreach(char checkChar in textBoxSerial.Text)
			{
				if(isValidHexChar(checkChar))
					hexCharsInString++;

			}
			
			// One byte per pair of hex digits, rounded down, so an odd final digit is dropped.
			// Non-hex characters such as spaces are ignored, so "12 34-56:78" parses as
			// 0x12345678.
			Byte[] newSerialNumber = new byte[hexCharsInString/2];

			bool secondCharacter = false;
			int j = 0;
			foreach(char checkChar in textBoxSerial.Text)
			{
				if(isValidHexChar(checkChar))
				{
					if(j >= newSerialNumber.Length)
					{
						break;
					}
					else
					{
						// The first digit of each pair fills the high nibble and the second is
						// added as the low nibble.
						if(secondCharacter == false)
						{
							newSerialNumber[j] = (Byte) (getHexCharValue(checkChar) << 4);
							secondCharacter = true;
						}
						else
						{
							newSerialNumber[j] = (Byte) (newSerialNumber[j] + getHexCharValue(checkChar));
							j++;
							secondCharacter = false;
						}
					}
				}
			}

			// Exactly four bytes are needed, so 8 or 9 hex digits are accepted. With 9 digits, the
			// last one is dropped.
			if(newSerialNumber.Length != 4)
			{
				richTextBoxLog.AppendText("\nWrong length for serial #\n");
				return;
			}

			// Big-endian: bytes 12 34 56 78 give 0x12345678.
			UInt32 SSNReal = (uint)((newSerialNumber[0] << 24) +
				(newSerialNumber[1] << 16) +
				(newSerialNumber[2] << 8) +
				(newSerialNumber[3] << 0));

			richTextBoxLog.AppendText("Calculating keys with serial # 0x" + SSNReal.ToString("X8") + "\n");
			byte[] packet = ftdiInterface.calculateSerialKeys(SSNReal,0,1);
			// Assumes the packet from calculateSerialKeys holds at least 16 bytes.
			for(UInt32 increment = 0;increment <= 15;increment++)
			{
				richTextBoxLog.AppendText(packet[increment].ToString("X2") + " ");
			}
			richTextBoxLog.AppendText("\n");

			richTextBoxLog.AppendText("Programming Keys:...\n");
			if(ftdiInterface.programSerialKeys(SSNReal,0,1))
			{
				richTextBoxLog.AppendText("Success!\n");
				// Moves the box to the next serial, ready for the next cable. For example,
				// 0x12345678 becomes "12345679", and 0xFFFFFFFF wraps to "00000000".
				textBoxSerial.Text = (SSNReal + 1).ToString("X8");

			} else {
				richTextBoxLog.AppendText("Failure...\n");

			}
		}	

		/// <summary>
		/// Boolean function to check a character is a valid hexadecimal character or not
		/// </summary>
		/// <param name="checkCharacter">Character to check</param>
		/// <returns>"True" if character is 0-9,a-f or A-F. "False" otherwise</returns>
		bool isValidHexChar(char checkCharacter)
		{
			if( (checkCharacter >= '0' && checkCharacter <= '9') )
				return true;
			else if( (checkCharacter >= 'a' && checkCharacter <= 'f') )
				return true;
			else if( (checkCharacter >= 'A' && checkCharacter <= 'F') )
				return true;
			else
				return false;
		}

		/// <summary>
		/// Parses the box the same way as the Program handler, then rewrites it as upper-case hex
		/// pairs, each followed by a space. For example, "1a2b3c" becomes "1A 2B 3C ".
		/// </summary>
		private void textBoxSerial_Leave(object sender, System.EventArgs e)
		{
			int hexCharsInString = 0;
			foreach(char checkChar in textBoxSerial.Text)
			{
				if(isValidHexChar(checkChar))
					hexCharsInString++;

			}
			
			Byte[] newSerialNumber = new byte[hexCharsInString/2];

			bool secondCharacter = false;
			int j = 0;
			foreach(char checkChar in textBoxSerial.Text)
			{
				if(isValidHexChar(checkChar))
				{
					if(j >= newSerialNumber.Length)
					{
						break;
					}
					else
					{
						if(secondCharacter == false)
						{
							newSerialNumber[j] = (Byte) (getHexCharValue(checkChar) << 4);
							secondCharacter = true;
						}
						else
						{
							newSerialNumber[j] = (Byte) (newSerialNumber[j] + getHexCharValue(checkChar));
							j++;
							secondCharacter = false;
						}
					}
				}
			}
			
			string newText = new string(' ',0);
			int i;
			// Full rows of 16 bytes end with a newline. A four-byte serial has no full row, so it
			// is all written by the remainder loop below.
			for(i = 0;i < newSerialNumber.Length/16;i++)
			{
				for(j=0;j<16;j++)
				{
					newText += newSerialNumber[i*16 +j].ToString("X2");
					newText += " ";
				}

				newText += "\n";
			}

			// Starts right after the last full row. For example, 20 bytes give i = 16, and the
			// last four bytes are written without a newline.
			i = newSerialNumber.Length - (newSerialNumber.Length % 16);
			for(;i<newSerialNumber.Length;i++)
			{
				newText += newSerialNumber[i].ToString("X2");
				newText += " ";
			}

			textBoxSerial.Text = newText;
		}

		private void buttonBootMode_Click(object sender, System.EventArgs e)
		{
			// The flag is set before the reset and stays set even if the reset throws.
			ftdiInterface.BootMode = true;
			try
			{
				// Any exception from the reset is caught and logged only as a failure message,
				// without its details.
				ftdiInterface.ResetCable();
				this.richTextBoxLog.AppendText("Successfully entered boot mode\n");
			}
			catch
			{
				this.richTextBoxLog.AppendText("Failed to enter boot mode\n");
			}
		}

		/// <summary>
		/// Cancelling the dialog leaves the current firmware path as it is.
		/// </summary>
		private void buttonBrowseFirmware_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog open = new OpenFileDialog();
			
			if(open.ShowDialog() == DialogResult.OK)
			{
				textBoxFirmware.Text = open.FileName;
			}		
		}		
	}
}
