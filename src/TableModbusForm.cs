using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using ModbusCommander;
using ModbusCommander.ViewEncoders;

namespace ModbusCommanderWattsOn2Plugin {
	public class TableModbusForm : ModbusForm {
		// table and column data
		private List<RegisterColumnView> columns = new List<RegisterColumnView>();
		/// <summary>
		/// Maps a data index to its grid row, in the order rows were first added; rows are only
		/// ever added, never removed.
		/// </summary>
		private Dictionary<int, int> rows = new Dictionary<int, int>();

		// form components
		protected DataGridView table = null;

		public TableModbusForm() {
			SizeChanged += TableModbusForm_SizeChanged;
			Size = new Size(640, 480);
		}
		public TableModbusForm(params RegisterColumnView[] columns)
			: this() {
			table = CreateTable();
			Controls.Add(table);
			foreach(RegisterColumnView column in columns) AddColumn(column);
		}

		// create and initialize a table
		protected DataGridView CreateTable() {
			DataGridView table = new DataGridView();
			table.Location = new Point(0, 0);
			table.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			table.Size = new Size(580, 600);
			table.Dock = DockStyle.Fill;
			table.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
			table.AutoSize = true;
			table.ShowEditingIcon = false;
			table.AllowUserToAddRows = false;
			table.AllowUserToDeleteRows = false;
			table.AllowUserToOrderColumns = true;
			table.AllowUserToResizeColumns = false;
			table.AllowUserToResizeRows = false;
			table.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
			table.EditMode = DataGridViewEditMode.EditProgrammatically;
			table.MultiSelect = false;
			table.ReadOnly = true;
			table.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			table.ShowRowErrors = false;
			table.StandardTab = true;
			table.RowHeadersVisible = false;
			table.BorderStyle = BorderStyle.None;
			table.BackgroundColor = BackColor;
			table.ScrollBars = ScrollBars.Vertical;
			table.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;

			// always hide selection
			table.SelectionChanged += ((s, e) => table.ClearSelection());
			table.ClearSelection();
			table.CellPainting += Table_CellPainting;

			return table;
		}

		// resize table when window is resized
		void TableModbusForm_SizeChanged(object sender, EventArgs e) {
			if(table != null) table.AutoResizeColumns();
		}

		// disabled sorting, but still have sorting arrows drawn
		void Table_CellPainting(object sender, DataGridViewCellPaintingEventArgs e) {
			// Header cells only, which have row index -1; content cells keep default painting.
			if(e.RowIndex == -1) {
				e.PaintBackground(e.CellBounds, false);
				e.Paint(e.CellBounds, DataGridViewPaintParts.ContentForeground);

				if(table.SortedColumn?.Index == e.ColumnIndex) {
					VisualStyleElement upArrow = (table.SortOrder == SortOrder.Ascending) ? VisualStyleElement.Header.SortArrow.SortedUp : VisualStyleElement.Header.SortArrow.SortedDown;
					VisualStyleRenderer renderer = new VisualStyleRenderer(upArrow);
					Size arrowSize = renderer.GetPartSize(e.Graphics, ThemeSizeType.Draw);
					renderer.DrawBackground(e.Graphics, new Rectangle(e.CellBounds.Right - arrowSize.Width, e.CellBounds.Top, arrowSize.Width, e.CellBounds.Height));
				}

				// Marks the header as painted so the default header drawing does not run over the
				// arrow drawn here.
				e.Handled = true;
			}
		}

		// add a new column for the given definition
		public void AddColumn(RegisterColumnView column) {
			// keep track of all the columns
			columns.Add(column);

			// set up a new column
			DataGridViewColumn gridColumn = new DataGridViewTextBoxColumn();
			gridColumn.HeaderText = column.Label;
			gridColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
			gridColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

			// The first column fills the remaining width and keeps default alignment; later
			// columns size to their content.
			if(table.ColumnCount > 0) {
				gridColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;

				// right align numeric values
				if(column.Encoder.GetType() != typeof(AsciiStringViewEncoder)) {
					gridColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.BottomRight;
					gridColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
				}
			}

			// add the new column
			table.Columns.Add(gridColumn);
		}

		public override IList<RegisterBlockDefinition> RequiredRegisters() {
			List<RegisterBlockDefinition> registers = new List<RegisterBlockDefinition>(columns.Count);
			foreach(RegisterColumnView column in columns) registers.AddRange(column.RequiredRegisters());
			return registers;
		}

		// organize raw, encoded data and load it into the table
		public override void UpdateData(DataBlockCollection data) {
			try {
				// gather decoded data for all columns
				List<List<object>> decoded = new List<List<object>>(columns.Count);
				List<Exception> exceptions = new List<Exception>(columns.Count);
				for(int block = 0; block < columns.Count; ++block) {
					RegisterColumnView column = columns[block];
					// make sure our exception and decoded data lists are at least as long as the columns list
					while(exceptions.Count <= block) exceptions.Add(null);
					while(decoded.Count <= block) decoded.Add(new List<object>(0));
					// by default, there are no valid data blocks
					Exception exception = column.GetException(data);
					if(exception != null) {
						exceptions[block] = exception;
						decoded[block] = new List<object>(0);
					} else {
						exceptions[block] = null;
						// get decoded column data
						decoded[block] = column.UpdateData(data) as List<object>;

						// interpret the voltage channel registers into their card names
						if(columns[block].Label == "Voltage Channel") {
							List<object> values = decoded[block];
							List<object> replaced = new List<object>(values.Count * 3);
							string[] lookup = { "Disabled", "Va", "Vb", "Vc" };
							for(int i = 0; i < values.Count; i++) {
								int channelA = ((ushort)values[i] >> 0) & 3;
								int channelB = ((ushort)values[i] >> 2) & 3;
								int channelC = ((ushort)values[i] >> 4) & 3;
								replaced.Add(lookup[channelA]);
								replaced.Add(lookup[channelB]);
								replaced.Add(lookup[channelC]);
							}
							decoded[block] = replaced;
						}
					}
				}

				// trim trailing \0 characters from strings and add a table row for each new value
				for(int col = 0; col < decoded.Count; col++) {
					for(int row = 0; row < decoded[col].Count; row++) {
						// Cuts each string at its first null character, dropping padding from
						// register strings.
						while(decoded[col][row].GetType() == typeof(string) && ((string)decoded[col][row]).IndexOf('\0') >= 0) {
							decoded[col][row] = ((string)decoded[col][row]).Substring(0, ((string)decoded[col][row]).IndexOf('\0'));
						}
						// Only non-empty string values from float or ASCII encoders create rows;
						// the cast assumes those encoders yield strings.
						if(!rows.ContainsKey(row)
							&& ((columns[col].Encoder.GetType() == typeof(FloatingPointStringViewEncoder) && (string)decoded[col][row] != "")
							|| columns[col].Encoder.GetType() == typeof(AsciiStringViewEncoder) && (string)decoded[col][row] != "")) {
							// The new grid row index is the count before adding, which matches the
							// index of the row appended next.
							rows.Add(row, rows.Count);
							table.Rows.Add();
						}
					}
				}

				// fill the table with decoded data
				for(int col = 0; col < decoded.Count; col++) {
					for(int row = 0; row < decoded[col].Count; row++) {
						int dRow;
						if(rows.TryGetValue(row, out dRow)) {
							System.Windows.Forms.DataGridViewCell cell = table[col, dRow];
							if(columns[col].Label == "Channel Name" && (string)decoded[col][row] == "") {
								// Unnamed channels get a greyed default from their index: row 4
								// becomes "Channel 5 (2B)", three channels per card lettered A to
								// C.
								decoded[col][row] = $"Channel {row + 1} ({row / 3 + 1}{(char)('A' + row % 3)})";
								cell.Style.ForeColor = Color.DarkGray;
							} else {
								cell.Style.ForeColor = Color.Black;
							}
							cell.Value = decoded[col][row];
							cell.ErrorText = "";
						}
					}
				}

				// number the row headers
				for(int col = 0; col < columns.Count; col++) {
					RegisterColumnView column = columns[col];
					if(column.Label == "Card #") {
						foreach(var pair in rows) {
							// Card 21 is labelled "21 (VI)"; all other cards show their 1-based
							// number.
							if(pair.Key+1==21) table[col, pair.Value].Value = "21 (VI)"; else table[col, pair.Value].Value = pair.Key + 1;
						}
					} else if(column.Label == "Point #") {
						foreach(var pair in rows) {
							table[col, pair.Value].Value = pair.Key + 1;
						}
					} else if(column.Label == "Channel #") {
						foreach(var pair in rows) {
							// Same numbering as default channel names: index 5 shows "6 (2C)".
							table[col, pair.Value].Value = $"{pair.Key + 1} ({pair.Key / 3 + 1}{((char)('A' + pair.Key % 3))})";
						}
					}
				}

				// add cell errors
				for(int i = 0; i < columns.Count; ++i) {
					Exception exception = exceptions[i];
					if(exception != null) {
						foreach(var pair in rows) {
							DataGridViewCell cell = table[i, pair.Value];
							cell.Style.ForeColor = Color.DarkGray;
							// Trailing spaces leave room for the error icon so it does not cover
							// the text; a cell of a failed column that never held a value reads as
							// empty.
							cell.Value = Convert.ToString(cell.Value).Trim() + "     ";
							cell.ErrorText = exception.Message;
						}
					}
				}
			} catch(Exception e) {
				// Any failure ends this update after whatever cells were already written; the next
				// update starts over.
				Console.WriteLine(e.Message);
			}
		}
	}
}
