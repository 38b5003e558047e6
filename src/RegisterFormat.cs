namespace ModbusCommanderWattsOn2Plugin
{
	/// <summary>
	/// How Log writes register values: decoded as the maps define each register, or as plain
	/// decimal words.
	/// </summary>
	enum RegisterFormat
	{
		AccordingToRegister,
		DecimalNumbers
	}
}
