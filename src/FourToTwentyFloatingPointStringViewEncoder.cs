/*
 * Decodes a 32-bit float held in two registers (high word first), showing certain NaN bit patterns
 * as fault labels. 64-bit views go to the base encoder, and 16-bit or other widths throw
 * FormatException.
 */
using ModbusCommander.ViewEncoders;
using System;

namespace ModbusCommanderWattsOn2Plugin {
    internal class FourToTwentyFloatingPointStringViewEncoder : FloatingPointStringViewEncoder {

        protected override string Decode(ushort[] values, int offset, int length) {
           
            if (length == 2) {
                ushort high = values[offset++];
                ushort low = values[offset];
                // The ushorts widen to int before shifting, so low fills the bottom 16 bits; e.g.
                // {0x3F80, 0x0000} gives 0x3F800000, which is 1.0f.
                int raw = (high << 16 | low);
                // GetBytes and ToSingle use the same byte order, so this reinterprets the raw bits
                // as a float.
                float value = BitConverter.ToSingle(BitConverter.GetBytes(raw), 0);
  
                try {
                    if (float.IsNaN(value)) {
                        // The low 22 bits of a NaN pick the label; e.g. raw 0x7FC00003 masks to 3
                        // and returns "Fault (OC)".
                        switch (raw & 0x3FFFFF) {
                            case 2:
                                return "Fault (TF)";
                            case 3:
                                return "Fault (OC)";
                            case 4:
                                return "Fault (SC)";
                            default:
                                return "NaN";
                        }
                    }
                    return this.Format(value);
                } catch (Exception e) {
                    // Any exception from Format is rethrown as FormatException with the value in
                    // the message, so callers only handle one exception type.
                    throw new FormatException("Problem formatting " + value.ToString() + ": " + e.Message);
                }

            } else if (length == 4) {
                // 64-bit values are decoded by the base encoder.
                return base.Decode(values, offset, length);
            } else if (length == 1) {
                throw new FormatException("16-bit floating-point views are not supported. Try setting the field length to 32 or 64 bits.");
            } else {
                throw new FormatException("Only 32-bit and 64-bit floating point views are supported.");
            }
        }
    }
}
