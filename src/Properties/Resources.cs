/*
 * Each property reads the embedded PNG named after it and returns a new copy, so every access
 * decodes again and hands the caller its own bitmap; copying lets the resource stream close, which
 * a stream-backed Bitmap needs kept open.
 */
using System.Drawing;
using System.IO;

namespace ModbusCommanderWattsOn2Plugin.Properties
{
	/// <summary>
	/// The device icons, each read from its embedded image.
	/// </summary>
	internal static class Resources
	{
		internal static Bitmap ispy => Load("ispy");
		internal static Bitmap ispy2 => Load("ispy2");
		internal static Bitmap wattson => Load("wattson");
		internal static Bitmap wattson2 => Load("wattson2");
		internal static Bitmap mcm => Load("mcm");

		private static Bitmap Load(string name)
		{
			using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("ModbusCommanderWattsOn2Plugin.Properties." + name + ".png"))
			using (Bitmap image = new Bitmap(stream))
				return new Bitmap(image);
		}
	}
}
