// Stand-in for the Modbus Commander host program: register blocks, poll results and writes.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ModbusCommander
{
	[DataContract(Namespace = "")]
	[KnownType(typeof(RegisterDefinition))]
	public class RegisterBlockDefinition
	{
		[DataMember] public ushort Address { get; set; }
		[DataMember] public ushort Length { get; set; }
		[DataMember] public byte FunctionCode { get; set; }

		public RegisterBlockDefinition(ushort address, ushort count, byte functionCode = 3)
		{
			Address = address;
			Length = count;
			FunctionCode = functionCode;
		}

		/// <summary>Whether the given block lies wholly inside this one.</summary>
		public bool Contains(RegisterBlockDefinition block)
		{
			return block.FunctionCode == FunctionCode && block.Address >= Address && block.Address + block.Length <= Address + Length;
		}
	}

	/// <summary>A block of one register.</summary>
	[DataContract(Namespace = "")]
	public class RegisterDefinition : RegisterBlockDefinition
	{
		public RegisterDefinition(ushort address, byte functionCode = 3) : base(address, 1, functionCode) { }
	}

	/// <summary>What one poll read: the words of each block, or the exception its read raised.</summary>
	public class DataBlockCollection
	{
		private readonly List<KeyValuePair<RegisterBlockDefinition, ushort[]>> reads = new List<KeyValuePair<RegisterBlockDefinition, ushort[]>>();
		private readonly Dictionary<RegisterBlockDefinition, Exception> exceptions = new Dictionary<RegisterBlockDefinition, Exception>();

		public void Add(RegisterBlockDefinition block, ushort[] values)
		{
			reads.Add(new KeyValuePair<RegisterBlockDefinition, ushort[]>(block, values));
		}

		public void Add(RegisterBlockDefinition block, Exception exception)
		{
			reads.Add(new KeyValuePair<RegisterBlockDefinition, ushort[]>(block, null));
			exceptions[block] = exception;
		}

		public bool ContainsData(RegisterBlockDefinition block)
		{
			return Find(block).Key != null;
		}

		/// <summary>The words of a block that lies inside a block that was read; throws the read's exception where it failed.</summary>
		public ushort[] GetData(RegisterBlockDefinition block)
		{
			var read = Find(block);
			if (read.Key == null)
				throw new InvalidOperationException("Registers " + block.Address.ToString("X4") + " to " + (block.Address + block.Length - 1).ToString("X4") + " were not read.");
			if (read.Value == null)
				throw exceptions[read.Key];
			var values = new ushort[block.Length];
			Array.Copy(read.Value, block.Address - read.Key.Address, values, 0, block.Length);
			return values;
		}

		public Exception GetException(RegisterBlockDefinition block)
		{
			var read = Find(block);
			if (read.Key == null)
				return new InvalidOperationException("Registers " + block.Address.ToString("X4") + " were not read.");
			return read.Value == null ? exceptions[read.Key] : null;
		}

		// A successful read is preferred over a failed one that also holds the block.
		private KeyValuePair<RegisterBlockDefinition, ushort[]> Find(RegisterBlockDefinition block)
		{
			var found = default(KeyValuePair<RegisterBlockDefinition, ushort[]>);
			foreach (var read in reads)
				if (read.Key.Contains(block) && (found.Key == null || found.Value == null))
					found = read;
			return found;
		}
	}

	public class RegisterWrite
	{
		public enum WriteState { Pending, Submitted, Failed }

		public RegisterBlockDefinition Definition { get; }
		public ushort[] Values { get; }
		public WriteState State { get; set; }

		public RegisterWrite(RegisterBlockDefinition definition, ushort[] values)
		{
			Definition = definition;
			Values = values;
			State = WriteState.Pending;
		}
	}

	public delegate void RegisterChangedEventHandler(object sender, RegisterWrite write);
}
