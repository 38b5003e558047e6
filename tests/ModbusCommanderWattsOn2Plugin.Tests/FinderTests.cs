/*
 * Runs the network device finder against device processes started under mono. Each process is
 * bound to its own 127.0.0.x address and answers from a copy of a sample XML reply. Each test then
 * opens the finder through the plugin operation and pumps the message loop until the grid has the
 * rows it expects. A test instance owns a temporary folder, its device processes and one host API,
 * and Dispose tears down all three. Private finder members are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ModbusCommander;
using ModbusCommander.Plugins;
using Xunit;

namespace ModbusCommanderWattsOn2Plugin.Tests
{
	/// <summary>
	/// The finder broadcasts on every interface, so these tests run only in a loopback-only network
	/// namespace, with the network device stand-in from stubs/NetworkDevice.
	/// </summary>
	public class FinderTests : IDisposable
	{
		// The test assembly's own folder, bin/CONFIGURATION/net48, not its shadow copy.
		private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// From bin/CONFIGURATION/net48, five levels up passes bin and the test project, then
		/// tests, reaching the folder that holds both tests and the device project.
		/// </summary>
		private static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../../.."));
		/// <summary>
		/// Unique per instance, because xUnit builds a new instance for each test; the devices
		/// write applied settings back into their copies here.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), "finder-tests-" + Guid.NewGuid().ToString("N"));
		private readonly List<Process> devices = new List<Process>();
		private readonly ModbusCommanderApi api = new ModbusCommanderApi(new Device());

		public FinderTests()
		{
			string[] others = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
				.Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
				.Select(a => a.ToString()).ToArray();
			Assert.True(others.Length == 0, "The finder broadcasts on every interface; run these tests only in a loopback-only network namespace (unshare -n), not with " + string.Join(", ", others));
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			foreach (Form form in api.Windows.ToList())
				form.Close();
			foreach (Process device in devices)
			{
				// Kill on a process that has already exited throws, hence the check. WaitForExit
				// without a timeout also waits for the redirected output to finish before the
				// folder is deleted.
				if (!device.HasExited)
					device.Kill();
				device.WaitForExit();
			}
			Directory.Delete(dir, true);
		}

		/// <summary>Runs the stand-in on a copy of a sample reply, and returns the lines it prints.</summary>
		private List<string> StartDevice(string reply, string address)
		{
			// Picks the configuration folder name above net48, such as Debug, so the device
			// executable comes from the same build; TrimEnd keeps a trailing slash from making
			// GetFileName return empty.
			string config = Path.GetFileName(Path.GetFullPath(Path.Combine(Bin, "..")).TrimEnd('/'));
			// The device rewrites its reply file when configured, so it works on a copy and the
			// sample stays unchanged.
			File.Copy(Path.Combine(Root, "stubs/NetworkDevice", reply), Path.Combine(dir, reply));
			var lines = new List<string>();
			// Arguments are the executable, the reply copy and the address to bind, with both
			// paths quoted in case they hold spaces.
			var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "stubs/NetworkDevice/bin", config, "net48/NetworkDevice.exe") + "\" \"" + Path.Combine(dir, reply) + "\" " + address);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			Process device = Process.Start(start);
			devices.Add(device);
			// These handlers run on pool threads, so every access to lines, including by callers
			// of the returned list, takes its lock; the null Data sent when a stream ends is added
			// too.
			device.OutputDataReceived += (s, e) => { lock (lines) lines.Add(e.Data); };
			device.ErrorDataReceived += (s, e) => { lock (lines) lines.Add(e.Data); };
			device.BeginOutputReadLine();
			device.BeginErrorReadLine();
			// Waits up to five seconds for the first line, which must announce the bound address,
			// otherwise the assertion prints the arguments and all output.
			Pump(() => { lock (lines) return lines.Count > 0; });
			lock (lines)
				Assert.True((lines.FirstOrDefault() ?? "").Contains("listening on " + address), start.Arguments + ": " + string.Join("\n", lines));
			return lines;
		}

		private static void Pump(Func<bool> done)
		{
			// Checks every 10 ms for up to 5000 ms, running DoEvents so timers and UI-thread
			// callbacks fire meanwhile; on timeout it returns quietly and leaves failure to the
			// caller's assertions.
			for (var watch = Stopwatch.StartNew(); !done() && watch.ElapsedMilliseconds < 5000; Thread.Sleep(10))
				Application.DoEvents();
		}

		/// <summary>Opens the finder as the host does, through the WattsOn-Mark II operation, and waits for the given number of rows.</summary>
		private DataGridView Find(int rows)
		{
			// Single throws unless exactly one operation has this name.
			var operation = new WattsOn2DevicePlugin().Operations.OfType<PluginOperation>().Single(o => o.Name == "Network Device Finder");
			operation.Action(api, null);
			// Requires exactly one open FinderForm among the host's windows.
			var table = (DataGridView)typeof(FinderForm).GetField("table", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(api.Windows.OfType<FinderForm>().Single());
			// Stops waiting at the given count or more; the tests then assert the exact count
			// themselves.
			Pump(() => table.Rows.Count >= rows);
			return table;
		}

		private static DataGridViewRow Row(DataGridView table, string mac)
		{
			// Single also makes the test fail if two rows carry the same MAC.
			return table.Rows.Cast<DataGridViewRow>().Single(r => ((FinderForm.FinderTableEntry)r.Tag).MAC == mac);
		}

		[Fact]
		public void FindListsEachReplyingDeviceWithItsFieldsAndAnIncompleteReplyWithItsRowError()
		{
			// device2.xml is the incomplete reply: its row still shows its fields but gets an
			// error text and an unknown subnet mask.
			StartDevice("device1.xml", "127.0.0.2");
			StartDevice("device2.xml", "127.0.0.3");
			DataGridView table = Find(2);

			Assert.Equal(2, table.Rows.Count);
			Assert.Equal("Firmware", table.Columns[6].HeaderText);
			DataGridViewRow complete = Row(table, "00:1E:C0:11:22:33");
			Assert.Equal(new[] { "WattsOn-Mark II", "Switchboard 1", "Ethernet", "Static", "127.0.0.2", "00:1E:C0:11:22:33", "v1.23" }, complete.Cells.Cast<DataGridViewCell>().Select(c => c.Value));
			Assert.Equal("", complete.ErrorText);
			Assert.Equal(new[] { "Plant Floor", "Office" }, ((FinderForm.FinderTableEntry)complete.Tag).WifiScanResults.Select(w => w.SSID));
			DataGridViewRow incomplete = Row(table, "00:1E:C0:44:55:66");
			Assert.Equal(new[] { "WattsOn-Mark II", "Switchboard 2", "Wi-Fi", "DHCP", "127.0.0.3", "00:1E:C0:44:55:66", "v1.20" }, incomplete.Cells.Cast<DataGridViewCell>().Select(c => c.Value));
			Assert.Equal("Invalid response received", incomplete.ErrorText);
			Assert.Equal(FinderForm.FinderTableEntry.UNKNOWN, ((FinderForm.FinderTableEntry)incomplete.Tag).SM);
		}

		[Fact]
		public void ConfigurationFromTheConfigFormIsAppliedAcknowledgedAndFoundAgain()
		{
			List<string> printed = StartDevice("device1.xml", "127.0.0.2");
			DataGridView table = Find(1);
			var entry = (FinderForm.FinderTableEntry)Row(table, "00:1E:C0:11:22:33").Tag;
			string xml;
			using (var form = new FinderConfigForm(entry))
			{
				// The ampersand and angle brackets check escaping all the way from the form,
				// through the device, back into the grid.
				form.nameTextBox.Text = "Main & <1>";
				form.ipTextBox.Text = "127.0.0.12";
				xml = form.XML;
			}
			Assert.Contains("<name>Main &amp; &lt;1&gt;</name>", xml);

			// Sent as the finder's Configure sends it: with a zero byte, to the universal broadcast.
			byte[] data = Encoding.UTF8.GetBytes(xml + "\0");
			entry.RespondingClient.UDP.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, 30139));
			// The name changes only after the device has applied the configuration and the finder
			// has received its new reply.
			Pump(() => (string)Row(table, entry.MAC).Cells[1].Value == "Main & <1>");

			Assert.Equal(new[] { "WattsOn-Mark II", "Main & <1>", "Ethernet", "Static", "127.0.0.12", "00:1E:C0:11:22:33", "v1.23" }, Row(table, entry.MAC).Cells.Cast<DataGridViewCell>().Select(c => c.Value));
			lock (printed)
				Assert.Contains(printed, l => l.StartsWith("127.0.0.2: applied "));
			var applied = new XmlDocument();
			applied.Load(Path.Combine(dir, "device1.xml"));
			Assert.Equal("Main & <1>", applied.DocumentElement["name"].InnerText);
			Assert.Equal("ethernet", applied.DocumentElement["ip"].GetAttribute("interface"));
			Assert.Equal("Plant Floor", applied.DocumentElement["wifi-ssid"].InnerText);
		}

		[Fact]
		public void CtrlNConfiguresTheSelectedRowAndTakesOutThatRowNotTheCurrentCellsRow()
		{
			StartDevice("device1.xml", "127.0.0.2");
			StartDevice("device2.xml", "127.0.0.3");
			DataGridView table = Find(2);
			FinderForm finder = api.Windows.OfType<FinderForm>().Single();
			// As after a right-click on the other row: the current cell stays where it was.
			table.CurrentCell = Row(table, "00:1E:C0:44:55:66").Cells[0];
			Row(table, "00:1E:C0:11:22:33").Selected = true;
			// Invoke returns only when the finder's key handling does, so a dialog it shows
			// modally must be completed from inside that dialog's message loop; this timer ticks
			// there, renames and clicks OK.
			var confirm = new System.Windows.Forms.Timer { Interval = 50 };
			confirm.Tick += (s, e) =>
			{
				foreach (FinderConfigForm form in Application.OpenForms.OfType<FinderConfigForm>().ToList())
				{
					form.nameTextBox.Text = "Roof";
					form.okButton.PerformClick();
				}
			};
			confirm.Start();
			typeof(FinderForm).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(finder, new object[] { new KeyEventArgs(Keys.Control | Keys.N) });
			confirm.Stop();
			Pump(() => table.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells[1].Value == "Roof"));

			// Ordering the names makes the check independent of row order: only the selected
			// device is renamed, and both rows remain.
			Assert.Equal(new[] { "Roof", "Switchboard 2" }, table.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value).OrderBy(n => n));
		}

		/// <summary>
		/// Cases in order: same MAC, same IP, equal cloud IDs, different cloud IDs, a cloud ID on
		/// one side only, and two entries whose MAC is "(Unknown)".
		/// </summary>
		[Theory]
		[InlineData("00:1E:C0:11:22:33", "127.0.0.2", null, "00:1E:C0:11:22:33", "127.0.0.9", null, true)]
		[InlineData("00:1E:C0:11:22:33", "127.0.0.2", null, "00:1E:C0:44:55:66", "127.0.0.2", null, true)]
		[InlineData("00:1E:C0:11:22:33", "127.0.0.2", "C1", "00:1E:C0:44:55:66", "127.0.0.3", "C1", true)]
		[InlineData("00:1E:C0:11:22:33", "127.0.0.2", "C1", "00:1E:C0:44:55:66", "127.0.0.3", "C2", false)]
		[InlineData("00:1E:C0:11:22:33", "127.0.0.2", "C1", "00:1E:C0:44:55:66", "127.0.0.3", null, false)]
		[InlineData("(Unknown)", "127.0.0.2", null, "(Unknown)", "127.0.0.3", null, true)]
		public void SameDeviceMatchesByMacOrIpAndOtherwiseByCloudIdsWhereBothHaveOne(string mac1, string ip1, string cloud1, string mac2, string ip2, string cloud2, bool same)
		{
			// SameDevice reads neither fields nor sockets, so a finder that never ran its constructor does.
			object finder = FormatterServices.GetUninitializedObject(typeof(FinderForm));
			// Keeps the garbage collector from ever finalizing this form whose constructor never
			// ran.
			GC.SuppressFinalize(finder);
			var e1 = new FinderForm.FinderTableEntry { MAC = mac1, IP = ip1, CloudID = cloud1 };
			var e2 = new FinderForm.FinderTableEntry { MAC = mac2, IP = ip2, CloudID = cloud2 };
			Assert.Equal(same, typeof(FinderForm).GetMethod("SameDevice", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(finder, new object[] { e1, e2 }));
		}
	}
}
