// Stand-in for the Modbus Commander host program: the windows that the host polls.
using System.Collections.Generic;
using System.Windows.Forms;
using ModbusCommander.Plugins;

namespace ModbusCommander
{
	public abstract class ModbusForm : Form
	{
		public DevicePlugin Plugin { get; set; }
		public string Operation { get; set; }
		/// <summary>Priority windows are polled before the others.</summary>
		public bool Priority { get; set; }

		public abstract IList<RegisterBlockDefinition> RequiredRegisters();
		public abstract void UpdateData(DataBlockCollection data);
	}

	/// <summary>A window of register views, shown as label and decoded value (or its error) in a plain grid.</summary>
	public class LockedViewForm : ModbusForm
	{
		public List<ViewGroup> ViewGroups { get; } = new List<ViewGroup>();
		public List<RegisterBlockDefinition> OptimizationBlocks { get; } = new List<RegisterBlockDefinition>();
		public bool Changed { get; set; }
		public bool Locked { get; private set; }

		private readonly DataGridView grid = new DataGridView();

		public LockedViewForm()
		{
			grid.Dock = DockStyle.Fill;
			grid.ReadOnly = true;
			grid.AllowUserToAddRows = false;
			grid.RowHeadersVisible = false;
			grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			grid.Columns.Add("Label", "Register");
			grid.Columns.Add("Value", "Value");
			Controls.Add(grid);
		}

		public void Lock()
		{
			Locked = true;
		}

		/// <summary>Lays out one row per register view, at least the given size.</summary>
		public void Pack(int minimumWidth, int minimumHeight)
		{
			grid.Rows.Clear();
			foreach (RegisterView view in RegisterViews())
				grid.Rows.Add(view.Label, "");
			ClientSize = new System.Drawing.Size(System.Math.Max(minimumWidth, 400), System.Math.Max(minimumHeight, grid.ColumnHeadersHeight + grid.RowTemplate.Height * (grid.Rows.Count + 1)));
		}

		/// <summary>The optimisation blocks, which a poll reads whole, then each view's own registers.</summary>
		public override IList<RegisterBlockDefinition> RequiredRegisters()
		{
			var registers = new List<RegisterBlockDefinition>(OptimizationBlocks);
			foreach (RegisterView view in RegisterViews())
				registers.AddRange(view.RequiredRegisters());
			return registers;
		}

		public override void UpdateData(DataBlockCollection data)
		{
			int row = 0;
			foreach (RegisterView view in RegisterViews())
			{
				if (row >= grid.Rows.Count)
					grid.Rows.Add(view.Label, "");
				var exception = view.GetException(data);
				grid[1, row].Value = exception != null ? exception.Message : view.UpdateData(data)?.ToString();
				grid[1, row].ErrorText = exception != null ? exception.Message : "";
				row++;
			}
		}

		private IEnumerable<RegisterView> RegisterViews()
		{
			foreach (ViewGroup group in ViewGroups)
				foreach (View view in group.Views)
					if (view is RegisterView)
						yield return (RegisterView)view;
		}
	}

	public class FixedViewForm : LockedViewForm
	{
	}
}
