/*
 * Converts a binary log into a CSV file and names the columns from register maps embedded in the
 * assembly. The constructor stores the logging configuration, the input stream and the output
 * format. Only for AccordingToRegister does it also load the view groups of every embedded map
 * that has the fixed prefix. WriteCsv first walks the configured blocks and builds one column per
 * view or per raw register, keeping a parallel list of views. It then reads records, each a
 * two-register timestamp followed by the registers in that same column order. FindView handles the
 * lookup and ToUshortArray the big-endian decoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

using ModbusCommander;
using ModbusCommander.ViewEncoders;

namespace ModbusCommanderWattsOn2Plugin
{
	class Log
	{
		private LoggingConfiguration config;
		private Stream file;
		private List<ViewGroup> viewGroups = new List<ViewGroup>();
		private RegisterFormat format;

		public Log(LoggingConfiguration config, Stream input, RegisterFormat format = RegisterFormat.AccordingToRegister)
		{
			this.config = config;
			this.file = input;
			this.format = format;

			// With any other format viewGroups stays empty, so FindView finds nothing and every
			// register becomes a raw column.
			if (format == RegisterFormat.AccordingToRegister)
			{
				Assembly assembly = Assembly.GetAssembly(typeof(WattsOn2DevicePlugin));

				string[] resourceNames = assembly.GetManifestResourceNames();
				foreach (string resourceName in resourceNames)
				{
					if (!resourceName.StartsWith("ModbusCommanderWattsOn2Plugin.Maps.WattsOn-Mark II "))
						continue;

					using (Stream stream = assembly.GetManifestResourceStream(resourceName))
					{
						SaveFile data = SaveFile.Load(stream);

						foreach (ViewGroup viewGroup in data.Data)
							viewGroups.Add(viewGroup);
					}
				}
			}
		}

		public void WriteCsv(string filename)
		{
			FileStream fstream = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
			StreamWriter stream = new StreamWriter(fstream, Encoding.UTF8);

			stream.Write("Timestamp,");

			List<RegisterView> views = new List<RegisterView>();

			// Blocks after the last one with a nonzero address are ignored. If no block has one,
			// lastUsed stays 0 and only the first block is written.
			int lastUsed = 0;
			for(int i = config.Blocks.Count - 1; i >= 0; --i)
				if(config.Blocks[i].Address != 0)
				{
					lastUsed = i;
					break;
				}

			for(int i = 0; i <= lastUsed; ++i)
			{
				RegisterBlockDefinition block = config.Blocks[i];
				int length = block.Length;

				// A length of 0 means the length is looked up from the block's start address.
				if(length == 0)
					length = LoggingManager.FindRegisterLength(block.Address);

				int index = 0;
				while(index < length)
				{
					ushort address = (ushort)(block.Address + index);

					RegisterView v = FindView(address);
					// A register with no view, or whose view would run past the end of the block,
					// gets a raw column named by its hex address and consumes one register; a null
					// entry in views marks it. Example: a block at 0x0100 of length 3 with a
					// two-register view at 0x0100 yields the view's label, then "Register 0102".
					if(v == null || index + v.Register.Length > length)
					{
						views.Add(null);
						index++;
						stream.Write("Register " + address.ToString("X4"));
					}
					else
					{
						views.Add(v);
						index += v.Register.Length;
						if(v.Encoder is HasUnits && (v.Encoder as HasUnits).Units != "" && (v.Encoder as HasUnits).Units != null)
							stream.Write(v.Label + " (" + (v.Encoder as HasUnits).Units.Trim() + ")");
						else
							stream.Write(v.Label);
					}

					// Writes no comma after the very last column.
					if (index < length || i < lastUsed)
						stream.Write(',');
				}
			}

			stream.WriteLine();

			UnixTimestampStringViewEncoder timestampEncoder = new UnixTimestampStringViewEncoder();

			GenericViewEncoder hexEncoder;

			if (format == RegisterFormat.DecimalNumbers)
				hexEncoder = new UnsignedDecimalStringViewEncoder();
			else
				hexEncoder = new HexadecimalStringViewEncoder();

			// Starts at 2 so that temp can always hold the 4-byte timestamp.
			int maxLength = 2;
			foreach(RegisterView r in views)
			{
				if (r == null)
					continue;
				if (r.Register.Length > maxLength)
					maxLength = r.Register.Length;
			}

			byte[] temp = new byte[maxLength * 2];

			uint lastTimestamp = 0;
			int line = 1;
			while(file.Position < file.Length)
			{
				bool write = true;
				file.Read(temp, 0, 4);
				ushort[] timestamp = ToUshortArray(temp, 0, 4);

				// The two registers form one big-endian value; for example, bytes 00 01 00 02 give
				// 0x00010002.
				uint tint = ((uint)timestamp[0] << 16) | timestamp[1];

				// A record with the same timestamp as the previous one is still read in full,
				// which keeps the stream aligned on the next record, but it produces no output.
				if (tint == lastTimestamp)
				{
					Console.WriteLine("Duplicate on line " + line);
					write = false;
				}
				else
					lastTimestamp = tint;

				if (write)
				{
					string tstamp = timestampEncoder.DecodeObject(timestamp, 0, 2).ToString();
					stream.Write(tstamp + ",");
				}

				for(int i = 0; i < views.Count; ++i)
				{
					RegisterView r = views[i];

					string write_this;

					if (r != null)
					{
						GenericViewEncoder e = r.Encoder;

						// Units and scaling are removed so that each cell holds a plain number.
						// This changes the encoder objects held by the loaded views.
						if (e is FloatingPointStringViewEncoder)
						{
							FloatingPointStringViewEncoder evaluestring = e as FloatingPointStringViewEncoder;

							evaluestring.EngineeringUnits = EngineeringUnitsOption.NoScaling;
							evaluestring.DigitGrouping = DigitGroupingOption.NoDigitGrouping;
							evaluestring.Units = "";
						}
						else if (e is HasUnits)
						{
							HasUnits euhasunits = e as HasUnits;

							euhasunits.Units = "";
						}

						// Reads exactly the registers this column spanned in the header, so the
						// record layout must match the column layout built above.
						file.Read(temp, 0, r.Register.Length * 2);
						ushort[] data = ToUshortArray(temp, 0, r.Register.Length * 2);

						object val = e.DecodeObject(data, 0, r.Register.Length);

						if (val != null)
							write_this = val.ToString();
						else
							write_this = "N/A";
					}
					else
					{
						// Each raw column holds one register, shown in decimal or hex depending on
						// format.
						file.Read(temp, 0, 2);
						ushort[] data = ToUshortArray(temp, 0, 2);
						write_this = hexEncoder.DecodeObject(data, 0, 1).ToString();
					}

					if (write)
					{
						stream.Write(write_this);

						if (i < views.Count - 1)
							stream.Write(',');
					}

				}

				if (write)
				{
					stream.WriteLine();
					stream.Flush();
				}
				++line;
			}
			stream.Close();
		}

		/// <summary>
		/// Returns the first RegisterView, in load order, whose register starts at address, or null
		/// if there is none.
		/// </summary>
		public RegisterView FindView(ushort address)
		{
			foreach(ViewGroup g in viewGroups)
				foreach(View v in g.Views)
				{
					if (!(v is RegisterView))
						continue;
					RegisterView r = v as RegisterView;
					if(r.Register.Address == address)
						return r;
				}

			return null;
		}

		/// <summary>
		/// Packs bytes into big-endian 16-bit values, ceil(length/2) of them, and an odd final byte
		/// becomes a high byte. Example: AA BB CC gives 0xAABB and 0xCC00.
		/// </summary>
		public ushort[] ToUshortArray(byte[] array, int offset, int length)
		{
			ushort[] uarray = new ushort[((length - 1) / 2) + 1];

			for(int i = 0; i < uarray.Length; ++i)
			{
				int index = offset + (2 * i);

				ushort d = (ushort)(array[index] << 8);

				if(index + 1 < offset + length)
					d |= array[index + 1];

				uarray[i] = d;
			}

			return uarray;
		}
	}
}
