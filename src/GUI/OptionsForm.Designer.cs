namespace PRIVARA.GUI
{
    /// <summary>
    /// A class representing window with application options.
    /// </summary>
	partial class OptionsForm
	{
        /// <summary>
        /// Container of the designer components.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposing of window, components and ressources.
        /// </summary>
        /// <param name="disposing">Is this object beeing disposed ?</param>
        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null )
                components.Dispose();

            base.Dispose( disposing );
        }
			
		#region Windows Form Designer generated code
		
		private System.Windows.Forms.TreeView comOptsTreeView;

		private System.Windows.Forms.Button comOkBtn;

		private System.Windows.Forms.Button comCancelBtn;

		private System.Windows.Forms.SplitContainer comOptionsSplitter;

		private System.Windows.Forms.Panel comFontsPanel;

		private System.Windows.Forms.Panel comColorsPanel;

		private System.Windows.Forms.Panel comEnvPanel;

        private System.Windows.Forms.Panel comTreePanel;

        private System.Windows.Forms.Button comDefaultBtn;

		private System.Windows.Forms.Button comFontBtn;

		private System.Windows.Forms.Label comFntSampleLbl;

		private System.Windows.Forms.Label comFontLbl;

		private System.Windows.Forms.ListBox comFontsListBox;

		private System.Windows.Forms.Button comColBtn;

		private System.Windows.Forms.Label comColSampleLbl;

		private System.Windows.Forms.ListBox comColsListBox;

		private System.Windows.Forms.Label comColLbl;

        private System.Windows.Forms.Label comNHDis;

        private System.Windows.Forms.Label comNVDist;

        private System.Windows.Forms.Label comNMaxW;

        private System.Windows.Forms.Label comNMaxH;

        private System.Windows.Forms.Label comNMinW;

        private System.Windows.Forms.Label comNMinH;

        private System.Windows.Forms.Label comDimLbl;

        private System.Windows.Forms.NumericUpDown numericUpDownHorDist;

        private System.Windows.Forms.NumericUpDown numericUpDownVertD;

        private System.Windows.Forms.NumericUpDown numericUpDownMaxW;

        private System.Windows.Forms.NumericUpDown numericUpDownMaxH;

        private System.Windows.Forms.NumericUpDown numericUpDownMinW;

        private System.Windows.Forms.NumericUpDown numericUpDownMinH;

	  private System.Windows.Forms.Label comDbstepLbl;

	  private System.Windows.Forms.CheckBox checkBoxAnti;

        private System.Windows.Forms.Label comEnvLbl;

        private System.Windows.Forms.NumericUpDown numericUpDownAnimStep;

        private System.Windows.Forms.Label comDbstepMsLbl;

        private System.Windows.Forms.Label comColSample2Lbl;

        private System.Windows.Forms.Button comColBtn2;

        private System.Windows.Forms.Label label1;

        private System.Windows.Forms.Panel comImgExportPanel;

        private System.Windows.Forms.CheckBox comQTxtChkBox;

        private System.Windows.Forms.Label comQTxtLocLbl;

        private System.Windows.Forms.ComboBox comQTxtLocCombo;

		private void InitializeComponent()
		{
            System.Windows.Forms.TreeNode treeNode6 = new System.Windows.Forms.TreeNode("Fonts");
            System.Windows.Forms.TreeNode treeNode7 = new System.Windows.Forms.TreeNode("Colors");
            System.Windows.Forms.TreeNode treeNode8 = new System.Windows.Forms.TreeNode("Query tree");
            System.Windows.Forms.TreeNode treeNode9 = new System.Windows.Forms.TreeNode("Environment", new System.Windows.Forms.TreeNode[] {
            treeNode6,
            treeNode7,
            treeNode8});
            System.Windows.Forms.TreeNode treeNode10 = new System.Windows.Forms.TreeNode("Image export");
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OptionsForm));
            this.comOptsTreeView = new System.Windows.Forms.TreeView();
            this.comOkBtn = new System.Windows.Forms.Button();
            this.comCancelBtn = new System.Windows.Forms.Button();
            this.comOptionsSplitter = new System.Windows.Forms.SplitContainer();
            this.comEnvPanel = new System.Windows.Forms.Panel();
            this.numericUpDownAnimStep = new System.Windows.Forms.NumericUpDown();
            this.comDbstepMsLbl = new System.Windows.Forms.Label();
            this.comDbstepLbl = new System.Windows.Forms.Label();
            this.checkBoxAnti = new System.Windows.Forms.CheckBox();
            this.comEnvLbl = new System.Windows.Forms.Label();
            this.comTreePanel = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.comNHDis = new System.Windows.Forms.Label();
            this.comNVDist = new System.Windows.Forms.Label();
            this.comNMaxW = new System.Windows.Forms.Label();
            this.comNMaxH = new System.Windows.Forms.Label();
            this.comNMinW = new System.Windows.Forms.Label();
            this.comNMinH = new System.Windows.Forms.Label();
            this.comDimLbl = new System.Windows.Forms.Label();
            this.numericUpDownHorDist = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownVertD = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownMaxW = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownMaxH = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownMinW = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownMinH = new System.Windows.Forms.NumericUpDown();
            this.comColorsPanel = new System.Windows.Forms.Panel();
            this.comColBtn2 = new System.Windows.Forms.Button();
            this.comColSample2Lbl = new System.Windows.Forms.Label();
            this.comColBtn = new System.Windows.Forms.Button();
            this.comColSampleLbl = new System.Windows.Forms.Label();
            this.comColLbl = new System.Windows.Forms.Label();
            this.comColsListBox = new System.Windows.Forms.ListBox();
            this.comFontsPanel = new System.Windows.Forms.Panel();
            this.comFontBtn = new System.Windows.Forms.Button();
            this.comFntSampleLbl = new System.Windows.Forms.Label();
            this.comFontLbl = new System.Windows.Forms.Label();
            this.comFontsListBox = new System.Windows.Forms.ListBox();
            this.comDefaultBtn = new System.Windows.Forms.Button();
            this.comImgExportPanel = new System.Windows.Forms.Panel();
            this.comQTxtLocCombo = new System.Windows.Forms.ComboBox();
            this.comQTxtLocLbl = new System.Windows.Forms.Label();
            this.comQTxtChkBox = new System.Windows.Forms.CheckBox();
            this.comOptionsSplitter.Panel1.SuspendLayout();
            this.comOptionsSplitter.Panel2.SuspendLayout();
            this.comOptionsSplitter.SuspendLayout();
            this.comEnvPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownAnimStep)).BeginInit();
            this.comTreePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownHorDist)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownVertD)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMaxW)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMaxH)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMinW)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMinH)).BeginInit();
            this.comColorsPanel.SuspendLayout();
            this.comFontsPanel.SuspendLayout();
            this.comImgExportPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // comOptsTreeView
            // 
            this.comOptsTreeView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comOptsTreeView.Location = new System.Drawing.Point(7, 7);
            this.comOptsTreeView.Margin = new System.Windows.Forms.Padding(7);
            this.comOptsTreeView.Name = "comOptsTreeView";
            treeNode6.Name = "nEnv_Fonts";
            treeNode6.Text = "Fonts";
            treeNode7.Name = "nEnv_Colors";
            treeNode7.Text = "Colors";
            treeNode8.Name = "nEnv_QueryTree";
            treeNode8.Text = "Query tree";
            treeNode9.Name = "nEnvironment";
            treeNode9.Text = "Environment";
            treeNode10.Name = "nImage_Export";
            treeNode10.Text = "Image export";
            this.comOptsTreeView.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
            treeNode9,
            treeNode10});
            this.comOptsTreeView.Size = new System.Drawing.Size(134, 199);
            this.comOptsTreeView.TabIndex = 0;
            this.comOptsTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.eOptsTreeSelectedChanged);
            // 
            // comOkBtn
            // 
            this.comOkBtn.Location = new System.Drawing.Point(262, 6);
            this.comOkBtn.Name = "comOkBtn";
            this.comOkBtn.Size = new System.Drawing.Size(55, 20);
            this.comOkBtn.TabIndex = 1;
            this.comOkBtn.Text = "OK";
            this.comOkBtn.UseVisualStyleBackColor = true;
            this.comOkBtn.Click += new System.EventHandler(this.comOkBtn_Click);
            // 
            // comCancelBtn
            // 
            this.comCancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.comCancelBtn.Location = new System.Drawing.Point(323, 6);
            this.comCancelBtn.Name = "comCancelBtn";
            this.comCancelBtn.Size = new System.Drawing.Size(55, 20);
            this.comCancelBtn.TabIndex = 2;
            this.comCancelBtn.Text = "Cancel";
            this.comCancelBtn.UseVisualStyleBackColor = true;
            // 
            // comOptionsSplitter
            // 
            this.comOptionsSplitter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.comOptionsSplitter.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.comOptionsSplitter.IsSplitterFixed = true;
            this.comOptionsSplitter.Location = new System.Drawing.Point(0, 0);
            this.comOptionsSplitter.Margin = new System.Windows.Forms.Padding(5);
            this.comOptionsSplitter.Name = "comOptionsSplitter";
            this.comOptionsSplitter.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // comOptionsSplitter.Panel1
            // 
            this.comOptionsSplitter.Panel1.Controls.Add(this.comImgExportPanel);
            this.comOptionsSplitter.Panel1.Controls.Add(this.comEnvPanel);
            this.comOptionsSplitter.Panel1.Controls.Add(this.comTreePanel);
            this.comOptionsSplitter.Panel1.Controls.Add(this.comColorsPanel);
            this.comOptionsSplitter.Panel1.Controls.Add(this.comFontsPanel);
            this.comOptionsSplitter.Panel1.Controls.Add(this.comOptsTreeView);
            this.comOptionsSplitter.Panel1MinSize = 0;
            // 
            // comOptionsSplitter.Panel2
            // 
            this.comOptionsSplitter.Panel2.Controls.Add(this.comDefaultBtn);
            this.comOptionsSplitter.Panel2.Controls.Add(this.comCancelBtn);
            this.comOptionsSplitter.Panel2.Controls.Add(this.comOkBtn);
            this.comOptionsSplitter.Panel2MinSize = 0;
            this.comOptionsSplitter.Size = new System.Drawing.Size(385, 248);
            this.comOptionsSplitter.SplitterDistance = 210;
            this.comOptionsSplitter.SplitterWidth = 1;
            this.comOptionsSplitter.TabIndex = 3;
            // 
            // comEnvPanel
            // 
            this.comEnvPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comEnvPanel.Controls.Add(this.numericUpDownAnimStep);
            this.comEnvPanel.Controls.Add(this.comDbstepMsLbl);
            this.comEnvPanel.Controls.Add(this.comDbstepLbl);
            this.comEnvPanel.Controls.Add(this.checkBoxAnti);
            this.comEnvPanel.Controls.Add(this.comEnvLbl);
            this.comEnvPanel.Location = new System.Drawing.Point(151, 7);
            this.comEnvPanel.Name = "comEnvPanel";
            this.comEnvPanel.Size = new System.Drawing.Size(227, 199);
            this.comEnvPanel.TabIndex = 6;
            this.comEnvPanel.Visible = false;
            this.comEnvPanel.VisibleChanged += new System.EventHandler(this.eEnvPanelVisibleChanged);
            // 
            // numericUpDownAnimStep
            // 
            this.numericUpDownAnimStep.Increment = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.numericUpDownAnimStep.Location = new System.Drawing.Point(110, 34);
            this.numericUpDownAnimStep.Maximum = new decimal(new int[] {
            2500,
            0,
            0,
            0});
            this.numericUpDownAnimStep.Name = "numericUpDownAnimStep";
            this.numericUpDownAnimStep.Size = new System.Drawing.Size(48, 20);
            this.numericUpDownAnimStep.TabIndex = 4;
            this.numericUpDownAnimStep.ValueChanged += new System.EventHandler(this.numericUpDownAnimStep_ValueChanged);
            // 
            // comDbstepMsLbl
            // 
            this.comDbstepMsLbl.AutoSize = true;
            this.comDbstepMsLbl.Location = new System.Drawing.Point(175, 36);
            this.comDbstepMsLbl.Name = "comDbstepMsLbl";
            this.comDbstepMsLbl.Size = new System.Drawing.Size(26, 13);
            this.comDbstepMsLbl.TabIndex = 3;
            this.comDbstepMsLbl.Text = "(ms)";
            // 
            // comDbstepLbl
            // 
            this.comDbstepLbl.AutoSize = true;
            this.comDbstepLbl.Location = new System.Drawing.Point(18, 36);
            this.comDbstepLbl.Name = "comDbstepLbl";
            this.comDbstepLbl.Size = new System.Drawing.Size(76, 13);
            this.comDbstepLbl.TabIndex = 2;
            this.comDbstepLbl.Text = "Animation step";
            // 
            // checkBoxAnti
            // 
            this.checkBoxAnti.AutoSize = true;
            this.checkBoxAnti.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.checkBoxAnti.Location = new System.Drawing.Point(18, 58);
            this.checkBoxAnti.Name = "checkBoxAnti";
            this.checkBoxAnti.Size = new System.Drawing.Size(106, 17);
            this.checkBoxAnti.TabIndex = 1;
            this.checkBoxAnti.Text = "Antialiasing         ";
            this.checkBoxAnti.UseVisualStyleBackColor = true;
            this.checkBoxAnti.CheckedChanged += new System.EventHandler(this.checkBoxAnti_CheckedChanged);
            // 
            // comEnvLbl
            // 
            this.comEnvLbl.AutoSize = true;
            this.comEnvLbl.Location = new System.Drawing.Point(3, 3);
            this.comEnvLbl.Name = "comEnvLbl";
            this.comEnvLbl.Size = new System.Drawing.Size(29, 13);
            this.comEnvLbl.TabIndex = 0;
            this.comEnvLbl.Text = "Misc";
            // 
            // comTreePanel
            // 
            this.comTreePanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comTreePanel.Controls.Add(this.label1);
            this.comTreePanel.Controls.Add(this.comNHDis);
            this.comTreePanel.Controls.Add(this.comNVDist);
            this.comTreePanel.Controls.Add(this.comNMaxW);
            this.comTreePanel.Controls.Add(this.comNMaxH);
            this.comTreePanel.Controls.Add(this.comNMinW);
            this.comTreePanel.Controls.Add(this.comNMinH);
            this.comTreePanel.Controls.Add(this.comDimLbl);
            this.comTreePanel.Controls.Add(this.numericUpDownHorDist);
            this.comTreePanel.Controls.Add(this.numericUpDownVertD);
            this.comTreePanel.Controls.Add(this.numericUpDownMaxW);
            this.comTreePanel.Controls.Add(this.numericUpDownMaxH);
            this.comTreePanel.Controls.Add(this.numericUpDownMinW);
            this.comTreePanel.Controls.Add(this.numericUpDownMinH);
            this.comTreePanel.Location = new System.Drawing.Point(151, 7);
            this.comTreePanel.Name = "comTreePanel";
            this.comTreePanel.Size = new System.Drawing.Size(227, 199);
            this.comTreePanel.TabIndex = 5;
            this.comTreePanel.Visible = false;
            this.comTreePanel.VisibleChanged += new System.EventHandler(this.eDimensionsInitialize);
            // 
            // label1
            // 
            this.label1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.label1.Location = new System.Drawing.Point(-1, 164);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(227, 34);
            this.label1.TabIndex = 13;
            this.label1.Text = "Minimum height(width) is less then maximum height(width).";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // comNHDis
            // 
            this.comNHDis.AutoSize = true;
            this.comNHDis.Location = new System.Drawing.Point(18, 140);
            this.comNHDis.Name = "comNHDis";
            this.comNHDis.Size = new System.Drawing.Size(124, 13);
            this.comNHDis.TabIndex = 12;
            this.comNHDis.Text = "Node horizontal distance";
            // 
            // comNVDist
            // 
            this.comNVDist.AutoSize = true;
            this.comNVDist.Location = new System.Drawing.Point(18, 118);
            this.comNVDist.Name = "comNVDist";
            this.comNVDist.Size = new System.Drawing.Size(113, 13);
            this.comNVDist.TabIndex = 11;
            this.comNVDist.Text = "Node vertical distance";
            // 
            // comNMaxW
            // 
            this.comNMaxW.AutoSize = true;
            this.comNMaxW.Location = new System.Drawing.Point(18, 96);
            this.comNMaxW.Name = "comNMaxW";
            this.comNMaxW.Size = new System.Drawing.Size(83, 13);
            this.comNMaxW.TabIndex = 10;
            this.comNMaxW.Text = "Node max width";
            // 
            // comNMaxH
            // 
            this.comNMaxH.AutoSize = true;
            this.comNMaxH.Location = new System.Drawing.Point(18, 74);
            this.comNMaxH.Name = "comNMaxH";
            this.comNMaxH.Size = new System.Drawing.Size(87, 13);
            this.comNMaxH.TabIndex = 9;
            this.comNMaxH.Text = "Node max height";
            // 
            // comNMinW
            // 
            this.comNMinW.AutoSize = true;
            this.comNMinW.Location = new System.Drawing.Point(18, 52);
            this.comNMinW.Name = "comNMinW";
            this.comNMinW.Size = new System.Drawing.Size(80, 13);
            this.comNMinW.TabIndex = 8;
            this.comNMinW.Text = "Node min width";
            // 
            // comNMinH
            // 
            this.comNMinH.AutoSize = true;
            this.comNMinH.Location = new System.Drawing.Point(18, 30);
            this.comNMinH.Name = "comNMinH";
            this.comNMinH.Size = new System.Drawing.Size(84, 13);
            this.comNMinH.TabIndex = 7;
            this.comNMinH.Text = "Node min height";
            // 
            // comDimLbl
            // 
            this.comDimLbl.AutoSize = true;
            this.comDimLbl.Location = new System.Drawing.Point(3, 3);
            this.comDimLbl.Name = "comDimLbl";
            this.comDimLbl.Size = new System.Drawing.Size(61, 13);
            this.comDimLbl.TabIndex = 6;
            this.comDimLbl.Text = "Dimensions";
            // 
            // numericUpDownHorDist
            // 
            this.numericUpDownHorDist.Location = new System.Drawing.Point(153, 138);
            this.numericUpDownHorDist.Margin = new System.Windows.Forms.Padding(1);
            this.numericUpDownHorDist.Maximum = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.numericUpDownHorDist.Minimum = new decimal(new int[] {
            8,
            0,
            0,
            0});
            this.numericUpDownHorDist.Name = "numericUpDownHorDist";
            this.numericUpDownHorDist.Size = new System.Drawing.Size(48, 20);
            this.numericUpDownHorDist.TabIndex = 5;
            this.numericUpDownHorDist.Value = new decimal(new int[] {
            8,
            0,
            0,
            0});
            this.numericUpDownHorDist.ValueChanged += new System.EventHandler(this.numericUpDownHorDist_ValueChanged);
            // 
            // numericUpDownVertD
            // 
            this.numericUpDownVertD.Location = new System.Drawing.Point(153, 116);
            this.numericUpDownVertD.Margin = new System.Windows.Forms.Padding(1);
            this.numericUpDownVertD.Maximum = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.numericUpDownVertD.Minimum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.numericUpDownVertD.Name = "numericUpDownVertD";
            this.numericUpDownVertD.Size = new System.Drawing.Size(48, 20);
            this.numericUpDownVertD.TabIndex = 4;
            this.numericUpDownVertD.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.numericUpDownVertD.ValueChanged += new System.EventHandler(this.numericUpDownVertD_ValueChanged);
            // 
            // numericUpDownMaxW
            // 
            this.numericUpDownMaxW.Increment = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.numericUpDownMaxW.Location = new System.Drawing.Point(153, 94);
            this.numericUpDownMaxW.Margin = new System.Windows.Forms.Padding(1);
            this.numericUpDownMaxW.Maximum = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.numericUpDownMaxW.Name = "numericUpDownMaxW";
            this.numericUpDownMaxW.Size = new System.Drawing.Size(48, 20);
            this.numericUpDownMaxW.TabIndex = 3;
            this.numericUpDownMaxW.ValueChanged += new System.EventHandler(this.numericUpDownMaxW_ValueChanged);
            // 
            // numericUpDownMaxH
            // 
            this.numericUpDownMaxH.Increment = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.numericUpDownMaxH.Location = new System.Drawing.Point(153, 72);
            this.numericUpDownMaxH.Margin = new System.Windows.Forms.Padding(1);
            this.numericUpDownMaxH.Maximum = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.numericUpDownMaxH.Name = "numericUpDownMaxH";
            this.numericUpDownMaxH.Size = new System.Drawing.Size(48, 20);
            this.numericUpDownMaxH.TabIndex = 2;
            this.numericUpDownMaxH.ValueChanged += new System.EventHandler(this.numericUpDownMaxH_ValueChanged);
            // 
            // numericUpDownMinW
            // 
            this.numericUpDownMinW.Increment = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.numericUpDownMinW.Location = new System.Drawing.Point(153, 50);
            this.numericUpDownMinW.Margin = new System.Windows.Forms.Padding(1);
            this.numericUpDownMinW.Maximum = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.numericUpDownMinW.Minimum = new decimal(new int[] {
            34,
            0,
            0,
            0});
            this.numericUpDownMinW.Name = "numericUpDownMinW";
            this.numericUpDownMinW.Size = new System.Drawing.Size(48, 20);
            this.numericUpDownMinW.TabIndex = 1;
            this.numericUpDownMinW.Value = new decimal(new int[] {
            34,
            0,
            0,
            0});
            this.numericUpDownMinW.ValueChanged += new System.EventHandler(this.numericUpDownMinW_ValueChanged);
            // 
            // numericUpDownMinH
            // 
            this.numericUpDownMinH.Increment = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.numericUpDownMinH.Location = new System.Drawing.Point(153, 28);
            this.numericUpDownMinH.Margin = new System.Windows.Forms.Padding(1);
            this.numericUpDownMinH.Maximum = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.numericUpDownMinH.Minimum = new decimal(new int[] {
            26,
            0,
            0,
            0});
            this.numericUpDownMinH.Name = "numericUpDownMinH";
            this.numericUpDownMinH.Size = new System.Drawing.Size(48, 20);
            this.numericUpDownMinH.TabIndex = 0;
            this.numericUpDownMinH.Value = new decimal(new int[] {
            26,
            0,
            0,
            0});
            this.numericUpDownMinH.ValueChanged += new System.EventHandler(this.numericUpDownMinH_ValueChanged);
            // 
            // comColorsPanel
            // 
            this.comColorsPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comColorsPanel.Controls.Add(this.comColBtn2);
            this.comColorsPanel.Controls.Add(this.comColSample2Lbl);
            this.comColorsPanel.Controls.Add(this.comColBtn);
            this.comColorsPanel.Controls.Add(this.comColSampleLbl);
            this.comColorsPanel.Controls.Add(this.comColLbl);
            this.comColorsPanel.Controls.Add(this.comColsListBox);
            this.comColorsPanel.Location = new System.Drawing.Point(151, 7);
            this.comColorsPanel.Name = "comColorsPanel";
            this.comColorsPanel.Size = new System.Drawing.Size(227, 199);
            this.comColorsPanel.TabIndex = 4;
            this.comColorsPanel.Visible = false;
            this.comColorsPanel.VisibleChanged += new System.EventHandler(this.eColorsPanelVisibleChanged);
            // 
            // comColBtn2
            // 
            this.comColBtn2.Location = new System.Drawing.Point(108, 171);
            this.comColBtn2.Name = "comColBtn2";
            this.comColBtn2.Size = new System.Drawing.Size(113, 21);
            this.comColBtn2.TabIndex = 9;
            this.comColBtn2.Text = "Choose color";
            this.comColBtn2.UseVisualStyleBackColor = true;
            this.comColBtn2.Visible = false;
            this.comColBtn2.Click += new System.EventHandler(this.comColBtn2_Click);
            // 
            // comColSample2Lbl
            // 
            this.comColSample2Lbl.BackColor = System.Drawing.Color.White;
            this.comColSample2Lbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comColSample2Lbl.Location = new System.Drawing.Point(108, 118);
            this.comColSample2Lbl.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.comColSample2Lbl.Name = "comColSample2Lbl";
            this.comColSample2Lbl.Size = new System.Drawing.Size(113, 50);
            this.comColSample2Lbl.TabIndex = 8;
            this.comColSample2Lbl.Text = "Background selected";
            this.comColSample2Lbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.comColSample2Lbl.Visible = false;
            // 
            // comColBtn
            // 
            this.comColBtn.Location = new System.Drawing.Point(108, 85);
            this.comColBtn.Name = "comColBtn";
            this.comColBtn.Size = new System.Drawing.Size(113, 21);
            this.comColBtn.TabIndex = 7;
            this.comColBtn.Text = "Choose color";
            this.comColBtn.UseVisualStyleBackColor = true;
            this.comColBtn.Click += new System.EventHandler(this.comColBtn_Click);
            // 
            // comColSampleLbl
            // 
            this.comColSampleLbl.BackColor = System.Drawing.Color.White;
            this.comColSampleLbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comColSampleLbl.Location = new System.Drawing.Point(109, 32);
            this.comColSampleLbl.Name = "comColSampleLbl";
            this.comColSampleLbl.Size = new System.Drawing.Size(113, 50);
            this.comColSampleLbl.TabIndex = 6;
            this.comColSampleLbl.Text = "Sample";
            this.comColSampleLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // comColLbl
            // 
            this.comColLbl.AutoSize = true;
            this.comColLbl.Location = new System.Drawing.Point(3, 3);
            this.comColLbl.Name = "comColLbl";
            this.comColLbl.Size = new System.Drawing.Size(36, 13);
            this.comColLbl.TabIndex = 5;
            this.comColLbl.Text = "Colors";
            // 
            // comColsListBox
            // 
            this.comColsListBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comColsListBox.FormattingEnabled = true;
            this.comColsListBox.Items.AddRange(new object[] {
            "Tree background",
            "Node connection",
            "Query symbols",
            "Operation node",
            "Data node",
            "Math operation",
            "Predicate node"});
            this.comColsListBox.Location = new System.Drawing.Point(4, 32);
            this.comColsListBox.Name = "comColsListBox";
            this.comColsListBox.Size = new System.Drawing.Size(99, 158);
            this.comColsListBox.TabIndex = 4;
            this.comColsListBox.SelectedIndexChanged += new System.EventHandler(this.eColorChanged);
            // 
            // comFontsPanel
            // 
            this.comFontsPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comFontsPanel.Controls.Add(this.comFontBtn);
            this.comFontsPanel.Controls.Add(this.comFntSampleLbl);
            this.comFontsPanel.Controls.Add(this.comFontLbl);
            this.comFontsPanel.Controls.Add(this.comFontsListBox);
            this.comFontsPanel.Location = new System.Drawing.Point(151, 7);
            this.comFontsPanel.Name = "comFontsPanel";
            this.comFontsPanel.Size = new System.Drawing.Size(227, 199);
            this.comFontsPanel.TabIndex = 1;
            this.comFontsPanel.Visible = false;
            this.comFontsPanel.VisibleChanged += new System.EventHandler(this.eFontsPanelVisibleChanged);
            // 
            // comFontBtn
            // 
            this.comFontBtn.Location = new System.Drawing.Point(108, 85);
            this.comFontBtn.Name = "comFontBtn";
            this.comFontBtn.Size = new System.Drawing.Size(113, 21);
            this.comFontBtn.TabIndex = 3;
            this.comFontBtn.Text = "Choose font";
            this.comFontBtn.UseVisualStyleBackColor = true;
            this.comFontBtn.Click += new System.EventHandler(this.comFontBtn_Click);
            // 
            // comFntSampleLbl
            // 
            this.comFntSampleLbl.BackColor = System.Drawing.Color.White;
            this.comFntSampleLbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comFntSampleLbl.Location = new System.Drawing.Point(109, 32);
            this.comFntSampleLbl.Name = "comFntSampleLbl";
            this.comFntSampleLbl.Size = new System.Drawing.Size(113, 50);
            this.comFntSampleLbl.TabIndex = 2;
            this.comFntSampleLbl.Text = "Sample";
            this.comFntSampleLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // comFontLbl
            // 
            this.comFontLbl.AutoSize = true;
            this.comFontLbl.Location = new System.Drawing.Point(3, 3);
            this.comFontLbl.Name = "comFontLbl";
            this.comFontLbl.Size = new System.Drawing.Size(33, 13);
            this.comFontLbl.TabIndex = 1;
            this.comFontLbl.Text = "Fonts";
            // 
            // comFontsListBox
            // 
            this.comFontsListBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comFontsListBox.FormattingEnabled = true;
            this.comFontsListBox.Items.AddRange(new object[] {
            "Query text",
            "Query symbols",
            "Tree text",
            "Tree symbols"});
            this.comFontsListBox.Location = new System.Drawing.Point(4, 32);
            this.comFontsListBox.Name = "comFontsListBox";
            this.comFontsListBox.Size = new System.Drawing.Size(99, 158);
            this.comFontsListBox.TabIndex = 0;
            this.comFontsListBox.SelectedIndexChanged += new System.EventHandler(this.eFontChanged);
            // 
            // comDefaultBtn
            // 
            this.comDefaultBtn.Location = new System.Drawing.Point(201, 6);
            this.comDefaultBtn.Name = "comDefaultBtn";
            this.comDefaultBtn.Size = new System.Drawing.Size(55, 20);
            this.comDefaultBtn.TabIndex = 3;
            this.comDefaultBtn.Text = "Default";
            this.comDefaultBtn.UseVisualStyleBackColor = true;
            this.comDefaultBtn.Click += new System.EventHandler(this.comDefaultBtn_Click);
            // 
            // comImgExportPanel
            // 
            this.comImgExportPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.comImgExportPanel.Controls.Add(this.comQTxtChkBox);
            this.comImgExportPanel.Controls.Add(this.comQTxtLocLbl);
            this.comImgExportPanel.Controls.Add(this.comQTxtLocCombo);
            this.comImgExportPanel.Location = new System.Drawing.Point(151, 7);
            this.comImgExportPanel.Name = "comImgExportPanel";
            this.comImgExportPanel.Size = new System.Drawing.Size(227, 199);
            this.comImgExportPanel.TabIndex = 7;
            this.comImgExportPanel.Visible = false;
            this.comImgExportPanel.VisibleChanged += new System.EventHandler(this.eImgExportPanelVisibleChanged);
            // 
            // comQTxtLocCombo
            // 
            this.comQTxtLocCombo.AutoCompleteCustomSource.AddRange(new string[] {
            "Up",
            "Down"});
            this.comQTxtLocCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comQTxtLocCombo.Items.AddRange(new object[] {
            "Up",
            "Down"});
            this.comQTxtLocCombo.Location = new System.Drawing.Point(116, 22);
            this.comQTxtLocCombo.Name = "comQTxtLocCombo";
            this.comQTxtLocCombo.Size = new System.Drawing.Size(96, 21);
            this.comQTxtLocCombo.TabIndex = 0;
            this.comQTxtLocCombo.SelectedIndexChanged += new System.EventHandler(this.eQTxtLocComboChanged);
            // 
            // comQTxtLocLbl
            // 
            this.comQTxtLocLbl.AutoSize = true;
            this.comQTxtLocLbl.Location = new System.Drawing.Point(12, 25);
            this.comQTxtLocLbl.Name = "comQTxtLocLbl";
            this.comQTxtLocLbl.Size = new System.Drawing.Size(95, 13);
            this.comQTxtLocLbl.TabIndex = 1;
            this.comQTxtLocLbl.Text = "Query text location";
            // 
            // comQTxtChkBox
            // 
            this.comQTxtChkBox.AutoSize = true;
            this.comQTxtChkBox.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.comQTxtChkBox.Location = new System.Drawing.Point(15, 60);
            this.comQTxtChkBox.Name = "comQTxtChkBox";
            this.comQTxtChkBox.Size = new System.Drawing.Size(115, 17);
            this.comQTxtChkBox.TabIndex = 3;
            this.comQTxtChkBox.Text = "View query string   ";
            this.comQTxtChkBox.UseVisualStyleBackColor = true;
            this.comQTxtChkBox.CheckedChanged += new System.EventHandler(this.eQTxtChkBoxChanged);
            // 
            // OptionsForm
            // 
            this.AcceptButton = this.comOkBtn;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.comCancelBtn;
            this.ClientSize = new System.Drawing.Size(385, 248);
            this.Controls.Add(this.comOptionsSplitter);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptionsForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Options";
            this.TopMost = true;
            this.comOptionsSplitter.Panel1.ResumeLayout(false);
            this.comOptionsSplitter.Panel2.ResumeLayout(false);
            this.comOptionsSplitter.ResumeLayout(false);
            this.comEnvPanel.ResumeLayout(false);
            this.comEnvPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownAnimStep)).EndInit();
            this.comTreePanel.ResumeLayout(false);
            this.comTreePanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownHorDist)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownVertD)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMaxW)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMaxH)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMinW)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMinH)).EndInit();
            this.comColorsPanel.ResumeLayout(false);
            this.comColorsPanel.PerformLayout();
            this.comFontsPanel.ResumeLayout(false);
            this.comFontsPanel.PerformLayout();
            this.comImgExportPanel.ResumeLayout(false);
            this.comImgExportPanel.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion
	}
}
