/*
 * Describes a register range split into equal blocks of BlockLength registers, each holding a
 * field of FieldLength registers at its start; BlockCount divides the base Length by BlockLength,
 * so 120 registers in blocks of 2 give 60 blocks.
 */
using System;
using ModbusCommander;

namespace ModbusCommanderWattsOn2Plugin {
	public class RegisterColumnDefinition : RegisterBlockDefinition {
		public ushort FieldLength { get; set; }
		public ushort BlockLength { get; set; }
		public int BlockCount {
			get { return Length / BlockLength; }
		}
		public RegisterColumnDefinition(ushort address, ushort count, ushort fieldLength, ushort blockLength, byte functionCode = 3)
			: base(address, count, functionCode) {
			// The count must split evenly into blocks and a field must fit in its block; a block
			// length of zero makes the modulo throw DivideByZeroException.
			if(count % blockLength != 0) throw new ArgumentException($"Register count ({count}) was not a multiple of the block length ({blockLength})");
			if(fieldLength > blockLength) throw new ArgumentException($"Field length ({fieldLength}) was greater than the block length ({blockLength})");
			FieldLength = fieldLength;
			BlockLength = blockLength;
		}
	}
}
