using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using PRIVARA.Core;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.GUI
{
	[DesignerCategory("")]
	internal class PRIVARAMainForm : Form
	{
		readonly EnhancedTabControl enhancedTabControl;

		readonly MenuStrip menuStrip;
		readonly ToolStrip toolStrip;

		readonly ResourceManager resource;

		readonly ToolStripMenuItem menuApp;
		readonly ToolStripMenuItem menuAppGlobal, menuAppGlobalNew, menuAppGlobalOpen, menuAppGlobalEdit;
		readonly ToolStripMenuItem menuAppDateDB;
		readonly ToolStripMenuItem menuAppMessage, menuAppLicense, menuAppUserSettings;
		readonly ToolStripMenuItem menuAppExit;

		readonly ToolStripMenuItem menuConfig;
		readonly ToolStripMenuItem menuConfigJob, menuConfigPlan, menuConfigReport, menuConfigCalendar, menuConfigIRCurve, menuConfigIRCurveMapping, menuConfigAudit;
		readonly ToolStripMenuItem menuPlans;
		readonly ToolStripMenuItem menuReports;	readonly ToolStripMenuItem menuReportPositions;

		readonly ToolStripMenuItem menuDB;
		readonly ToolStripMenuItem menuDBOverview, menuDBTableConfig, menuDBQuery, menuDBCreate;
		readonly ToolStripMenuItem menuDBCopy, menuDBExport, menuDBUpdate, menuDBOptimize;
		readonly ToolStripMenuItem menuHelp;
		readonly ToolStripMenuItem menuHelpDoc, menuHelpSQLite, menuHelpAbout;
		
		public ToolStrip ToolStrip => toolStrip;

		#region Construction/Destruction
		
		public PRIVARAMainForm()
		{
			SuspendLayout();

			PRIVARA.PRIVARAForms.TRCGUI.Initialize(this);

			#region Formularfelder
			if (Screen.PrimaryScreen != null)
			{
				Size = new Size(Screen.PrimaryScreen.Bounds.Width / 2, Screen.PrimaryScreen.Bounds.Height / 2);
			}
			
			enhancedTabControl = new EnhancedTabControl
		    {
		        DrawMode = TabDrawMode.OwnerDrawFixed,
		        ForeColor = Color.Black,
		        Dock = DockStyle.Fill
		    };
			enhancedTabControl.Selected += EnhancedTabControl_Selected;

		    resource = new ResourceManager(typeof(PRIVARAMainForm));
			var iconSize = PRIVARA.PRIVARAForms.TRCGUI.IconSize;

			toolStrip = new ToolStrip 
			{							
				ImageScalingSize = new Size(iconSize, iconSize)		// Icons vergrößern
			};
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.SaveDB));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.RefreshDB));
			toolStrip.Items.Add(new ToolStripSeparator());
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Cut));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.CopyItem));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Paste));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Undo));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Redo));
			toolStrip.Items.Add(new ToolStripSeparator());
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.MoveLeft));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.MoveUp));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.MoveDown));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.MoveRight));
			toolStrip.Items.Add(new ToolStripSeparator());
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.StartAll));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Start));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Stop));
			toolStrip.Items.Add(new ToolStripSeparator());
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.NewItem));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.InsertItem));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Wizard));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Delete));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Settings));
			toolStrip.Items.Add(new ToolStripSeparator());
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Import));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Export));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Excel));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Print));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Check));
			toolStrip.Items.Add(TSHKB(ToolStripCommandEnum.Help));

			menuStrip = new MenuStrip { Font = PRIVARAGlobalSettings.Font };

			#region Menu App

			menuApp = MenuItem("menuApp", null, null);
			menuAppGlobal = MenuItem("menuAppGlobal", null, null);
			menuAppGlobalNew = MenuItem("menuAppGlobalNew", NewGlobalSettings_Click, null);
			menuAppGlobalOpen = MenuItem("menuAppGlobalOpen", OpenGlobalSettings_Click, null);
			menuAppGlobalEdit = MenuItem("menuAppGlobalEdit", EditGlobalSettings_Click, null);
			AddMenu(menuAppGlobal, menuAppGlobalNew, menuAppGlobalOpen, menuAppGlobalEdit);

			menuAppDateDB = MenuItem("menuAppDateDB", DateDatabase_Click, null);
			
			menuAppMessage = MenuItem("menuAppMessage", Messages_Click, null);
			menuAppLicense = MenuItem("menuAppLicense", License_Click, null);
			menuAppUserSettings = MenuItem("menuAppUserSettings", UserSettings_Click, null);

			menuAppExit = MenuItem("menuAppExit", Exit_Click, null);

			AddMenu(menuApp, menuAppGlobal, menuAppDateDB, menuAppMessage, menuAppLicense, menuAppUserSettings, new ToolStripSeparator(), menuAppExit);

			#endregion
			#region Menu Config 

			menuConfig = MenuItem("menuConfig", null, null);
			menuConfigJob = MenuItem("menuConfigJob", ConfigJob_Click, null);
			menuConfigPlan = MenuItem("menuConfigPlan", ConfigPlan_Click, null);
			menuConfigReport = MenuItem("menuConfigReport", ConfigReport_Click, null);

			menuConfigCalendar = MenuItem("menuConfigCalendar", ConfigCalender_Click, null);
			menuConfigIRCurve = MenuItem("menuConfigIRCurve", ConfigIRCurves_Click, null);
			menuConfigIRCurveMapping = MenuItem("menuConfigIRCurveMapping", CurveAssignment_Click, null);

			menuConfigAudit = MenuItem("menuConfigAudit", ConfigAudit_Click, null);

			AddMenu(menuConfig, menuConfigJob, menuConfigPlan, menuConfigReport, new ToolStripSeparator(), menuConfigCalendar, menuConfigIRCurve, menuConfigIRCurveMapping, new ToolStripSeparator(), menuConfigAudit);
			#endregion
			#region Menu Plans

			menuPlans = MenuItem("menuPlans", null, Plans_DropDownOpening);

			#endregion
			#region Menu Reports

			menuReports = MenuItem("menuReports", null, Reports_DropDownOpening);

			menuReportPositions = MenuItem("menuReportPositions", TradeReport_Click, null);
			
			AddMenu(menuReports, menuReportPositions, new ToolStripSeparator());
			#endregion
			#region Menu Datenbank

			menuDB = MenuItem("menuDB", null, null);

			menuDBOverview = MenuItem("menuDBOverview", DatabaseOverview_Click, null);
			menuDBTableConfig = MenuItem("menuDBTableConfig", TableConfig_Click, null);

			menuDBQuery = MenuItem("menuDBQuery", DatabaseQuery_Click, null);

			menuDBCreate = MenuItem("menuDBCreate", CreateNewDatabase_Click, null);
			menuDBCopy = MenuItem("menuDBCopy", CopyDatabase_Click, null);

			menuDBExport = MenuItem("menuDBExport", DatabaseExportDefinition_Click, null);
			menuDBUpdate = MenuItem("menuDBUpdate", ImportDatabasePackage_Click, null);

			menuDBOptimize = MenuItem("menuDBOptimize", OptimizeDatabase_Click, null);

			AddMenu(menuDB, menuDBOverview, menuDBTableConfig, menuDBQuery, new ToolStripSeparator(), menuDBCreate, menuDBCopy, new ToolStripSeparator(), menuDBExport, menuDBUpdate, new ToolStripSeparator(), menuDBOptimize);

			#endregion
			#region Menu Hilfe

			menuHelp = MenuItem("menuHelp", null, null);
			
			menuHelpDoc = MenuItem("menuHelpDoc", DocumentationToolStripMenuItem_Click, null);
			menuHelpSQLite = MenuItem("menuHelpSQLite", SQLiteHelp_Click, null);

			menuHelpAbout = MenuItem("menuHelpAbout", About_Click, null);

			AddMenu(menuHelp, menuHelpDoc, menuHelpSQLite, menuHelpAbout);

			#endregion

			AddMenu(menuStrip, menuApp, menuConfig, menuPlans, menuReports, menuDB, menuHelp);
			#endregion

			Controls.Add(enhancedTabControl);
			Controls.Add(toolStrip);
			Controls.Add(menuStrip);

			UpdateMenu();

			MainMenuStrip = menuStrip;

			resource.ReleaseAllResources();

			menuStrip.ResumeLayout();
			toolStrip.ResumeLayout();
			ResumeLayout();
		}

		#endregion

		#region helper methods

		private ToolStripHotKeyButton TSHKB(ToolStripCommandEnum commandEnum)
		{
			var result = new ToolStripHotKeyButton
			{
				Enabled = false,
				DisplayStyle = ToolStripItemDisplayStyle.Image,
				Tag = commandEnum,
				Image = PRIVARA.PRIVARAForms.Icon.Get(commandEnum.ToString()),
				ShowShortcutKeys = true,
				Text = resource.GetString(commandEnum.ToString())
			};
			
			result.Click += ToolStripIcon_Click;
			result.AddHotKey(ToolStripCommandEnumExtensions.HotkeyCommandDictionary.GetFirst(commandEnum));
			return result;
		}

		private ToolStripMenuItem MenuItem(string resKey, EventHandler clickAction, EventHandler dropDownAction)
		{
			var result = new ToolStripMenuItem
			{
				Text = resource.GetString(resKey)
			};

			if (clickAction != null)
			{
				result.Click += clickAction;
			}

			if (dropDownAction != null)
			{
				result.DropDownOpening += dropDownAction;
			}

			return result;
		}

		static void AddMenu(MenuStrip menu, params ToolStripItem[] items)
		{
		    menu.Items.AddRange(items);
		}
		
		static void AddMenu(ToolStripMenuItem menu, params ToolStripItem[] items)
        {
            menu.DropDownItems.AddRange(items);
        }
		
		#region Rückmeldungen

		/// <summary>
		/// Teilt dem Anwender eine Nachricht und/ oder eine Exception mit
		/// </summary>
		/// <param name="message"/>
		/// <param name="e"/>
		internal void Message(string message, Exception e)
		{
			if (enhancedTabControl.InvokeRequired == false)
			{
				var loggingTab = enhancedTabControl.GetTabPage<LoggingTab>();
				if (loggingTab == null)
				{
					loggingTab = new LoggingTab();
					var selectedIndex = enhancedTabControl.SelectedIndex;
					enhancedTabControl.TabPages.Insert(0, loggingTab);
					enhancedTabControl.SelectedIndex = selectedIndex + 1;   // Mono keeps the index: the shown tab moved one on
				}
				
				if (loggingTab != null)
				{
					if (!string.IsNullOrEmpty(message))
					{
						loggingTab.Message(message);
					}

					if (e != null)
					{
						loggingTab.Message(e.ToString());
					}

					BeginInvoke(new Action(() => enhancedTabControl.SelectedTab = loggingTab));
				}
			}
			else
			{
				if (e != null)
				{
					throw e;
				}

				throw new Exception(message);
			}

			UpdateMenu();
		}
		
		#endregion
		#endregion

		internal void AddTabPage(TabPage tabPage)
	    {
	        enhancedTabControl.TabPages.Add(tabPage);
	        enhancedTabControl.SelectedTab = tabPage;
	    }

	    #region Aktuellster Tabellenstand
	    #region Aktualisieren (Menu/ ToolStrip)
	    
		private void EnhancedTabControl_Selected(object sender, TabControlEventArgs e)
		{
			UpdateMenu();
		}

	    /// <summary>
	    /// Aktualisiert das Menü und die ToolStrip von PRIVARA
	    /// </summary>
	    protected void UpdateMenu()
	    {
	        try
	        {
	            var numberOfDatabases = PRIVARAGlobalSettings.CurrentDatabases.Count;
	            var currentTab = enhancedTabControl.SelectedTab;

	            Text = PRIVARAGlobalSettings.GetMainFormText();

                if (!PRIVARAApplication.License.IsValid)
                {
                    menuConfig.Enabled = false;
			        menuPlans.Enabled = false;
			        menuReports.Enabled = false;
			        menuDB.Enabled = false;
					UpdateToolStrip(currentTab);   // the App tabs' tool bar works without a licence
                    return;
                }

                var dataTabOpen = IsDataTabOpen();

                menuApp.Enabled = true;
                menuAppGlobalNew.Enabled = !dataTabOpen;
                menuAppGlobalOpen.Enabled = !dataTabOpen;
                menuAppGlobalEdit.Enabled = PRIVARAGlobalSettings.GlobalSettingsFile != null;
                menuAppDateDB.Enabled = !dataTabOpen;

                menuConfig.Enabled = true;
                menuConfigJob.Enabled = (numberOfDatabases == 1);
                menuConfigPlan.Enabled = (numberOfDatabases == 1);
                menuConfigReport.Enabled = (numberOfDatabases == 1);
                menuConfigCalendar.Enabled = (numberOfDatabases == 1);
                menuConfigIRCurve.Enabled = (numberOfDatabases == 1);
                menuConfigIRCurveMapping.Enabled = (numberOfDatabases == 1);
                menuConfigAudit.Enabled = (numberOfDatabases > 0);

                menuPlans.Enabled = (numberOfDatabases == 1);

                menuReports.Enabled = (numberOfDatabases >= 1);
				
                menuDB.Enabled = true;
                menuDBOverview.Enabled = (numberOfDatabases == 1);
                menuDBTableConfig.Enabled = (numberOfDatabases == 1);
                menuDBQuery.Enabled = (numberOfDatabases == 1);
                menuDBCreate.Enabled = (numberOfDatabases == 1);
                menuDBCopy.Enabled = (numberOfDatabases == 1) && (PRIVARAGlobalSettings.PrimaryDatabase.Type == Databases.DatabaseType.SQLite);
                menuDBExport.Enabled = (numberOfDatabases == 1);
                menuDBUpdate.Enabled = (numberOfDatabases == 1);
                menuDBOptimize.Enabled = (numberOfDatabases == 1) && (PRIVARAGlobalSettings.PrimaryDatabase.Type == Databases.DatabaseType.SQLite);

                menuHelp.Enabled = true;
                menuHelpDoc.Enabled = true;
                menuHelpSQLite.Enabled = true;
                menuHelpAbout.Enabled = true;

                UpdateToolStrip(currentTab);
            }
            catch (Exception e)
            {
                PRIVARAApplication.Message(null, e);
            }
        }
		
		private bool IsDataTabOpen()
		{
			foreach (TabPage tabPage in enhancedTabControl.TabPages)
			{
				if ((tabPage as LoggingTab == null) &&      // erstmal ignorieren: logging tab and license tabpage
				    (tabPage as LicenseTabPage == null))
				{
				    return true;
				}
			}

			return false;

		}
		
		/// <summary>
		/// Method enables or disables toolStripButtons as needed
		/// </summary>
		/// <param name="caller">The TabPage that needs to update its values</param>
		internal static void UpdateToolStrip(object caller)
		{
			if (caller is IToolStripReceiver receiver)
			{
				receiver.RefreshToolBar();
			}
			else
			{
				// disable all commands because we don't have a receiver of messages
				if (PRIVARAApplication.MainForm != null)
				{
					foreach (var element in PRIVARAApplication.MainForm.ToolStrip.Items)
					{
						((ToolStripItem)element).Enabled = false;
					}
				}
			}
		}

		private bool HandleToolStripCommand(ToolStripCommandEnum commandEnum)
		{
			try
			{
				if (enhancedTabControl.SelectedTab is IToolStripReceiver receiver && receiver.IsEnabled(commandEnum))
				{
					receiver.HandleCommand(commandEnum);
					receiver.RefreshToolBar();
					return true;
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, PRIVARARes.ErrorOccured, MessageBoxButtons.OK, MessageBoxIcon.Error);
				PRIVARAApplication.Message(e);
				return true;
			}
			finally
			{
				UpdateMenu();
			}
			
			return false;
		}
		#endregion

		#region ClickHandler

		private void ToolStripIcon_Click(object sender, EventArgs e)
		{
			if (sender is ToolStripItem button)
            {
				var tag = button.Tag;
				if (tag is ToolStripCommandEnum eCommand)
				{
					HandleToolStripCommand(eCommand);
				}
			}
		}
		
        /// <summary>
		/// Combines Command Key handling from ToolBar and MenuBar
		/// </summary>
		/// <param name="msg"/> 
		/// <param name="keyData"/>
		/// <returns/>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			var focusHandle = WindowsOperatingSystem.GetFocusHandle();
			Control focusControl = null;
			if (focusHandle != IntPtr.Zero)
			{
				focusControl = FromHandle(focusHandle);
				if (focusControl is TextBoxBase textBoxBase)
				{
					if (textBoxBase.ShortcutsEnabled && TextBoxBaseHotKeys.Contains(keyData))
					{
						return base.ProcessCmdKey(ref msg, keyData);
					}

					if (keyData == Keys.Enter && 
						textBoxBase is TextBox textBox &&
						textBox.AcceptsReturn == false)
					{
						ActiveControl = null;
						return true;
					}
				}

				if (focusControl is PRIVARA.PRIVARAForms.DataGridView dataGridView &&
					dataGridView.ProcessCommandKey(keyData))
				{
					return true;
				}
			}

			if (ToolStripCommandEnumExtensions.HotkeyCommandDictionary.TryGetSecond(keyData,
				    out var commandEnum) &&
			    HandleToolStripCommand(commandEnum))
			{
				return true;
			}
			
			if (focusControl != null)
			{
				for (var control = focusControl; control != null; control = control.Parent)
				{
					if (control is ICommandKeyReceiver receiver && receiver.ProcessCommandKey(keyData))
					{
						return true;
					}
				}
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}
		
		private static readonly HashSet<Keys> TextBoxBaseHotKeys = new HashSet<Keys>  { Keys.Control | Keys.Z,		// Undo
																						Keys.Control | Keys.E,
																						Keys.Control | Keys.C,		// Copy
																						Keys.Control | Keys.Y,		// Redo
																						Keys.Control | Keys.X,		// Cut
																						Keys.Control | Keys.Back,		// Delete word on left
																						Keys.Control | Keys.V,		// Paste
																						Keys.Control | Keys.Delete,		// Clear Textbox
																						Keys.Control | Keys.A,		// Select All
																						Keys.Shift | Keys.Delete,		// Delete Character on right
																						Keys.Control | Keys.L,
																						Keys.Shift | Keys.Insert,		// Paste
																						Keys.Control | Keys.R,
																						Keys.Control | Keys.Right,		// Word right
																						Keys.Control | Keys.Left	// Word left
		};

		#endregion
		
		protected override void OnFormClosing(FormClosingEventArgs eventArgs)
	    {
	        try
	        {
	            base.OnFormClosing(eventArgs);

	            if (eventArgs.CloseReason == CloseReason.UserClosing)
	            {
	                eventArgs.Cancel = !CloseForm(false);
	            }
	        }
	        catch (Exception e)
	        {
	            PRIVARAApplication.Message(null, e);
	            eventArgs.Cancel = false;
	        }
	    }

		private bool CloseForm(bool calledByMenu)
		{
			var eventArgs = new CancelEventArgs();
			foreach (TabPage tabPage in enhancedTabControl.TabPages.Cast<TabPage>().ToList())
			{
				if (tabPage is ICancelClose cancelClose)
				{
					eventArgs.Cancel = false;
					cancelClose.OnClosing(eventArgs);
					if (eventArgs.Cancel)
					{
						return false;
					}

					var index = enhancedTabControl.TabPages.IndexOf(tabPage);
					enhancedTabControl.SelectedIndex = index + 1 < enhancedTabControl.TabCount ? index + 1 : index - 1;   // Mono: the selected page removed leaves a stale selected index and the focus in it
					enhancedTabControl.TabPages.Remove(tabPage);
				}
			}

			if (calledByMenu)
			{
				Close();
				return true;
			}
				
			return true;
		}
		#endregion

		#region Menu App

		private void NewGlobalSettings_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				if (IsDataTabOpen()) return;

				var saveFileDialog = new SaveFileDialog
				{
					FileName = "PRIVARA.xml",
					DefaultExt = "xml",
					Filter = PRIVARARes.GlobalSettings + "|*.xml",
					OverwritePrompt = false,
					CheckPathExists = true,
					AddExtension = true
				};

				if (saveFileDialog.ShowDialog() == DialogResult.OK)
				{
					var fileName = saveFileDialog.FileName;
					
					var linkFileName = Tools.ExchangeSuffix(fileName, ".lnk");
					var dbFileName = Tools.ExchangeSuffix(fileName, ".sqlite3");

					if (File.Exists(fileName))
					{
						PRIVARAApplication.Message(string.Format(PRIVARARes.ErrorFileExists, fileName), null);
						return;
					}
					if (File.Exists(linkFileName))
					{
						PRIVARAApplication.Message(string.Format(PRIVARARes.ErrorFileExists, linkFileName), null);
					}
					
					if (!File.Exists(dbFileName))
						Databases.Database.CreateSQLiteDB(dbFileName);
					PRIVARAGlobalSettings.CreateInitialConfigFile(fileName);
					Tools.CreateLinkFile(linkFileName, fileName);
				}
			}
			catch(Exception e)
			{
				PRIVARAApplication.Message(null, e);
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void OpenGlobalSettings_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				if (IsDataTabOpen()) return;

				var openFileDialog = new OpenFileDialog
				{
					FileName = "PRIVARA.xml",
					DefaultExt = "xml",
					Filter = PRIVARARes.GlobalSettings + "|*.xml",
					CheckFileExists = true,
					CheckPathExists = true,
					Multiselect = false,
					AddExtension = true
				};

				if (openFileDialog.ShowDialog() == DialogResult.OK
					&& File.Exists(openFileDialog.FileName))
				{
					var dtdSchema = @"<!DOCTYPE PRIVARAGlobalSettings [ 
            <!ELEMENT PRIVARAGlobalSettings (System?, RootDirectory?, DefaultDate?, Headline?, Entity+)>

            <!ATTLIST PRIVARAGlobalSettings has_excel (True|False|Auto) ""Auto"">
            <!ATTLIST PRIVARAGlobalSettings has_pdf (True|False) ""False"">
            <!ATTLIST PRIVARAGlobalSettings has_internet (True|False|Auto) ""Auto"">
            <!ATTLIST PRIVARAGlobalSettings has_fileexplorer (True|False) ""False"">
            <!ATTLIST PRIVARAGlobalSettings feature_flag CDATA ""0"">

            <!ATTLIST PRIVARAGlobalSettings office CDATA #IMPLIED>      <!-- office is unused / depreciated. Will not be read or written. -->

            <!ELEMENT RootDirectory ANY>

            <!ELEMENT DefaultDate EMPTY>
            <!ATTLIST DefaultDate tenor CDATA #IMPLIED>
            <!ATTLIST DefaultDate calendar CDATA #IMPLIED>
            <!ATTLIST DefaultDate eom (True|False) ""False"">
            <!ATTLIST DefaultDate date CDATA #IMPLIED>

            <!ELEMENT Headline EMPTY>
            <!ATTLIST Headline text CDATA #IMPLIED>
            <!ATTLIST Headline color CDATA ""EMPTY"">

            <!ELEMENT Entity (Database, Connection)>
            <!ATTLIST Entity name CDATA #REQUIRED>
            <!ELEMENT Database EMPTY>
            <!ATTLIST Database type (SQLite|SQLServer) #REQUIRED>
            <!ELEMENT Connection ANY>
        ]>";

					var xmlFile = XMLFile.ParseFile(openFileDialog.FileName, dtdSchema);
					if (xmlFile == null)
					{
						PRIVARAApplication.Message(string.Format(PRIVARARes.ErrorGlobalSettingsXML, openFileDialog.FileName));
					}
					else
					{
						PRIVARAGlobalSettings.The.FromXML(xmlFile);
						PRIVARAGlobalSettings.GlobalSettingsFile = openFileDialog.FileName;
					}
				}
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(null, e);
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void EditGlobalSettings_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				if (PRIVARAGlobalSettings.GlobalSettingsFile != null)
				{
					var globalSettingsConfigTab = new ConfigTabPage(PRIVARARes.GlobalSettings, PRIVARAGlobalSettings.The, IsDataTabOpen())
					{
						Text = PRIVARARes.GlobalSettings
					};
					enhancedTabControl.TabPages.Add(globalSettingsConfigTab);
					enhancedTabControl.SelectedTab = globalSettingsConfigTab;
				}
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}
		
		private void DateDatabase_Click(object sender, EventArgs eventArgs)
		{
			if (IsDataTabOpen()) return;

			try
			{
				var dialog = new DateDatabaseDialog();

				if (dialog.ShowDialog() == DialogResult.OK)
				{
					PRIVARAGlobalSettings.ReferenceDate = dialog.ReferenceDate;
					PRIVARAGlobalSettings.Update(dialog.GetDatabaseInfo());
				}
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}

		#region User Settings and Messages
		
		private void Messages_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var tabPage = enhancedTabControl.GetTabPage<LoggingTab>();
				if (tabPage == null)
				{
					AddTabPage(new LoggingTab());
				}
				else
				{
					enhancedTabControl.SelectedTab = tabPage;
				}
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void License_Click(object sender, EventArgs eventArgs)
	    {
	        try
	        {
	            var licenseTabPage = enhancedTabControl.GetTabPage<LicenseTabPage>();
	            if (licenseTabPage == null)
	            {
	                AddTabPage(new LicenseTabPage(PRIVARAApplication.License));    
	            }
	            else
	            {
	                enhancedTabControl.SelectedTab = licenseTabPage;
	            }
	        }
	        catch (Exception e)
	        {
	            PRIVARAApplication.Message(e.ToString());
	        }
	        finally
	        {
	            UpdateMenu();
	        }
	    }

		private void UserSettings_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				PRIVARAGlobalSettings.UserSettings.Edit();
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
		}
		
		#endregion
		
		private void Exit_Click(object sender, EventArgs eventArgs)
		{
			try
			{
			    CloseForm(true);
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(null, e);
			}
		}
		
		#endregion
		#region Menu Config

		#region Menu Config Calculations

		private void ConfigJob_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var jobConfigTab = new ConfigTabPage(PRIVARARes.Job, new PRIVARA.Config.JobConfiguration(), false)
				{
					Text = PRIVARARes.Job
				};
				enhancedTabControl.TabPages.Add(jobConfigTab);
				enhancedTabControl.SelectedTab = jobConfigTab;

			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void ConfigPlan_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var planConfigTab = new ConfigTabPage(PRIVARARes.Plan, new PRIVARA.Config.PlanConfiguration(), false)
				{
					Text = PRIVARARes.Plan
				};
				enhancedTabControl.TabPages.Add(planConfigTab);
				enhancedTabControl.SelectedTab = planConfigTab;
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}
		
		private void ConfigReport_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var reportConfigTab = new ConfigTabPage(PRIVARARes.ReportConfiguration, new PRIVARA.Config.ReportConfiguration(), false)
				{
					Text = PRIVARARes.ReportConfiguration
				};
				enhancedTabControl.TabPages.Add(reportConfigTab);
				enhancedTabControl.SelectedTab = reportConfigTab;
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}
		#endregion
		#region Config Databases
		
		private void ConfigCalender_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var calendarTab = new ConfigTabPage(PRIVARARes.Calendar, new PRIVARA.Config.CalendarConfig(), false)
				{
					Text = PRIVARARes.CalendarConfig
				};
				enhancedTabControl.TabPages.Add(calendarTab);
				enhancedTabControl.SelectedTab = calendarTab;
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void ConfigIRCurves_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var curveTab = new ConfigTabPage(PRIVARARes.IRCurve, new PRIVARA.Config.YieldCurveConfiguration(), false)
				{
					Text = PRIVARARes.IRCurve
				};
				enhancedTabControl.TabPages.Add(curveTab);
				enhancedTabControl.SelectedTab = curveTab;
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}
		
		private void CurveAssignment_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var tabPage = new ConfigTabPage(PRIVARARes.CurveAssignment, new PRIVARA.Config.CurveAssignmentConfig(), false)
				{
					Text = PRIVARARes.CurveAssignment
				};
				enhancedTabControl.TabPages.Add(tabPage);
				enhancedTabControl.SelectedTab = tabPage;
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void ConfigAudit_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var tabPage = new ConfigAuditTabPage
				{
					Text = PRIVARARes.ConfigAudit
				};
				enhancedTabControl.TabPages.Add(tabPage);
				enhancedTabControl.SelectedTab = tabPage;
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}

		#endregion

		private void Plans_DropDownOpening(object sender, EventArgs eventArgs)
		{
			try
			{
				if (sender is ToolStripMenuItem parent && PRIVARAGlobalSettings.PrimaryDatabase != null)
				{
					parent.DropDownItems.Clear();

					var plans = PRIVARA.Config.PlanConfiguration.GetAvailablePlans();
					plans.Sort((a, b) => a.Name.CompareTo(b.Name));

					foreach (var plan in plans)
					{
						var planItem = new ToolStripMenuItem(plan.Name, null, Plans_Submenue_Click)
						{
							Tag = plan
						};
						parent.DropDownItems.Add(planItem);
					}
				}
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
		}

		private void Plans_Submenue_Click(object sender, EventArgs eventArgs)
		{
			if (sender is ToolStripMenuItem menuItem)
			{
				if (menuItem.Tag is PRIVARA.Config.PlanConfiguration plan)
				{
					try
					{
						var planTabPage = enhancedTabControl.GetTabPage<PlanTabPage>(plan.Name);
						if (planTabPage == null)
						{
							planTabPage = new PlanTabPage(plan);
							enhancedTabControl.TabPages.Add(planTabPage);
						}
						enhancedTabControl.SelectedTab = planTabPage;
					}
					catch (Exception e)
					{
						PRIVARAApplication.Message(e.ToString());
					}
					finally
					{
						UpdateMenu();
					}
				}
			}
		}

		private void TradeReport_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				StartReport(PRIVARA.Config.ReportConfiguration.DefaultTradeReport());
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}

		#region Reports
		private void Reports_DropDownOpening(object sender, EventArgs eventArgs)
		{
			if (sender is ToolStripMenuItem parent && PRIVARAGlobalSettings.PrimaryDatabase != null)
			{
				var i = 0;
				while (i < parent.DropDownItems.Count)
				{
					if (parent.DropDownItems[i++] is ToolStripSeparator)
					{
						while (i < parent.DropDownItems.Count)
							parent.DropDownItems.RemoveAt(i);
					}
				}

				var reports = PRIVARA.Config.ReportConfiguration.GetAvailableReports();
				reports.Sort((a, b) => a.Name.CompareTo(b.Name));

				foreach (var report in reports)
				{
					var reportItem = new ToolStripMenuItem(report.Name, null, Report_Submenue_Click)
					{
						Tag = report
					};
					parent.DropDownItems.Add(reportItem);
				}
			}
		}

		private void Report_Submenue_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				if (sender is ToolStripMenuItem)
				{
					var menuItem = (sender as ToolStripMenuItem);
					var reportConfiguration = menuItem?.Tag as PRIVARA.Config.ReportConfiguration;
					if (reportConfiguration != null)
						StartReport(reportConfiguration);
				}
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void StartReport(PRIVARA.Config.ReportConfiguration reportConfiguration)
		{
			if (reportConfiguration == null)
			{
				return;
			}

			var reportTabPage = new ReportTabPage(reportConfiguration)
			{
				Text = PRIVARARes.Report  + " " + reportConfiguration.Name
			};
			enhancedTabControl.TabPages.Add(reportTabPage);
			_ = reportTabPage.Handle;   // under Mono the handle, which loads the report, comes late: before the Selected event asks the page
			enhancedTabControl.SelectedTab = reportTabPage;
		}

		#endregion
		#endregion
		#region Menu DB

		private void DatabaseOverview_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var databaseOverview = new DatabaseOverviewTabPage()
				{
					Text = PRIVARARes.DatabaseOverview
				};
				enhancedTabControl.TabPages.Add(databaseOverview);
				enhancedTabControl.SelectedTab = databaseOverview;
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void TableConfig_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var tableConfigTab = new ConfigTabPage(PRIVARARes.Table, new PRIVARA.Config.TableConfiguration(), false)
				{
					Text = PRIVARARes.TableConfig
				};
				enhancedTabControl.TabPages.Add(tableConfigTab);
				enhancedTabControl.SelectedTab = tableConfigTab;
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void DatabaseQuery_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var queryTab = new QueryTabPage();
				enhancedTabControl.TabPages.Add(queryTab);
				enhancedTabControl.SelectedTab = queryTab;
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void CreateNewDatabase_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var saveFileDialog = new SaveFileDialog
				{
					OverwritePrompt = false,
					Filter = "SQLite database (*.sqlite3)|*.sqlite3"
				};

				if (saveFileDialog.ShowDialog() == DialogResult.OK)
				{
					Databases.Database.CreateSQLiteDB(saveFileDialog.FileName);
				}
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(PRIVARARes.BackupFailed, e);
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void CopyDatabase_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var saveFileDialog = new SaveFileDialog
				{
					OverwritePrompt = false,
					Filter = "SQLite database (*.sqlite3)|*.sqlite3"
				};

				if (saveFileDialog.ShowDialog() == DialogResult.OK)
				{
					foreach (var file in PRIVARAGlobalSettings.PrimaryDatabase.Files)
					{
						if (file == saveFileDialog.FileName)
						{
							MessageBox.Show(PRIVARARes.CircularBackup, PRIVARARes.ErrorCreatingSQLiteFile, MessageBoxButtons.OK, MessageBoxIcon.Error);
							return;
						}
					}

					if (File.Exists(saveFileDialog.FileName))
					{
						try
						{
							File.Delete(saveFileDialog.FileName);
						}
						catch (Exception e)
						{
							PRIVARAApplication.Message(string.Format(PRIVARARes.FileCannotBeDeleted, saveFileDialog.FileName,
								e.Message));
							return;
						}
					}

					PRIVARAGlobalSettings.PrimaryDatabase.BackupDatabase(saveFileDialog.FileName);
					MessageBox.Show(PRIVARARes.BackupSuccessful, PRIVARARes.Success, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(PRIVARARes.BackupFailed, e);
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void DatabaseExportDefinition_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var saveFileDialog = new SaveFileDialog
				{
					OverwritePrompt = true,
					Filter = "Zip files (*.zip)|*.zip|All Files | *",
					DefaultExt = "zip"
				};

				if (saveFileDialog.ShowDialog() == DialogResult.OK)
				{
					Databases.DatabasePackage.SaveCurrentConfigurations(saveFileDialog.FileName);
					MessageBox.Show(PRIVARARes.BackupSuccessful, "PRIVARA", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e.ToString());
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void ImportDatabasePackage_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var openFileDialog = new OpenFileDialog() { Multiselect = false };
				openFileDialog.CheckFileExists = true;
				openFileDialog.Filter = "Zip files (*.zip)|*.zip|All Files | *";

				if (openFileDialog.ShowDialog() == DialogResult.OK)
				{
					Databases.DatabasePackage.OpenAndLoadZip(PRIVARAGlobalSettings.PrimaryDatabase, openFileDialog.FileName);
				}
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(PRIVARARes.ExceptionError, e);
			}
			finally
			{
				UpdateMenu();
			}
		}

		private void OptimizeDatabase_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				PRIVARAApplication.Message(PRIVARARes.StartingDatabaseOptimization);
				PRIVARAGlobalSettings.PrimaryDatabase.Optimization();
				PRIVARAApplication.Message(PRIVARARes.FinishedDatabaseOptimization);
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(PRIVARARes.ErrorOnDatabaseOptimization, e);
			}
			finally
			{
				UpdateMenu();
			}
		}
		#endregion
		#region Menu Help
		private void DocumentationToolStripMenuItem_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var pdfTempFile = Path.Combine(Path.GetTempPath(), "PRIVARA_TechnischeDokumentation.pdf");

				if (File.Exists(pdfTempFile))
				{
					try
					{
						File.Delete(pdfTempFile);
					}
					catch (Exception)
					{
						// ignored
					}
				}

				if (!File.Exists(pdfTempFile))
				{
					using (var zipFile = new PRIVARA.Core.ZipFile(PRIVARAApplication.InitialDatabaseConfiguration,
						System.IO.Compression.ZipArchiveMode.Read))
					{
						using (var fs = new FileStream(pdfTempFile, FileMode.CreateNew, FileAccess.Write))
						{
							var stream = zipFile.GetFileAsStream("PRIVARA_TechnischeDokumentation.pdf");
							stream.CopyTo(fs);
							fs.Close();
						}
					}
				}

				PRIVARAApplication.StartPdfReader(pdfTempFile);
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e);
			}
		}
		
		private void SQLiteHelp_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var process = new Process
				{
					StartInfo =
					{
						UseShellExecute = true,
						FileName = "http://www.sqlite.org/lang.html"
					}
				};

				process.Start();
			}
			catch (Exception e)
			{
				new CannotOpenLinkDialog(PRIVARARes.ErrorOpenLink, e.Message, "http://www.sqlite.org/lang.html").ShowDialog();
			}
		}

		private void About_Click(object sender, EventArgs eventArgs)
		{
			try
			{
				var dialog = new AboutDialog();
				dialog.ShowDialog();
			}
			catch (Exception e)
			{
				PRIVARAApplication.Message(e);
			}
		}

        #endregion
	}
}
