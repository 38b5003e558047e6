/*
 * Checks that CustomNumericUpDown shows "Auto" when its value is zero and the plain number for any
 * other value.
 */
using System;
using Xunit;

namespace ModbusCommanderWattsOn2Plugin.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void CustomNumericUpDownReadsAutoAtZeroAndItsNumberOtherwise()
		{
			using (var control = new CustomNumericUpDown())
			{
				control.Value = Decimal.Zero;
				Assert.Equal("Auto", control.Text);
				control.Value = 42;
				Assert.Equal("42", control.Text);
			}
		}
	}
}
