namespace ModbusCommanderWattsOn2Plugin
{
	/// <summary>
	/// The kind of a display page.
	/// </summary>
	public enum PageType
	{
		Registers
	}
}
