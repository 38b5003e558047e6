// Stand-in for the Modbus Commander host program: the api handed to plugin operations, and the device it polls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModbusCommander.ViewControl;

namespace ModbusCommander
{
	public class SettingsFile
	{
		public enum CommunicationMode { Serial, TCP }
	}

	/// <summary>New connection settings, given as name, value, name, value ...</summary>
	public class SettingsChangedEventArgs : EventArgs
	{
		public Dictionary<string, object> Settings { get; } = new Dictionary<string, object>();

		public SettingsChangedEventArgs(params object[] namesAndValues)
		{
			for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
				Settings[(string)namesAndValues[i]] = namesAndValues[i + 1];
		}

		public override string ToString()
		{
			return string.Join(", ", Settings.Select(s => s.Key + ": " + s.Value));
		}
	}

	/// <summary>
	/// The device the host talks to: a bank of 65,536 registers, zero but where a register file sets
	/// them. It acts as a meter does for the firmware updater: 0xB001 written to 0x060A puts the
	/// bootloader status 2 into 0x0608, and 0xAA55 written to 0x0609 puts the running status 1 there.
	/// </summary>
	public class Device
	{
		public ushort[] Registers { get; } = new ushort[65536];

		/// <summary>Reads lines of "ADDRESS: WORD WORD ...", all in hex; blank lines and lines starting with # are skipped.</summary>
		public static Device Load(string path)
		{
			var device = new Device();
			foreach (string line in File.ReadAllLines(path))
			{
				if (line.Trim() == "" || line.TrimStart().StartsWith("#"))
					continue;
				string[] parts = line.Split(':');
				int address = int.Parse(parts[0].Trim(), NumberStyles.HexNumber);
				foreach (string word in parts[1].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
					device.Registers[address++] = ushort.Parse(word, NumberStyles.HexNumber);
			}
			return device;
		}

		public ushort[] Read(RegisterBlockDefinition block)
		{
			Check(block);
			var values = new ushort[block.Length];
			Array.Copy(Registers, block.Address, values, 0, block.Length);
			return values;
		}

		public void Write(RegisterBlockDefinition block, ushort[] values)
		{
			Check(block);
			Array.Copy(values, 0, Registers, block.Address, block.Length);
			if (Registers[0x060A] == 0xB001)
			{
				Registers[0x060A] = 0;
				Registers[0x0608] = 0x0002;
			}
			if (Registers[0x0609] == 0xAA55)
			{
				Registers[0x0609] = 0;
				Registers[0x0608] = 0x0001;
			}
		}

		private static void Check(RegisterBlockDefinition block)
		{
			if (block.FunctionCode != 3 && block.FunctionCode != 4)
				throw new IOException("Illegal function " + block.FunctionCode);
			if (block.Address + block.Length > 65536)
				throw new IOException("Illegal data address " + block.Address.ToString("X4") + " (" + block.Length + " registers)");
		}
	}

	/// <summary>What the host offers a plugin: its windows, its connection settings, and the polling of the device.</summary>
	public class ModbusCommanderApi
	{
		public Device Device { get; }
		public List<Form> Windows { get; } = new List<Form>();
		/// <summary>The connection settings as the main window's status bar shows them.</summary>
		public string Status { get; private set; } = "";
		public event EventHandler StatusChanged;

		private readonly Queue<KeyValuePair<DummyWritableModbusForm, RegisterWrite>> writes = new Queue<KeyValuePair<DummyWritableModbusForm, RegisterWrite>>();

		public ModbusCommanderApi(Device device)
		{
			Device = device;
		}

		public void AddWindow(Form form)
		{
			Windows.Add(form);
			form.FormClosed += (s, e) => Windows.Remove(form);
			if (form is DummyWritableModbusForm writable)
				writable.RegisterChanged += (s, write) => writes.Enqueue(new KeyValuePair<DummyWritableModbusForm, RegisterWrite>(writable, write));
			form.Show();
		}

		/// <summary>Takes new connection settings; this stand-in connects to nothing and only shows them.</summary>
		public void ReloadModbusSettings(SettingsChangedEventArgs settings)
		{
			Status = settings.ToString();
			StatusChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>One polling round: queued writes, then every window's reads, then the writes queued meanwhile.</summary>
		public void Poll()
		{
			PerformWrites();
			foreach (ModbusForm form in Windows.OfType<ModbusForm>().OrderBy(f => f.Priority ? 0 : 1).ToList())
			{
				var blocks = form.RequiredRegisters();
				if (blocks == null)
					continue;
				var data = new DataBlockCollection();
				foreach (RegisterBlockDefinition block in blocks)
				{
					try
					{
						data.Add(block, Device.Read(block));
					}
					catch (Exception e)
					{
						data.Add(block, e);
					}
				}
				form.UpdateData(data);
			}
			PerformWrites();
		}

		private void PerformWrites()
		{
			while (writes.Count > 0)
			{
				var pending = writes.Dequeue();
				try
				{
					Device.Write(pending.Value.Definition, pending.Value.Values);
					pending.Value.State = RegisterWrite.WriteState.Submitted;
				}
				catch (Exception)
				{
					pending.Value.State = RegisterWrite.WriteState.Failed;
				}
				pending.Key.UpdateData(pending.Value);
			}
		}
	}
}
