namespace PRIVARA
{
    partial class EditTableForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditTableForm));
            this.comTabControl = new System.Windows.Forms.TabControl();
            this.comGeneralTabPage = new System.Windows.Forms.TabPage();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.comGenApplyBtn = new System.Windows.Forms.Button();
            this.comAllTblsListBox = new System.Windows.Forms.ListBox();
            this.comTblNameLbl = new System.Windows.Forms.Label();
            this.comTblNameTextBox = new System.Windows.Forms.TextBox();
            this.comAddColTabPage = new System.Windows.Forms.TabPage();
            this.label3 = new System.Windows.Forms.Label();
            this.comAddColBtn = new System.Windows.Forms.Button();
            this.comColTypeLbl = new System.Windows.Forms.Label();
            this.comColTypeCombo = new System.Windows.Forms.ComboBox();
            this.comColNameLbl = new System.Windows.Forms.Label();
            this.comColNameTextBox = new System.Windows.Forms.TextBox();
            this.comDelColTabPage = new System.Windows.Forms.TabPage();
            this.comDelColsBtn = new System.Windows.Forms.Button();
            this.comDelColsLbl = new System.Windows.Forms.Label();
            this.comDelChkList = new System.Windows.Forms.CheckedListBox();
            this.comAddTblBtn = new System.Windows.Forms.Button();
            this.comCancelBtn = new System.Windows.Forms.Button();
            this.comEditDataGridView = new System.Windows.Forms.DataGridView();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.comTabControl.SuspendLayout();
            this.comGeneralTabPage.SuspendLayout();
            this.comAddColTabPage.SuspendLayout();
            this.comDelColTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.comEditDataGridView)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // comTabControl
            // 
            this.comTabControl.Appearance = System.Windows.Forms.TabAppearance.Buttons;
            this.comTabControl.Controls.Add(this.comGeneralTabPage);
            this.comTabControl.Controls.Add(this.comAddColTabPage);
            this.comTabControl.Controls.Add(this.comDelColTabPage);
            this.comTabControl.Location = new System.Drawing.Point(7, 7);
            this.comTabControl.Margin = new System.Windows.Forms.Padding(7);
            this.comTabControl.Name = "comTabControl";
            this.comTabControl.SelectedIndex = 0;
            this.comTabControl.Size = new System.Drawing.Size(214, 325);
            this.comTabControl.TabIndex = 1;
            this.comTabControl.Selecting += new System.Windows.Forms.TabControlCancelEventHandler(this.comTabControl_Selecting);
            // 
            // comGeneralTabPage
            // 
            this.comGeneralTabPage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comGeneralTabPage.Controls.Add(this.label2);
            this.comGeneralTabPage.Controls.Add(this.label1);
            this.comGeneralTabPage.Controls.Add(this.comGenApplyBtn);
            this.comGeneralTabPage.Controls.Add(this.comAllTblsListBox);
            this.comGeneralTabPage.Controls.Add(this.comTblNameLbl);
            this.comGeneralTabPage.Controls.Add(this.comTblNameTextBox);
            this.comGeneralTabPage.Location = new System.Drawing.Point(4, 25);
            this.comGeneralTabPage.Name = "comGeneralTabPage";
            this.comGeneralTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.comGeneralTabPage.Size = new System.Drawing.Size(206, 296);
            this.comGeneralTabPage.TabIndex = 0;
            this.comGeneralTabPage.Text = "General";
            this.comGeneralTabPage.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.label2.Location = new System.Drawing.Point(-1, 253);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(206, 42);
            this.label2.TabIndex = 6;
            this.label2.Text = "Enter unique name for table. Tables from list are currently in dataset.";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 55);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "All tables in Dataset";
            // 
            // comGenApplyBtn
            // 
            this.comGenApplyBtn.Location = new System.Drawing.Point(112, 222);
            this.comGenApplyBtn.Name = "comGenApplyBtn";
            this.comGenApplyBtn.Size = new System.Drawing.Size(75, 21);
            this.comGenApplyBtn.TabIndex = 2;
            this.comGenApplyBtn.Text = "Apply";
            this.comGenApplyBtn.UseVisualStyleBackColor = true;
            this.comGenApplyBtn.Click += new System.EventHandler(this.comGenApplyBtn_Click);
            // 
            // comAllTblsListBox
            // 
            this.comAllTblsListBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comAllTblsListBox.FormattingEnabled = true;
            this.comAllTblsListBox.Location = new System.Drawing.Point(17, 71);
            this.comAllTblsListBox.Name = "comAllTblsListBox";
            this.comAllTblsListBox.Size = new System.Drawing.Size(170, 145);
            this.comAllTblsListBox.TabIndex = 4;
            // 
            // comTblNameLbl
            // 
            this.comTblNameLbl.AutoSize = true;
            this.comTblNameLbl.Location = new System.Drawing.Point(6, 3);
            this.comTblNameLbl.Name = "comTblNameLbl";
            this.comTblNameLbl.Size = new System.Drawing.Size(65, 13);
            this.comTblNameLbl.TabIndex = 1;
            this.comTblNameLbl.Text = "Table Name";
            // 
            // comTblNameTextBox
            // 
            this.comTblNameTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comTblNameTextBox.Location = new System.Drawing.Point(17, 19);
            this.comTblNameTextBox.Name = "comTblNameTextBox";
            this.comTblNameTextBox.Size = new System.Drawing.Size(170, 20);
            this.comTblNameTextBox.TabIndex = 0;
            this.comTblNameTextBox.TextChanged += new System.EventHandler(this.eTblNameTextBox_Changed);
            // 
            // comAddColTabPage
            // 
            this.comAddColTabPage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comAddColTabPage.Controls.Add(this.label3);
            this.comAddColTabPage.Controls.Add(this.comAddColBtn);
            this.comAddColTabPage.Controls.Add(this.comColTypeLbl);
            this.comAddColTabPage.Controls.Add(this.comColTypeCombo);
            this.comAddColTabPage.Controls.Add(this.comColNameLbl);
            this.comAddColTabPage.Controls.Add(this.comColNameTextBox);
            this.comAddColTabPage.Location = new System.Drawing.Point(4, 25);
            this.comAddColTabPage.Name = "comAddColTabPage";
            this.comAddColTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.comAddColTabPage.Size = new System.Drawing.Size(206, 296);
            this.comAddColTabPage.TabIndex = 1;
            this.comAddColTabPage.Text = "Add Column";
            this.comAddColTabPage.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.label3.Location = new System.Drawing.Point(-1, 253);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(206, 42);
            this.label3.TabIndex = 5;
            this.label3.Text = "Enter unique name for new column in table.";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // comAddColBtn
            // 
            this.comAddColBtn.Location = new System.Drawing.Point(112, 98);
            this.comAddColBtn.Name = "comAddColBtn";
            this.comAddColBtn.Size = new System.Drawing.Size(75, 21);
            this.comAddColBtn.TabIndex = 4;
            this.comAddColBtn.Text = "Add Column";
            this.comAddColBtn.UseVisualStyleBackColor = true;
            this.comAddColBtn.Click += new System.EventHandler(this.comAddColBtn_Click);
            // 
            // comColTypeLbl
            // 
            this.comColTypeLbl.AutoSize = true;
            this.comColTypeLbl.Location = new System.Drawing.Point(6, 55);
            this.comColTypeLbl.Name = "comColTypeLbl";
            this.comColTypeLbl.Size = new System.Drawing.Size(69, 13);
            this.comColTypeLbl.TabIndex = 3;
            this.comColTypeLbl.Text = "Column Type";
            // 
            // comColTypeCombo
            // 
            this.comColTypeCombo.FormattingEnabled = true;
            this.comColTypeCombo.Items.AddRange(new object[] {
            "DATE",
            "FLOAT",
            "INT",
            "STRING"});
            this.comColTypeCombo.Location = new System.Drawing.Point(17, 71);
            this.comColTypeCombo.Name = "comColTypeCombo";
            this.comColTypeCombo.Size = new System.Drawing.Size(170, 21);
            this.comColTypeCombo.TabIndex = 2;
            // 
            // comColNameLbl
            // 
            this.comColNameLbl.AutoSize = true;
            this.comColNameLbl.Location = new System.Drawing.Point(6, 3);
            this.comColNameLbl.Name = "comColNameLbl";
            this.comColNameLbl.Size = new System.Drawing.Size(73, 13);
            this.comColNameLbl.TabIndex = 1;
            this.comColNameLbl.Text = "Column Name";
            // 
            // comColNameTextBox
            // 
            this.comColNameTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comColNameTextBox.Location = new System.Drawing.Point(17, 19);
            this.comColNameTextBox.Name = "comColNameTextBox";
            this.comColNameTextBox.Size = new System.Drawing.Size(170, 20);
            this.comColNameTextBox.TabIndex = 0;
            // 
            // comDelColTabPage
            // 
            this.comDelColTabPage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comDelColTabPage.Controls.Add(this.comDelColsBtn);
            this.comDelColTabPage.Controls.Add(this.comDelColsLbl);
            this.comDelColTabPage.Controls.Add(this.comDelChkList);
            this.comDelColTabPage.Location = new System.Drawing.Point(4, 25);
            this.comDelColTabPage.Name = "comDelColTabPage";
            this.comDelColTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.comDelColTabPage.Size = new System.Drawing.Size(206, 296);
            this.comDelColTabPage.TabIndex = 2;
            this.comDelColTabPage.Text = "Delete Columns";
            this.comDelColTabPage.UseVisualStyleBackColor = true;
            // 
            // comDelColsBtn
            // 
            this.comDelColsBtn.Location = new System.Drawing.Point(112, 207);
            this.comDelColsBtn.Name = "comDelColsBtn";
            this.comDelColsBtn.Size = new System.Drawing.Size(75, 21);
            this.comDelColsBtn.TabIndex = 2;
            this.comDelColsBtn.Text = "Delete";
            this.comDelColsBtn.UseVisualStyleBackColor = true;
            this.comDelColsBtn.Click += new System.EventHandler(this.comDelColsBtn_Click);
            // 
            // comDelColsLbl
            // 
            this.comDelColsLbl.AutoSize = true;
            this.comDelColsLbl.Location = new System.Drawing.Point(6, 3);
            this.comDelColsLbl.Name = "comDelColsLbl";
            this.comDelColsLbl.Size = new System.Drawing.Size(126, 13);
            this.comDelColsLbl.TabIndex = 1;
            this.comDelColsLbl.Text = "Select Columns to Delete";
            // 
            // comDelChkList
            // 
            this.comDelChkList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comDelChkList.FormattingEnabled = true;
            this.comDelChkList.Location = new System.Drawing.Point(17, 19);
            this.comDelChkList.Name = "comDelChkList";
            this.comDelChkList.Size = new System.Drawing.Size(170, 182);
            this.comDelChkList.TabIndex = 0;
            // 
            // comAddTblBtn
            // 
            this.comAddTblBtn.Location = new System.Drawing.Point(523, 7);
            this.comAddTblBtn.Name = "comAddTblBtn";
            this.comAddTblBtn.Size = new System.Drawing.Size(80, 21);
            this.comAddTblBtn.TabIndex = 2;
            this.comAddTblBtn.Text = "Create Table";
            this.comAddTblBtn.UseVisualStyleBackColor = true;
            this.comAddTblBtn.Click += new System.EventHandler(this.comAddTblBtn_Click);
            // 
            // comCancelBtn
            // 
            this.comCancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.comCancelBtn.Location = new System.Drawing.Point(609, 7);
            this.comCancelBtn.Name = "comCancelBtn";
            this.comCancelBtn.Size = new System.Drawing.Size(80, 21);
            this.comCancelBtn.TabIndex = 3;
            this.comCancelBtn.Text = "Cancel";
            this.comCancelBtn.UseVisualStyleBackColor = true;
            this.comCancelBtn.Click += new System.EventHandler(this.comCancelBtn_Click);
            // 
            // comEditDataGridView
            // 
            this.comEditDataGridView.AllowUserToResizeRows = false;
            this.comEditDataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.comEditDataGridView.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnKeystroke;
            this.comEditDataGridView.Location = new System.Drawing.Point(231, 7);
            this.comEditDataGridView.Name = "comEditDataGridView";
            this.comEditDataGridView.RowHeadersWidth = 30;
            this.comEditDataGridView.RowTemplate.Height = 17;
            this.comEditDataGridView.Size = new System.Drawing.Size(458, 321);
            this.comEditDataGridView.TabIndex = 5;
            this.comEditDataGridView.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.eEditDataGridViewDataError);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(5);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.comEditDataGridView);
            this.splitContainer1.Panel1.Controls.Add(this.comTabControl);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.comAddTblBtn);
            this.splitContainer1.Panel2.Controls.Add(this.comCancelBtn);
            this.splitContainer1.Size = new System.Drawing.Size(697, 376);
            this.splitContainer1.SplitterDistance = 338;
            this.splitContainer1.SplitterWidth = 1;
            this.splitContainer1.TabIndex = 6;
            // 
            // EditTableForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(697, 376);
            this.Controls.Add(this.splitContainer1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditTableForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "EditTableForm";
            this.comTabControl.ResumeLayout(false);
            this.comGeneralTabPage.ResumeLayout(false);
            this.comGeneralTabPage.PerformLayout();
            this.comAddColTabPage.ResumeLayout(false);
            this.comAddColTabPage.PerformLayout();
            this.comDelColTabPage.ResumeLayout(false);
            this.comDelColTabPage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.comEditDataGridView)).EndInit();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TabControl comTabControl;
		private System.Windows.Forms.TabPage comGeneralTabPage;
		private System.Windows.Forms.TabPage comAddColTabPage;
		private System.Windows.Forms.TabPage comDelColTabPage;
		private System.Windows.Forms.Label comTblNameLbl;
		private System.Windows.Forms.TextBox comTblNameTextBox;
		private System.Windows.Forms.Button comAddColBtn;
		private System.Windows.Forms.Label comColTypeLbl;
		private System.Windows.Forms.ComboBox comColTypeCombo;
		private System.Windows.Forms.Label comColNameLbl;
		private System.Windows.Forms.TextBox comColNameTextBox;
		private System.Windows.Forms.CheckedListBox comDelChkList;
		private System.Windows.Forms.Button comDelColsBtn;
		private System.Windows.Forms.Label comDelColsLbl;
		private System.Windows.Forms.Button comGenApplyBtn;
		private System.Windows.Forms.Button comAddTblBtn;
		private System.Windows.Forms.Button comCancelBtn;
		private System.Windows.Forms.ListBox comAllTblsListBox;
		private System.Windows.Forms.DataGridView comEditDataGridView;
		private System.Windows.Forms.Label label1;
        private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;

    }
}
