/*
 * Tests the card firmware updater against a Device whose registers the tests set and read
 * directly. Each test writes a temporary firmware file of one or more images and sets the device's
 * identity registers. It then opens the updater through the MCM plugin operation and drives it by
 * calling api.Poll until the state returns to Idle. Assertions read the form's text boxes, status
 * strip and Ready flag, and the registers left behind. Every test disposes the form and deletes
 * its files in finally, so a failed assertion leaves nothing behind.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModbusCommander;
using ModbusCommander.Plugins;
using Xunit;

namespace ModbusCommanderWattsOn2Plugin.Tests
{
	public class FirmwareUpdateTests
	{
		// Writes a firmware file of one image per size: the 32-byte header, then the payload padded
		// to 16 bytes (one more 16 when the size is already a multiple). Returns each image's bytes.
		static List<byte[]> WriteFile(string path, ushort format, ushort version, uint products, params uint[] sizes)
		{
			var images = new List<byte[]>();
			using (var writer = new BinaryWriter(File.Create(path)))
				foreach (uint size in sizes)
				{
					var stream = new MemoryStream();
					var image = new BinaryWriter(stream);
					// Header fields go out in BinaryWriter's little-endian order: format, version,
					// products, size, a fixed 0x1234, the image index, then 16 zero bytes, which
					// makes 32.
					image.Write(format); image.Write(version); image.Write(products); image.Write(size);
					image.Write((ushort)0x1234); image.Write((ushort)images.Count); image.Write(new byte[16]);
					// Integer division gives the padded length: size 96 makes (6 + 1) * 16 = 112
					// bytes and size 200 makes (12 + 1) * 16 = 208.
					for (int i = 0; i < (size / 16 + 1) * 16; i++)
						image.Write((byte)(i * 7 + images.Count * 50));
					images.Add(stream.ToArray());
					// Images are placed back to back with no file-level header, so the second
					// image starts right after the first.
					writer.Write(stream.ToArray());
				}
			return images;
		}

		// Opens the updater from the MCM menu, as the host does, against a device of the given product,
		// version 1.23, DIP address 1, with the file in the field, and polls once.
		static FirmwareUpdateForm Open(ModbusCommanderApi api, ushort product, string file)
		{
			api.Device.Registers[0x0800] = product;
			// Shown as "1.23" by the updater, as the first test checks.
			api.Device.Registers[0x0804] = 123;
			api.Device.Registers[0x081D] = 1;
			new McmDevicePlugin().Operations.OfType<PluginOperation>().Single(o => o.Name == "Card Firmware Update").Action(api, null);
			var form = api.Windows.OfType<FirmwareUpdateForm>().Single();
			form.FirmwareFile = file;
			api.Poll();
			return form;
		}

		static string Text(Form form, string name) { return form.Controls.Find(name, true)[0].Text; }

		static void Run(ModbusCommanderApi api, FirmwareUpdateForm form)
		{
			form.Controls.OfType<Button>().Single(b => b.Text == "Start Update").PerformClick();
			// Allows at most ten polls; an update that needs more fails the assertion below.
			for (int i = 0; i < 10 && form.CurrentState != FirmwareUpdateForm.State.Idle; i++)
				api.Poll();
			Assert.Equal(FirmwareUpdateForm.State.Idle, form.CurrentState);
		}

		[Fact]
		public void StartUpdateFlashesEveryImageAndWritesBackChangedWritableSettings()
		{
			string path = Path.GetTempFileName();
			var api = new ModbusCommanderApi(new Device());
			api.Device.Registers[0x0500] = 1;
			api.Device.Registers[0x0502] = 2;
			// Products 0x0201 include the device's 0x0200, and version 130 is shown as "1.30". The
			// second image is 32 + 208 = 240 bytes.
			var images = WriteFile(path, 1, 130, 0x0201, 96, 200);
			var form = Open(api, 0x0200, path);
			try
			{
				Assert.Equal("MCM-V", Text(form, "currentDeviceTextBox"));
				Assert.Equal("1.23", Text(form, "currentVersionTextBox"));
				Assert.Equal("WattsOn-Mark II / MCM-V", Text(form, "newDeviceTextBox"));
				Assert.Equal("1.30", Text(form, "newVersionTextBox"));
				var flashed = new List<string>();
				// Changes two registers once flashing starts. Afterwards 0x0502 is back to its
				// earlier 2, while 0x0500 keeps 10.
				form.StatusUpdate += (s, text) =>
				{
					if (text == "Initiating firmware flashing process...")
					{
						api.Device.Registers[0x0500] = 10;
						api.Device.Registers[0x0502] = 20;
					}
				};
				form.ProgressUpdate += (s, text, progress) => flashed.Add(text + " " + progress);
				Run(api, form);

				// One progress report for the first image and two for the second.
				Assert.Equal(new[] { "Flashing WattsOn-Mark II / MCM-V 100", "Flashing WattsOn-Mark II / MCM-V 80", "Flashing WattsOn-Mark II / MCM-V 100" }, flashed);
				var last = images[1];
				Assert.Equal(240, last.Length);
				// The last image ends up from register 0x2000 as 120 big-endian words, two bytes
				// per register with the first byte high.
				for (int i = 0; i < last.Length / 2; i++)
					Assert.Equal((ushort)(last[2 * i] << 8 | last[2 * i + 1]), api.Device.Registers[0x2000 + i]);
				Assert.Equal("Firmware update complete.", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);
				// Register 0x0608 ends at 1 after a full update; the next test expects 2 when a
				// later image fails.
				Assert.Equal(1, api.Device.Registers[0x0608]);
				Assert.Equal(2, api.Device.Registers[0x0502]);
				Assert.Equal(10, api.Device.Registers[0x0500]);
				Assert.True(form.Ready);
			}
			finally { form.Dispose(); File.Delete(path); }
		}

		[Fact]
		public void ALaterImageOfUnknownFormatFailsTheUpdateAndLeavesTheDeviceInTheBootloader()
		{
			string path = Path.GetTempFileName();
			WriteFile(path, 1, 130, 0x0200, 100, 200);
			byte[] file = File.ReadAllBytes(path);
			// The first image is 32 + (6 + 1) * 16 = 144 bytes, so byte 144 is the low byte of the
			// second image's format field, here set to the format 3 that the updater rejects.
			file[144] = 3;
			File.WriteAllBytes(path, file);
			var api = new ModbusCommanderApi(new Device());
			var form = Open(api, 0x0200, path);
			try
			{
				Run(api, form);
				Assert.StartsWith("Update failed: Could not open firmware file", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);
				Assert.Equal(2, api.Device.Registers[0x0608]);
			}
			finally { form.Dispose(); File.Delete(path); }
		}

		[Theory]
		[InlineData("missing")]
		[InlineData("format")]
		[InlineData("")]
		public void AFileThatCannotBeReadShowsCouldNotOpenAndDisablesStartUpdate(string kind)
		{
			string path = Path.GetTempFileName();
			WriteFile(path, 1, 130, 0x0200, 100);
			var api = new ModbusCommanderApi(new Device());
			var form = Open(api, 0x0200, path);
			try
			{
				Assert.True(form.Ready);
				// The three cases are a missing file, a file in format 3, and an empty path.
				if (kind == "format")
					WriteFile(path + ".frm", 3, 130, 0x0200, 100);
				form.FirmwareFile = kind == "" ? "" : path + (kind == "format" ? ".frm" : ".none");
				api.Poll();
				Assert.Equal("<Could Not Open>", Text(form, "newDeviceTextBox"));
				Assert.False(form.Ready);
			}
			finally { form.Dispose(); File.Delete(path); File.Delete(path + ".frm"); }
		}

		[Theory]
		[InlineData(0x0301, "WattsOn-Mark II / MCM AC Node / MCM-V")]
		[InlineData(0x8020, "ID 0x20 / ID 0x8000")]
		[InlineData(0, "Unknown")]
		public void GetDeviceStringNamesEachSetBit(int product, string expected)
		{
			// Names are joined with " / " from the lowest set bit up, and bits without a name show
			// as hex: 0x8020 gives "ID 0x20" then "ID 0x8000", and no bits gives "Unknown".
			Assert.Equal(expected, FirmwareUpdateForm.GetDeviceString((ushort)product));
		}

		[Theory]
		[InlineData(0x0201, 0x0300, true)]
		[InlineData(0x0001, 0x0008, true)]
		[InlineData(0x0008, 0x0001, false)]
		[InlineData(0x0000, 0x0200, false)]
		public void StartUpdateIsEnabledOnlyForCompatibleProducts(int device, int products, bool compatible)
		{
			// Compatibility is not symmetric: a device of 0x0001 accepts products 0x0008 but a
			// device of 0x0008 rejects products 0x0001, and a device of 0 accepts nothing.
			string path = Path.GetTempFileName();
			WriteFile(path, 2, 130, (uint)products, 100);
			var api = new ModbusCommanderApi(new Device());
			var form = Open(api, (ushort)device, path);
			try { Assert.Equal(compatible, form.Ready); }
			finally { form.Dispose(); File.Delete(path); }
		}

		[Fact]
		public void FastModeSwitchesTo230kForTheUpdateAndRestoresTheSavedSerialSettings()
		{
			string path = Path.GetTempFileName();
			WriteFile(path, 4, 130, 0x0200, 100);
			var api = new ModbusCommanderApi(new Device());
			// The saved serial settings, which the status line reads as 9600 baud, odd parity and
			// two stop bits.
			api.Device.Registers[0x0601] = 9600;
			api.Device.Registers[0x0602] = 1;
			api.Device.Registers[0x0603] = 2;
			var form = Open(api, 0x0200, path);
			try
			{
				form.FastMode = true;
				ushort[] during = null;
				string statusDuring = null;
				form.StatusUpdate += (s, text) =>
				{
					if (text == "Initiating firmware flashing process...")
					{
						during = api.Device.Registers.Skip(0x0601).Take(5).ToArray();
						statusDuring = api.Status;
					}
				};
				Run(api, form);
				// During the update, registers 0x0601 to 0x0605 hold 230, 0, 1, 0 and 0x88, and
				// the status reads 230400 baud, no parity and one stop bit.
				Assert.Equal(new ushort[] { 230, 0, 1, 0, 0x88 }, during);
				Assert.Equal("BaudRate: 230400, Parity: None, StopBits: One", statusDuring);
				// Afterwards the first three are restored, 0x0604 and 0x0605 keep 0 and 0x88, and
				// the eighth value, register 0x0608, is 1 as after any complete update.
				Assert.Equal(new ushort[] { 9600, 1, 2, 0, 0x88, 0, 0, 1, 0 }, api.Device.Registers.Skip(0x0601).Take(9).ToArray());
				Assert.Equal("BaudRate: 9600, Parity: Odd, StopBits: Two", api.Status);
				Assert.Equal("Firmware update complete.", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);
			}
			finally { form.Dispose(); File.Delete(path); }
		}
	}
}
