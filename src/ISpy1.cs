/*
 * Two device plugins expose embedded XML maps in this assembly as named operations, and running
 * one opens that map as a locked view window. Both read the manifest resources of
 * WattsOn2DevicePlugin's assembly and use the part of each resource name after a fixed prefix as
 * the operation name. The first plugin's prefix is also the start of the second plugin's prefix.
 * The first plugin therefore skips the longer prefix before testing its own, otherwise the second
 * plugin's maps would appear under both. OpenInternalXml rebuilds the full resource name from the
 * operation name.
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
	public class ISpyDevicePlugin : DevicePlugin
	{
		public System.Drawing.Bitmap Icon
		{
			get { return Properties.Resources.ispy; }
		}

		public string Name
		{
			get { return "i-Spy"; }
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
					// This test must run before the shorter prefix test below, because these names
					// would pass that test too.
					if(resourceName.StartsWith("ModbusCommanderWattsOn2Plugin.Maps.i-Spy 2"))
						continue;

					if(!resourceName.StartsWith("ModbusCommanderWattsOn2Plugin.Maps.i-Spy"))
						continue;

					// The prefix and the ".xml" extension are stripped. For example, the prefix, a
					// space and "Main.xml" yield the operation "Main".
					string operationName = resourceName.Replace("ModbusCommanderWattsOn2Plugin.Maps.i-Spy ", "").Replace(".xml", "");
					// operationName is declared inside the loop, so each lambda captures its own
					// value.
					PluginOperation operation = new PluginOperation(operationName, (api, parameter) => OpenInternalXml(operationName, api));
					operations.Add(operation);
				}

				// Uses the default comparer of the operation type, whereas WattsOn1DevicePlugin
				// compares names explicitly.
				operations.Sort();
				return operations;
			}
		}

		private void OpenInternalXml(string name, ModbusCommanderApi api)
		{
			Assembly assembly = Assembly.GetAssembly(typeof(WattsOn2DevicePlugin));

			// Must use the same prefix that Operations stripped, or the resource is not found.
			using(Stream stream = assembly.GetManifestResourceStream("ModbusCommanderWattsOn2Plugin.Maps.i-Spy " + name + ".xml"))
			{
				LockedViewForm window = new LockedViewForm();

				SaveFile data = SaveFile.Load(stream);

				foreach(ViewGroup viewGroup in data.Data)
					window.ViewGroups.Add(viewGroup);

				// A map may have no optimization blocks, hence the null check before copying them.
				if(data.OptimizationBlocks != null)
					foreach(RegisterBlockDefinition optimizationBlock in data.OptimizationBlocks)
						window.OptimizationBlocks.Add(optimizationBlock);

				window.Text = Name + " " + name;
				// Cleared after the window is filled, so the freshly loaded map counts as
				// unmodified; the window is then locked and sized before the host receives it.
				window.Changed = false;
				window.Lock();
				window.Pack(250, 100);

				// Records which operation of which plugin produced this window.
				window.Operation = name;
				window.Plugin = this;

				api.AddWindow(window);
			}
		}
	}

	/// <summary>
	/// Works like ISpyDevicePlugin but covers only resources with the longer prefix; that prefix,
	/// including its trailing space, is stripped from the operation names.
	/// </summary>
	public class ISpy2DevicePlugin : DevicePlugin
	{
		public System.Drawing.Bitmap Icon
		{
			get { return Properties.Resources.ispy2; }
		}

		public string Name
		{
			get { return "i-Spy Mark II"; }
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
					// No exclusion is needed here, because this is the longer prefix.
					if(!resourceName.StartsWith("ModbusCommanderWattsOn2Plugin.Maps.i-Spy 2"))
						continue;

					string operationName = resourceName.Replace("ModbusCommanderWattsOn2Plugin.Maps.i-Spy 2 ", "").Replace(".xml", "");
					PluginOperation operation = new PluginOperation(operationName, (api, parameter) => OpenInternalXml(operationName, api));
					operations.Add(operation);
				}

				operations.Sort();
				return operations;
			}
		}

		private void OpenInternalXml(string name, ModbusCommanderApi api)
		{
			Assembly assembly = Assembly.GetAssembly(typeof(WattsOn2DevicePlugin));

			using(Stream stream = assembly.GetManifestResourceStream("ModbusCommanderWattsOn2Plugin.Maps.i-Spy 2 " + name + ".xml"))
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
