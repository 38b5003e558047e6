// Stand-in for the Modbus Commander host program: a window that writes registers.
namespace ModbusCommander.ViewControl
{
	/// <summary>The host performs each write the form raises and hands it back, marked, to UpdateData(RegisterWrite).</summary>
	public abstract class DummyWritableModbusForm : ModbusForm
	{
		public abstract void UpdateData(RegisterWrite write);
		public abstract event RegisterChangedEventHandler RegisterChanged;
	}
}
