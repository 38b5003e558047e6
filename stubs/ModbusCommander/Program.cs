// Stand-in for the Modbus Commander host program: its main window and start.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ModbusCommander.Plugins;

namespace ModbusCommander
{
	/// <summary>
	/// ModbusCommander.exe PLUGIN-ASSEMBLY [REGISTER-FILE] ["Plugin Name/Operation Name"]: one menu per
	/// device plugin of the assembly, the device filled from the register file, and the named
	/// operation opened at start.
	/// </summary>
	public class MainForm : Form
	{
		private readonly ModbusCommanderApi api;
		private readonly Timer timer = new Timer();

		public MainForm(ModbusCommanderApi api, Assembly pluginAssembly)
		{
			this.api = api;
			Text = "Modbus Commander";
			Width = 640;
			Height = 120;
			var menu = new MenuStrip();
			foreach (Type type in pluginAssembly.GetTypes().Where(t => typeof(DevicePlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
			{
				var plugin = (DevicePlugin)Activator.CreateInstance(type);
				var item = new ToolStripMenuItem(plugin.Name, plugin.Icon) { ToolTipText = plugin.Manufacturer };
				foreach (IPluginOperation operation in plugin.Operations)
				{
					if (operation is PluginOperation action)
						item.DropDownItems.Add(operation.Name, null, (s, e) => action.Action(api, null));
					else
						item.DropDownItems.Add(new ToolStripSeparator());
				}
				menu.Items.Add(item);
			}
			var status = new StatusStrip();
			var statusLabel = new ToolStripStatusLabel("Not connected");
			status.Items.Add(statusLabel);
			api.StatusChanged += (s, e) => statusLabel.Text = api.Status;
			Controls.Add(status);
			Controls.Add(menu);
			MainMenuStrip = menu;
			timer.Interval = 250;
			timer.Tick += (s, e) => api.Poll();
			timer.Start();
		}

		/// <summary>Runs the operation named "Plugin Name/Operation Name".</summary>
		public void Open(string pluginAndOperation)
		{
			int slash = pluginAndOperation.IndexOf('/');
			var menu = MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(m => m.Text == pluginAndOperation.Substring(0, slash));
			menu.DropDownItems.OfType<ToolStripMenuItem>().First(m => m.Text == pluginAndOperation.Substring(slash + 1)).PerformClick();
		}

		[STAThread]
		public static void Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("Usage: ModbusCommander.exe PLUGIN-ASSEMBLY [REGISTER-FILE] [\"Plugin Name/Operation Name\"]");
				Environment.Exit(2);
			}
			Application.EnableVisualStyles();
			var api = new ModbusCommanderApi(args.Length > 1 ? Device.Load(args[1]) : new Device());
			var form = new MainForm(api, Assembly.LoadFrom(args[0]));
			if (args.Length > 2)
				form.Shown += (s, e) => form.Open(args[2]);
			Application.Run(form);
		}
	}
}
