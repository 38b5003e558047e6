// Stand-in for the Modbus Commander host program: what a plugin assembly offers the host.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ModbusCommander.Plugins
{
	/// <summary>A device listed under its manufacturer and name, with the operations of its menu.</summary>
	public interface DevicePlugin
	{
		Bitmap Icon { get; }
		string Name { get; }
		string Manufacturer { get; }
		List<IPluginOperation> Operations { get; }
	}

	/// <summary>A menu entry; operations sort by name.</summary>
	public interface IPluginOperation : IComparable<IPluginOperation>
	{
		string Name { get; }
	}

	public class PluginOperation : IPluginOperation
	{
		public string Name { get; }
		public Action<ModbusCommanderApi, object> Action { get; }

		public PluginOperation(string name, Action<ModbusCommanderApi, object> action)
		{
			Name = name;
			Action = action;
		}

		public int CompareTo(IPluginOperation other)
		{
			return string.Compare(Name, other.Name, StringComparison.Ordinal);
		}
	}

	public class PluginOperationSeparator : IPluginOperation
	{
		public string Name => "-";

		public int CompareTo(IPluginOperation other)
		{
			return string.Compare(Name, other.Name, StringComparison.Ordinal);
		}
	}
}
