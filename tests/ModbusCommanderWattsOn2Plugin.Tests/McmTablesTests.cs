/*
 * Tests the MCM table operations against an in-memory device whose register array the helpers
 * write directly: floats high word first, ASCII two characters per word, and NaN fills. Open runs
 * an operation the way the menu does, polls once and collects every grid in the window, searching
 * nested controls recursively. Each test disposes all windows in finally. Further tests cover
 * cells whose read fails and the NaN fault codes of the 4-20 encoder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ModbusCommander;
using ModbusCommander.Plugins;
using ModbusCommander.ViewEncoders;
using Xunit;

namespace ModbusCommanderWattsOn2Plugin.Tests
{
	public class McmTablesTests
	{
		/// <summary>
		/// xUnit creates a new class instance for each test, so every test starts with its own
		/// empty device and window list.
		/// </summary>
		private readonly ModbusCommanderApi api = new ModbusCommanderApi(new Device());
		private ushort[] R => api.Device.Registers;

		private void Float(int address, float value)
		{
			uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
			R[address] = (ushort)(bits >> 16);
			R[address + 1] = (ushort)bits;
		}

		/// <summary>
		/// Each word holds the first character in its high byte. An odd-length text pads the last
		/// low byte with 0, so "Main\0Zz" fills four words.
		/// </summary>
		private void Ascii(int address, string text)
		{
			for (int i = 0; i < text.Length; i += 2)
				R[address + i / 2] = (ushort)(text[i] << 8 | (i + 1 < text.Length ? text[i + 1] : 0));
		}

		/// <summary>
		/// Only every other word, the high word of each float, is set to 0x7FC0, so a count of 120
		/// turns 60 floats into NaN.
		/// </summary>
		private void Nans(int address, int count)
		{
			for (int i = 0; i < count; i += 2)
				R[address + i] = 0x7FC0;
		}

		// Runs the operation as the host's menu does, polls once and returns the window's grids.
		private List<DataGridView> Open(string operation)
		{
			var op = new McmDevicePlugin().Operations.OfType<PluginOperation>().Single(o => o.Name == operation);
			op.Action(api, null);
			api.Poll();
			return Grids(api.Windows.Single());
		}

		private static List<DataGridView> Grids(Control control)
		{
			return control.Controls.Cast<Control>().SelectMany(c => c is DataGridView grid ? new List<DataGridView> { grid } : Grids(c)).ToList();
		}

		/// <summary>
		/// Convert.ToString turns null cells into "", which is why empty cells compare as "".
		/// </summary>
		private static string[] Row(DataGridView grid, int row)
		{
			return Enumerable.Range(0, grid.ColumnCount).Select(c => Convert.ToString(grid[c, row].Value)).ToArray();
		}

		private void CloseAll()
		{
			// Iterates over a copy, so the loop is unaffected if disposing changes api.Windows.
			foreach (Form form in api.Windows.ToList())
				form.Dispose();
		}

		[Fact]
		public void CardParametersShowsNamedOrMeasuredChannelsAndInputsByMode()
		{
			// Every measured value reads NaN except channel 2 (0x5302 is its float in table
			// 0x5300). Channel 2 therefore shows "10" and gets a grey generated name, while
			// unnamed channels with only NaN values get no row.
			foreach (int table in new[] { 0x5000, 0x5100, 0x5200, 0x5300 })
				Nans(table, 120);
			Ascii(0x4900, "Main\0Zz");
			// Names are 16 words apart, so 0x4930 is channel 4.
			Ascii(0x4930, "Lights");
			Float(0x5302, 10);
			R[0x5760] = 0x0039;
			R[0x7B60] = 2; R[0x7B62] = 3; R[0x7B63] = 1;
			Float(0x7200, 75.5f); Float(0x7202, 1); Float(0x7302, 42);
			R[0x8400] = 62; R[0x8401] = 5; R[0x8461] = 82;
			// Fault words pair a NaN high word with a low code: 2, 3 and 4 give TF, OC and SC for
			// channels 1 to 3. Channel 4's low word stays 0 and shows plain "NaN".
			R[0x7A00] = 0x7FC0; R[0x7A01] = 2; R[0x7A02] = 0x7FC0; R[0x7A03] = 3;
			R[0x7A04] = 0x7FC0; R[0x7A05] = 4; R[0x7A06] = 0x7FC0;
			try
			{
				var grids = Open("Card Parameters");
				var measure = grids[0];
				Assert.Equal(3, measure.RowCount);
				Assert.Equal(new[] { "1 (1A)", "Main", "", "", "", "", "0:0", "Va" }, Row(measure, 0));
				Assert.Equal(new[] { "4 (2A)", "Lights", "", "", "", "", "0:0", "Disabled" }, Row(measure, 1));
				Assert.Equal(new[] { "2 (1B)", "Channel 2 (1B)", "10", "", "", "", "0:0", "Vb" }, Row(measure, 2));
				Assert.Equal(Color.DarkGray, measure[1, 2].Style.ForeColor);
				Assert.Equal(Color.Black, measure[1, 0].Style.ForeColor);

				// Input values that read 0 or NaN are not empty, so every channel has a row.
				var inputs = grids[1];
				Assert.Equal(60, inputs.RowCount);
				Assert.Equal(new[] { "1 (1A)", "Main", "75.5", "°C", "4-20mA", "Fault (TF)", "m²" }, Row(inputs, 0));
				Assert.Equal(new[] { "4 (2A)", "Lights", "0", "m²", "0-10V", "NaN", "m²" }, Row(inputs, 1));
				Assert.Equal(new[] { "2 (1B)", "Channel 2 (1B)", "42", "L", "Pulse", "Fault (OC)", "m²" }, Row(inputs, 2));
				Assert.Equal(new[] { "3 (1C)", "Channel 3 (1C)", "0", "m²", "0-20mA", "Fault (SC)", "m²" }, Row(inputs, 3));
			}
			finally { CloseAll(); }
		}

		[Fact]
		public void VirtualPointsShowsPointsWithANameOrAValue()
		{
			// 124 words cover 62 points. 0x3004 is the third float, so point 3 shows 42 with no
			// name. Point 1 has a name but its value is NaN, so that value shows empty.
			Nans(0x3000, 124);
			Ascii(0x3200, "Outdoor Temp");
			Float(0x3004, 42);
			try
			{
				var grid = Open("User Registers (Virtual Points)").Single();
				Assert.Equal(2, grid.RowCount);
				Assert.Equal(new[] { "1", "Outdoor Temp", "" }, Row(grid, 0));
				Assert.Equal(new[] { "3", "", "42" }, Row(grid, 1));
			}
			finally { CloseAll(); }
		}

		[Fact]
		public void CardInformationShowsNamedCardsWithCard21AsTheVoltageInput()
		{
			// Card names are 32 words apart, so 0x4280 is card 21. Version words print with two
			// decimals, 110 as 1.10 and 101 as 1.01, and zero shows as 0.00.
			Ascii(0x4000, "MCM Main");
			Ascii(0x4280, "Voltage Input");
			Ascii(0x4640, "MCM-VI");
			R[0x47E9] = 1021; R[0x4814] = 101; R[0x4834] = 110;
			try
			{
				var grid = Open("Card Information").Single();
				Assert.Equal(2, grid.RowCount);
				Assert.Equal(new[] { "1", "MCM Main", "", "0", "0.00", "0.00" }, Row(grid, 0));
				Assert.Equal(new[] { "21 (VI)", "Voltage Input", "MCM-VI", "1021", "1.10", "1.01" }, Row(grid, 1));
			}
			finally { CloseAll(); }
		}

		[Fact]
		public void AColumnWhoseReadFailsIsGreyedWithTheReadsError()
		{
			// The Name column succeeds, so it must still show "Pump" while the other column in the
			// same row fails.
			var names = new RegisterColumnView("Name", new RegisterColumnDefinition(0x3200, 16, 16, 16), new AsciiStringViewEncoder());
			Ascii(0x3200, "Pump");
			// Reading 4 registers from 0xFFFE fails with an illegal data address error. In the
			// multi-table, the fifth argument 5 comes back as the illegal function in the error
			// text.
			api.AddWindow(new TableModbusForm(new DummyView("Point #"), names,
				new RegisterColumnView("Value", new RegisterColumnDefinition(0xFFFE, 4, 2, 2), new FloatingPointStringViewEncoder())));
			api.AddWindow(new MultiTableModbusForm(new TableConfig("T", names,
				new RegisterColumnView("Value", new RegisterColumnDefinition(0x3000, 2, 2, 2, 5), new FloatingPointStringViewEncoder()))));
			try
			{
				api.Poll();
				var single = Grids(api.Windows[0]).Single();
				var multi = Grids(api.Windows[1]).Single();
				Assert.Equal("Illegal data address FFFE (4 registers)", single[2, 0].ErrorText);
				Assert.Equal("Illegal function 5", multi[1, 0].ErrorText);
				// A failed cell keeps the read's error as ErrorText and is drawn dark grey.
				foreach (var cell in new[] { single[2, 0], multi[1, 0] })
					Assert.Equal(Color.DarkGray, cell.Style.ForeColor);
				Assert.Equal("Pump", single[1, 0].Value);
			}
			finally { CloseAll(); }
		}

		/// <summary>
		/// 0x41200000 is 10.0f. A NaN with low word 0 prints "NaN", and low words 2 to 4 name a
		/// fault. 0xFFC0 is a NaN with the sign bit set and still maps by its low word.
		/// </summary>
		[Theory]
		[InlineData(0x4120, 0x0000, "10")]
		[InlineData(0x7FC0, 0x0000, "NaN")]
		[InlineData(0x7FC0, 0x0002, "Fault (TF)")]
		[InlineData(0xFFC0, 0x0003, "Fault (OC)")]
		[InlineData(0x7FC0, 0x0004, "Fault (SC)")]
		public void FourToTwentyEncoderShowsFaultCodesOfNans(int high, int low, string expected)
		{
			Assert.Equal(expected, new FourToTwentyFloatingPointStringViewEncoder().DecodeObject(new[] { (ushort)high, (ushort)low }, 0, 2));
		}

		[Fact]
		public void FourToTwentyEncoderAndColumnDefinitionRefuseWhatTheyCannotSplit()
		{
			var encoder = new FourToTwentyFloatingPointStringViewEncoder();
			// One-register and three-register reads are refused with FormatException, each with
			// its own message.
			Assert.StartsWith("16-bit", Assert.Throws<FormatException>(() => encoder.DecodeObject(new ushort[4], 0, 1)).Message);
			Assert.StartsWith("Only 32-bit", Assert.Throws<FormatException>(() => encoder.DecodeObject(new ushort[4], 0, 3)).Message);
			// In both refused definitions the second argument is not a multiple of the third.
			Assert.Throws<ArgumentException>(() => new RegisterColumnDefinition(0x3000, 5, 2, 2));
			Assert.Throws<ArgumentException>(() => new RegisterColumnDefinition(0x3000, 4, 3, 2));
		}
	}
}
