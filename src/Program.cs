/*
 * Manual check that sets a CustomNumericUpDown to zero and shows the text it displays.
 */
using System;
using System.Windows.Forms;

namespace ModbusCommanderWattsOn2Plugin {

    class Program {

        static void Main(string[] args) {
            CustomNumericUpDown nudTest = new CustomNumericUpDown();
            nudTest.Value = Decimal.Zero;
            MessageBox.Show(nudTest.Text);
        }
    }
}
