// Stand-in for the Modbus Commander host program: the encoders that turn register words into values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;

namespace ModbusCommander.ViewEncoders
{
	public enum EngineeringUnitsOption { NoScaling, Automatic }

	public enum DigitGroupingOption { NoDigitGrouping }

	public interface HasUnits
	{
		string Units { get; set; }
	}

	[DataContract(Namespace = "")]
	[KnownType(typeof(FloatingPointStringViewEncoder)), KnownType(typeof(AsciiStringViewEncoder)), KnownType(typeof(EnumerationStringViewEncoder))]
	[KnownType(typeof(UnsignedShortViewEncoder)), KnownType(typeof(UnsignedDecimalStringViewEncoder)), KnownType(typeof(HexadecimalStringViewEncoder))]
	[KnownType(typeof(FixedPointStringViewEncoder)), KnownType(typeof(TwoRegisterRatioStringViewEncoder)), KnownType(typeof(UnixTimestampStringViewEncoder))]
	public abstract class GenericViewEncoder
	{
		public virtual object DecodeObject(ushort[] values, int offset, int length)
		{
			return Decode(values, offset, length);
		}

		protected abstract string Decode(ushort[] values, int offset, int length);

		/// <summary>The words from offset as one unsigned number, first word highest.</summary>
		protected static ulong Combine(ushort[] values, int offset, int length)
		{
			ulong result = 0;
			for (int i = 0; i < length; i++)
				result = result << 16 | values[offset + i];
			return result;
		}
	}

	/// <summary>32- and 64-bit IEEE floats, first register the high word.</summary>
	[DataContract(Namespace = "")]
	public class FloatingPointStringViewEncoder : GenericViewEncoder, HasUnits
	{
		[DataMember] public string Units { get; set; }
		/// <summary>Text shown for NaN; null shows "NaN".</summary>
		[DataMember] public string ShowNanAs { get; set; }
		[DataMember] public EngineeringUnitsOption EngineeringUnits { get; set; }
		[DataMember] public DigitGroupingOption DigitGrouping { get; set; }

		protected override string Decode(ushort[] values, int offset, int length)
		{
			if (length == 2)
				return Format(BitConverter.ToSingle(BitConverter.GetBytes((uint)Combine(values, offset, 2)), 0));
			if (length == 4)
				return Format(BitConverter.Int64BitsToDouble((long)Combine(values, offset, 4)));
			throw new FormatException("Only 32-bit and 64-bit floating point views are supported.");
		}

		protected string Format(double value)
		{
			if (double.IsNaN(value))
				return ShowNanAs ?? "NaN";
			string prefix = "";
			if (EngineeringUnits == EngineeringUnitsOption.Automatic)
			{
				if (Math.Abs(value) >= 1e9) { value /= 1e9; prefix = "G"; }
				else if (Math.Abs(value) >= 1e6) { value /= 1e6; prefix = "M"; }
				else if (Math.Abs(value) >= 1e3) { value /= 1e3; prefix = "k"; }
			}
			string text = value.ToString("0.###", CultureInfo.InvariantCulture);
			if (string.IsNullOrEmpty(Units) && prefix == "")
				return text;
			return text + " " + prefix + Units;
		}
	}

	/// <summary>Two characters a register, high byte first.</summary>
	[DataContract(Namespace = "")]
	public class AsciiStringViewEncoder : GenericViewEncoder
	{
		protected override string Decode(ushort[] values, int offset, int length)
		{
			var text = new StringBuilder(length * 2);
			for (int i = offset; i < offset + length; i++)
				text.Append((char)(values[i] >> 8)).Append((char)(values[i] & 0xFF));
			return text.ToString();
		}
	}

	/// <summary>The text code at the raw value's index, or the number where the list has none.</summary>
	[DataContract(Namespace = "")]
	public class EnumerationStringViewEncoder : GenericViewEncoder
	{
		[DataMember] public List<string> TextCodes { get; set; }

		protected override string Decode(ushort[] values, int offset, int length)
		{
			ushort value = values[offset];
			return TextCodes != null && value < TextCodes.Count ? TextCodes[value] : value.ToString();
		}
	}

	/// <summary>The raw register as a boxed ushort.</summary>
	[DataContract(Namespace = "")]
	public class UnsignedShortViewEncoder : GenericViewEncoder
	{
		public override object DecodeObject(ushort[] values, int offset, int length)
		{
			return values[offset];
		}

		protected override string Decode(ushort[] values, int offset, int length)
		{
			return values[offset].ToString();
		}
	}

	[DataContract(Namespace = "")]
	public class UnsignedDecimalStringViewEncoder : GenericViewEncoder, HasUnits
	{
		[DataMember] public string Units { get; set; }

		protected override string Decode(ushort[] values, int offset, int length)
		{
			string text = Combine(values, offset, length).ToString();
			return string.IsNullOrEmpty(Units) ? text : text + " " + Units;
		}
	}

	[DataContract(Namespace = "")]
	public class HexadecimalStringViewEncoder : GenericViewEncoder
	{
		protected override string Decode(ushort[] values, int offset, int length)
		{
			var text = new StringBuilder("0x");
			for (int i = offset; i < offset + length; i++)
				text.Append(values[i].ToString("X4"));
			return text.ToString();
		}
	}

	/// <summary>An unsigned number in hundredths, so 123 shows as 1.23.</summary>
	[DataContract(Namespace = "")]
	public class FixedPointStringViewEncoder : GenericViewEncoder
	{
		protected override string Decode(ushort[] values, int offset, int length)
		{
			return (Combine(values, offset, length) / 100m).ToString("F2", CultureInfo.InvariantCulture);
		}
	}

	/// <summary>Two registers shown as "a:b".</summary>
	[DataContract(Namespace = "")]
	public class TwoRegisterRatioStringViewEncoder : GenericViewEncoder
	{
		protected override string Decode(ushort[] values, int offset, int length)
		{
			if (length != 2)
				throw new FormatException("A ratio needs two registers.");
			return values[offset] + ":" + values[offset + 1];
		}
	}

	/// <summary>Two registers of seconds since 1970, shown in UTC.</summary>
	[DataContract(Namespace = "")]
	public class UnixTimestampStringViewEncoder : GenericViewEncoder
	{
		protected override string Decode(ushort[] values, int offset, int length)
		{
			if (length != 2)
				throw new FormatException("A timestamp needs two registers.");
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Combine(values, offset, 2)).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}
	}
}
