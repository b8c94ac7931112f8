/*
 * Drives Form1 through reflection. Each test points the CABLE_MEMORY_FILE environment variable at
 * a fresh temporary file, builds the form, clears its log box, invokes a private handler with a
 * null sender, and reads the log text back. Assertions compare that log, the form's text boxes and
 * the raw bytes of the memory file. Clearing the variable before a later click makes the next
 * handler find no cable, so each test checks the success path first and the failure path last.
 * xUnit builds a new instance per test, and Dispose removes that test's form and file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CableFirmwareInitializer;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Each test creates Form1 as Main does and calls the handlers that its buttons call, with the
	/// stand-in cable attached through a new memory file.
	/// </summary>
	public class Form1Tests : IDisposable
	{
		private string memoryFile = Path.GetTempFileName();
		private Form1 form;

		public Form1Tests()
		{
			// Set before the form is constructed so it is already in place from the form's first
			// use; the variable is process-wide and stays until replaced.
			Environment.SetEnvironmentVariable("CABLE_MEMORY_FILE", memoryFile);
			form = new Form1();
		}

		public void Dispose()
		{
			form.Dispose();
			File.Delete(memoryFile);
		}

		private Control control(string name)
		{
			// Looks up a private instance field by its exact name; a misspelt name makes GetField
			// return null and the cast and call throw.
			return (Control)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private string click(string handler)
		{
			// Clearing the log first means the returned text holds only what this one handler
			// wrote.
			control("richTextBoxLog").Text = "";
			// Invoking the handler directly runs it synchronously on the test thread; any
			// exception it throws arrives wrapped in TargetInvocationException.
			typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] {null, EventArgs.Empty});
			return control("richTextBoxLog").Text;
		}

		private void unplugCable()
		{
			// Later handler calls in this test then take their no-cable branch, while the
			// already-built form is kept.
			Environment.SetEnvironmentVariable("CABLE_MEMORY_FILE", null);
		}

		[Fact]
		public void StartShowsFirmwareImageBesideProgram()
		{
			string directory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			Assert.Equal(Path.Combine(directory, "FirmwareImage182.bin"), control("textBoxFirmware").Text);
		}

		[Fact]
		public void ScanShowsCablesAndSerialNumber()
		{
			Assert.Equal("1\nFound Serial #: 0xFFFFFFFF\n", click("buttonFTDIScan_Click"));
			unplugCable();
			Assert.Equal("0\nNo Device Found\n", click("buttonFTDIScan_Click"));
		}

		[Theory]
		[InlineData("1234abcd", "12 34 AB CD ")]
		[InlineData("00112233 44556677 8899aabb ccddeeff 10x1", "00 11 22 33 44 55 66 77 88 99 AA BB CC DD EE FF \n10 ")]
		public void LeavingSerialRewritesItAsHexBytes(string typed, string shown)
		{
			// In the second case the spaces and the x are dropped, and a newline follows the
			// sixteenth byte.
			control("textBoxSerial").Text = typed;
			click("textBoxSerial_Leave");
			Assert.Equal(shown, control("textBoxSerial").Text);
		}

		[Fact]
		public void ProgramStoresSerialAndKeysInCable()
		{
			control("textBoxSerial").Text = "12 34 AB CD";
			string log = click("buttonProgramSerial_Click");
			string[] lines = log.Split('\n');
			Assert.Equal("Calculating keys with serial # 0x1234ABCD", lines[0]);
			Assert.Equal(16, lines[1].Trim().Split(' ').Length);
			Assert.Equal("Programming Keys:...", lines[2]);
			Assert.Equal("Success!", lines[3]);
			// After a successful write the box holds the next serial, 0x1234ABCD + 1 = 0x1234ABCE,
			// with no spaces.
			Assert.Equal("1234ABCE", control("textBoxSerial").Text);
			byte[] memory = File.ReadAllBytes(memoryFile);
			// The serial sits at offsets 16 to 19, right after the 16 key bytes at offsets 0 to
			// 15.
			Assert.Equal(new byte[] {0x12, 0x34, 0xAB, 0xCD}, new ArraySegment<byte>(memory, 16, 4));
			Assert.Equal(lines[1], BitConverter.ToString(memory, 0, 16).Replace('-', ' ') + " ");
			Assert.Equal("1\nFound Serial #: 0x1234ABCD\n", click("buttonFTDIScan_Click"));

			// Programming the incremented serial yields different keys from the first run.
			Assert.NotEqual(lines[1], click("buttonProgramSerial_Click").Split('\n')[1]);
			control("textBoxSerial").Text = "12345";
			Assert.Equal("\nWrong length for serial #\n", click("buttonProgramSerial_Click"));
			control("textBoxSerial").Text = "12 34 AB CD";
			unplugCable();
			Assert.EndsWith("Programming Keys:...\nFailure...\n", click("buttonProgramSerial_Click"));
			// On failure the serial is left exactly as typed, not incremented.
			Assert.Equal("12 34 AB CD", control("textBoxSerial").Text);
		}

		[Fact]
		public void BrowsePutsChosenFileInFirmwareBox()
		{
			string firmwareFile = Path.GetTempFileName();
			Timer timer = new Timer();
			timer.Tick += delegate
			{
				// Types the path into the open dialog's file name box and clicks its Open button.
				timer.Stop();
				// The handler shows the dialog modally, so this tick runs inside the dialog's
				// message loop and the dialog is the newest open form.
				Form dialog = Application.OpenForms[Application.OpenForms.Count - 1];
				foreach(Control dialogControl in dialog.Controls)
				{
					// Only the editable combo box takes the typed file name.
					if(dialogControl is ComboBox && ((ComboBox)dialogControl).DropDownStyle == ComboBoxStyle.DropDown)
					{
						dialogControl.Text = firmwareFile;
					}
				}
				foreach(Control dialogControl in dialog.Controls)
				{
					if(dialogControl.Text == "Open")
					{
						((Button)dialogControl).PerformClick();
					}
				}
			};
			timer.Start();
			click("buttonBrowseFirmware_Click");
			// Deleted before the assert so a failing assertion does not leave the file behind.
			File.Delete(firmwareFile);
			Assert.Equal(firmwareFile, control("textBoxFirmware").Text);
		}

		[Fact]
		public void FlashWritesFileAndTrailerToCable()
		{
			string firmwareFile = Path.GetTempFileName();
			File.WriteAllBytes(firmwareFile, new byte[] {0x12, 0x34, 0x00, 0x01});
			control("textBoxFirmware").Text = firmwareFile;
			Assert.Equal(new string('.', 400) + "Finished.", click("buttonProgramFirmware_Click"));
			byte[] memory = File.ReadAllBytes(memoryFile);
			// The image starts at offset 21, after the keys, the serial and the byte at 20; 0xFF
			// fills the rest up to offset 0xC77F.
			Assert.Equal(new byte[] {0x12, 0x34, 0x00, 0x01, 0xFF}, new ArraySegment<byte>(memory, 21, 5));
			Assert.Equal(0xFF, memory[21 + 0xC77F]);
			// Sum and XOR run over 0xC780 bytes: the file's two words and 0x63BE words of 0xFFFF.
			Assert.Equal(new byte[] {0x12, 0x35, 0xAE, 0x77, 0xF0, 0x0D}, new ArraySegment<byte>(memory, 21 + 0xC780, 6));

			// Another reader shares the file for reading only, and Flash is clicked again mid-flash.
			form.Show();
			// A 1 ms timer can only fire if the flash yields to the message loop; the second click
			// must leave the first run's log at exactly 400 dots and Finished.
			Timer timer = new Timer();
			timer.Interval = 1;
			timer.Tick += delegate
			{
				timer.Stop();
				((Button)control("buttonProgramFirmware")).PerformClick();
			};
			timer.Start();
			// File.OpenRead lets others only read, so the handler's own open of the firmware file
			// must not ask for write access.
			using(File.OpenRead(firmwareFile))
			{
				Assert.Equal(new string('.', 400) + "Finished.", click("buttonProgramFirmware_Click"));
			}

			unplugCable();
			string log = click("buttonProgramFirmware_Click");
			File.Delete(firmwareFile);
			// Without a cable the exception text is logged first, yet the handler still ends with
			// Finished.
			Assert.StartsWith("System.IO.IOException", log);
			Assert.EndsWith("Finished.", log);
		}

		[Fact]
		public void BootModeResetsCableIntoBootMode()
		{
			Assert.Equal("Successfully entered boot mode\n", click("buttonBootMode_Click"));
			// Offset 20 becomes 1 once the cable has entered boot mode.
			Assert.Equal(1, File.ReadAllBytes(memoryFile)[20]);
			unplugCable();
			Assert.Equal("Failed to enter boot mode\n", click("buttonBootMode_Click"));
		}
	}
}
