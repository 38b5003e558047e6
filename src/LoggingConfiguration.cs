/*
 * Length counts registers per record: two for the timestamp plus each block's Length, so a block
 * with Length 0 adds nothing.
 */
using System.Collections.Generic;

using ModbusCommander;

namespace ModbusCommanderWattsOn2Plugin
{
	public class LoggingConfiguration
	{
		public IList<RegisterBlockDefinition> Blocks => blocks;

		public int Length
		{
			get
			{
				int length = 2;
				for(int i = 0; i < blocks.Count; ++i)
					length += blocks[i].Length;
				return length;
			}
		}

		private List<RegisterBlockDefinition> blocks = new List<RegisterBlockDefinition>(16);
	}
}
