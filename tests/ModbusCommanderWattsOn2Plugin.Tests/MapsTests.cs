/*
 * Checks two things for each device plugin. First, that it offers only its own map operations, in
 * the expected order, with "-" entries between groups. Second, that running a map operation opens
 * a single locked, unchanged window whose grid decodes registers after one poll. Register values
 * come from a temporary dump file of "address: words" lines, which Device.Load reads into a device
 * wrapped by ModbusCommanderApi.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModbusCommander;
using ModbusCommander.Plugins;
using Xunit;

namespace ModbusCommanderWattsOn2Plugin.Tests
{
	public class MapsTests
	{
		[Theory]
		[InlineData(typeof(WattsOn1DevicePlugin), "Energy|General Information")]
		[InlineData(typeof(WattsOn2DevicePlugin), "Energy|General Information|-|Network Device Finder")]
		[InlineData(typeof(ISpyDevicePlugin), "General Information")]
		[InlineData(typeof(ISpy2DevicePlugin), "General Information")]
		[InlineData(typeof(McmDevicePlugin), "Card Parameters|Voltage Parameters|User Registers (Virtual Points)|-|General Information|Card Information|-|Card Firmware Update")]
		public void OperationsListOnlyThePluginsOwnMapsSorted(Type pluginType, string expected)
		{
			var plugin = (DevicePlugin)Activator.CreateInstance(pluginType);

			// Names are joined with "|", so separators appear in the expected strings as "-"
			// items.
			Assert.Equal(expected, string.Join("|", plugin.Operations.Select(o => o.Name)));
		}

		/// <summary>
		/// Worked values: 0x449A5000 is the float 1234.5, and 0x007B = 123 shows as firmware 1.23.
		/// Words 0001 E240 join high-first into 123456. The clock words 6553 F100 form 1700000000
		/// seconds, shown in UTC.
		/// </summary>
		[Theory]
		[InlineData(typeof(WattsOn1DevicePlugin), "General Information", "WattsOn General Information",
			"0800: 0200 0000 0000 0000 007B;0602: 0001 E240",
			"Product ID=0x0200|Firmware Version=1.23|Serial Number=123456")]
		[InlineData(typeof(WattsOn1DevicePlugin), "Energy", "WattsOn Energy",
			"1000: 449A 5000 4010 0000",
			"Total Energy=1234.5 kWh|Total Power=2.25 kW")]
		[InlineData(typeof(WattsOn2DevicePlugin), "General Information", "WattsOn-Mark II General Information",
			"0800: 0300 0000 0000 0000 0102 0000 0065;4000: 5741 4D32;0602: 0000 0457",
			"Product ID=0x0300|Firmware Version=2.58|Hardware Version=1.01|Model=WAM2|Serial Number=1111")]
		[InlineData(typeof(WattsOn2DevicePlugin), "Energy", "WattsOn-Mark II Energy",
			"1100: 47C0 E6C0 44BB 8000 4366 8000 4270 0000",
			"Net Total Energy=98765.5 kWh|Total Active Power=1.5 kW|Voltage A-N=230.5 V|Frequency=60 Hz")]
		[InlineData(typeof(ISpyDevicePlugin), "General Information", "i-Spy General Information",
			"0800: 0400 0000 0000 0000 0096",
			"Product ID=0x0400|Firmware Version=1.50")]
		[InlineData(typeof(ISpy2DevicePlugin), "General Information", "i-Spy Mark II General Information",
			"0800: 0500 0000 0000 0000 00C8 0000 0066",
			"Product ID=0x0500|Firmware Version=2.00|Hardware Version=1.02")]
		[InlineData(typeof(McmDevicePlugin), "Voltage Parameters", "MCM Voltages",
			"5800: 42F0 3333 42EF 999A 42F2 0000",
			"Voltage A-N=120.1 V|Voltage B-N=119.8 V|Voltage C-N=121 V")]
		[InlineData(typeof(McmDevicePlugin), "General Information", "MCM General Information",
			"0800: 0600 0000 0000 0000 012C 0000 0067;0602: 0001 E240;0A10: 6553 F100",
			"Product ID=0x0600|Firmware Version=3.00|Hardware Version=1.03|Serial Number=123456|Clock (UTC)=2023-11-14 22:13:20")]
		public void MapOperationOpensOneLockedWindowShowingItsRegistersDecoded(Type pluginType, string operation, string title, string registers, string expected)
		{
			string path = Path.GetTempFileName();
			// Each ';' in the test data becomes a line break, giving one register line per
			// address.
			File.WriteAllText(path, registers.Replace(';', '\n'));
			var api = new ModbusCommanderApi(Device.Load(path));
			// The file is deleted before the operation runs, so the registers must already be held
			// by the loaded device.
			File.Delete(path);
			var plugin = (DevicePlugin)Activator.CreateInstance(pluginType);

			// Only PluginOperation entries are searched, because the test needs their Action to
			// run the operation. The second argument is null.
			plugin.Operations.OfType<PluginOperation>().Single(o => o.Name == operation).Action(api, null);

			var window = Assert.IsAssignableFrom<LockedViewForm>(Assert.Single(api.Windows));
			try
			{
				// The grid is checked only after this poll.
				api.Poll();

				Assert.Equal(title, window.Text);
				Assert.True(window.Locked);
				Assert.False(window.Changed);
				var grid = window.Controls.OfType<DataGridView>().Single();
				Assert.Equal(expected, string.Join("|", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "=" + r.Cells[1].Value)));
			}
			finally
			{
				// Closing and disposing in finally keeps a failed assertion from leaving the form
				// open.
				window.Close();
				window.Dispose();
			}
		}
	}
}
