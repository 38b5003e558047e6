/*
 * Formats byte counts for display.
 */
namespace ModbusCommanderWattsOn2Plugin {
    static class Extensions {

        /// <summary>
        /// Converts a byte count into a readable size string (e.g. 0.50 GB)
        /// </summary>
        public static string ToByteSizeString(this uint length) {

            // Tiers use binary multiples; e.g. 1536 gives 1.50 KB and 1023 gives "1023 B";
            // uint.MaxValue gives "4.00 GB", so GB is the top tier reached.
            if (length >= 1024 * 1024 * 1024) {
                return (length / (1024.0 * 1024.0 * 1024.0)).ToString("0.00") + " GB";
            } else if (length >= 1024 * 1024) {
                return (length / (1024.0 * 1024.0)).ToString("0.00") + " MB";
            } else if (length >= 1024) {
                return (length / 1024.0).ToString("0.00") + " KB";
            } else {
                return length.ToString() + " B";
            }
        }
    }
}
