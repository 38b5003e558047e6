/*
 * Shows several read-only grids, one per TableConfig, stacked top-down in a flow panel. Each grid
 * has one column per RegisterColumnView. RequiredRegisters gathers the register blocks of every
 * column in every table. UpdateData then decodes each column per table and rewrites some columns
 * by their label. A grid row is added the first time a text column has a non-empty value for a
 * data index. The pass then fills cells, writes the numbering columns and marks the cells of
 * failed columns. tableColumns and tableRows are keyed by the same grid objects, and a grid joins
 * the panel only once it gains rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ModbusCommander;
using ModbusCommander.ViewEncoders;

namespace ModbusCommanderWattsOn2Plugin {
	/// <summary>
	/// Pairs a name with the column views that become the columns of one grid.
	/// </summary>
	public struct TableConfig {
		public string TableName;
		public RegisterColumnView[] Columns;
		public TableConfig(string name, params RegisterColumnView[] columns) {
			TableName = name;
			Columns = columns;
		}
	}
	public class MultiTableModbusForm : ModbusForm {
		// table and column data
		private List<DataGridView> tables = new List<DataGridView>();
		/// <summary>
		/// Column views of each grid, kept in the order their grid columns were added, so a list
		/// index is also the grid column index.
		/// </summary>
		private Dictionary<DataGridView, List<RegisterColumnView>> tableColumns = new Dictionary<DataGridView, List<RegisterColumnView>>();
		/// <summary>
		/// For each grid, maps a data block index to its grid row index; rows are appended in the
		/// order indices first show data, so if block 5 appears first it maps to row 0.
		/// </summary>
		private Dictionary<DataGridView, Dictionary<int, int>> tableRows = new Dictionary<DataGridView, Dictionary<int, int>>();

		// form components
		private FlowLayoutPanel panel = new FlowLayoutPanel();

		/// <summary>
		/// Sets up the panel that stacks the tables vertically without wrapping and fills the form.
		/// </summary>
		public MultiTableModbusForm() {
			panel.FlowDirection = FlowDirection.TopDown;
			panel.WrapContents = false;
			panel.Dock = DockStyle.Fill;
			Controls.Add(panel);
			SizeChanged += MultiTableModbusForm_SizeChanged;
			Size = new Size(640, 480);
		}
		/// <summary>
		/// Builds every table but does not put it on the panel; UpdateData adds it the first time
		/// it gains rows.
		/// </summary>
		public MultiTableModbusForm(params TableConfig[] configs)
			: this() {
			for(int i = 0; i < configs.Length; i++) {
				TableConfig config = configs[i];
				DataGridView table = CreateTable();
				// Both dictionary entries must exist before AddColumn, which looks up
				// tableColumns[table] and would throw KeyNotFoundException otherwise.
				tableColumns.Add(table, new List<RegisterColumnView>(config.Columns.Length));
				tableRows.Add(table, new Dictionary<int, int>());

				// add this new table
				tables.Add(table);

				// Only the first table keeps Fill docking; later tables are docked to the bottom.
				if(i != 0) {
					table.Dock = DockStyle.Bottom;
				}

				// add columns to this table
				foreach(RegisterColumnView column in config.Columns) AddColumn(table, column);
			}
		}

		// create and initialize a table
		protected DataGridView CreateTable() {
			// Builds a read-only grid with no row headers or user-added rows, sized to its
			// content, with only a vertical scrollbar.
			DataGridView table = new DataGridView();
			table.Location = new Point(0, 0);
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
			// Uses the form's background colour as it is when the grid is created, so the grid
			// blends into the form.
			table.BackgroundColor = BackColor;
			table.ScrollBars = ScrollBars.Vertical;
			table.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;

			// always hide selection
			table.SelectionChanged += ((s, e) => table.ClearSelection());
			// Selection is cleared now and on every change, so no row ever shows as highlighted.
			table.ClearSelection();

			return table;
		}

		// resize table when window is resized
		void MultiTableModbusForm_SizeChanged(object sender, EventArgs e) {
			// Each table's columns are refitted, then its height is set to its preferred height
			// while its width is kept, so the flow panel stacks tables without spare space.
			foreach(DataGridView table in tables) {
				table.AutoResizeColumns();
				table.Size = new Size(table.Width, table.PreferredSize.Height);
			}
		}

		// add a new column for the given definition
		public void AddColumn(DataGridView table, RegisterColumnView column) {
			// keep track of all the columns
			tableColumns[table].Add(column);

			// set up a new column
			DataGridViewColumn gridColumn = new DataGridViewTextBoxColumn();
			gridColumn.HeaderText = column.Label;
			gridColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
			// The first column fills the remaining width; every later column is switched to
			// content sizing below.
			gridColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

			// Only columns after the first get alignment rules; the first column keeps the default
			// alignment.
			if(table.ColumnCount > 0) {
				gridColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
				// align units
				if(column.Label == "Units") {
					// A Units column has a right-aligned header but left-aligned values, so units
					// sit next to the right-aligned numbers of the column before.
					gridColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.BottomRight;
					gridColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
				} else
					// right align numeric values
					if(column.Encoder.GetType() != typeof(AsciiStringViewEncoder) && column.Encoder.GetType() != typeof(EnumerationStringViewEncoder)) {
					// The check compares exact encoder types, so any other encoder, including one
					// derived from the two string encoders, gets right-aligned values.
					gridColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.BottomRight;
					gridColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
				}
			}

			// add the new column
			table.Columns.Add(gridColumn);
		}

		/// <summary>
		/// Concatenates the register blocks of all columns across all tables without merging
		/// duplicates; a column that needs no registers adds nothing.
		/// </summary>
		public override IList<RegisterBlockDefinition> RequiredRegisters() {
			List<RegisterBlockDefinition> registers = new List<RegisterBlockDefinition>();
			foreach(var col in tableColumns.Values) {
				foreach(RegisterColumnView column in col) registers.AddRange(column.RequiredRegisters());
			}
			return registers;
		}

		// organize raw, encoded data and load it into the table
		public override void UpdateData(DataBlockCollection data) {
			// Any exception, such as a failed cast, stops the rest of the pass and is only
			// printed, so tables already processed keep their new values.
			try {
				foreach(var tableData in tableColumns) {
					DataGridView table = tableData.Key;
					List<RegisterColumnView> columns = tableData.Value;
					Dictionary<int, int> rows = tableRows[table];
					// gather decoded data for all columns
					List<List<object>> decoded = new List<List<object>>(columns.Count);
					List<Exception> exceptions = new List<Exception>(columns.Count);

					// Records whether this table gained rows, which decides below whether it is
					// (re)placed on the panel.
					bool newrows = false;

					// The decoded and exceptions lists are padded so that index block lines up
					// with the column index.
					for(int block = 0; block < columns.Count; ++block) {
						RegisterColumnView column = columns[block];
						// make sure our exception and decoded data lists are at least as long as the columns list
						while(exceptions.Count <= block) exceptions.Add(null);
						while(decoded.Count <= block) decoded.Add(new List<object>(0));
						// by default, there are no valid data blocks
						Exception exception = column.GetException(data);
						// A column that reports an exception gets an empty value list, so it adds
						// no rows and its cells keep their last values until the error step marks
						// them.
						if(exception != null) {
							exceptions[block] = exception;
							decoded[block] = new List<object>(0);
						} else {
							exceptions[block] = null;
							// get decoded column data
							decoded[block] = column.UpdateData(data) as List<object>;

							// interpret the voltage channel registers into their card names
							if(columns[block].Label == "Voltage Channel") {
								// Each register packs three 2-bit fields. For example, 0x39
								// (binary 111001) yields 1 → Va, 2 → Vb and 3 → Vc. The list
								// therefore triples in length, one entry per channel.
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
							} else
								// interpret the scaled value registers into their appropriate place
								if(columns[block].Label == "Scaled Value") {
								// Always yields 60 entries and uses the column two places later as
								// a selector. An entry equal to "\0" is kept; otherwise a zero
								// selector takes values[i+128] and a non-zero one takes values[i],
								// so the list needs 188 entries where a selector is zero.
								List<object> values = decoded[block];
								List<object> units = columns[block+2].UpdateData(data) as List<object>;
								List<object> replaced = new List<object>(60);
								for(int i = 0; i < 60; i++) {
									if(values[i].ToString() == "\0") replaced.Add(values[i]);
									else
									if((ushort)units[i] == 0) replaced.Add(values[i+128]); else replaced.Add(values[i]);
								}
								decoded[block] = replaced;
							} else
								// interpret the units registers into their appropriate place
								if(columns[block].Label == "Units" && block == 3) {
								List<object> values = decoded[block];
								List<object> type = columns[block + 1].UpdateData(data) as List<object>;
								List<object> replaced = new List<object>(60);
								for(int i = 0; i < 60; i++) {
									if((ushort)type[i] != 0) replaced.Add(values[i]); else replaced.Add(values[96 + i]);
								}
								decoded[block] = replaced;
							} else
								// interpret the mode registers into their names
								if(columns[block].Label == "Mode") {
								// Mode codes 0 to 3 are replaced in place by their names; any
								// other value is left as the raw number.
								for(int i = 0; i < decoded[block].Count; i++) {
									object value = decoded[block][i];
									switch((ushort)value) {
										case 0: decoded[block][i] = "Pulse"; break;
										case 1: decoded[block][i] = "0-10V"; break;
										case 2: decoded[block][i] = "4-20mA"; break;
										case 3: decoded[block][i] = "0-20mA"; break;
									}
								}
							}
						}
					}

					// trim trailing \0 characters from strings and add a table row for each new value
					for(int col = 0; col < decoded.Count; col++) {
						for(int row = 0; row < decoded[col].Count; row++) {
							// Cuts each string at its first NUL character, so "Pump\0\0x" becomes
							// "Pump" and "\0" becomes an empty string.
							while(decoded[col][row].GetType() == typeof(string) && ((string)decoded[col][row]).IndexOf('\0') >= 0) {
								decoded[col][row] = ((string)decoded[col][row]).Substring(0, ((string)decoded[col][row]).IndexOf('\0'));
							}
							// A data index gets a grid row only when a floating-point or ASCII
							// column (matched with "is", so derived encoders count) has a
							// non-empty value for it; rows are never removed, so an index stays
							// listed after its value empties.
							if(!rows.ContainsKey(row)
								&& ((columns[col].Encoder is FloatingPointStringViewEncoder && (string)decoded[col][row] != "")
								|| columns[col].Encoder is AsciiStringViewEncoder && (string)decoded[col][row] != "")) {
								newrows = true;
								// The new grid row index is the count of rows already mapped,
								// which equals the grid's row count because rows are only added
								// here; for example, block 7 seen when 3 rows exist maps to row 3.
								rows.Add(row, rows.Count);
								table.Rows.Add();
							}
						}
					}

					// fill the table with decoded data
					for(int col = 0; col < decoded.Count; col++) {
						// Values for data indices that never gained a grid row are dropped.
						for(int row = 0; row < decoded[col].Count; row++) {
							int dRow;
							if(rows.TryGetValue(row, out dRow)) {
								System.Windows.Forms.DataGridViewCell cell = table[col, dRow];
								// An empty channel name is replaced by a grey placeholder; for
								// index 4 that is "Channel 5 (2B)", since 4/3+1 = 2 and 4%3 = 1
								// gives 'B'.
								if(columns[col].Label == "Channel Name" && (string)decoded[col][row] == "") {
									decoded[col][row] = $"Channel {row + 1} ({row / 3 + 1}{(char)('A' + row % 3)})";
									cell.Style.ForeColor = Color.DarkGray;
								} else {
									cell.Style.ForeColor = Color.Black;
								}
								cell.Value = decoded[col][row];
								// Clears error text left by earlier passes; the error step below
								// sets it again for columns that still fail.
								cell.ErrorText = "";
							}
						}
					}

					// number the row headers
					for(int col = 0; col < columns.Count; col++) {
						RegisterColumnView column = columns[col];
						// Numbering columns overwrite their cells with the 1-based data index
						// whatever was decoded; card 21 is shown as "21 (VI)".
						if(column.Label == "Card #") {
							foreach(var pair in rows) {
								if(pair.Key + 1 == 21) table[col, pair.Value].Value = "21 (VI)"; else table[col, pair.Value].Value = pair.Key + 1;
							}
						} else if(column.Label == "Point #") {
							foreach(var pair in rows) {
								table[col, pair.Value].Value = pair.Key + 1;
							}
						} else if(column.Label == "Channel #") {
							foreach(var pair in rows) {
								// Index 5 shows as "6 (2C)", since 5/3+1 = 2 and 5%3 = 2 gives
								// 'C', so three channels are grouped per card.
								table[col, pair.Value].Value = $"{pair.Key + 1} ({pair.Key / 3 + 1}{((char)('A' + pair.Key % 3))})";
							}
						}
					}

					// add cell errors
					for(int i = 0; i < columns.Count; ++i) {
						Exception exception = exceptions[i];
						// Failed columns had no values filled, so each mapped cell keeps its last
						// value. That value is greyed, trimmed and padded with five spaces, and it
						// carries the message as error text. Trimming first stops the padding from
						// growing on each pass.
						if(exception != null) {
							foreach(var pair in rows) {
								DataGridViewCell cell = table[i, pair.Value];
								cell.Style.ForeColor = Color.DarkGray;
								cell.Value = Convert.ToString(cell.Value).Trim() + "     ";
								cell.ErrorText = exception.Message;
							}
						}
					}
					// Removing and re-adding the grid moves it to the end of the panel. On its
					// first rows this also puts it on the panel, so panel order follows when
					// tables last gained rows.
					if(newrows) {
						// remove it first
						if(panel.Controls.Contains(table)) panel.Controls.Remove(table);
						// add it last
						panel.Controls.Add(table);
					}
				}
			} catch(Exception e) {
				// Only the message is printed; the stack trace and the exception type are lost.
				Console.WriteLine(e.Message);
			}
		}
	}
}
