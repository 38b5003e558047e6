/*
 * Builds the device's menu from XML map resources embedded in the assembly and opens each map as a
 * window. The Operations getter picks the manifest resources under the map prefix, takes the rest
 * of each name, without ".xml", as an operation name, sorts those names and appends a separator
 * and the network finder. Running a map operation calls OpenInternalXml with that name, which
 * rebuilds the resource name from the same prefix and suffix, loads it as a SaveFile and hands a
 * filled, locked view window to the api. The prefix in both methods must match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using ModbusCommander;
using ModbusCommander.Plugins;

namespace ModbusCommanderWattsOn2Plugin
{
	public class WattsOn2DevicePlugin : DevicePlugin
	{
		public System.Drawing.Bitmap Icon
		{
			get { return Properties.Resources.wattson2; }
		}

		public string Name
		{
			get { return "WattsOn-Mark II"; }
		}

		public string Manufacturer
		{
			get { return "Fenvatec"; }
		}

		public List<IPluginOperation> Operations
		{
			get
			{
				// Only resources named "WattsOn-Mark II " with a trailing space match.
				Assembly assembly = Assembly.GetAssembly(typeof(WattsOn2DevicePlugin));

				string[] resourceNames = assembly.GetManifestResourceNames();
				// The capacity counts every resource, so it is an upper bound on the map
				// operations added.
				List<IPluginOperation> operations = new List<IPluginOperation>(resourceNames.Length);
				foreach(string resourceName in resourceNames)
				{
					if(!resourceName.StartsWith("ModbusCommanderWattsOn2Plugin.Maps.WattsOn-Mark II "))
						continue;

					// Replace removes every occurrence, not only the ends: a resource whose name
					// ends in the prefix followed by " Basic.xml" gives "Basic".
					string operationName = resourceName.Replace("ModbusCommanderWattsOn2Plugin.Maps.WattsOn-Mark II ", "").Replace(".xml", "");
					// The caller's parameter is ignored. Each foreach iteration captures its own
					// operationName, so each entry opens its own map.
					PluginOperation operation = new PluginOperation(operationName, (api, parameter) => OpenInternalXml(operationName, api));
					operations.Add(operation);
				}

				// Sorting happens before the separator and finder are added, so those two always
				// stay last.
				operations.Sort((o1, o2) => o1.Name.CompareTo(o2.Name));

				// The finder adds itself to the api on its first tick.
				operations.Add(new PluginOperationSeparator());
				operations.Add(new PluginOperation("Network Device Finder", (api, parameter) => new FinderForm(api)));
				return operations;
			}
		}

		/// <summary>
		/// Opens the embedded "WattsOn-Mark II" map for the given operation name as a locked view; an
		/// unknown name gives a null stream.
		/// </summary>
		private void OpenInternalXml(string name, ModbusCommanderApi api)
		{
			Assembly assembly = Assembly.GetAssembly(typeof(WattsOn2DevicePlugin));

			using(Stream stream = assembly.GetManifestResourceStream("ModbusCommanderWattsOn2Plugin.Maps.WattsOn-Mark II " + name + ".xml"))
			{
				LockedViewForm window = new LockedViewForm();

				SaveFile data = SaveFile.Load(stream);

				foreach(ViewGroup viewGroup in data.Data)
					window.ViewGroups.Add(viewGroup);

				// A map file may leave out its optimisation blocks, so a null list is skipped,
				// while Data is used unchecked.
				if(data.OptimizationBlocks != null)
					foreach(RegisterBlockDefinition optimizationBlock in data.OptimizationBlocks)
						window.OptimizationBlocks.Add(optimizationBlock);

				window.Text = Name + " " + name;
				window.Changed = false;
				window.Lock();
				window.Pack(250, 100);

				// Operation and Plugin record which plugin and which map this window came from.
				window.Operation = name;
				window.Plugin = this;

				api.AddWindow(window);
			}
		}
	}
}
