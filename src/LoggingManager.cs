using ModbusCommander;

namespace ModbusCommanderWattsOn2Plugin
{
	static class LoggingManager
	{
		/// <summary>
		/// The length of the register view that the WattsOn-Mark II maps place at the address, or 1
		/// where none does.
		/// </summary>
		public static int FindRegisterLength(ushort address)
		{
			RegisterView view = new Log(new LoggingConfiguration(), null).FindView(address);
			return view == null ? 1 : view.Register.Length;
		}
	}
}
