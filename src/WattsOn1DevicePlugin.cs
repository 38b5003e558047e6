/*
 * A device plugin that lists, as operations, the embedded maps whose names start with a fixed
 * prefix, each named by the rest of its resource name. Running an operation reopens that resource
 * and loads it as a SaveFile. It fills a LockedViewForm with the view groups and any optimization
 * blocks, marks it unmodified, locks and sizes it, and adds it to the host.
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
	public class WattsOn1DevicePlugin : DevicePlugin
	{
		public System.Drawing.Bitmap Icon
		{
			get { return Properties.Resources.wattson; }
		}

		public string Name
		{
			get { return "WattsOn"; }
		}

		public string Manufacturer
		{
			get { return "Fenvatec"; }
		}

		public List<IPluginOperation> Operations
		{
			get
			{
				Assembly assembly = Assembly.GetAssembly(typeof(WattsOn2DevicePlugin));

				string[] resourceNames = assembly.GetManifestResourceNames();
				List<IPluginOperation> operations = new List<IPluginOperation>(resourceNames.Length);
				foreach(string resourceName in resourceNames)
				{
					// The trailing space leaves out resources whose prefix continues with a hyphen
					// instead, such as the maps Log loads.
					if(!resourceName.StartsWith("ModbusCommanderWattsOn2Plugin.Maps.WattsOn "))
						continue;

					string operationName = resourceName.Replace("ModbusCommanderWattsOn2Plugin.Maps.WattsOn ", "").Replace(".xml", "");
					PluginOperation operation = new PluginOperation(operationName, (api, parameter) => OpenInternalXml(operationName, api));
					operations.Add(operation);
				}

				// Orders the operations by name using string.CompareTo, which is a
				// culture-sensitive comparison.
				operations.Sort((o1, o2) => o1.Name.CompareTo(o2.Name));
				return operations;
			}
		}

		private void OpenInternalXml(string name, ModbusCommanderApi api)
		{
			Assembly assembly = Assembly.GetAssembly(typeof(WattsOn2DevicePlugin));

			// Must use the same prefix that Operations stripped, or the resource is not found.
			using(Stream stream = assembly.GetManifestResourceStream("ModbusCommanderWattsOn2Plugin.Maps.WattsOn " + name + ".xml"))
			{
				LockedViewForm window = new LockedViewForm();

				SaveFile data = SaveFile.Load(stream);

				foreach(ViewGroup viewGroup in data.Data)
					window.ViewGroups.Add(viewGroup);

				if(data.OptimizationBlocks != null)
					foreach(RegisterBlockDefinition optimizationBlock in data.OptimizationBlocks)
						window.OptimizationBlocks.Add(optimizationBlock);

				window.Text = Name + " " + name;
				window.Changed = false;
				window.Lock();
				window.Pack(250, 100);

				window.Operation = name;
				window.Plugin = this;

				api.AddWindow(window);
			}
		}
	}
}
