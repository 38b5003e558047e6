/*
 * A table column that decodes one value per block of a RegisterColumnDefinition into a list, one
 * entry per block. DummyView is a column with no registers, no errors and no values, whose cells
 * only label-based code in a form can fill.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using ModbusCommander;
using ModbusCommander.ViewEncoders;

namespace ModbusCommanderWattsOn2Plugin {
	public class RegisterColumnView : RegisterView {
		/// <summary>
		/// Casts the base register, so reading it after a register of another type was set throws
		/// InvalidCastException.
		/// </summary>
		public new RegisterColumnDefinition Register {
			get { return (RegisterColumnDefinition)base.Register; }
			set { base.Register = value; }
		}
		/// <summary>
		/// Passes a null register and encoder, so this constructor only suits subclasses that
		/// override the data and register methods, as DummyView does.
		/// </summary>
		internal RegisterColumnView(string label)
			: base(null, new Point(0, 0), null, "Unlabeled Register") {
			Label = label;
		}
		public RegisterColumnView(string label, RegisterColumnDefinition column, GenericViewEncoder encoder)
			: base(column, new Point(0, 0), encoder, "Unlabeled Register") {
			Label = label;
		}

		public override object UpdateData(DataBlockCollection data) {
			List<object> formatted = new List<object>(Register.BlockCount);
			ushort[] raw = data.GetData(Register);
			for(int i = 0; i < Register.BlockCount; i++) {
				// Each block is decoded from its own offset; with BlockLength 4 and FieldLength 2,
				// block 3 decodes 2 registers starting at offset 12.
				object decoded = Encoder.DecodeObject(raw, i * Register.BlockLength, Register.FieldLength);
				formatted.Add(decoded);
			}
			return formatted;
		}
	}

	public class DummyView : RegisterColumnView {
		public DummyView(string label) : base(label) { }
		public override Exception GetException(DataBlockCollection data) {
			return null;
		}
		public override object UpdateData(DataBlockCollection data) {
			return new List<object>(0);
		}
		public override RegisterBlockDefinition[] RequiredRegisters() {
			return new RegisterBlockDefinition[0];
		}
	}
}
