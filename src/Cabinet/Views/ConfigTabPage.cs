/*
 * Hosts a tab that edits one configuration document as an XML tree checked against a DTD. A name
 * and valid-from date selector sits on top, the element tree on the left, and an attribute grid
 * plus a text-content box in the center. Toolbar commands arrive through IsEnabled and
 * HandleCommand, and each tree edit is wrapped in a nested ConfigCommand subclass and passed to
 * the CommandHandler, which exposes undo and redo. Each command that is not a no-op calls
 * RefreshAfterCommand to reselect its node, refill the grid and rerun DTD checks, and choosing a
 * name or date reloads the tree from that stored version and clears undo history. When the
 * configuration offers a wizard, the tree and grid can be swapped for a wizard control, and most
 * toolbar commands are then forwarded to it. Saving parses the tree back into the configuration
 * and writes it to the primary database, or deletes the named configuration there when the tree is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Office;
using PRIVARA.PRIVARAForms;
using PRIVARA.Properties;
using Icon = PRIVARA.PRIVARAForms.Icon;
using Label = PRIVARA.PRIVARAForms.Label;
using DataGridView = System.Windows.Forms.DataGridView;

namespace PRIVARA.GUI
{
    /// <summary>
    /// Tab page for one configuration document that answers toolbar queries and commands and can
    /// veto closing while edits are unsaved.
    /// </summary>
    [DesignerCategory("")]
    internal class ConfigTabPage : TabPage, IToolStripReceiver, ICancelClose
    {
        /// <summary>
        /// Undo/redo stack for every edit on this tab. Its Modified flag drives the save, undo and
        /// discard-changes prompts, and Clear is called when a stored version is loaded, on
        /// refresh, and after a successful save.
        /// </summary>
        private readonly CommandHandler commandHandler;
        private readonly AbstractConfiguration configuration;
        private readonly BorderLayout borderLayout;
        private readonly BarLayout topPanel;
        private readonly NameComboBox configNameCombo;
        private readonly ComboBox configValidFromCombo;
        private readonly Label configLabel;
        private readonly TreeView treeView;
        private readonly TextBox pcdataBox;
        private readonly DataGridView attributeGridView;
        private readonly SplitLayout attributeExpressionContainer;
        private readonly TextBox dtdTextBox;
        private readonly DTDInfo dtdInfo;
        /// <summary>
        /// Maps a configuration name to its stored versions keyed by valid-from date. The
        /// empty-string key stands for a new, unnamed configuration. The same dictionary instance
        /// is handed to NameComboBox, which reads it to build and color its drop-down, so it is
        /// refilled in place rather than replaced.
        /// </summary>
        private readonly Dictionary<string, IndexedList<Date, ConfigurationInfo>> availableConfigurations;
        /// <summary>
        /// Wizard control shown in the center while IsInXMLMode is false; set back to null when the
        /// tab returns to the tree.
        /// </summary>
        private ConfigWizardWindow wizardWindow;
        /// <summary>
        /// True while the tree and attribute editor are shown, false while the wizard replaces
        /// them. ToggleWizardWindow clears it only after obtaining a non-null wizard, so false
        /// implies wizardWindow is set.
        /// </summary>
        private bool IsInXMLMode;

        public PRIVARAMainForm PRIVARAMainForm => (PRIVARAMainForm)TopLevelControl;

        public ToolStrip ToolStrip => PRIVARAMainForm?.ToolStrip;

        public TabControl TabControl => (TabControl)Parent;

        /// <summary>
        /// First node of the tree view, or null when the tree is empty; commands, export and the
        /// checks treat this node as the document root.
        /// </summary>
        public XMLTreeNode Root
        {
            get
            {
                if (treeView.Nodes.Count > 0)
                {
                    return (XMLTreeNode)treeView.Nodes[0];
                }

                return null;
            }
        }

        public bool ReadOnly { get; set; }

        /// <summary>
        /// Builds the layout in a fixed order. The DTD is parsed first because the tree, the insert
        /// commands and the grid all read dtdInfo; the tree is filled from the configuration itself
        /// only when it already has a name; handlers are attached once the controls exist; the
        /// combos are filled from the database unless the tab is read-only; and the wizard is
        /// opened last because it needs a populated tree.
        /// </summary>
        public ConfigTabPage(string topLabelContent, AbstractConfiguration configuration, bool readOnly)
        {
            ReadOnly = readOnly;
            this.configuration = configuration;

            //
            // DTD text
            //

            this.dtdInfo = Parser.ParseDTD(configuration.DTD);
            IsInXMLMode = true;

            //
            // Configurations defined in the database
            //

            this.availableConfigurations = new Dictionary<string, IndexedList<Date, ConfigurationInfo>>();

            //
            // Initialize command Handler
            //

            this.commandHandler = new CommandHandler
            {
                PostCommandAction = () =>
                {
                    // Runs after each command; in wizard mode the wizard is told through
                    // UpdateAfterCommand so its display follows the changed tree.
                    if (!this.IsInXMLMode)
                    {
                        if (this.wizardWindow != null)
                        {
                            this.wizardWindow.UpdateAfterCommand();
                        }
                    }
                }
            };

            //
            // DTD Text Box
            //

            this.dtdTextBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                Enabled = true,
                Text = configuration.DTD,
                Visible = false,
                ScrollBars = ScrollBars.Both,
                WordWrap = false
            };

            //
            // Border Layout
            //

            this.borderLayout = new BorderLayout();

            //
            // North
            //

            this.topPanel = new BarLayout(Orientation.Horizontal, ControlAlignment.Near, ControlAlignment.Center)
            {
                Dock = DockStyle.Top
            };

            // Label
            this.topPanel.Controls.Add(new Label(topLabelContent) { TextAlign = ContentAlignment.MiddleLeft });

            // ComboBox
            this.configNameCombo = new NameComboBox(availableConfigurations);
            this.topPanel.Controls.Add(configNameCombo);

            // Version Date
            this.configValidFromCombo = new ComboBox
            {
                Width = TRCGUI.MeasureText(@"8888-88-88").Width + SystemInformation.VerticalScrollBarWidth
            };
            this.topPanel.Controls.Add(configValidFromCombo);

            // Stats Label
            this.configLabel = new Label
            {
                TextAlign = ContentAlignment.MiddleRight,
                ImageAlign = ContentAlignment.MiddleLeft
            };
            this.topPanel.Controls.Add(configLabel);

            this.borderLayout.SetNorth(topPanel);

            //
            // West
            //

            this.treeView = new TreeView
            {
                Dock = DockStyle.Fill,
                FullRowSelect = true,
                DrawMode = TreeViewDrawMode.OwnerDrawText,
                ShowNodeToolTips = true,
                LabelEdit = false
            };
            // Owner drawing lets OnDrawNode paint each node in its own ForeColor, which the checks
            // change, over a background widened to the full text.
            this.treeView.DrawNode += OnDrawNode;
            this.treeView.AfterSelect += OnTreeSelection;
            this.treeView.AfterLabelEdit += OnAfterLabelEdit;

            // A configuration without a name starts with an empty tree; otherwise its current
            // state is serialized to XML text, reparsed, and turned into tree nodes with the DTD
            // info.
            if (!string.IsNullOrEmpty(configuration.Name))
            {
                var builder = new XMLBuilder();
                configuration.ToXML(builder);
                var rootNode = XMLFile.Parse(builder.ToString());
                treeView.Nodes.Add(XMLTreeNode.CreateTree(
                    rootNode, dtdInfo));
            }
            treeView.ExpandAll();
            this.borderLayout.SetWest(treeView);

            //
            // Attribute DataGridview
            //

            this.attributeGridView = new DataGridView
            {
                Font = PRIVARAGlobalSettings.Font,
                AllowUserToAddRows = false,
                Dock = DockStyle.Fill,
                AllowUserToOrderColumns = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            TRCGUI.Initialize(attributeGridView);

            // Grid columns are addressed by position elsewhere: 0 holds the attribute name
            // (read-only), 1 the editable value, 2 a button showing the DTD default, and 3 a
            // drop-down of allowed values. Reordering them would break OnTreeSelection,
            // ColorizeAttributes and the click and combo handlers.
            this.attributeGridView.Columns.Add(
                new DataGridViewTextBoxColumn
                {
                    HeaderText = PRIVARARes.ConfigTabPageHeader1,
                    ReadOnly = true
                });
            this.attributeGridView.Columns.Add(
                new DataGridViewTextBoxColumn
                {
                    HeaderText = PRIVARARes.ConfigTabPageHeader2,
                    ReadOnly = false
                });
            this.attributeGridView.Columns.Add(
                new DataGridViewButtonColumn
                {
                    HeaderText = PRIVARARes.ConfigTabPageHeader3
                });
            var comboBoxColumn = new DataGridViewComboBoxColumn
            {
                HeaderText = PRIVARARes.ConfigTabPageHeader4
            };
            // The column starts with one empty entry; OnTreeSelection later gives each cell its
            // own items, an empty entry plus that attribute's value list.
            comboBoxColumn.Items.Add("");
            this.attributeGridView.Columns.Add(comboBoxColumn);

            // Edits the selected element's text content. TextChanged turns each change into a
            // PcdataEdit, and Leave marks that edit finished so the next typing starts a new undo
            // step.
            this.pcdataBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                AcceptsReturn = true,
                AcceptsTab = true,
                Font = PRIVARAGlobalSettings.ConsoleFont
            };

            // Split container for attribute grid and pcdata
            this.attributeExpressionContainer = new SplitLayout(Orientation.Horizontal)
            {
                Dock = DockStyle.Fill,
                Control1 = attributeGridView,
                Control2 = pcdataBox
            };

            this.borderLayout.SetCenter(attributeExpressionContainer);


            Controls.Add(borderLayout);

            //
            // Subscribe events
            //

            this.configNameCombo.DropDown += OnComboDropDownChanging;
            this.configValidFromCombo.DropDown += OnComboDropDownChanging;
            this.configNameCombo.SelectedValueChanged += OnComboNameChanged;
            // A selection change on either combo reloads the tree. UpdateAvailableConfigurations
            // and OnComboNameChanged detach these handlers while they refill the lists, so filling
            // them does not trigger reloads part-way.
            this.configValidFromCombo.SelectedValueChanged += OnValidFromChanging;
            this.attributeGridView.CellEndEdit += OnAttributeEdit;
            this.attributeGridView.CellContentClick += OnAttributeClick;
            this.attributeGridView.EditingControlShowing += OnEditingControlShowing;
            this.pcdataBox.TextChanged += OnPcdataChanged;
            this.pcdataBox.Leave += OnEndEdit;

            //
            // Fill comboboxes
            //
            if (ReadOnly)
            {
                // A read-only tab skips the database lookup and only shows a notice, except for
                // the global settings document type, which opens without it.
                if (dtdInfo.DocType != DocumentTypeEnum.PRIVARAGlobalSettings)
                {
                    MessageBox.Show(PRIVARARes.ConfigIsReadonly, @"PRIVARA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                UpdateAvailableConfigurations();
            }

            //
            // Wizard
            //

            if (configuration.UseWizardOnStartup)
            {
                // Opens straight into the wizard when the configuration asks for it;
                // ToggleWizardWindow stays in tree mode if there is no wizard or the tree is
                // empty.
                ToggleWizardWindow();
            }

            //
            // Finalize
            //

            Controls.Add(borderLayout);
        }

        #region IToolStripReceiver Members

        /// <summary>
        /// Database, undo/redo, wizard, import, export and check are decided here in either mode.
        /// Tree-editing commands are answered here only in tree mode; in wizard mode every other
        /// command is left to the wizard's own IsEnabled.
        /// </summary>
        public bool IsEnabled(ToolStripCommandEnum command)
        {
            switch (command)
            {
                case ToolStripCommandEnum.SaveDB:
                    return !this.ReadOnly && commandHandler.Modified;
                case ToolStripCommandEnum.RefreshDB:
                    return true;
                case ToolStripCommandEnum.Undo:
                    // Undo availability follows Modified rather than a separate can-undo flag,
                    // while redo uses the handler's CanRedo.
                    return commandHandler.Modified;
                case ToolStripCommandEnum.Redo:
                    return commandHandler.CanRedo;

                case ToolStripCommandEnum.Wizard:
                    return configuration.HasWizard;

                case ToolStripCommandEnum.Import:
                    return !this.ReadOnly;
                case ToolStripCommandEnum.Export:
                    // Export is possible from a tree, or with an empty tree as long as a
                    // configuration name is selected.
                    return Root != null || !string.IsNullOrEmpty(configNameCombo.SelectedName);
                case ToolStripCommandEnum.Check:
                    return Root != null;
            }
            if (this.IsInXMLMode)
            {
                switch (command)
                {
                    case ToolStripCommandEnum.Cut:
                        return !this.ReadOnly;
                    case ToolStripCommandEnum.CopyItem:
                        return true;
                    case ToolStripCommandEnum.Paste:
                        return !this.ReadOnly;
                    case ToolStripCommandEnum.MoveLeft:
                        // Level 0 is the document root, so a node at level 1 sits directly under
                        // it and has no grandparent to move into; moving left needs level 2 or
                        // deeper.
                        return !this.ReadOnly && treeView.SelectedNode is XMLTreeNode node1 && node1.Level > 1;
                    case ToolStripCommandEnum.MoveRight:
                        // Moving right makes the node a child of its previous sibling, so it needs
                        // Index > 0.
                        return !this.ReadOnly &&
                               treeView.SelectedNode is XMLTreeNode { Index: > 0 };
                    case ToolStripCommandEnum.MoveUp:
                        return !this.ReadOnly &&
                               treeView.SelectedNode is XMLTreeNode node5 &&
                               !node5.IsFirstChild;
                    case ToolStripCommandEnum.MoveDown:
                        return !this.ReadOnly &&
                               treeView.SelectedNode is XMLTreeNode node2 &&
                               !node2.IsLastChild;

                    case ToolStripCommandEnum.NewItem:
                        return !ReadOnly;
                    case ToolStripCommandEnum.InsertItem:
                        return !ReadOnly;
                    case ToolStripCommandEnum.Delete:
                        return !ReadOnly;

                    case ToolStripCommandEnum.Excel:
                        return Root != null && configuration is CalendarConfig;

                    case ToolStripCommandEnum.Help:
                        return true;

                    default:
                        return false;
                }
            }
            // Reached only in wizard mode, where wizardWindow is non-null by the IsInXMLMode rule.
            return this.wizardWindow.IsEnabled(command);
        }

        /// <summary>
        /// Public entry for a ready-made command; on a read-only tab it is dropped without running.
        /// </summary>
        public void HandleCommand(ICommand command)
        {
            if (!ReadOnly)
            {
                commandHandler.Add(command);
            }
        }

        /// <summary>
        /// Any text-content edit in progress is closed first, so later typing starts a new undo
        /// step instead of merging into the old one.
        /// </summary>
        public void HandleCommand(ToolStripCommandEnum command)
        {
            //
            // Finish any editing
            //

            OnEndEdit();

            //
            // First check if it is a wizard command
            //
            if (!this.IsInXMLMode)
            {
                if (this.wizardWindow != null)
                {
                    // In wizard mode, everything except database, undo/redo, wizard toggle, check,
                    // import and export belongs to the wizard and is not treated as a tree
                    // command.
                    if (command is not ToolStripCommandEnum.SaveDB and
                        not ToolStripCommandEnum.RefreshDB and
                        not ToolStripCommandEnum.Redo and
                        not ToolStripCommandEnum.Undo and
                        not ToolStripCommandEnum.Wizard and
                        not ToolStripCommandEnum.Check and
                        not ToolStripCommandEnum.Import and
                        not ToolStripCommandEnum.Export)
                    {

                        // This is a wizard command
                        this.wizardWindow.HandleCommand(command);
                        return;
                    }
                }
            }

            //
            // Handle as XML tree command
            //

            switch (command)
            {
                //
                // DB
                //

                case ToolStripCommandEnum.SaveDB:
                    if (commandHandler.Modified && !ReadOnly)
                    {
                        SaveDB();
                    }
                    break;
                case ToolStripCommandEnum.RefreshDB:
                    // Reload goes ahead without asking when nothing changed or the tab is
                    // read-only; otherwise the user must confirm discarding edits. It then refills
                    // both combos, rebuilds the tree from the selected stored version, clears undo
                    // history, refreshes the grid and, in wizard mode, the wizard.
                    if (!commandHandler.Modified || ReadOnly ||
                        MessageBox.Show(PRIVARARes.QuestionDiscardChanges, @"PRIVARA", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) ==
                        DialogResult.OK)
                    {
                        this.UpdateAvailableConfigurations();
                        this.UpdateLabelAndTreeForNewConfiguration();
                        commandHandler.Clear();
                        this.OnTreeSelection();
                        if (!this.IsInXMLMode)
                        {
                            if (this.wizardWindow != null)
                            {
                                this.wizardWindow.UpdateAfterCommand();
                            }
                        }
                    }
                    break;

                //
                // Cut & Paste
                //
                case ToolStripCommandEnum.Cut:
                    // Cut copies the selected subtree as XML text to the clipboard, then deletes
                    // it through an undoable command; undo restores the node but does not touch
                    // the clipboard.
                    if (IsInXMLMode)
                    {
                        if (treeView.SelectedNode is XMLTreeNode node)
                        {
                            var builder = new XMLBuilder();
                            node.ToXML(builder);
                            Clipboard.SetText(builder.ToString());
                            commandHandler.Add(new DeleteCommand(this, node));
                        }
                    }
                    break;

                case ToolStripCommandEnum.CopyItem:
                    if (IsInXMLMode)
                    {
                        if (treeView.SelectedNode is XMLTreeNode node)
                        {
                            var builder = new XMLBuilder();
                            node.ToXML(builder);
                            Clipboard.SetText(builder.ToString());
                        }
                    }
                    break;

                case ToolStripCommandEnum.Paste:
                    if (IsInXMLMode)
                    {
                        if (Clipboard.ContainsText())
                        {
                            try
                            {
                                // Only trimmed text starting with '<' is parsed; any other text is
                                // ignored.
                                var textInClipboard = Clipboard.GetText().Trim();
                                if (!String.IsNullOrEmpty(textInClipboard) && textInClipboard.StartsWith('<'))
                                {
                                    var clipboardNode =
                                        XMLTreeNode.CreateTree(XMLFile.Parse(textInClipboard), dtdInfo);

                                    if (clipboardNode != null)
                                    {
                                        if (treeView.Nodes.Count == 0)
                                        {
                                            // Appending first element, e.g., CalendarDefinition
                                            commandHandler.Add(new InsertCommand(this, 0, clipboardNode, null));
                                        }
                                        else
                                        {
                                            if (treeView.SelectedNode is XMLTreeNode node)
                                            {
                                                // If the DTD allows the pasted element as a child of
                                                // the selection, or the selection is the root, it
                                                // becomes the selection's first child; otherwise it
                                                // goes right after the selection in its parent, at
                                                // node.Index + 1. With no selection in a non-empty
                                                // tree nothing is pasted.
                                                if (dtdInfo.IsValidChildName(node.ElementName, clipboardNode.ElementName) ||
                                                    node.Parent == null)
                                                {
                                                    // Insert node to this node
                                                    commandHandler.Add(new InsertCommand(this, 0, clipboardNode, node));
                                                }
                                                else
                                                {
                                                    // Insert node to parent node
                                                    commandHandler.Add(
                                                        new InsertCommand(this, node.Index + 1, clipboardNode, node.Parent));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                // No problem if not working. We want this "Paste" to work also on non-XML text...
                            }
                        }
                    }
                    break;

                case ToolStripCommandEnum.Undo:
                    commandHandler.UndoCommand();
                    break;
                case ToolStripCommandEnum.Redo:
                    commandHandler.RedoCommand();
                    break;
                case ToolStripCommandEnum.MoveLeft:
                    if (IsInXMLMode)
                    {
                        if (treeView.SelectedNode is XMLTreeNode node)
                        {
                            this.commandHandler.Add(new MoveLeftCommand(this, node));
                        }
                    }
                    break;
                case ToolStripCommandEnum.MoveRight:
                    if (IsInXMLMode)
                    {
                        if (treeView.SelectedNode is XMLTreeNode node)
                        {
                            commandHandler.Add(new MoveRightCommand(this, node));
                        }
                    }
                    break;
                case ToolStripCommandEnum.MoveUp:
                    if (IsInXMLMode)
                    {
                        if (treeView.SelectedNode is XMLTreeNode node)
                        {
                            commandHandler.Add(new MoveUpCommand(this, node));
                        }
                    }
                    break;
                case ToolStripCommandEnum.MoveDown:
                    if (IsInXMLMode)
                    {
                        if (treeView.SelectedNode is XMLTreeNode node)
                        {
                            commandHandler.Add(new MoveDownCommand(this, node));
                        }
                    }
                    break;

                case ToolStripCommandEnum.NewItem:
                    if (IsInXMLMode)
                    {
                        //
                        // If no node is selected, insert first element (e.g. CalendarDefinition)
                        //

                        if (treeView.SelectedNode is XMLTreeNode node)
                        {
                            // The root has no parent to receive a sibling, so New does nothing
                            // there.
                            if (node.Level <= 0)
                            {
                                // Selected node is root node.
                                break;
                            }

                            XMLTreeNode parent = node.Parent;
                            // New adds a sibling right after the selection, so the choices come
                            // from the parent's allowed children; InsertItem below uses the
                            // selected node's own allowed children and position 0.
                            var list = dtdInfo.ValidChildNames(parent.ElementName);
                            switch (list.Count)
                            {
                                case 0:
                                    // Selected node cannot get any new element.
                                    break;
                                case 1:
                                    // Only one element is valid. We can safely add it...
                                    this.commandHandler.Add(new InsertCommand(this, node.Index + 1,
                                        XMLTreeNode.CreateNode(list[0], dtdInfo), parent));
                                    break;
                                default:
                                    // With several allowed elements the user picks one from a
                                    // menu; the insert happens later in the menu's click or
                                    // digit-key handler.
                                    InsertByContextMenu(parent, node.Index + 1, list, ToolStripCommandEnum.NewItem);
                                    break;
                            }
                            break;
                        }
                    }
                    // Reached when no node is selected: an empty tree receives a root element
                    // named after the DTD's document type, while a non-empty tree is left alone.
                    if (treeView.Nodes.Count == 0)
                    {
                        commandHandler.Add(new InsertCommand(this, 0, XMLTreeNode.CreateNode(dtdInfo.DocType.ToString(), dtdInfo), null));
                        break;
                    }
                    break;
                case ToolStripCommandEnum.InsertItem:
                    if (IsInXMLMode)
                    {
                        //
                        // If no node is selected, insert first element (e.g. CalendarDefinition)
                        //

                        if (treeView.SelectedNode is XMLTreeNode node)
                        {
                            var list = dtdInfo.ValidChildNames(node.ElementName);

                            switch (list.Count)
                            {
                                case 0:
                                    // Selected node cannot get any new element.
                                    break;
                                case 1:
                                    // Only one element is valid. We can safely add it...
                                    this.commandHandler.Add(new InsertCommand(this, 0,
                                        XMLTreeNode.CreateNode(list[0], dtdInfo), node));
                                    break;
                                default:
                                    this.InsertByContextMenu(node, 0, list, ToolStripCommandEnum.InsertItem);
                                    break;
                            }
                            break;
                        }
                    }
                    if (treeView.Nodes.Count == 0)
                    {
                        this.commandHandler.Add(new InsertCommand(this, 0, XMLTreeNode.CreateNode(dtdInfo.DocType.ToString(), dtdInfo), null));
                        break;
                    }
                    break;

                case ToolStripCommandEnum.Wizard:
                    if (configuration.HasWizard)
                    {
                        this.ToggleWizardWindow();
                        break;
                    }
                    break;

                case ToolStripCommandEnum.Delete:
                    if (IsInXMLMode)
                    {
                        if (treeView.SelectedNode is XMLTreeNode node)
                        {
                            this.commandHandler.Add(new DeleteCommand(this, node));
                        }
                    }
                    break;

                case ToolStripCommandEnum.Import:
                {
                    // Import replaces the whole tree with the parsed file, and ImportCommand keeps
                    // the previous root so undo brings it back. When parsing returns null or
                    // yields no tree, nothing changes.
                    var openFileDialog = new OpenFileDialog
                    {
                        Multiselect = false,
                        CheckFileExists = true,
                        Filter = @"XML files (*.xml)|*.xml|All Files | *"
                    };
                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        var element = XMLFile.ParseFile(openFileDialog.FileName);
                        XMLTreeNode nd = element == null ? null : XMLTreeNode.CreateTree(element, dtdInfo);
                        if (nd != null)
                        {
                            commandHandler.Add(new ImportCommand(this, nd));
                        }
                    }
                    break;
                }
                case ToolStripCommandEnum.Export:
                    // With a tree, its XML is written and the file name is prefilled from the
                    // root's name attribute. Without a tree but with a configuration name, the
                    // configuration's delete XML is written instead. OverwritePrompt is off, so
                    // the dialog does not warn about an existing file.
                    if (Root != null)
                    {
                        var saveFileDialog = new SaveFileDialog
                        {
                            OverwritePrompt = false,
                            FileName = Root.AttributeList.GetValueFor("name") ?? "",
                            Filter = @"XML files (*.xml)|*.xml|All Files | *"
                        };
                        if (saveFileDialog.ShowDialog() == DialogResult.OK)
                        {
                            XMLFile.WriteToFile(saveFileDialog.FileName, Root.ToXML());
                        }
                    }
                    else
                    {
                        if (!String.IsNullOrEmpty(configuration.Name))
                        {
                            var saveFileDialog = new SaveFileDialog
                            {
                                OverwritePrompt = false,
                                Filter = @"XML files (*.xml)|*.xml|All Files | *"
                            };
                            if (saveFileDialog.ShowDialog() == DialogResult.OK)
                            {
                                XMLFile.WriteToFile(saveFileDialog.FileName, configuration.GetDeleteXML());
                            }
                        }
                    }
                    break;

                case ToolStripCommandEnum.Excel:
                    // Builds a separate calendar configuration from the tree's XML; if that works,
                    // the tree turns dark green. A spreadsheet then receives the sorted holiday
                    // dates and names from row 2 in columns 1 and 2, and for each weekday whether
                    // the calendar treats it as a holiday in columns 4 and 5.
                    if (configuration is CalendarConfig && Root != null)
                    {
                        try
                        {
                            // Build configuration
                            var db = new CalendarConfig();
                            db.FromXML(Root.ToXML());
                            var calendar = new Calendar(db);

                            Root.SetTreeForeColor(Color.DarkGreen);

                            List<Tuple<Date, string>> holidayList = Calendar.GetHolidayList(db);

                            // Sort holiday list
                            holidayList.Sort((Tuple<Date, string> a, Tuple<Date, string> b) => a.Item1.CompareTo(b.Item1));

                            using ISpreadsheet spreadsheet = PRIVARAGlobalSettings.GetSpreadsheetObject();
                            spreadsheet.CreateNew(db.Name, db.Name);

                            // Dates are always in column 1, and holiday name in column 2
                            spreadsheet[1, 1] = @"Date";
                            spreadsheet[1, 2] = @"HolidayName";

                            var area = new ExcelArea("A2");
                            spreadsheet.Export(area, holidayList);

                            // The Count + 1 bound accounts for the header in row 1: with 5
                            // holidays the dates occupy rows 2 to 6.
                            spreadsheet.SetFormat(new ExcelArea(1, 2, 1, holidayList.Count + 1), System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);

                            // Check weekend
                            spreadsheet[1, 4] = @"DayOfWeek";
                            spreadsheet[1, 5] = @"Is Holiday";
                            int rowPointer = 2;
                            // Enum.GetValues yields the seven DayOfWeek values from Sunday to
                            // Saturday, so these rows run from 2 to 8.
                            var values = Enum.GetValues<DayOfWeek>();
                            foreach (var day in values)
                            {
                                spreadsheet[rowPointer, 4] = day.ToString();
                                spreadsheet[rowPointer, 5] = calendar.IsHoliday(day);
                                rowPointer++;
                            }

                            if (spreadsheet.Save())
                            {
                                spreadsheet.Show();
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure, including a tree that does not parse into a calendar,
                            // is shown with the full exception text under the check-failed title.
                            MessageBox.Show(e.ToString(), PRIVARARes.ConfigCheckFailed, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    break;

                case ToolStripCommandEnum.Check:
                    FullCheck();
                    break;

                case ToolStripCommandEnum.Help:
                    ToggleDTD();
                    break;
                default:
                    throw new NotImplementedException(command + " is not implemented!");
            }
        }

        /// <summary>
        /// Every toolbar command stays visible on this tab; IsEnabled alone decides whether it can
        /// be used.
        /// </summary>
        public bool IsVisible(ToolStripCommandEnum command)
        {
            return true;
        }

        #endregion

        /// <summary>
        /// Shows a menu of element names for an insert. It opens under the toolbar button tagged
        /// with the given command when one is found, otherwise at the mouse. The parent and
        /// position ride along in the menu's Tag and each item's Tag holds the bare element name,
        /// so the click and key handlers can build the InsertCommand later.
        /// </summary>
        private void InsertByContextMenu(XMLTreeNode parent, int position, IReadOnlyList<string> list, ToolStripCommandEnum commandEnum)
        {
            Point location = Control.MousePosition;
            foreach (ToolStripItem item in ToolStrip.Items)
            {
                if(item.Tag is ToolStripCommandEnum cmd)
                {
                    if (cmd == commandEnum)
                    {
                        location = ToolStrip.PointToScreen(item.Bounds.Location + (Size)(new Point(0, item.Height)));
                        break;
                    }
                }
            }
            var menu = new ContextMenuStrip { Tag = new Tuple<XMLTreeNode, int>(parent, position), ShowCheckMargin = false, ShowImageMargin = false, ShowItemToolTips = false, Font = PRIVARAGlobalSettings.Font};
            menu.SuspendLayout();
            menu.KeyPress += OnInsertContextMenuKey;
            menu.ItemClicked += OnInsertContextMenuItemClicked;
            int index = 0;
            foreach (string itemString in list)
            {
                string shortcutKey;
                // The first ten items get a digit prefix: the number index + 1 is cut to its last
                // character, so items 1 to 9 show '1 - ' to '9 - ', and the tenth (index 9, number
                // 10) shows '0 - '. Later items get no prefix.
                if (index < 10)
                {
                    shortcutKey = "" + (index + 1);
                    shortcutKey = shortcutKey[(shortcutKey.Length - 1)..] + " - ";
                }
                else
                {
                    shortcutKey = "";
                }

                var item = new ToolStripMenuItem
                {
                    Tag = itemString,
                    Text = shortcutKey + itemString
                };
                menu.Items.Add(item);
                index++;
            }
            menu.ResumeLayout();
            menu.Show(location);
        }

        /// <summary>
        /// Inserts the clicked element at the parent and position stored in the menu's Tag; items
        /// without a Tag are ignored.
        /// </summary>
        private void OnInsertContextMenuItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (sender is ContextMenuStrip menu)
            {
                if (menu.Tag is Tuple<XMLTreeNode, int> tuple)
                {
                    if (e.ClickedItem.Tag != null)
                    {
                        commandHandler.Add(new InsertCommand(this, tuple.Item2,
                            XMLTreeNode.CreateNode(e.ClickedItem.Tag.ToString(), dtdInfo),
                            tuple.Item1));
                    }
                }
            }
        }

        /// <summary>
        /// Digit shortcut matching the prefixes from InsertByContextMenu: '1' to '9' pick items 0
        /// to 8 and '0' picks item 9, and a digit beyond the item count does nothing. Example:
        /// pressing '0' with 12 items inserts the tenth element.
        /// </summary>
        private void OnInsertContextMenuKey(object sender, KeyPressEventArgs e)
        {
            if (sender is ContextMenuStrip menu)
            {
                if (menu.Tag is Tuple<XMLTreeNode, int> tuple)
                {
                    if (char.IsDigit(e.KeyChar))
                    {
                        int index = (int)char.GetNumericValue(e.KeyChar);
                        index = index == 0 ? 9 : (index - 1);
                        if (index < menu.Items.Count)
                        {
                            commandHandler.Add(new InsertCommand(this, tuple.Item2,
                                XMLTreeNode.CreateNode(menu.Items[index].Tag.ToString(), dtdInfo),
                                tuple.Item1));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cancels closing when a writable tab has unsaved edits and the user declines to discard
        /// them.
        /// </summary>
        public void OnClosing(CancelEventArgs e)
        {
            if (commandHandler.Modified && !ReadOnly)
            {
                if (MessageBox.Show(PRIVARARes.QuestionDiscardChanges, @"PRIVARA", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Opening either drop-down with unsaved edits asks first, and on Cancel the list is closed
        /// again so the current version stays loaded. On OK, the edits are dropped only when a
        /// different entry is selected and the tree reloads.
        /// </summary>
        private void OnComboDropDownChanging(object sender, EventArgs e)
        {
            if (sender is ComboBox combo)
            {
                if (commandHandler.Modified)
                {
                    if (MessageBox.Show(PRIVARARes.QuestionDiscardChanges, @"PRIVARA", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) ==
                        DialogResult.Cancel)
                    {
                        combo.DroppedDown = false;
                    }
                }
            }
        }

        /// <summary>
        /// The chosen name becomes the configuration's name. The date list is refilled with that
        /// name's versions newest first, or with the document type's default date for a name
        /// without stored versions; the first date is then selected and the tree reloaded once. The
        /// date combo's handler is detached during the refill and reattached in finally, even on
        /// error.
        /// </summary>
        private void OnComboNameChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox combo)
            {
                configuration.Name = combo.SelectedItem.ToString();

                try
                {
                    this.configValidFromCombo.SelectedValueChanged -= OnValidFromChanging;

                    configValidFromCombo.Items.Clear();
                    if (availableConfigurations.TryGetValue(configuration.Name, out var list))
                    {
                        // Descending by date, so index 0 is the newest version: of two versions,
                        // the one with the later valid-from date is listed first and selected.
                        list.Sort((a, b) => b.Key.CompareTo(a.Key));
                        foreach (var pair in list)
                        {
                            configValidFromCombo.Items.Add(pair.Key);
                        }
                    }
                    else
                    {
                        configValidFromCombo.Items.Add(ConfigurationInfo.GetDefaultConfigDate(dtdInfo.DocType));
                    }
                    configValidFromCombo.SelectedIndex = 0;
                    UpdateLabelAndTreeForNewConfiguration();

                    // The wizard needs a tree: when the newly loaded version has none,
                    // ToggleWizardWindow switches back to tree mode; otherwise the wizard is
                    // refreshed from the new state.
                    if (!this.IsInXMLMode)
                    {
                        if (this.wizardWindow != null)
                        {
                            if (this.Root == null)
                            {
                                ToggleWizardWindow();
                            }
                            else
                            {
                                this.wizardWindow.UpdateAfterCommand();
                            }
                        }
                    }
                }
                finally
                {
                    this.configValidFromCombo.SelectedValueChanged += OnValidFromChanging;
                }
            }
        }

        /// <summary>
        /// Reloads the tree only when the selection is a Date, so a cleared or non-date selection
        /// is skipped.
        /// </summary>
        private void OnValidFromChanging(object sender, EventArgs e)
        {
            if (sender is ComboBox combo)
            {
                // Continue only if ComboBox has a valid selection
                if (combo.SelectedItem is Date)
                {
                    UpdateLabelAndTreeForNewConfiguration();
                }
            }
        }

        #region helper methods

        /// <summary>
        /// Rebuilds availableConfigurations and both combos from scratch and preselects this
        /// configuration's name and its newest date. Combo handlers are detached for the whole
        /// refill and reattached in finally, so no tree reload happens here. The name combo is
        /// widened to the widest measured name plus a scrollbar but never narrowed.
        /// </summary>
        private void UpdateAvailableConfigurations()
        {
            this.availableConfigurations.Clear();

            var list = new IndexedList<Date, ConfigurationInfo>();
            ConfigurationInfo info;

            int maxWidth = 0;
            try
            {
                configNameCombo.SelectedValueChanged -= OnComboNameChanged;
                configValidFromCombo.SelectedValueChanged -= OnValidFromChanging;

                // Read-only lists just the current stored version of this configuration; when none
                // is found, a new ConfigurationInfo for the document type stands in under the
                // empty name.
                if (ReadOnly)
                {
                    info = ConfigurationInfo.GetCurrentConfigurationInfo(configuration.DocType, configuration.Name);
                    if (info == null)
                    {
                        // Configuration name might be empty or wrong
                        info = new ConfigurationInfo(dtdInfo.DocType);
                        list.Add(info.ValidFrom, info);
                        availableConfigurations.Add("", list);
                    }
                    else
                    {
                        list.Add(info.ValidFrom, info);
                        availableConfigurations.Add(info.Name, list);
                        maxWidth = TRCGUI.MeasureText(info.Name).Width;
                    }

                    configNameCombo.SelectedName = info.Name;
                    configValidFromCombo.Items.Clear();
                    configValidFromCombo.Items.Add(info.ValidFrom);
                    configValidFromCombo.SelectedIndex = 0;
                }
                else
                {
                    // Not read only, enable filling...
                    this.availableConfigurations.Clear();
                    this.configValidFromCombo.Items.Clear();

                    // Writable: the empty name first gets a default ConfigurationInfo for a new
                    // configuration, then every past and current stored configuration of the
                    // document type is grouped by name.
                    info = new ConfigurationInfo(dtdInfo.DocType);
                    list = new IndexedList<Date, ConfigurationInfo>
                    {
                        { info.ValidFrom, info }
                    };
                    this.availableConfigurations.Add("", list);

                    // Add configurations
                    // This will only look into the database, in case the document type of the configuration
                    // is changed, we don't want to look into the database already at this point.
                    foreach (var currentInfo in ConfigurationInfo.GetPastAndCurrentConfigurations(dtdInfo.DocType))
                    {
                        // Versions of one name share a list keyed by valid-from date; a name's
                        // width is measured once, when its list is created.
                        if (this.availableConfigurations.TryGetValue(currentInfo.Name, out list))
                        {
                            list.Add(currentInfo.ValidFrom, currentInfo);
                        }
                        else
                        {
                            list = new IndexedList<Date, ConfigurationInfo>
                            {
                                { currentInfo.ValidFrom, currentInfo }
                            };
                            this.availableConfigurations.Add(currentInfo.Name, list);
                            maxWidth = Math.Max(maxWidth, TRCGUI.MeasureText(currentInfo.Name).Width);
                        }
                    }

                    // A null name is looked up as the empty key, which was just added, so this
                    // branch runs and SelectedName becomes that null; NameComboBox turns a null
                    // SelectedName into the empty string on drop-down.
                    if (this.availableConfigurations.TryGetValue(configuration.Name ?? string.Empty, out list))
                    {
                        configNameCombo.SelectedName = configuration.Name;
                        list.Sort((a, b) => b.Key.CompareTo(a.Key));
                        foreach (var pair in list)
                        {
                            configValidFromCombo.Items.Add(pair.Key);
                        }
                        configValidFromCombo.SelectedIndex = 0;
                    }
                    else
                    {
                        // Set something...
                        configNameCombo.SelectedName = String.Empty;
                        configValidFromCombo.Items.Add(ConfigurationInfo.GetDefaultConfigDate(dtdInfo.DocType));
                        configValidFromCombo.SelectedIndex = 0;
                    }
                }
            }
            finally
            {
                configNameCombo.SelectedValueChanged += OnComboNameChanged;
                configValidFromCombo.SelectedValueChanged += OnValidFromChanging;
            }

            // Resize to max...
            configNameCombo.Width = Math.Max(configNameCombo.Width, maxWidth + SystemInformation.VerticalScrollBarWidth);
        }

        /// <summary>
        /// Loads the version picked by the two combos: clears the tree, finds the ConfigurationInfo
        /// for the current name and selected date, shows its comment and image, parses its stored
        /// XML into a new tree and clears undo history. An unknown name and date pair leaves an
        /// empty tree and a blank label, and a null name shows the missing-configuration warning.
        /// The root is selected at the end so the grid follows it.
        /// </summary>
        private void UpdateLabelAndTreeForNewConfiguration()
        {
            treeView.Nodes.Clear();
            if (configuration.Name is string name)
            {
                if (configValidFromCombo.SelectedItem is Date validFrom)
                {
                    ConfigurationInfo info = null;
                    if (availableConfigurations.TryGetValue(name, out var list))
                    {
                        list.TryGetValue(validFrom, out info);
                    }

                    if (info == null)
                    {
                        configLabel.Text = "";
                        configLabel.Image = Icon.Get("InvisibleIcon");
                        commandHandler.Clear();
                    }
                    else
                    {
                        configLabel.Text = info.GetComment();
                        configLabel.Image = info.GetImage();

                        var node = XMLFile.Parse(info.XML);
                        if (node != null)
                        {
                            var root = XMLTreeNode.CreateTree(node, dtdInfo);
                            treeView.Nodes.Add(root);
                            treeView.ExpandAll();
                        }
                        commandHandler.Clear();
                        // Reloading in tree mode reopens the wizard for configurations that start
                        // in it.
                        if (IsInXMLMode && configuration.UseWizardOnStartup)
                        {
                            ToggleWizardWindow();
                        }
                    }
                }
            }
            else
            {
                configLabel.Text = PRIVARARes.ConfigMissing;
                configLabel.Image = Icon.Get("Warning");
            }
            treeView.SelectedNode = Root;
        }

        private void OnPcdataChanged(object sender, EventArgs eventArgs)
        {
            OnPcdataChanged();
        }

        /// <summary>
        /// Each text change becomes a PcdataEdit holding the new text; consecutive changes on the
        /// same node can merge through PcdataEdit.Join until the edit is marked finished.
        /// </summary>
        private void OnPcdataChanged()
        {
            if (treeView.SelectedNode is XMLTreeNode node)
            {
                commandHandler.Add(new PcdataEdit(this, node, pcdataBox.Text));
            }
        }

        private void OnEndEdit(object sender, EventArgs eventArgs)
        {
            OnEndEdit();
        }

        /// <summary>
        /// Marks the newest command finished when it is a text edit, so the next change starts a
        /// separate undo step; called when the text box loses focus and before each toolbar
        /// command.
        /// </summary>
        private void OnEndEdit()
        {
            if (commandHandler.Peek is PcdataEdit edit)
            {
                edit.End();
            }
        }

        /// <summary>
        /// Treeview selection changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTreeSelection(object sender, TreeViewEventArgs e)
        {
            OnTreeSelection();
            ColorizeAttributes();
            PRIVARAMainForm.UpdateToolStrip(this);
        }

        /// <summary>
        /// Copies the selected node into the editors: one grid row per attribute present on the
        /// node, with the DTD default in the button column and a fresh value list in the combo
        /// column, plus the node's text content. With no selection both are emptied.
        /// </summary>
        private void OnTreeSelection()
        {
            if (treeView.SelectedNode is XMLTreeNode node)
            {
                // Fill attribute tables
                if (node.AttributeList.Count == 0)
                {
                    attributeGridView.RowCount = 0;
                }
                else
                {
                    // Attributes the DTD does not declare still get a row; att is null for them,
                    // so their default and value list stay empty.
                    var available = dtdInfo.GetAttributeList(node.ElementName);
                    attributeGridView.RowCount = node.AttributeList.Count;
                    for (int i = 0; i < attributeGridView.RowCount; i++)
                    {
                        string label = node.AttributeList.GetKey(i);
                        var att = available.GetValueFor(label);
                        attributeGridView[0, i].Value = label;
                        attributeGridView[1, i].Value = node.AttributeList.GetValue(i);
                        attributeGridView[2, i].Value = att?.DefaultValue;
                        if (attributeGridView[3, i] is DataGridViewComboBoxCell cell)
                        {
                            cell.Items.Clear();
                            cell.Items.Add("");
                            if (att?.ValueList != null)
                            {
                                foreach (var item in att.ValueList.ToList())
                                {
                                    cell.Items.Add(item);
                                }
                            }

                            cell.Value = "";
                            cell.Tag = i;
                        }
                    }
                }

                // The text is assigned only when it differs, because setting it raises TextChanged
                // and thus a PcdataEdit. Even then the new text equals node.PCData, so that
                // PcdataEdit is a no-op.
                if (pcdataBox.Text != node.PCData)
                {
                    pcdataBox.Text = node.PCData;
                }
            }
            else
            {
                attributeGridView.RowCount = 0;
                pcdataBox.Text = "";
            }
        }

        /// <summary>
        /// Records the node's old value and column 1's new value as an attribute command; header
        /// events (RowIndex -1) are ignored, and the command is a no-op when the values are equal
        /// or both blank.
        /// </summary>
        private void OnAttributeEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (sender == this.attributeGridView && e.RowIndex >= 0)
            {
                if (treeView.SelectedNode is XMLTreeNode node)
                {
                    string attributeName = attributeGridView[0, e.RowIndex].Value.ToString();
                    commandHandler.Add(new EditAttributeCommand(this, node,
                        new Tuple<string, string, string>(
                            attributeName,
                            node.AttributeList.GetValueFor(attributeName),
                            attributeGridView[1, e.RowIndex].Value?.ToString()
                        )));
                }
            }
        }

        /// <summary>
        /// The button column either applies the DTD default or removes an attribute. With a default
        /// in the cell, the value is set to it. Without one, the new value is null, which removes
        /// the attribute, but only if the DTD's attribute list for the element does not contain
        /// that name; declared attributes without a default are left alone here.
        /// </summary>
        private void OnAttributeClick(object sender, DataGridViewCellEventArgs e)
        {
            if (sender == this.attributeGridView)
            {
                if (e.ColumnIndex == 2)
                {
                    if (e.RowIndex >= 0)
                    {
                        if (treeView.SelectedNode is XMLTreeNode node)
                        {
                            if (attributeGridView[2, e.RowIndex].Value != null)
                            {
                                // Set default, e.g. copy value
                                commandHandler.Add(new EditAttributeCommand(this, node,
                                    new Tuple<string, string, string>(
                                        attributeGridView[0, e.RowIndex].Value?.ToString(),
                                        attributeGridView[1, e.RowIndex].Value?.ToString(),
                                        attributeGridView[2, e.RowIndex].Value.ToString()
                                    )));
                            }
                            else
                            {
                                // Remove optional attribute!
                                string attributeName = attributeGridView[0, e.RowIndex].Value?.ToString();
                                if (!string.IsNullOrEmpty(attributeName))
                                {
                                    var list = dtdInfo.GetAttributeList(node.ElementName);
                                    if (!list.Contains(attributeName))
                                    {
                                        commandHandler.Add(new EditAttributeCommand(this, node,
                                            new Tuple<string, string, string>(
                                                attributeGridView[0, e.RowIndex].Value?.ToString(),
                                                attributeGridView[1, e.RowIndex].Value?.ToString(),
                                                null
                                            )));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For the drop-down column, forces a white background and stores the row of the first
        /// selected cell in the control's Tag (-1 when none) for SelectionChangeCommitted. The
        /// handler is removed before it is added because the grid can hand back the same editing
        /// control for later edits, and without that a single choice would issue several commands.
        /// </summary>
        private void OnEditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (e.Control is ComboBox combo)
            {
                combo.BackColor = Color.White;
                combo.BackColorChanged += ComboBox_BackColorChanged;
                combo.SelectionChangeCommitted -= ComboBox_SelectionChangeCommitted;
                combo.SelectionChangeCommitted += ComboBox_SelectionChangeCommitted;
                if (attributeGridView.SelectedCells.Count > 0)
                {
                    combo.Tag = attributeGridView.SelectedCells[0].RowIndex;
                }
                else
                {
                    combo.Tag = -1;
                }
            }
        }

        private void ComboBox_BackColorChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox combo)
            {
                // Whatever is done with the grid display, please stick with white...
                if (combo.BackColor != Color.White)
                {
                    combo.BackColor = Color.White;
                }
            }
        }

        /// <summary>
        /// Applies a value-list choice: writes the chosen item into the row's value cell and issues
        /// an attribute command with the cell's previous value as the old value. Nothing happens
        /// when the row in Tag is negative or no item is selected.
        /// </summary>
        private void ComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (sender is ComboBox combo)
            {
                if (combo.Tag is int row)
                {
                    if (0 <= row)
                    {
                        if (combo.SelectedIndex >= 0)
                        {
                            string selectedValue = combo.SelectedItem.ToString() ?? string.Empty;

                            string currentValue = attributeGridView[1, row].Value?.ToString();
                            attributeGridView[1, row].Value = selectedValue;

                            commandHandler.Add(new EditAttributeCommand(
                                this, (XMLTreeNode)treeView.SelectedNode,
                                new Tuple<string, string, string>(
                                    attributeGridView[0, row].Value.ToString(),
                                    currentValue,
                                    selectedValue
                                    )));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Widens the background to the measured text so long labels are not cut at the node
        /// bounds, uses dark gray for the selected node and white otherwise, and draws the text in
        /// the node's ForeColor, which the checks set (dark green after a passing full check).
        /// </summary>
        private void OnDrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            var rect = e.Node.Bounds;
            var size = TRCGUI.MeasureText(e.Node.Text);
            if (size.Width > rect.Width)
            {
                rect.Width = size.Width;
            }
            if ((e.State & TreeNodeStates.Selected) == TreeNodeStates.Selected)
            {
                e.Graphics.FillRectangle(Brushes.DarkGray, rect);
            }
            else
            {
                e.Graphics.FillRectangle(Brushes.White, rect);
            }

            TextRenderer.DrawText(e.Graphics, e.Node.Text, treeView.Font, rect, e.Node.ForeColor);
        }

        /// <summary>
        /// A label edit becomes a RenameCommand only when Parser.IsName accepts the new label;
        /// otherwise it is cancelled and the old label stays.
        /// </summary>
        private void OnAfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            //
            // Rename
            //
            if (Parser.IsName(e.Label))
            {
                if (e.Node is XMLTreeNode node)
                {
                    commandHandler.Add(new RenameCommand(this, node, e.Label));
                }
            }
            else
            {
                e.CancelEdit = true; // Keep old label
            }
        }

        /// <summary>
        /// Toggle wizard in out.
        /// </summary>
        private void ToggleWizardWindow()
        {
            // To enter the wizard, the tree is first loaded into the configuration via FromXML and
            // the configuration is asked for a wizard control. The layout changes only when both a
            // tree and a wizard exist, so a refused switch leaves tree mode untouched. Switching
            // back restores tree and grid, expands the tree and selects the root.
            if (IsInXMLMode)
            {
                // Try to invoke wizard
                if (configuration.HasWizard)
                {
                    if(Root != null)
                    {
                        configuration.FromXML(Root.ToXML());
                        this.wizardWindow = configuration.GetWizardWindow(this);
                        if (wizardWindow != null)
                        {
                            IsInXMLMode = false;
                            this.borderLayout.SuspendLayout();
                            this.borderLayout.ClearWest();
                            this.borderLayout.SetCenter(wizardWindow);
                            this.borderLayout.ResumeLayout();
                        }
                    }
                }
            }
            else
            {
                // Switch back to XML
                IsInXMLMode = true;
                this.wizardWindow = null;

                this.borderLayout.SuspendLayout();
                this.borderLayout.SetWest(treeView);
                this.borderLayout.SetCenter(attributeExpressionContainer);
                treeView.ExpandAll();
                this.borderLayout.ResumeLayout();
                treeView.SelectedNode = Root;
            }
        }

        /// <summary>
        /// Runs after each command that is not a no-op, with the affected node. It expands every
        /// ancestor; when the walk reaches the root, the node is still in the tree and gets
        /// selected with its label refreshed. A node just removed has no parent, so the walk stops
        /// at it and it is not selected. The partial DTD check runs either way, and the toolbar is
        /// refreshed in all cases.
        /// </summary>
        private void RefreshAfterCommand(XMLTreeNode node)
        {
            if (node != null)
            {
                XMLTreeNode trace = node;
                bool valid = false;
                while (trace != null)
                {
                    trace.Expand();
                    valid |= (trace == Root);
                    trace = trace.Parent;
                }

                if (valid)
                {
                    // Focus moves to the tree and the label is rewritten only when the node is not
                    // already selected or its text no longer matches node.ToString().
                    if (treeView.SelectedNode != node || treeView.SelectedNode.Text != node.ToString())
                    {
                        treeView.Focus();
                        treeView.SelectedNode = node;
                        treeView.SelectedNode.Text = node.ToString();
                    }
                }

                DTDPartialCheck(node);
            }
            PRIVARAMainForm.UpdateToolStrip(this);
        }

        /// <summary>
        /// Refreshes the grid and colors, then rechecks the node, its current parent, and the
        /// parent recorded in node.Tag before the command ran. Example: after MoveRight, Tag is the
        /// old parent and Parent is the former previous sibling, so both ends of the move are
        /// checked.
        /// </summary>
        private void DTDPartialCheck(XMLTreeNode node)
        {
            OnTreeSelection();
            ColorizeAttributes();
            dtdInfo.PerformCheck(node);
            if (node.Parent != null)
            {
                dtdInfo.PerformCheck(node.Parent);
            }
            if (node.Tag is XMLTreeNode tag)
            {
                dtdInfo.PerformCheck(tag);
            }
        }

        /// <summary>
        /// Colors each row from its attribute's DTD declaration. Name text is black for required
        /// and fixed, gray for implied and defaulted, and dark red for invalid or undeclared; the
        /// value cell turns red when a required value is empty, a fixed value differs from the
        /// default, or an invalid or undeclared attribute has a value. A value list then overrides
        /// the value color: a listed value is white, an empty one is white only for implied or
        /// defaulted attributes, and anything else is red. An unknown attribute type throws
        /// SwitchException.
        /// </summary>
        private void ColorizeAttributes()
        {
            if (treeView.SelectedNode is XMLTreeNode node)
            {
                var list = dtdInfo.GetAttributeList(node.ElementName);
                for (int i = 0; i < attributeGridView.RowCount; i++)
                {
                    var att = list.GetValueFor(attributeGridView[0, i].Value.ToString());
                    if (att != null)
                    {
                        switch (att.Type)
                        {
                            case DTDAttributeType.IsRequired:
                                attributeGridView[0, i].Style.ForeColor = Color.Black;
                                if (string.IsNullOrEmpty(attributeGridView[1, i].Value?.ToString()))
                                {
                                    attributeGridView[1, i].Style.BackColor = Color.Red;
                                }
                                else
                                {
                                    attributeGridView[1, i].Style.BackColor = Color.White;
                                }
                                break;
                            case DTDAttributeType.IsImplied:
                                attributeGridView[0, i].Style.ForeColor = Color.Gray;
                                attributeGridView[1, i].Style.BackColor = Color.White;
                                break;
                            case DTDAttributeType.HasDefault:
                                attributeGridView[0, i].Style.ForeColor = Color.Gray;
                                attributeGridView[1, i].Style.BackColor = Color.White;
                                break;
                            case DTDAttributeType.IsFixed:
                                attributeGridView[0, i].Style.ForeColor = Color.Black;
                                if (attributeGridView[1, i].Value?.ToString() == att.DefaultValue)
                                {
                                    attributeGridView[1, i].Style.BackColor = Color.White;
                                }
                                else
                                {
                                    attributeGridView[1, i].Style.BackColor = Color.Red;
                                }
                                break;
                            case DTDAttributeType.Invalid:
                                attributeGridView[0, i].Style.ForeColor = Color.DarkRed;
                                if (string.IsNullOrEmpty(attributeGridView[1, i].Value?.ToString()))
                                {
                                    attributeGridView[1, i].Style.BackColor = Color.White;
                                }
                                else
                                {
                                    attributeGridView[1, i].Style.BackColor = Color.Red;
                                }
                                break;
                            default:
                                throw new SwitchException(typeof(DTDAttributeType), att.Type.ToString());
                        }

                        if (att.ValueList is { Count: > 0 })
                        {
                            if (att.ValueList.Contains(attributeGridView[1, i].Value?.ToString()))
                            {
                                attributeGridView[1, i].Style.BackColor = Color.White;
                            }
                            else if (string.IsNullOrEmpty(attributeGridView[1, i].Value?.ToString()))
                            {
                                if (att.Type == DTDAttributeType.IsImplied || att.Type == DTDAttributeType.HasDefault)
                                {
                                    attributeGridView[1, i].Style.BackColor = Color.White;
                                }
                                else
                                {
                                    attributeGridView[1, i].Style.BackColor = Color.Red;
                                }
                            }
                            else
                            {
                                attributeGridView[1, i].Style.BackColor = Color.Red;
                            }
                        }
                    }
                    else
                    {
                        attributeGridView[0, i].Style.ForeColor = Color.DarkRed;
                        if (string.IsNullOrEmpty(attributeGridView[1, i].Value?.ToString()))
                        {
                            attributeGridView[1, i].Style.BackColor = Color.White;
                        }
                        else
                        {
                            attributeGridView[1, i].Style.BackColor = Color.Red;
                        }
                    }
                }

                // PCData
                if (String.IsNullOrEmpty(pcdataBox.Text) ^ dtdInfo.IsElementAny(node.ElementName))
                {
                    // Reached when exactly one of the two holds: the text is empty, or
                    // IsElementAny is true for the element. Example: empty text on an element for
                    // which IsElementAny is false gives white, and text on such an element gives
                    // red.
                    pcdataBox.BackColor = Color.White;
                }
                else
                {
                    pcdataBox.BackColor = Color.Red;
                }
            }
        }

        /// <summary>
        /// Checks by parsing the tree's XML into the configuration object; SaveDB relies on this to
        /// load the tree into the configuration before writing it. Success paints the whole tree
        /// dark green and returns true, while a parse exception is shown with its message and
        /// returns false, as does an empty tree.
        /// </summary>
        private bool FullCheck()
        {
            try
            {
                if (Root != null)
                {
                    configuration.FromXML(Root.ToXML());
                    Root.SetTreeForeColor(Color.DarkGreen);
                    return true;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, PRIVARARes.ConfigCheckFailed, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }

        /// <summary>
        /// An empty tree deletes the named configuration from the primary database, or reports a
        /// missing name. Otherwise the tree must pass FullCheck before SaveToDB runs, and a
        /// successful save clears undo history. A non-null result refreshes the combo lists except
        /// for the global settings document type.
        /// </summary>
        private void SaveDB()
        {
            ConfigurationInfo info = null;
            if (Root == null)
            {
                if (!string.IsNullOrWhiteSpace(configuration.Name))
                {
                    info = configuration.DeleteFromDB(PRIVARAGlobalSettings.PrimaryDatabase);
                }
                else
                {
                    PRIVARAApplication.Message(PRIVARARes.NoConfigName);
                }
            }
            else
            {
                if (FullCheck())
                {
                    info = configuration.SaveToDB(PRIVARAGlobalSettings.PrimaryDatabase);
                    if (info != null)
                    {
                        commandHandler.Clear();
                    }
                }
            }

            if (info != null)
            {
                if (info.DocType != DocumentTypeEnum.PRIVARAGlobalSettings)
                {
                    UpdateAvailableConfigurations();
                }
            }
        }

        /// <summary>
        /// The Help command toggles a read-only view of the raw DTD text on the east side of the
        /// layout.
        /// </summary>
        private void ToggleDTD()
        {
            if (this.dtdTextBox.Visible)
            {
                this.dtdTextBox.Visible = false;
                this.borderLayout.ClearEast();
            }
            else
            {
                this.dtdTextBox.Visible = true;
                this.borderLayout.SetEast(this.dtdTextBox, 0.3f, true);
            }
        }
        #endregion helper methods

        #region class NameComboBox
        /// <summary>
        /// Name drop-down that paints its own items. Its item list is rebuilt from the shared
        /// availableConfigurations on each drop-down, and SelectedName is kept separately because
        /// the closed control is drawn from it rather than from Items.
        /// </summary>
        private class NameComboBox : ComboBox
        {
            private readonly Dictionary<string, IndexedList<Date, ConfigurationInfo>> availableConfigurations;
            private readonly IndexedList<String, Color> colorList;

            /// <summary>
            /// Set directly by the tab after it fills the lists, and from the selected item when
            /// the index changes; an empty string means the new, unnamed entry.
            /// </summary>
            internal string SelectedName { get; set; }

            internal NameComboBox(Dictionary<string, IndexedList<Date, ConfigurationInfo>> availableConfigurations)
            {
                this.availableConfigurations = availableConfigurations;
                this.colorList = new IndexedList<string, Color>();

                this.DrawMode = DrawMode.OwnerDrawFixed;
                this.DropDownStyle = ComboBoxStyle.DropDownList;
            }

            protected override void OnDropDown(EventArgs eventArgs)
            {
                // Update color in case wizard has changed configuration state (e.g. draft or 
                // default configuration)
                foreach (var (name, list) in availableConfigurations)
                {
                    // Each name gets a color entry: black by default, gray when the name is
                    // non-empty and its first stored version reports IsEmpty; the empty name stays
                    // black.
                    colorList.Add(name, Color.Black, out int index);
                    if (!String.IsNullOrEmpty(name))
                    {
                        if (list.Count > 0)
                        {
                            if (list[0].IsEmpty())
                            {
                                colorList[index] = Color.Gray;
                            }
                        }
                    }
                }

                // Sort SelectionName: Gray first, then alphabetic
                colorList.Sort((a, b) =>
                {
                    // Orders first by the color's name, so black entries come before gray ones
                    // ('Black' sorts before 'Gray'), then by configuration name ignoring case.
                    int order = a.Value.Name.CompareTo(b.Value.Name);
                    if (order == 0)
                    {
                        return string.Compare(a.Key, b.Key, StringComparison.InvariantCultureIgnoreCase);
                    }

                    return order;
                });

                // A null selection, or a name missing from the list, falls back to the empty name.
                if (SelectedName == null || !colorList.Contains(SelectedName))
                {
                    SelectedName = string.Empty;
                }

                // BeginUpdate and EndUpdate suppress repainting while the items are replaced.
                BeginUpdate();
                Items.Clear();
                foreach (string item in colorList.Keys)
                {
                    Items.Add(item);
                }

                EndUpdate();
                base.OnDropDown(eventArgs);
            }

            /// <summary>
            /// Keeps SelectedName in step with the user's choice; index -1 clears it to empty.
            /// </summary>
            protected override void OnSelectedIndexChanged(EventArgs eventArgs)
            {
                if (SelectedIndex == -1)
                {
                    SelectedName = String.Empty;
                }
                else
                {
                    SelectedName = Items[SelectedIndex].ToString();
                }

                base.OnSelectedIndexChanged(eventArgs);
            }

            protected override void OnDrawItem(DrawItemEventArgs e)
            {
                base.OnDrawItem(e);

                // For selecting, Items[e.Index] works. However, it is empty when the combobox is not
                // opened. In that case, e.Index is -1, and we have to fall back to SelectedName.
                string selectedName = SelectedName;
                if (e.Index >= 0)
                {
                    selectedName = Items[e.Index].ToString();
                }

                if (!String.IsNullOrEmpty(selectedName))
                {
                    if (!colorList.TryGetValue(selectedName, out var textColor))
                    {
                        textColor = Color.Black;
                    }

                    using var brush = new SolidBrush(BackColor);
                    // A selected row uses system highlight colors; others use the control
                    // background and the name's color from colorList, black when the name has no
                    // entry. An empty name draws nothing.
                    if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
                    {
                        brush.Color = SystemColors.Highlight;
                        e.Graphics.FillRectangle(brush, e.Bounds);
                        brush.Color = SystemColors.HighlightText;
                        e.Graphics.DrawString(selectedName, Font, brush, e.Bounds);
                    }
                    else
                    {
                        e.Graphics.FillRectangle(brush, e.Bounds);
                        brush.Color = textColor;
                        e.Graphics.DrawString(selectedName, Font, brush, e.Bounds);
                    }
                }
            }
        }
        #endregion helper class NameComboBox

        #region helper classes for commands
        /// <summary>
        /// Base for every undoable tree edit. node is the element acted on, and argument holds data
        /// specific to each subclass (parent, tuple, text or name). A null node marks a no-op, and
        /// subclasses null it in their constructors when there is nothing to do. Execute runs Do
        /// and Undo runs ReDo, which in each subclass reverses Do.
        /// </summary>
        internal abstract class ConfigCommand : ICommand
        {
            protected ConfigTabPage tab;
            protected XMLTreeNode node;
            protected object argument;

            public abstract void Do();

            public abstract void ReDo();

            public bool IsNoOperation()
            {
                return node == null;
            }

            protected ConfigCommand(ConfigTabPage tab, XMLTreeNode node, object argument)
            {
                this.tab = tab;
                this.node = node;
                this.argument = argument;
            }

            public void Execute()
            {
                if (!IsNoOperation())
                {
                    // Recording the parent before Do lets DTDPartialCheck also recheck the parent
                    // the node is leaving, since after a delete or move node.Parent no longer
                    // points there.
                    node.Tag = node.Parent;
                    Do();

                    tab.RefreshAfterCommand(node);
                }
            }

            public void Undo()
            {
                if (!IsNoOperation())
                {
                    node.Tag = node.Parent;
                    ReDo();
                    tab.RefreshAfterCommand(node);
                }
            }

            /// <summary>
            /// By default commands do not merge; PcdataEdit overrides this.
            /// </summary>
            public virtual ICommand Join(ICommand command)
            {
                return null;
            }
        }

        /// <summary>
        /// Removes a node, remembering its parent as the argument (null for the root) and its
        /// index, so undo puts it back in the same place.
        /// </summary>
        internal class DeleteCommand : ConfigCommand
        {
            private readonly int childIndex;

            public DeleteCommand(ConfigTabPage tab, XMLTreeNode node)
                : base(tab, node, node.Parent)
            {
                this.childIndex = node.Index;
            }

            public override void Do()
            {
                if (argument == null)
                {
                    tab.treeView.Nodes.Clear();
                }
                else
                {
                    if (argument is XMLTreeNode parent)
                    {
                        parent.Nodes.Remove(node);
                        node.Tag = argument;
                    }
                }
            }

            /// <summary>
            /// Undo adds a root back to the emptied tree and reinserts any other node at its old
            /// index.
            /// </summary>
            public override void ReDo()
            {
                if (argument == null)
                {
                    tab.treeView.Nodes.Add(node);
                }
                else
                {
                    if (argument is XMLTreeNode parent)
                    {
                        parent.Nodes.Insert(childIndex, node);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts newNode under parent at position; a null parent means the node becomes the
        /// document root.
        /// </summary>
        internal class InsertCommand : ConfigCommand
        {
            private readonly int newPosition;

            public InsertCommand(ConfigTabPage tab, int position, XMLTreeNode newNode, XMLTreeNode parent)
                : base(tab, newNode, parent)
            {
                this.newPosition = position;
            }

            /// <summary>
            /// A root is added only into an empty tree. A position past the end appends: with 3
            /// children, position 5 places the node at index 3.
            /// </summary>
            public override void Do()
            {
                if (argument == null)
                {
                    if (tab.treeView.Nodes.Count == 0)
                    {
                        tab.treeView.Nodes.Add(node);
                    }
                }
                else
                {
                    if (argument is XMLTreeNode parent)
                    {
                        if (this.newPosition < parent.Nodes.Count)
                        {
                            parent.Nodes.Insert(this.newPosition, node);
                        }
                        else
                        {
                            parent.Nodes.Add(node);
                        }
                    }
                }
            }

            /// <summary>
            /// Undo removes the node again; for a root insert the whole tree is cleared.
            /// </summary>
            public override void ReDo()
            {
                if (argument == null)
                {
                    tab.treeView.Nodes.Clear();
                }
                else
                {
                    if (argument is XMLTreeNode parent)
                    {
                        parent.Nodes.Remove(node);
                    }
                }
            }
        }


        /// <summary>
        /// Replaces the whole tree with an imported root; the argument keeps the root that was
        /// there, possibly null, so undo restores it.
        /// </summary>
        private class ImportCommand : ConfigCommand
        {
            public ImportCommand(ConfigTabPage tab, XMLTreeNode node)
                : base(tab, node, tab.Root)
            {
            }

            public override void Do()
            {
                tab.treeView.Nodes.Clear();
                tab.treeView.Nodes.Add(node);
            }

            public override void ReDo()
            {
                tab.treeView.Nodes.Clear();
                if (argument is XMLTreeNode root)
                {
                    tab.treeView.Nodes.Add(root);
                }
            }
        }

        /// <summary>
        /// Moves a node one level out, to just after its parent in the grandparent. Its following
        /// siblings become its children, appended after the ones it already has, so document order
        /// is kept; firstAdoptedChildIndex records where those adopted children start.
        /// </summary>
        private class MoveLeftCommand : ConfigCommand
        {
            private readonly int oldChildIndex;
            private readonly int firstAdoptedChildIndex;

            /// <summary>
            /// A node at level 0 or 1 has no grandparent node to move into, so the command becomes
            /// a no-op.
            /// </summary>
            public MoveLeftCommand(ConfigTabPage tab, XMLTreeNode node)
                : base(tab, node.Level > 1 ? node : null, node.Parent)
            {
                this.oldChildIndex = node.Index;
                this.firstAdoptedChildIndex = node.Nodes.Count;
            }

            /// <summary>
            /// Example: parent P has [A, B, C, D] and B has 2 children. Removing B shifts C and D
            /// to index 1 (oldChildIndex), B is inserted after P, and the loop moves C then D under
            /// B at indexes 2 and 3.
            /// </summary>
            public override void Do()
            {
                var parent = node.Parent;
                var grandParent = parent.Parent;
                node.Remove();
                grandParent.Nodes.Insert(parent.Index + 1, node);

                while (parent.Nodes.Count > oldChildIndex)
                {
                    var nd = parent.Nodes[oldChildIndex];
                    nd.Remove();
                    node.Nodes.Add(nd);
                }
            }

            /// <summary>
            /// Undo puts B back at the end of P, then moves B's children from
            /// firstAdoptedChildIndex onward (C and D in the example) after it, which restores [A,
            /// B, C, D] because every later sibling had been adopted.
            /// </summary>
            public override void ReDo()
            {
                if (argument is XMLTreeNode parent)
                {
                    node.Remove();
                    parent.Nodes.Add(node);

                    while (firstAdoptedChildIndex < node.Nodes.Count)
                    {
                        var nd = node.Nodes[firstAdoptedChildIndex];
                        nd.Remove();
                        parent.Nodes.Add(nd);
                    }
                }
            }
        }

        /// <summary>
        /// Moves a node into its previous sibling as that sibling's last child; a first child
        /// (Index 0) makes it a no-op.
        /// </summary>
        private class MoveRightCommand : ConfigCommand
        {
            public MoveRightCommand(ConfigTabPage tab, XMLTreeNode node)
                : base(tab, node.Index > 0 ? node : null, node.Parent)
            {
            }

            public override void Do()
            {
                var sibling = node.Parent.Nodes[node.Index - 1];
                node.Remove();
                sibling.Nodes.Add(node);
            }

            /// <summary>
            /// The node's current parent is the former sibling, so its index + 1 is the slot right
            /// after it in the original parent. Example: [A, B, C] with B moved into A gives [A,
            /// C], and undo inserts B at 0 + 1, giving [A, B, C].
            /// </summary>
            public override void ReDo()
            {
                if (argument is XMLTreeNode parent)
                {
                    int index = node.Parent.Index;
                    node.Remove();
                    parent.Nodes.Insert(index + 1, node);
                }
            }
        }

        /// <summary>
        /// Swaps a node with its previous sibling by removing and reinserting it one slot earlier;
        /// a first child makes it a no-op. The parent is read from the node at each step rather
        /// than from argument.
        /// </summary>
        private class MoveUpCommand : ConfigCommand
        {
            public MoveUpCommand(ConfigTabPage tab, XMLTreeNode node)
                : base(tab, node.IsFirstChild ? null : node, null)
            {
            }

            public override void Do()
            {
                int index = node.Index - 1;
                var parent = node.Parent;
                if (parent != null)
                {
                    if (index >= 0)
                    {
                        node.Remove();
                        parent.Nodes.Insert(index, node);
                    }
                }
            }

            /// <summary>
            /// Undo moves the node one slot later again, guarded by the sibling count.
            /// </summary>
            public override void ReDo()
            {
                int index = node.Index + 1;
                var parent = node.Parent;
                if (parent != null)
                {
                    if (index < parent.Nodes.Count)
                    {
                        node.Remove();
                        parent.Nodes.Insert(index, node);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of MoveUpCommand: one slot later on Do and one earlier on undo; a last child
        /// makes it a no-op.
        /// </summary>
        private class MoveDownCommand : ConfigCommand
        {
            public MoveDownCommand(ConfigTabPage tab, XMLTreeNode node)
                : base(tab, node.IsLastChild ? null : node, null)
            {
            }

            public override void Do()
            {
                int index = node.Index + 1;
                var parent = node.Parent;
                if (parent != null)
                {
                    if (index < parent.Nodes.Count)
                    {
                        node.Remove();
                        parent.Nodes.Insert(index, node);
                    }
                }
            }

            public override void ReDo()
            {
                int index = node.Index - 1;
                var parent = node.Parent;
                if (parent != null)
                {
                    if (index >= 0)
                    {
                        node.Remove();
                        parent.Nodes.Insert(index, node);
                    }
                }
            }
        }


        /// <summary>
        /// Edit Attribute Command
        /// </summary>
        internal class EditAttributeCommand : ConfigCommand
        {
            /// <summary>
            /// attOldNew holds (attribute name, old value, new value), and a null new value means
            /// removal. The command is a no-op for a blank name, when old and new are both blank,
            /// or when they are equal; for example ('a', null, '') is a no-op because both values
            /// are blank.
            /// </summary>
            public EditAttributeCommand(ConfigTabPage tab, XMLTreeNode node, Tuple<string, string, string> attOldNew)
                : base(tab, node, attOldNew)
            {
                if (string.IsNullOrWhiteSpace(attOldNew.Item1))
                {
                    // Deleting empty row
                    this.node = null;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(attOldNew.Item2) && String.IsNullOrWhiteSpace(attOldNew.Item3))
                    {
                        // Deleting empty row
                        this.node = null;
                    }
                    else
                    {
                        if (attOldNew.Item2 == attOldNew.Item3)
                        {
                            // No change
                            this.node = null;
                        }
                    }
                }
            }

            public override void Do()
            {
                if (argument is Tuple<string, string, string> attOldNew)
                {
                    node.AttributeList.AddOrReplace(attOldNew.Item1, attOldNew.Item3);
                    var att = tab.dtdInfo.GetAttributeList(node.ElementName).GetValueFor(attOldNew.Item1);
                    // An undeclared or invalid attribute left empty is deleted from the node
                    // rather than kept as an empty value, and the grid is refilled because its row
                    // count changes; declared attributes keep the empty value.
                    if (att == null || att.Type == DTDAttributeType.Invalid)
                    {
                        if (string.IsNullOrEmpty(attOldNew.Item3))
                        {
                            node.AttributeList.Remove(attOldNew.Item1);
                            tab.OnTreeSelection();
                        }
                    }
                }

                tab.ColorizeAttributes();
            }

            /// <summary>
            /// Undo writes the old value back under the same rule, so an undeclared attribute that
            /// was added is removed again when its old value was empty.
            /// </summary>
            public override void ReDo()
            {
                if (argument is Tuple<string, string, string> attOldNew)
                {
                    node.AttributeList.AddOrReplace(attOldNew.Item1, attOldNew.Item2);
                    var att = tab.dtdInfo.GetAttributeList(node.ElementName).GetValueFor(attOldNew.Item1);
                    if (att == null || att.Type == DTDAttributeType.Invalid)
                    {
                        if (string.IsNullOrEmpty(attOldNew.Item2))
                        {
                            node.AttributeList.Remove(attOldNew.Item1);
                            tab.OnTreeSelection();
                        }
                    }
                }

                tab.ColorizeAttributes();
            }
        }

        /// <summary>
        /// Undoable change of an element's text content; successive changes on one node merge
        /// through Join into a single step until End marks the edit finished.
        /// </summary>
        private class PcdataEdit : ConfigCommand
        {
            private readonly string oldValue;
            private bool finished;

            /// <summary>
            /// Merge constructor: keeps the earlier edit's tab, node and original text, takes the
            /// later edit's new text, and starts unfinished so typing can keep merging.
            /// </summary>
            private PcdataEdit(PcdataEdit prev, PcdataEdit next)
                : base(prev.tab, prev.node, next.argument)
            {
                oldValue = prev.oldValue;
                finished = false;
            }

            /// <summary>
            /// Blank or whitespace-only text is stored as null. Example: node text 'x' with box
            /// text 'x' is a no-op, while box text '  ' stores null.
            /// </summary>
            public PcdataEdit(ConfigTabPage tab, XMLTreeNode node, string newValue)
                : base(tab, node, string.IsNullOrWhiteSpace(newValue) ? null : newValue)
            {
                finished = false;
                oldValue = node.PCData;
                if ((string.IsNullOrEmpty(oldValue) && string.IsNullOrEmpty(newValue)) || oldValue == newValue)
                {
                    // No change.
                    this.node = null;
                }
            }

            public override void Do()
            {
                node.PCData = (string)argument;
            }

            public override void ReDo()
            {
                node.PCData = oldValue;
            }

            /// <summary>
            /// Returns a merged edit while this one is unfinished and the next one targets the same
            /// node, and null otherwise.
            /// </summary>
            public override ICommand Join(ICommand command)
            {
                if (!finished)
                {
                    if (command is PcdataEdit pcdata)
                    {
                        if (pcdata.node == node)
                        {
                            return new PcdataEdit(this, pcdata);
                        }
                    }
                }
                return null;
            }

            public void End()
            {
                this.finished = true;
            }
        }


        /// <summary>
        /// Renames an element; argument holds the new name and oldValue the name before it, for
        /// undo.
        /// </summary>
        private class RenameCommand : ConfigCommand
        {
            private readonly string oldValue;

            public RenameCommand(ConfigTabPage tab, XMLTreeNode node, string newValue)
                : base(tab, node, newValue)
            {
                oldValue = node.ElementName;
            }

            public override void Do()
            {
                node.ElementName = (string)argument;
            }

            public override void ReDo()
            {
                node.ElementName = oldValue;
            }
        }

        #endregion
    }
}
