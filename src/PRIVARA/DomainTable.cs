/*
 * Keeps the query variables in parallel lists. Each variable has a name, a root expression node, a
 * trace flag, a list of bound table names (its domains), the index of the domain currently being
 * read, and a current row. A variable is declared with AddVariable(var, node) and then bound to
 * tables with AddVariable(var, dom). Every table after the first must match the first table's
 * columns. GetVariableIterator walks the rows of all of a variable's tables in turn, and AssignRow
 * records the current row; in a non-run mode, a traced variable's row position is also shown in a
 * grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using MagicLibrary;

namespace PRIVARA
{
	public class DomainTable
	{
		/// <summary>
		/// These six lists are indexed by variable position. AddVariable(var, node) appends to all
		/// of them together, so an index from FindVariable is valid in each one.
		/// </summary>
		public List<string>		 variables;
		public List<ExpNode>	 root_nodes;
		public List<bool>		 trace_variable;
		public List<List<string>> domains;
		/// <summary>
		/// Index into domains[i] of the table whose rows are being read. It is -1 until the first
		/// domain is bound, then 0.
		/// </summary>
		public List<int>		 actual_domains;
		/// <summary>
		/// Current DataRow per variable, or null when no row is assigned; ResetRows clears them
		/// all.
		/// </summary>
		public ArrayList         rows;
		public DataSet           database;
		public RowCounter        progress;
		public List<GridWCaption> grids;
		public ExpTree.EvalMode  eval_mode;
		public VariableView		 var_view;
		public MainForm			 form;
		/// <summary>
		/// Milliseconds passed to Thread.Sleep in AssignRow; a value of 0 or less skips grid
		/// stepping entirely.
		/// </summary>
		public int				 debug_step_pause;
		public ExpTree			 tree;

		public DomainTable(DataSet dset, MainForm form, ExpTree exp_tree)
		{
			variables = new List<string>();
			root_nodes = new List<ExpNode>();
			trace_variable = new List<bool>();
			domains = new List<List<string>>();
			actual_domains = new List<int>();
			rows = new ArrayList();
			database = dset;
			progress = new RowCounter(form);
			grids = new List<GridWCaption>();
			var_view = null;
			eval_mode = ExpTree.EvalMode.RUN_MODE;
			this.form = form;
			debug_step_pause = 5;
			tree = exp_tree;
		}

		/// <summary>
		/// An unknown variable counts as in scope. A known one is checked against its root node by
		/// the tree, and is out of scope when there is no tree.
		/// </summary>
		public bool TreeCheckScope(string var, ExpNode child)
		{
			int idx = FindVariable(var);
			if (idx == -1)
				return true;

			if (tree != null && idx < root_nodes.Count)
				return tree.CheckScope(root_nodes[idx], child);

			return false;
		}

		/// <summary>
		/// Both tables must have the same column count, and the same column name and DataType at
		/// each position. The first mismatch reports an error and returns false.
		/// </summary>
		private bool CheckRelationSchema(string dom_1, string dom_2)
		{
			DataTable dt_1 = GetDTable(dom_1);
			DataTable dt_2 = GetDTable(dom_2);
			if (dt_1 == null || dt_2 == null)
				return false;
			if (dt_1.Columns.Count != dt_2.Columns.Count)
			{
				ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_INCOMPATIBLE_REL_SCHEMA, dom_1 + "' and '" + dom_2);
				return false;
			}
			for (int i = 0; i < dt_1.Columns.Count; i++)
				if (dt_1.Columns[i].ColumnName.CompareTo(dt_2.Columns[i].ColumnName) != 0 ||
					dt_1.Columns[i].DataType != dt_2.Columns[i].DataType)
				{
					ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_INCOMPATIBLE_REL_SCHEMA, dom_1 + "' and '" + dom_2);
					return false;
				}
			return true;
		}

		/// <summary>
		/// The first domain bound sets actual_domains to 0. Rebinding an existing domain returns
		/// true with no change. Any later domain must pass CheckRelationSchema against
		/// domains[idx][0], e.g. ["A"] plus a same-schema "B" gives ["A","B"]. An undeclared
		/// variable reports an error and falls through to return false.
		/// </summary>
		public bool AddVariable(string var, string dom)
		{
			int idx = this.FindVariable(var);

			if (idx == -1)
				ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_VARIABLE_VALUE_NOTASSIGNED, var);
			else
				if (domains[idx] == null)
					return false;

				else
					if (domains[idx].Count == 0)
					{
						domains[idx].Add(dom);
						actual_domains[idx] = 0;
						return true;
					}
					else
						if (domains[idx].Contains(dom) == true)
							return true;
						else if (this.CheckRelationSchema(domains[idx][0], dom))
						{
							domains[idx].Add(dom);
							return true;
						}
						else
							return false;
			return false;
		}

		/// <summary>
		/// A duplicate name is reported and nothing is appended, which keeps the parallel lists
		/// aligned.
		/// </summary>
		public void AddVariable(string var, ExpNode var_root_node)
		{
			int idx = FindVariable(var);
			if (idx != -1)
				ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_DUPLICATE_VARIABLE, var);
			else
			{
				variables.Add(var);
				root_nodes.Add(var_root_node);
				trace_variable.Add(false);
				domains.Add(new List<string>());
				actual_domains.Add(-1);
				rows.Add(null);
			}
		}

		public int FindVariable(string var)
		{
			return variables.IndexOf(var);
		}

		public List<string> GetVariableDomains(int idx)
		{
			if ((idx >= domains.Count) || (idx < 0))
				return null;
			else
				return domains[idx];
		}

		public List<string> GetVariableDomains(string var)
		{			
			int idx = this.FindVariable(var);
			if (idx == -1)
				return null;
			else
				return domains[idx];
		}

		/// <summary>
		/// Returns "" for an out-of-range index or a variable with no domain yet.
		/// </summary>
		public string GetVariableFirstDomain(int idx)
		{
			if ((idx >= domains.Count) || (idx < 0) || (domains[idx].Count == 0))
				return "";
			else
				return domains[idx][0];
		}
		public string GetVariableFirstDomain(string var)
		{			
			int idx = this.FindVariable(var);
			if ((idx == -1) || (domains[idx].Count == 0))
				return "";
			else
				return domains[idx][0];
		}

		public string GetActVariableDomain(int idx)
		{
			if ((idx >= actual_domains.Count) || (idx < 0) || (actual_domains[idx] < 0) || (actual_domains[idx] >= domains[idx].Count))
				return "";
			else
				return domains[idx][actual_domains[idx]];
		}

		/// <summary>
		/// Wraps around. With 3 domains and actual index 0, it returns domains[2]; AssignRow uses
		/// it to clear the marker left in the previous table's grid.
		/// </summary>
		public string GetPrevVariableDomain(int idx)
		{
			if ((idx >= actual_domains.Count) || (idx < 0) || (actual_domains[idx] < 0) || (actual_domains[idx] >= domains[idx].Count))
				return "";
			else
			{
				int index = actual_domains[idx] - 1;
				if (index < 0)
					return domains[idx][domains[idx].Count - 1];
				else
					return domains[idx][index];
			}
		}
		
		public string GetActVariableDomain(string var)
		{
			int idx = this.FindVariable(var);
			if ((idx >= actual_domains.Count) || (idx < 0) || (actual_domains[idx] < 0) || (actual_domains[idx] >= domains[idx].Count))
				return "";
			else
				return domains[idx][actual_domains[idx]];
		}

		public void ResetRows()
		{
			for (int i = 0; i < rows.Count; i++)
				rows[i] = null;
		}
	
		/// <summary>
		/// A single domain yields the table's plain row enumerator, which does not update
		/// actual_domains. Several domains yield a VariableIterator that chains them. A missing
		/// table reports an error and returns null.
		/// </summary>
		public IEnumerator GetVariableIterator(string var)
		{
			List<string> var_domain = this.GetVariableDomains(var);
			if ((var_domain == null) || ((var_domain != null) && (var_domain.Count == 0)))
				return null;

			int idx = 0;
			if (var_domain.Count == 1)
			{
				idx = database.Tables.IndexOf(var_domain[0]);
				if (idx != -1)
					return database.Tables[idx].Rows.GetEnumerator();
				else
				{
					ApplicationErrors.error(ApplicationErrors.ErrorName.E_DATASET_TBL_NOT_AVAILABLE, var_domain[0]);
					return null;
				}
			}

			List<IEnumerator> iters = new List<IEnumerator>();

			foreach (string d in var_domain)
			{
				idx = database.Tables.IndexOf(d);
				if (idx != -1)
					iters.Add(database.Tables[idx].Rows.GetEnumerator());
				else
				{
					ApplicationErrors.error(ApplicationErrors.ErrorName.E_DATASET_TBL_NOT_AVAILABLE, d);
					return null;
				}
			}
			return new VariableIterator(iters, this, FindVariable(var));
		}
	
		/// <summary>
		/// Sums the row counts of all domain tables; if any table is missing, the result is 0.
		/// </summary>
		public int GetVariableRowCount(string var)
		{
			List<string> var_domain = this.GetVariableDomains(var);
			if ((var_domain == null) || ((var_domain != null) && (var_domain.Count == 0)))
				return 0;

			int idx = 0;
			int rows_count = 0;

			foreach (string d in var_domain)
			{
				idx = database.Tables.IndexOf(d);
				if (idx != -1)
					rows_count += database.Tables[idx].Rows.Count;
				else
					return 0;
			}
			return rows_count;
		}
		
		/// <summary>
		/// Records iter.Current only when it is non-null and the variable exists.
		/// </summary>
		public void SetVariableRow(string var, IEnumerator iter)
		{
			int idx = FindVariable(var);
			if ((idx != -1) && (iter.Current != null))
				rows[idx] = iter.Current;
		}
		
		public DataRow GetVariableValue(string var)
		{
			int idx = FindVariable(var);
			if ((idx != -1) && (rows[idx] != null))
				return (DataRow)rows[idx];
			else
				return null;

		}
		
		/// <summary>
		/// Scans columns in order; idx is incremented only on a miss, so on a match it holds that
		/// column's position. Int32 and Double map to NUMBER, DateTime to DATE, and String to
		/// STRING; any other type stays UNDEF. A missing table or column returns -1.
		/// </summary>
		public int GetColumnNo(string dom, string col, out DataType t)
		{
			DataType r_type = DataType.UNDEF;
			bool fnd = false;
			int idx = 0;

			t = r_type;
			DataTable dt = database.Tables[dom];
			if (dt == null)
			{
				return -1;
			}

			IEnumerator  iter = dt.Columns.GetEnumerator();
			while (iter.MoveNext() && (!fnd))
			{
				if (((DataColumn)iter.Current).ColumnName.CompareTo(col) == 0)
				{
					fnd = true;
					if ((((DataColumn)iter.Current).DataType == System.Type.GetType("System.Int32")) ||
						(((DataColumn)iter.Current).DataType == System.Type.GetType("System.Double")))
					{
						r_type = DataType.NUMBER;
					}
					if (((DataColumn)iter.Current).DataType == System.Type.GetType("System.DateTime"))
					{
						r_type = DataType.DATE;
					}
					if (((DataColumn)iter.Current).DataType == System.Type.GetType("System.String"))
					{
						r_type = DataType.STRING;
					}
				}
				else
					idx++;
			}
			if (fnd)
			{
				t = r_type;
				return idx;
			}
			else
			{
				t = r_type;
				return -1;
			}
		}

		/// <summary>
		/// Like the DataType overload but returns the column's own Type; when the column is not
		/// found, t is left as Int32 and -1 is returned.
		/// </summary>
		public int GetColumnNo(string dom, string col, out Type t)
		{
			Type r_type = System.Type.GetType("System.Int32");
			bool fnd = false;
			int idx = 0;

			t = r_type;
			DataTable dt = database.Tables[dom];
			if (dt == null)
			{
				return -1;
			}

			IEnumerator  iter = dt.Columns.GetEnumerator();
			while (iter.MoveNext() && (!fnd))
			{
				if (((DataColumn)iter.Current).ColumnName.CompareTo(col) == 0)
				{
					fnd = true;
					r_type = ((DataColumn)(iter.Current)).DataType;
				}
				else
					idx++;
			}
			if (fnd)
			{
				t = r_type;
				return idx;
			}
			else
			{
				t = r_type;
				return -1;
			}
		}
		
		/// <summary>
		/// Uses the first domain because CheckRelationSchema makes every bound domain share its
		/// columns.
		/// </summary>
		public DataColumnCollection GetColumns(int idx)
		{
			string dom = GetVariableFirstDomain(idx);
			if (dom == "")
				return null;
			return database.Tables[dom].Columns;
		}

		/// <summary>
		/// Reports a missing table, but still returns the indexer's result, which is null for an
		/// unknown name.
		/// </summary>
		public DataTable GetDTable(string dom)
		{
			if (database.Tables.Contains(dom) == false)
				ApplicationErrors.error(ApplicationErrors.ErrorName.E_DATASET_TBL_NOT_AVAILABLE, dom);
			return (database.Tables[dom]);
		}

		public bool IsTraceVariable(string var)
		{
			int idx = FindVariable(var);
			return ((idx != -1) && (idx >= 0) && (idx < trace_variable.Count) && (trace_variable[idx]));
		}
		
		public bool SetTraceVariable(string var, bool istrace)
		{
			int idx = FindVariable(var);
			if (idx != -1)
			{
				trace_variable[idx] = istrace;
				return true;
			}
			return false;
		}
	
		public void ResetTraceVars()
		{
			for (int i = 0; i < trace_variable.Count; i++)
				trace_variable[i] = false;
		}
		
		/// <summary>
		/// Disposes each grid through its dDispose delegate via Control.Invoke, so the call runs on
		/// the grid's UI thread, then empties the list.
		/// </summary>
		public void ResetGrids()
		{
			for (int i = 0; i < grids.Count; i++)
			{
				if (grids[i] != null)
					grids[i].Invoke(grids[i].dDispose);
				grids[i] = null;
			}
			grids.Clear();
		}
		
		/// <summary>
		/// Matches the grid caption to the domain name case-insensitively by upper-casing both.
		/// </summary>
		public GridWCaption GetGrid(string dom)
		{
			foreach (GridWCaption g in grids)
				if ((g != null) && (g.Caption.ToUpper().CompareTo(dom.ToUpper()) == 0))
					return g;
			return null;
		}
		
		/// <summary>
		/// For each traced variable that has a current row, places its marker at that row's index
		/// in the grid of its current domain.
		/// </summary>
		public void AssignAllRowsInGrids()
		{
			string dom;
			GridWCaption gwc;

			for (int i = 0; i < variables.Count; i++)
			{
				dom = GetActVariableDomain(i);
				gwc = GetGrid(dom);
				if ((trace_variable[i] == true) && (gwc != null) && (rows[i] != null))
					gwc.Invoke(gwc.dAssignVariablePos, variables[i], GetDTable(dom).Rows.IndexOf((DataRow)rows[i]));
			}
		}

		/// <summary>
		/// The row is stored in every mode; RUN_MODE returns right after. Otherwise the result is
		/// true only for a traced variable whose current domain has a grid. When the row is the
		/// first of its table, the marker is first removed (-1) from the previous domain's grid,
		/// then moved, then the thread sleeps so the step is visible.
		/// </summary>
		public bool AssignRow(int var, DataRow row)
		{		
			rows[var] = row;

			if (eval_mode == ExpTree.EvalMode.RUN_MODE)
				return true;

			string dom = GetActVariableDomain(var);
			GridWCaption gwc = GetGrid(dom);
			
			if ((trace_variable[var] == true) && (gwc != null))
			{
				if (debug_step_pause > 0)
				{
					int row_pos = GetDTable(dom).Rows.IndexOf(row);
					if (row_pos == 0)
					{
						GridWCaption pgwc = GetGrid(GetPrevVariableDomain(var));
						if (pgwc != null)
							pgwc.Invoke(pgwc.dAssignVariablePos, variables[var], -1);
					}
					gwc.Invoke(gwc.dAssignVariablePos, variables[var], row_pos);
					System.Threading.Thread.Sleep(debug_step_pause);
				}
				return true;
			}
			return false;
		}


		public ExpTree.EvalMode EvalMode
		{
			set
			{
				eval_mode = value;
			}
			get
			{
				return eval_mode;
			}
		}

		/// <summary>
		/// Setting a view links it back to this table and refills its tree.
		/// </summary>
		public VariableView VarView
		{
			set
			{
				var_view = value;
				if (var_view != null)
				{
					var_view.DTable = this;
					var_view.FillTree();
				}
			}
			get
			{
				return var_view;
			}
		}

		/// <summary>
		/// Chains the row enumerators of several tables into one sequence. idx selects the active
		/// enumerator and is mirrored into the parent's actual_domains, so GetActVariableDomain
		/// names the table of the current row.
		/// </summary>
		public class VariableIterator : IEnumerator
		{
			private List<IEnumerator> iterators;
			private int        idx;
			private DomainTable parentdtable;
			private int		   variable_idx;


			public VariableIterator(List<IEnumerator> iters, DomainTable dtable, int var_idx)
			{
				parentdtable = dtable;
				variable_idx = var_idx;
				idx = 0;
				if ((iters != null)&&(iters.Count>0))
				{
					iterators = iters;
					foreach (IEnumerator i in iterators)
						i.Reset();
				}
				else
					iterators = null;
			}


			/// <summary>
			/// When the active enumerator is exhausted, moves on to the next one that yields a row,
			/// skipping empty tables. For example, with tables of 2, 0 and 1 rows, after the second
			/// row idx jumps from 0 past 1 to 2 and actual_domains becomes 2. At the end it returns
			/// to table 0 and returns false.
			/// </summary>
			public bool MoveNext()
			{
				if (iterators[idx].MoveNext() == false)
				{
					idx++;
					while ((idx < iterators.Count) && (iterators[idx].MoveNext() == false))
						idx++;
					if (idx < iterators.Count)
					{
						parentdtable.actual_domains[variable_idx] = idx;
						return true;
					}
					else
					{
						idx = 0;
						parentdtable.actual_domains[variable_idx] = 0;
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Throws InvalidOperationException when idx is outside the enumerator list.
			/// </summary>
			public Object Current
			{
				get
				{
					if ((idx < 0) || (idx >=iterators.Count))
						throw (new System.InvalidOperationException());
					return iterators[idx].Current;
				}
			}

			/// <summary>
			/// Rewinds every enumerator and returns to the first table; with no enumerators it does
			/// nothing.
			/// </summary>
			public void Reset()
			{
				if (iterators == null)
					return;
				foreach (IEnumerator i in iterators)
					i.Reset();
				idx = 0;
				parentdtable.actual_domains[variable_idx] = 0;
			}
		}
	}
}
