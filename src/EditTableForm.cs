/*
 * Lets the user build a new table, or edit a copy of an existing one, before it goes into a
 * caller's DataSet. All work happens on vNewTable, which sits in a scratch DataSet and is bound to
 * the grid, so the caller's DataSet is untouched until the create/update button passes every
 * check. The tabs rename the table, add typed non-null columns and remove checked ones. On commit
 * every column becomes the primary key and the table moves into the caller's DataSet, replacing
 * the original when editing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace PRIVARA
{
	public partial class EditTableForm : Form
	{
	/// <summary>
	/// Working table that the grid and every tab act on; it is moved into vDataSet only on a
	/// successful commit.
	/// </summary>
	DataTable vNewTable;
	DataSet vDataSet;
	/// <summary>
	/// Scratch DataSet that owns vNewTable while it is edited, since a table can belong to only one
	/// DataSet at a time.
	/// </summary>
	DataSet vTmpDataSet;
	/// <summary>
	/// Enumerator over vDataSet's tables, shared by the list fill and the name checks; each of them
	/// resets it before use.
	/// </summary>
	IEnumerator vTables;
	String vEditTableName;
	/// <summary>
	/// True in edit mode; it picks the titles, the name-check exemption and whether the commit
	/// replaces or adds.
	/// </summary>
	bool vModify;
	
	/// <summary>
	/// Adds each table name from pTables that pList does not already hold exactly, and returns the
	/// last name added, or an empty string if none were new; with tables A and B and A already
	/// listed, it adds B and returns "B".
	/// </summary>
	public static String fFillTableList(ListBox pList, IEnumerator pTables) 
		{
			// The reset is needed because the shared enumerator may already be at its end from an
			// earlier pass.
			pTables.Reset();
			String tmp="";
			while(pTables.MoveNext()) 
			if (pList.FindStringExact(((DataTable)pTables.Current).TableName.ToString())==-1) 
				{pList.Items.Add(((DataTable)pTables.Current).TableName);
				tmp=((DataTable)pTables.Current).TableName.ToString();}
			return tmp;
		}	
	public EditTableForm(DataSet pDataSet)
	{
		InitializeComponent();
		
		// The new table lives in a scratch DataSet so the grid can edit it without touching the
		// caller's DataSet.
		vTmpDataSet = new DataSet();
		vDataSet = pDataSet;
		vTables = pDataSet.Tables.GetEnumerator();
	
		vNewTable = new DataTable("New_Table");
		vTmpDataSet.Tables.Add(vNewTable);
		comEditDataGridView.DataSource = vTmpDataSet.Tables[vNewTable.TableName];

		this.Text = "Add Table " + vNewTable.TableName;
		comAddTblBtn.Text = "Add Table";
		comTblNameTextBox.Text = vNewTable.TableName;
		vModify = false;
		
		fFillTableList(comAllTblsListBox,vTables);
	}

		/// <summary>
		/// Rewrites each grid header as the name plus a label for its value type; an Int32 column
		/// AGE shows "AGE (Int)", and a type outside the four mapped ones leaves empty parentheses.
		/// </summary>
		private void AddTypeToColHeaders()
		{
			String TypeS;
				foreach(DataGridViewColumn column in comEditDataGridView.Columns) 
				{
					TypeS="";
					if(column.ValueType.Equals(Type.GetType("System.Int32"))) {TypeS="Int";}
					else if(column.ValueType.Equals(Type.GetType("System.Double"))) {TypeS="Float";}
					else if(column.ValueType.Equals(Type.GetType("System.String"))) {TypeS="String";}
					else if(column.ValueType.Equals(Type.GetType("System.DateTime"))) {TypeS="Date";}
					column.HeaderText = column.Name + " (" + TypeS + ")";
				}

		}

	/// <summary>
	/// Edit mode works on a copy of pEditTable, so cancelling leaves the original in pDataSet
	/// unchanged.
	/// </summary>
	public EditTableForm(DataSet pDataSet, DataTable pEditTable)
	{
		InitializeComponent();
		
		vTmpDataSet = new DataSet();
		vDataSet = pDataSet;
		vTables = pDataSet.Tables.GetEnumerator();
		
		vNewTable = pEditTable.Copy();
		// The key is dropped while editing so rows can be added or changed freely;
		// AssignPrimaryKey sets a new one over all columns on commit.
		vNewTable.PrimaryKey = null;
		// Every column is made non-nullable, to match the columns that fInsertColumn adds.
		foreach (DataColumn column in vNewTable.Columns) 
			{column.AllowDBNull = false;}
		vTmpDataSet.Tables.Add(vNewTable);
		comEditDataGridView.DataSource = vTmpDataSet.Tables[vNewTable.TableName];
			
		Text = "Edit Table " + vNewTable.TableName;
		comAddTblBtn.Text = "Update Table";
		vModify = true;
		vEditTableName = pEditTable.TableName;
		comTblNameTextBox.Text = vNewTable.TableName;

		fFillTableList(comAllTblsListBox,vTables);	
		AddTypeToColHeaders();
	}
	/// <summary>
	/// Builds a non-nullable column of the type chosen by a DataTypes code and adds it to pToTable;
	/// an unknown code leaves the column's default string type.
	/// </summary>
	public void fInsertColumn(String pColName, int pColType, DataTable pToTable)
	{
		DataColumn column = new DataColumn();

		column.ColumnName = pColName; 
		switch (pColType)
		{
			case DataTypes.INT: column.DataType = Type.GetType("System.Int32"); 
			break;
			case DataTypes.FLOAT: column.DataType = Type.GetType("System.Double"); 
			break;
			case DataTypes.STRING: column.DataType = Type.GetType("System.String"); 
			break;
			case DataTypes.DATE: column.DataType = Type.GetType("System.DateTime"); 
			break;

		}
			
		column.AllowDBNull = false;	
		pToTable.Columns.Add(column);
		AddTypeToColHeaders();
	}
	/// <summary>
	/// Makes every column part of the primary key, so a row counts as a duplicate only when all its
	/// values match another row's; setting the key while such duplicates exist throws, and the
	/// commit handler reports that.
	/// </summary>
	private void AssignPrimaryKey(DataTable pToTable)
	{
		DataColumn[] keys =new DataColumn[pToTable.Columns.Count];
		
		for (int i=0; i<pToTable.Columns.Count;i++) keys[i]=pToTable.Columns[i];
		pToTable.PrimaryKey = keys;
	}

	void comAddColBtn_Click(object sender, System.EventArgs e)
	{
	IEnumerator loopColumn;
	loopColumn = vNewTable.Columns.GetEnumerator();

	if (comColNameTextBox.Text == "")
		{
			MessageBox.Show("Enter correct value for Column Name!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			comColNameTextBox.Focus();
			return;
		}
	if(comColTypeCombo.SelectedIndex==-1)
		{
			MessageBox.Show("Select value for Column Type!", "Error", MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
			comColTypeCombo.Focus();
			return;
		}

	// Column names are stored upper-cased, so the typed name is upper-cased before the comparison;
	// typing "age" clashes with an existing AGE.
	while (loopColumn.MoveNext())
	{
	if(((DataColumn)loopColumn.Current).	ColumnName==comColNameTextBox.Text.ToUpper())
			{
				MessageBox.Show("Enter unique value for Column Name!", "Error", MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
				comColNameTextBox.Clear();
				comColNameTextBox.Focus();
				return;
			}
	}	
		try
		{
			// The combo lists DATE, FLOAT, INT and STRING in that order, so index plus one gives
			// the DataTypes code: FLOAT at index 1 becomes 2.
			fInsertColumn(comColNameTextBox.Text.ToUpper(),comColTypeCombo.SelectedIndex+1,vNewTable); 
		}  
		catch (DataException)
        {
            // Any DataException raised while adding the column is reported as a null-value error.
            MessageBox.Show("Null values are not allowed in database !", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}  
		// The inputs are cleared whether or not the add succeeded.
		comColNameTextBox.Clear();
		comColTypeCombo.SelectedIndex = -1;
	}

	/// <summary>
	/// Refreshes the page that SelectedTab reports: the name box is reloaded from the working
	/// table, the column inputs are cleared, and the delete list is rebuilt from the current
	/// columns.
	/// </summary>
	void comTabControl_Selecting(object sender, TabControlCancelEventArgs e)
	{
	IEnumerator loopColumn;
		
		if (comTabControl.SelectedTab.Name == comGeneralTabPage.Name) 
		{
			comTblNameTextBox.Text = vNewTable.TableName;
		}
		else if (comTabControl.SelectedTab.Name == comAddColTabPage.Name) 
		{
			comColNameTextBox.Clear();
			comColTypeCombo.SelectedIndex = -1;
		}
		else if (comTabControl.SelectedTab.Name == comDelColTabPage.Name) 
		{
			loopColumn = vNewTable.Columns.GetEnumerator();
			comDelChkList.Items.Clear();
			comDelChkList.CheckOnClick=true;
			while(loopColumn.MoveNext())
				{comDelChkList.Items.Add(((DataColumn)loopColumn.Current).ColumnName);
				}
	}
	}

	/// <summary>
	/// Returns false when any table in pOtherTables is named pTableName; in edit mode a name equal
	/// to pExceptTblName skips the check, so the edited table can keep its own name. The comparison
	/// is case-sensitive, which is why callers upper-case the name.
	/// </summary>
	private bool fTestUniqueTblName(String pTableName, IEnumerator pOtherTables,String pExceptTblName, bool pAllowExcepts)
	{
	pOtherTables.Reset();
	while(pOtherTables.MoveNext()) 
		{
			if(pTableName != pExceptTblName || !pAllowExcepts) 
				if(((DataTable)pOtherTables.Current).TableName==pTableName) 
					return false;
		}
		return true;
	}

	/// <summary>
	/// Renames the working table after rejecting the reserved ExpTree.output_tbl_name, an empty
	/// name, or a name another table already uses.
	/// </summary>
	void comGenApplyBtn_Click(object sender, System.EventArgs e)
	{
		if (ExpTree.output_tbl_name.CompareTo(comTblNameTextBox.Text.ToUpper())==0)
		{
			MessageBox.Show("Enter correct value for Table Name.\r\n    Value '"+ExpTree.output_tbl_name+"' is not allowed!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			comTabControl.SelectedTab = comGeneralTabPage;
			comTblNameTextBox.Clear();
			comTblNameTextBox.Focus();
			return;
		}
		if (comTblNameTextBox.Text=="")
		{
			MessageBox.Show("Enter correct value for Table Name!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			comTblNameTextBox.Focus();
			return;
		}
		if (!fTestUniqueTblName(comTblNameTextBox.Text.ToUpper(),vTables, vEditTableName,vModify))
		{
			MessageBox.Show("Enter unique value for Table Name!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			comTblNameTextBox.Clear();
			comTblNameTextBox.Focus();
			return;
		}
		// Only the working table is renamed; the caller's DataSet sees the new name on commit.
		vNewTable.TableName = comTblNameTextBox.Text.ToUpper();
	}

	/// <summary>
	/// Removes each checked column from the working table, then drops the removed names from the
	/// list.
	/// </summary>
	void comDelColsBtn_Click(object sender, System.EventArgs e)
	{
	ArrayList markedColumns = new ArrayList();
	IEnumerator loopList = comDelChkList.CheckedItems.GetEnumerator();

		while(loopList.MoveNext()) 
			if (vNewTable.Columns.Contains((String)loopList.Current)) 
				{
					vNewTable.Columns.Remove((String)loopList.Current);
					markedColumns.Add((String)loopList.Current);
				}
			
		// Items are removed in a second pass, because changing the list while its checked items
		// are being enumerated would break that enumeration.
		IEnumerator loopChkList = markedColumns.GetEnumerator();
		while (loopChkList.MoveNext()) comDelChkList.Items.Remove((String)loopChkList.Current);
	}

	/// <summary>
	/// Commits the table: it repeats the name checks, requires at least one column and no null
	/// cells, then keys the table and hands it to the caller's DataSet.
	/// </summary>
	void comAddTblBtn_Click(object sender, System.EventArgs e)
	{
		if (ExpTree.output_tbl_name.CompareTo(comTblNameTextBox.Text.ToUpper())==0)
		{
			MessageBox.Show("Enter correct value for Table Name.\r\n    Value '"+ExpTree.output_tbl_name+"' is not allowed!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			comTabControl.SelectedTab = comGeneralTabPage;
			comTblNameTextBox.Clear();
			comTblNameTextBox.Focus();
			return;
		}
	if (comTblNameTextBox.Text=="")
		{
			MessageBox.Show("Enter correct value for Table Name!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			comTabControl.SelectedTab = comGeneralTabPage;
			comTblNameTextBox.Clear();
			comTblNameTextBox.Focus();
			return;
		}
	else if (!fTestUniqueTblName(comTblNameTextBox.Text.ToUpper(),vTables, vEditTableName,vModify))
		{
			MessageBox.Show("Enter unique value for Table Name!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			comTblNameTextBox.Clear();
			comTblNameTextBox.Focus();
			return;
		}
	else if(vNewTable.Columns.Count==0)
		{
			MessageBox.Show("Tables without columns are not allowed in database !", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			comTabControl.SelectedTab = comAddColTabPage;
			return;
		}
		// Cells are checked one by one because the primary key set next cannot hold nulls.
		foreach(DataColumn column in vNewTable.Columns) 
			foreach(DataRow row in vNewTable.Rows) 
				if(row.IsNull(column)) 
				{
					MessageBox.Show("Null values are not allowed in database !", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return;
				}
		try 
		{
			// The key is set first, so if duplicate rows make it throw, the table is still in the
			// scratch DataSet and the user can fix the rows.
			AssignPrimaryKey(vNewTable);
			vNewTable.TableName = comTblNameTextBox.Text.ToUpper();
			
			if (!vModify) 
				{
					// The table leaves vTmpDataSet first, since adding a table that still belongs
					// to another DataSet throws.
					vTmpDataSet.Tables.Remove(vNewTable);
				 	vDataSet.Tables.Add(vNewTable);
					DialogResult = DialogResult.OK;
					Close();	
				}
			else if (!vNewTable.Equals(vDataSet.Tables[vDataSet.Tables.IndexOf(vEditTableName)]))
				{
					vTmpDataSet.Tables.Remove(vNewTable);
					// The original is removed by name before the edited copy is added, so the two
					// never share the target DataSet.
					vDataSet.Tables.Remove(vEditTableName);
					vDataSet.Tables.Add(vNewTable);
					DialogResult = DialogResult.OK;
					Close();	
				}
		} 
		catch(ArgumentException)
		{
			// An ArgumentException is reported as duplicate rows, the case raised when the primary
			// key is set.
			MessageBox.Show("Only unique rows are allowed in database !", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
	}

	void eTblNameTextBox_Changed(object sender, System.EventArgs e)
	{
		// Keeps the window title in step with the typed name, upper-cased as it will be stored.
		if(vModify) Text = "Edit Table " + comTblNameTextBox.Text.ToUpper();
		else Text = "Add Table " + comTblNameTextBox.Text.ToUpper();
	}

	void comCancelBtn_Click(object sender, System.EventArgs e)
	{
		// Setting DialogResult on a modal form closes it with Cancel.
		DialogResult = DialogResult.Cancel;
	}

	/// <summary>
	/// Handling DataError replaces the grid's default error dialog: a rejected empty value gets the
	/// null message, and any other failed conversion gets the format message.
	/// </summary>
	void eEditDataGridViewDataError(object sender, DataGridViewDataErrorEventArgs e)
	{
	if (e.Exception is	NoNullAllowedException)
		{
			MessageBox.Show("Null values are not allowed in database !", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
     		return;
		}
	else
		MessageBox.Show("Enter data value with valid type and format for current column !", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		
	}
	}
}
