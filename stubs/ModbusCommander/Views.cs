// Stand-in for the Modbus Commander host program: register views and the saved view files.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using ModbusCommander.ViewEncoders;

namespace ModbusCommander
{
	[DataContract(Namespace = "")]
	[KnownType(typeof(RegisterView))]
	public class View
	{
	}

	/// <summary>One register (block) shown with a label and decoded by an encoder.</summary>
	[DataContract(Namespace = "")]
	public class RegisterView : View
	{
		[DataMember] public RegisterBlockDefinition Register { get; set; }
		[DataMember] public GenericViewEncoder Encoder { get; set; }
		[DataMember] public string Label { get; set; }
		public Point Location { get; set; }

		public RegisterView(RegisterBlockDefinition register, Point location, GenericViewEncoder encoder, string label)
		{
			Register = register;
			Location = location;
			Encoder = encoder;
			Label = label;
		}

		public virtual object UpdateData(DataBlockCollection data)
		{
			return Encoder.DecodeObject(data.GetData(Register), 0, Register.Length);
		}

		public virtual Exception GetException(DataBlockCollection data)
		{
			return data.GetException(Register);
		}

		public virtual RegisterBlockDefinition[] RequiredRegisters()
		{
			return new[] { Register };
		}
	}

	[DataContract(Namespace = "")]
	public class ViewGroup
	{
		[DataMember] public List<View> Views { get; set; } = new List<View>();
	}

	/// <summary>A saved set of view groups, read with DataContractSerializer.</summary>
	[DataContract(Namespace = "")]
	public class SaveFile
	{
		[DataMember] public List<ViewGroup> Data { get; set; }
		[DataMember] public List<RegisterBlockDefinition> OptimizationBlocks { get; set; }

		public static SaveFile Load(Stream stream)
		{
			return (SaveFile)new DataContractSerializer(typeof(SaveFile)).ReadObject(stream);
		}
	}
}
