/*
 * Builds binary log records in memory, runs them through Log to get CSV lines, and checks headers,
 * timestamps and how words are formatted. The same class also checks how LogEntry reads one
 * record, how a display configuration holding a derived register type saves and loads, that
 * loading refuses a type that is not a register, and how byte sizes are formatted. F and Rec write
 * values big-endian, high word first. Csv turns address and count pairs into logging blocks,
 * writes the CSV to a temporary file and deletes it after reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using ModbusCommander;
using Xunit;

namespace ModbusCommanderWattsOn2Plugin.Tests
{
	/// <summary>
	/// A derived register with an extra data member, so a save and load can show that the runtime
	/// type and its added value survive.
	/// </summary>
	[DataContract(Namespace = "")]
	public class ScaledRegisterDefinition : RegisterDefinition
	{
		public ScaledRegisterDefinition(ushort address) : base(address) { }
		[DataMember] public int Scale { get; set; }
	}

	/// <summary>
	/// A data contract type unrelated to RegisterDefinition, put in place of a register type in a
	/// saved file.
	/// </summary>
	[DataContract(Namespace = "")]
	public class NotARegister { }

	public class LogTests
	{
		const uint T = 1600000000; // 2020-09-13 12:26:40 UTC

		/// <summary>
		/// Splits the float's IEEE bits into two words, high word first; 1.5f has bits 0x3FC00000
		/// and gives { 0x3FC0, 0x0000 }.
		/// </summary>
		static ushort[] F(float f)
		{
			uint u = BitConverter.ToUInt32(BitConverter.GetBytes(f), 0);
			return new[] { (ushort)(u >> 16), (ushort)u };
		}

		/// <summary>
		/// A record is a 4-byte big-endian timestamp followed by each word as two big-endian bytes,
		/// so Rec(T) with no words is exactly 4 bytes.
		/// </summary>
		static byte[] Rec(uint ts, params ushort[][] words)
		{
			var b = new List<byte> { (byte)(ts >> 24), (byte)(ts >> 16), (byte)(ts >> 8), (byte)ts };
			foreach (ushort w in words.SelectMany(x => x))
				b.AddRange(new[] { (byte)(w >> 8), (byte)w });
			return b.ToArray();
		}

		/// <summary>
		/// Each block is given as { start address, register count }. All records are joined into
		/// one stream, and the format number is cast straight to RegisterFormat.
		/// </summary>
		static string[] Csv(int format, ushort[][] blocks, params byte[][] records)
		{
			var config = new LoggingConfiguration();
			foreach (ushort[] b in blocks)
				config.Blocks.Add(new RegisterBlockDefinition(b[0], b[1]));
			string path = Path.GetTempFileName();
			try
			{
				using (var input = new MemoryStream(records.SelectMany(r => r).ToArray()))
					new Log(config, input, (RegisterFormat)format).WriteCsv(path);
				return File.ReadAllLines(path);
			}
			finally { File.Delete(path); }
		}

		[Fact]
		public void LogWritesCsvWithMapLabelsUnitsTimestampsAndHexWords()
		{
			ushort[][] blocks = { new ushort[] { 0x1100, 8 }, new ushort[] { 0x0900, 1 }, new ushort[] { 0x0602, 0 }, new ushort[] { 0, 0 }, new ushort[] { 0, 0 } };
			string[] csv = Csv(0, blocks,
				Rec(T, F(1234.5f), F(2500), F(230.5f), F(50), new ushort[] { 0xBEEF, 1, 2 }),
				Rec(T, F(9), F(9), F(9), F(9), new ushort[] { 9, 9, 9 }),
				Rec(T + 60, F(1235), F(-1500000), F(229), F(49.9f), new ushort[] { 0x00A0, 0, 7 }));
			// The second record repeats timestamp T and produces no row. The serial number joins
			// words 0x0001 and 0x0002 into 65538, and unlabelled registers print as four hex
			// digits.
			Assert.Equal(new[] {
				"Timestamp,Net Total Energy (kWh),Total Active Power (W),Voltage A-N (V),Frequency (Hz),Register 0900,Serial Number",
				"2020-09-13 12:26:40,1234.5,2500,230.5,50,0xBEEF,65538",
				"2020-09-13 12:27:40,1235,-1500000,229,49.9,0x00A0,7" }, csv);
		}

		[Theory]
		[InlineData(0, "Timestamp,Net Total Energy (kWh),Register 1102,Register 0900", "2020-09-13 12:26:40,1.5,0x1111,0x2222")]
		[InlineData(1, "Timestamp,Register 1100,Register 1101,Register 1102,Register 0900", "2020-09-13 12:26:40,16320,0,4369,8738")]
		public void LogRowsFollowTheHeaderWhereAViewOverrunsItsBlockAndInDecimalFormat(int format, string header, string row)
		{
			// Each record is one float (two words) plus two words, which matches the 3 + 1
			// registers of the blocks. In decimal format every register gets its own column, so
			// 0x3FC0 reads 16320 and 0x1111 reads 4369.
			string[] csv = Csv(format, new[] { new ushort[] { 0x1100, 3 }, new ushort[] { 0x0900, 1 } },
				Rec(T, F(1.5f), new ushort[] { 0x1111, 0x2222 }),
				Rec(T + 1, F(2), new ushort[] { 3, 4 }));
			Assert.Equal(new[] { header, row }, csv.Take(2));
			Assert.Equal(3, csv.Length);
		}

		[Fact]
		public void LogEntryReadsTimestampAndSkipsItsData()
		{
			using (var input = new MemoryStream(Rec(T, new ushort[] { 1, 2 }).Concat(Rec(T + 5)).ToArray()))
			{
				// The size passed includes the 4 timestamp bytes: the first record is 8 bytes, and
				// the second is a bare 4-byte timestamp.
				Assert.Equal(T, new LogEntry(input, 8).Timestamp);
				Assert.Equal(T + 5, new LogEntry(input, 4).Timestamp);
				// The stream ends exactly at its length, so each entry consumed its whole record
				// and nothing more.
				Assert.Equal(input.Length, input.Position);
			}
		}

		/// <summary>
		/// Saves version 3 with one Registers page holding a base register and a scaled one. The
		/// caller must delete the returned file.
		/// </summary>
		static string SavedDisplay()
		{
			string path = Path.GetTempFileName();
			DisplayConfigurationFile.Save(path, new DisplayConfigurationFile
			{
				Version = 3,
				Pages = new[] { new DisplayConfigurationFile.DisplayPageEntry { PageType = PageType.Registers,
					Registers = new RegisterDefinition[] { new RegisterDefinition(0x1100), new ScaledRegisterDefinition(0x1102) { Scale = 10 } } } }
			});
			return path;
		}

		[Fact]
		public void DisplayConfigurationSavesAndLoadsDerivedRegistersThroughFileAndStream()
		{
			string path = SavedDisplay();
			try
			{
				DisplayConfigurationFile fromStream;
				using (var stream = File.OpenRead(path))
					fromStream = DisplayConfigurationFile.Load(stream);
				// Both Load overloads, path and stream, must give the same result. The base
				// register must come back as exactly RegisterDefinition and not as the derived
				// type.
				foreach (DisplayConfigurationFile loaded in new[] { DisplayConfigurationFile.Load(path), fromStream })
				{
					Assert.Equal(3u, loaded.Version);
					RegisterDefinition[] r = loaded.Pages.Single().Registers;
					Assert.Equal(typeof(RegisterDefinition), r[0].GetType());
					Assert.Equal(0x1100, r[0].Address);
					var scaled = Assert.IsType<ScaledRegisterDefinition>(r[1]);
					Assert.Equal(0x1102, scaled.Address);
					Assert.Equal(10, scaled.Scale);
				}
			}
			finally { File.Delete(path); }
		}

		[Fact]
		public void DisplayConfigurationRefusesATypeThatIsNoRegister()
		{
			string path = SavedDisplay();
			try
			{
				// Renames the derived type in the saved text, so the file now names a contract
				// type that is no RegisterDefinition.
				File.WriteAllText(path, File.ReadAllText(path).Replace(typeof(ScaledRegisterDefinition).FullName, typeof(NotARegister).FullName));
				Assert.Throws<SerializationException>(() => DisplayConfigurationFile.Load(path));
			}
			finally { File.Delete(path); }
		}

		[Fact]
		public void ByteSizesReadInBKbMbAndGb()
		{
			// Values under 1024 show whole bytes, and larger ones show two decimals, e.g. 1536 /
			// 1024 = 1.50 KB. uint.MaxValue is one byte short of 4 GB and rounds to 4.00 GB.
			Assert.Equal(new[] { "1023 B", "1.50 KB", "2.00 MB", "1.00 GB", "4.00 GB" },
				new uint[] { 1023, 1536, 2 * 1024 * 1024, 1024 * 1024 * 1024, uint.MaxValue }.Select(n => n.ToByteSizeString()));
		}
	}
}
