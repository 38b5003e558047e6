/*
 * Reads one record: a big-endian 32-bit timestamp, then length minus 4 data bytes. When length is
 * 4 or less, data stays null.
 */
using System.IO;

namespace ModbusCommanderWattsOn2Plugin
{
	public class LogEntry
	{
		public uint Timestamp { get; set; }

		private byte[] data;

		public LogEntry(Stream input, int length)
		{
			BinaryReader br = new BinaryReader(input);
			this.Timestamp = ((uint)br.ReadByte() << 24) | ((uint)br.ReadByte() << 16) | ((uint)br.ReadByte() << 8) | (uint)(br.ReadByte());
			if(length <= 4)
				data = null;
			else
			{
				data = new byte[length - 4];
				br.Read(data, 0, length - 4);
			}
		}
	}
}
