/*
 * Shows "Auto" in the edit box in place of 0, so zero works as an automatic setting.
 */
using ModbusCommander;
using System;
using System.Windows.Forms;

namespace ModbusCommanderWattsOn2Plugin {
    public class CustomNumericUpDown : NumericUpDown {

        public CustomNumericUpDown() {
            
        }

        /// <summary>
        /// Runs whenever the displayed text is refreshed; any nonzero Value shows with plain
        /// decimal formatting.
        /// </summary>
        protected override void UpdateEditText() {
            base.Text = this.Value == Decimal.Zero ? "Auto" : this.Value.ToString();
        }
    }
}
