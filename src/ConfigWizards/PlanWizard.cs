/*
 * Edits a plan configuration graphically. The left pane shows the plan items on an x/y grid, and
 * the right pane lists the available jobs that are not yet in the plan. Every edit (moving,
 * deleting, linking successors, setting or removing fallbacks, dropping jobs) is built as commands
 * against the XML tree at ConfigTabPage.Root and passed to ConfigTabPage.HandleCommand.
 * UpdateAfterCommand then re-parses that tree into PlanConfiguration and refreshes both panels, so
 * the model is only current after that call. GetNode maps a PlanItem back to its XML node: normal
 * items are top-level children of the root, and a fallback is the first child of its owner's node.
 * Vertical moves treat an item that has a fallback as a block spanning its own row and the row
 * below.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;
using Icon = PRIVARA.PRIVARAForms.Icon;

namespace PRIVARA.GUI
{
	/// <summary>
	/// Wizard window that puts the plan panel and the job list side by side and turns toolbar
	/// commands, drags and toggles into XML edit commands.
	/// </summary>
	internal sealed class PlanConfigurationWizard : ConfigWizardWindow
	{
		/// <summary>
		/// The same instance that was passed in; UpdateAfterCommand reloads it in place from the
		/// XML tree rather than replacing it.
		/// </summary>
		internal PlanConfiguration PlanConfiguration { get; private set; }

		private readonly SplitLayout splitLayout;
		private readonly PlanPanel wizardPlanPanel;
		private readonly WizardJobListPanel wizardJobListPanel;

		public override ConfigTabPage ConfigTabPage { get; }

		public override ToolStrip ToolStrip => ConfigTabPage.ToolStrip;

		internal PlanConfigurationWizard(ConfigTabPage configTabPage, PlanConfiguration planConfiguration)
		{
			TRCGUI.Initialize(this);

			ConfigTabPage = configTabPage;
			PlanConfiguration = planConfiguration;

			// Layout stays suspended until ResumeLayout below, so adding the split layout and its
			// two children triggers one layout pass.
			SuspendLayout();

			splitLayout = new(Orientation.Vertical);

			wizardPlanPanel = new(planConfiguration, false) { BackColor = System.Drawing.Color.White };
			wizardJobListPanel = new(planConfiguration);

			// Horizontal scroll steps are three panel paddings wide and vertical steps are one
			// padding high.
			splitLayout.Control1 = new ScrollLayout(wizardPlanPanel) { SmallXChange = 3 * JobPanel.PanelPadding, SmallYChange = JobPanel.PanelPadding };
			splitLayout.Control2 = wizardJobListPanel;

			Controls.Add(splitLayout);

			// Keeps the splitter at two thirds of the width whenever the split layout resizes.
			splitLayout.Resize += SplitLayout_Resize;

			ResumeLayout();
		}

		/// <summary>
		/// Routes each toolbar command to its handler; Delete passes the selected job name, which
		/// may be empty. MoveLeft, MoveRight, NewItem and Help reach handlers with empty bodies.
		/// </summary>
		public override void HandleCommand(ToolStripCommandEnum command)
		{
			switch (command)
			{
				case ToolStripCommandEnum.MoveDown:
					OnMoveDown();
					break;

				case ToolStripCommandEnum.MoveUp:
					OnMoveUp();
					break;

				case ToolStripCommandEnum.MoveLeft:
					OnMoveLeft();
					break;

				case ToolStripCommandEnum.MoveRight:
					OnMoveRight();
					break;

				case ToolStripCommandEnum.Delete:
					OnDelete(wizardPlanPanel.GetSelectedJobName());
					break;

				case ToolStripCommandEnum.NewItem:
					OnNewItem();
					break;

				case ToolStripCommandEnum.Help:
					OnHelp();
					break;

				default:
					break;
			}
		}

		/// <summary>
		/// Only MoveUp, MoveDown and Delete are enabled, and they stay enabled with nothing
		/// selected; their handlers return early on an empty selection instead.
		/// </summary>
		public override bool IsEnabled(ToolStripCommandEnum command)
		{
			switch (command)
			{
				case ToolStripCommandEnum.MoveDown:
				case ToolStripCommandEnum.MoveUp:
					return true;
				case ToolStripCommandEnum.MoveLeft:
				case ToolStripCommandEnum.MoveRight:
					return false;

				case ToolStripCommandEnum.Delete:
					return true;

				case ToolStripCommandEnum.Help:
				case ToolStripCommandEnum.NewItem:
					return false;

				default:
					return false;
			}
		}

		/// <summary>
		/// Every command is shown, including the ones IsEnabled reports as disabled.
		/// </summary>
		public override bool IsVisible(ToolStripCommandEnum command) => true;

		/// <summary>
		/// Re-parses the whole root XML so that positions, successor lists and fallback links match
		/// the edited tree. The job list's Update rebuilds its set of used names, so jobs added to
		/// or removed from the plan appear or disappear there.
		/// </summary>
		public override void UpdateAfterCommand()
		{
			PlanConfiguration.FromXML(ConfigTabPage.Root.ToXML());
			wizardPlanPanel.Update(PlanConfiguration);
			wizardJobListPanel.Update(PlanConfiguration);
		}

		private void SplitLayout_Resize(object sender, EventArgs e)
		{
			// The width check skips a zero-width layout; otherwise the splitter goes to two thirds
			// with integer division, e.g. width 1000 gives 666.
			if (sender == splitLayout && splitLayout.Width > 0)
			{
				splitLayout.SplitterPosition = 2 * splitLayout.Width / 3;
			}
		}

		/// <summary>
		/// Swaps the selected block with the block directly below it in the same column. When a
		/// fallback is selected, its owner is moved instead. When the owner has a fallback, the
		/// cell below the owner is taken by that fallback, so the neighbour is searched one row
		/// further down.
		/// </summary>
		private void OnMoveDown()
		{
			string selectedJobName = wizardPlanPanel.GetSelectedJobName();
			if (string.IsNullOrEmpty(selectedJobName)) return;
			PlanItem selectedItem = PlanConfiguration.GetPlanItem(selectedJobName);
			bool isFallbackOpen = selectedItem.Fallback != null;
			bool isUpperItemFallbackOpen = false;

			if (selectedItem.FallbackOf != null)
			{
				isFallbackOpen = true;
				selectedItem = selectedItem.FallbackOf;
			}

			XMLTreeNode selectedNode = GetNode(selectedItem);

			int x = selectedItem.X;
			// Example: an owner at Y=3 with a fallback shown at Y=4 looks for the neighbour at
			// Y=5; without a fallback it looks at Y=4.
			int y = selectedItem.Y + (isFallbackOpen ? 2 : 1);

			PlanItem downItem = null;
			XMLTreeNode downNode = null;

			foreach (var item in PlanConfiguration.GetPlanItems())
			{
				if (item.X == x && item.Y == y)
				{
					downItem = item;
					// If the item found below has its own fallback, it spans two rows, so the
					// selected item must jump by two to land beneath it.
					isUpperItemFallbackOpen = downItem.Fallback != null;

					downNode = GetNode(downItem);
					break;
				}
			}

			CommandList commandList = new CommandList();

			// No neighbour: the selected item moves down one row into the empty cell, with no
			// lower bound.
			if (downNode == null)
			{
				commandList.Add(new ConfigTabPage.EditAttributeCommand(ConfigTabPage, selectedNode, new Tuple<string, string, string>("y", selectedItem.Y.ToString(), (selectedItem.Y + 1).ToString())));
			}
			else
			{
				// Example: selected at Y=2 without a fallback, neighbour at Y=3 with a fallback;
				// the selected item goes to 4 and the neighbour to 2 (below).
				if (isUpperItemFallbackOpen)
				{
					commandList.Add(new ConfigTabPage.EditAttributeCommand(ConfigTabPage, selectedNode, new Tuple<string, string, string>("y", selectedItem.Y.ToString(), (selectedItem.Y + 2).ToString())));
				}
				else
				{
					commandList.Add(new ConfigTabPage.EditAttributeCommand(ConfigTabPage, selectedNode, new Tuple<string, string, string>("y", selectedItem.Y.ToString(), (selectedItem.Y + 1).ToString())));
				}

				// The neighbour moves up by the height of the selected block: two rows if it has a
				// fallback, one otherwise.
				if (isFallbackOpen)
				{
					commandList.Add(new ConfigTabPage.EditAttributeCommand(ConfigTabPage, downNode, new Tuple<string, string, string>("y", downItem.Y.ToString(), (downItem.Y - 2).ToString())));
				}
				else
				{
					commandList.Add(new ConfigTabPage.EditAttributeCommand(ConfigTabPage, downNode, new Tuple<string, string, string>("y", downItem.Y.ToString(), (downItem.Y - 1).ToString())));
				}
			}

			// Both attribute edits are sent as one CommandList.
			ConfigTabPage.HandleCommand(commandList);
		}

		/// <summary>
		/// Mirror of OnMoveDown: swaps the selected block with the block directly above it. A block
		/// already in row 0 cannot move up.
		/// </summary>
		private void OnMoveUp()
		{
			string selectedJobName = wizardPlanPanel.GetSelectedJobName();
			if (string.IsNullOrEmpty(selectedJobName)) return;
			PlanItem selectedItem = PlanConfiguration.GetPlanItem(selectedJobName);
			bool isFallbackOpen = selectedItem.Fallback != null;
			bool isLowerItemFallbackOpen = false;

			if (selectedItem.FallbackOf != null)
			{
				isFallbackOpen = true;
				selectedItem = selectedItem.FallbackOf;
			}

			if (selectedItem.Y == 0) return;

			XMLTreeNode selectedNode = GetNode(selectedItem);

			int x = selectedItem.X;
			// Only the row directly above is checked. If that cell holds a fallback, its owner is
			// used and counted as a two-row block.
			int y = selectedItem.Y - 1;

			PlanItem upItem = null;
			XMLTreeNode upNode = null;

			foreach (var item in PlanConfiguration.GetPlanItems())
			{
				if (item.X == x && item.Y == y)
				{
					upItem = item;

					if (upItem.FallbackOf != null)
					{
						isLowerItemFallbackOpen = true;
						upItem = upItem.FallbackOf;
					}
					else
					{
						isLowerItemFallbackOpen = false;
					}

					upNode = GetNode(upItem);
					break;
				}
			}

			CommandList commandList = new CommandList();

			if (upNode == null)
			{
				commandList.Add(new ConfigTabPage.EditAttributeCommand(ConfigTabPage, selectedNode, new Tuple<string, string, string>("y", selectedItem.Y.ToString(), (selectedItem.Y - 1).ToString())));
			}
			else
			{
				// Example: selected at Y=5 with a fallback, and row 4 holds the fallback of an
				// owner at Y=3. The selected item goes to 3 and the owner to 5, so the two blocks
				// trade rows 3–4 and 5–6.
				if (isLowerItemFallbackOpen)
				{
					commandList.Add(new ConfigTabPage.EditAttributeCommand(ConfigTabPage, selectedNode, new Tuple<string, string, string>("y", selectedItem.Y.ToString(), (selectedItem.Y - 2).ToString())));
				}
				else
				{
					commandList.Add(new ConfigTabPage.EditAttributeCommand(ConfigTabPage, selectedNode, new Tuple<string, string, string>("y", selectedItem.Y.ToString(), (selectedItem.Y - 1).ToString())));
				}

				if (isFallbackOpen)
				{
					commandList.Add(new ConfigTabPage.EditAttributeCommand(ConfigTabPage, upNode, new Tuple<string, string, string>("y", upItem.Y.ToString(), (upItem.Y + 2).ToString())));
				}
				else
				{
					commandList.Add(new ConfigTabPage.EditAttributeCommand(ConfigTabPage, upNode, new Tuple<string, string, string>("y", upItem.Y.ToString(), (upItem.Y + 1).ToString())));
				}
			}

			ConfigTabPage.HandleCommand(commandList);
		}

		private void OnMoveLeft()
		{
		}

		private void OnMoveRight()
		{

		}

		/// <summary>
		/// Removes a job from the plan together with every Successor entry in other items that
		/// names it, all in one command list. An empty name or a name with no plan item does
		/// nothing. For a fallback item, GetNode returns the Fallback child under its owner, so
		/// that link node is what gets deleted.
		/// </summary>
		private void OnDelete(string jobName)
		{
			if (string.IsNullOrEmpty(jobName)) return;

			var selectedItem = PlanConfiguration.GetPlanItem(jobName);

			if (selectedItem == null) return;

			var selectedNode = GetNode(selectedItem);

			CommandList commands = new CommandList();

			commands.Add(new ConfigTabPage.DeleteCommand(ConfigTabPage, selectedNode));

			//Anderen Jobs löschen, welche in der Liste enhalten sind
			foreach (var item in PlanConfiguration.GetPlanItems())
			{
				// The deleted item's own successor entries go away with its node, so only other
				// items are scanned.
				if (item.Equals(selectedItem)) continue;

				foreach (var successor in item.SuccessorList)
				{
					if (successor.JobName != selectedItem.JobName) continue;

					var node = GetNode(item);

					foreach (var child in node.Children)
					{
						if (child.ElementName == "Successor" && child.AttributeList.GetValueFor("name") == jobName)
						{
							commands.Add(new ConfigTabPage.DeleteCommand(ConfigTabPage, child));
						}
					}
				}
			}

			ConfigTabPage.HandleCommand(commands);
		}

		private void OnNewItem()
		{
		}

		private void OnHelp()
		{
		}

		/// <summary>
		/// Links or unlinks the job named jobName and the currently selected job. Nothing happens
		/// when either name is empty, both are equal, either is missing from the plan, or both sit
		/// in the same column.
		/// </summary>
		internal void ToggleLineWith(string jobName)
		{
			string selectedJobName = wizardPlanPanel.GetSelectedJobName();
			if (string.IsNullOrEmpty(jobName) || string.IsNullOrEmpty(selectedJobName) || selectedJobName == jobName) return;

			PlanItem selectedItem = null;
			PlanItem targetItem = null;

			foreach (var item in PlanConfiguration.GetPlanItems())
			{
				if (item.JobName == jobName)
				{
					selectedItem = item;
				}
				else if (item.JobName == selectedJobName)
				{
					targetItem = item;
				}
			}

			if (selectedItem == null || targetItem == null) return;

			// Lines always run from the smaller X to the larger X. Example: jobName at X=1 and the
			// selection at X=3 toggles a successor from the jobName item to the selected one.
			if (selectedItem.X == targetItem.X) return; //Pfeil gleiche Richtung

			//Pfeilrichtung definieren
			if (selectedItem.X < targetItem.X)
			{
				ToggleLine(selectedItem, targetItem);
			}
			else
			{
				ToggleLine(targetItem, selectedItem);
			}
		}

		/// <summary>
		/// Adds a Successor child to fromItem naming toItem, or deletes the matching children if
		/// that successor already exists. A fallback target is redirected to its owner, so the
		/// successor always points at the owner.
		/// </summary>
		private void ToggleLine(PlanItem fromItem, PlanItem toItem)
		{
			//Nachfolger zum ErrorJob setzen
			if (toItem.FallbackOf != null)
			{
				ToggleLine(fromItem, toItem.FallbackOf);
				return; // a fallback is no successor (PlanErrorFallbackAsSuccessor)
			}

			// The existing link is detected from the parsed model, but the deletion below works on
			// the XML children by name.
			bool hasSuccessor = fromItem.SuccessorList.Contains(toItem);

			XMLTreeNode fromNode = GetNode(fromItem);

			if (hasSuccessor)
			{
				foreach (var child in fromNode.Children)
				{
					if (child.AttributeList.GetValueFor("name") == toItem.JobName)
					{
						// Each matching child is sent as its own DeleteCommand, not as one
						// CommandList.
						ConfigTabPage.HandleCommand(new ConfigTabPage.DeleteCommand(ConfigTabPage, child));
					}
				}
			}
			else
			{
				XMLTreeNode successorNode = new XMLTreeNode("Successor");
				successorNode.AttributeList.Add("name", toItem.JobName);
				// Appending at index Nodes.Count keeps any Fallback child at index 0, where
				// GetNode expects it as the first node.
				ConfigTabPage.HandleCommand(new ConfigTabPage.InsertCommand(ConfigTabPage, fromNode.Nodes.Count, successorNode, fromNode));
			}
		}

		/// <summary>
		/// Handles a job dropped on grid cell (x, y). A job not yet in the plan is appended to the
		/// root as a new Job node if the cell is free. A job already in the plan is moved only if
		/// its target rows are free and its successor order still holds. Any rejected case returns
		/// without sending a command.
		/// </summary>
		internal void InsertOrMoveJob(string jobName, int x, int y)
		{
			XMLTreeNode root = ConfigTabPage.Root;

			PlanItem planItem = null;

			//Prüfung ob JOb bereits im Plan vorhanden ist
			foreach (var item in PlanConfiguration.GetPlanItems())
			{
				if (jobName == item.JobName)
				{
					// Dropping a job on its own cell is ignored.
					if (item.X == x && item.Y == y)
					{
						//wenn der selbe Job am gleichen Ort eingefügt wird, liegt ein ungültiges Command vor  => ignorieren
						return;
					}

					planItem = item;
				}
			}

			//Job ist noch nicht im Plan vorhanden
			if (planItem == null)
			{
				//wenn an der Zielposition ein Element vorhanden ist, dann wird das Command nicht in die Warteschliste eingefügt
				foreach (var item in PlanConfiguration.GetPlanItems())
				{
					// A new job may not be placed on an occupied cell.
					if (item.X == x && item.Y == y)
					{
						//Element an dieser Position gefunden, das Command wird nicht in den Kommandostack hinzugefügt
						return;
					}
				}

				// The new node carries only its name and coordinates, with no successors or
				// fallback.
				XMLTreeNode newNode = new XMLTreeNode("Job");
				newNode.AttributeList.Add("name", jobName);
				newNode.AttributeList.Add("x", x.ToString());
				newNode.AttributeList.Add("y", y.ToString());

				ConfigTabPage.HandleCommand(new ConfigTabPage.InsertCommand(ConfigTabPage, root.Nodes.Count, newNode, root));
				return; //Job manuell einfügen
			}


			//wenn das Element einen Fallback besitzt, darf kein Element in der darunterliegenden Zeile eingefügt oder geschoben werden
			if (planItem.Fallback != null)
			{
				//Prüfung ob sich besagtes Element bereits in dieser Zeile befindet
				foreach (var item in PlanConfiguration.GetPlanItems())
				{
					// An item with a fallback needs both row y and row y+1 free in the target
					// column, ignoring the item itself and its own fallback.
					if (item == planItem || item == planItem.Fallback) continue;

					if (item.X == x && item.Y == y)
					{
						//Element an dieser Position gefunden, das Command wird nicht in den Kommandostack hinzugefügt
						return;
					}

					if (item.X == x && item.Y == y + 1)
					{
						//Position blockiert, das Command wird nicht in den Kommandostack hinzugefügt
						return;
					}
				}
			}
			else if (planItem.FallbackOf != null)
			{
				//wenn das gesuchte Element ein Fallback ist, dann wird das übergeordnete Element verwendet
				planItem = planItem.FallbackOf;

				//Position entsprechend anpassen
				y--;

				//Prüfung ob sich besagtes Element bereits in dieser Zeile befindet
				foreach (var item in PlanConfiguration.GetPlanItems())
				{
					// The drop position was for the fallback, so y was lowered by one to place the
					// owner. Example: dragging a fallback to (2,5) puts the owner at (2,4) and
					// requires rows 4 and 5 to be free.
					if (item == planItem || item == planItem.Fallback) continue;

					if (item.X == x && item.Y == y)
					{
						//Element an dieser Position gefunden, das Command wird nicht in den Kommandostack hinzugefügt
						return;
					}

					if (item.X == x && item.Y == y + 1)
					{
						//Position blockiert, das Command wird nicht in den Kommandostack hinzugefügt
						return;
					}
				}
			}
			else
			{
				//Prüfung ob sich besagtes Element bereits in dieser Zeile befindet
				foreach (var item in PlanConfiguration.GetPlanItems())
				{
					// A plain item only needs the target cell itself to be free.
					if (item != planItem && item.X == x && item.Y == y)
					{
						//Element an dieser Position gefunden, das Command wird nicht in den Kommandostack hinzugefügt
						return;
					}
				}
			}

			//Nachfolger und Fallbackjob noch mit einbeziehen
			if (planItem.X != x)
			{
				// A change of column must keep every successor strictly to the right. Example:
				// with a successor at X=4, moving to x=4 is rejected and x=3 is allowed.
				foreach (var item in planItem.SuccessorList)
				{
					if (item.X <= x) return; //nicht mit Fallback verschieben
				}

				//den Fallback des Valiationitems überprüfen
				if (planItem.Fallback != null)
				{
					// The fallback's successors must also stay to the right of the new column,
					// since the fallback moves with its owner.
					foreach (var item in planItem.Fallback.SuccessorList)
					{
						if (item.X <= x) return; //nicht mit Fallback verschieben
					}
				}

				//prüfen ob die Validationitems gelichzeitig Successors ein und de selben Items sind
				foreach (var item in PlanConfiguration.GetPlanItems())
				{
					// Every item listing this one as a successor must stay strictly to the left of
					// the new column.
					if (item.SuccessorList.Contains(planItem) && item.X >= x) return; // nicht mit Fallback verschieben
				}
			}

			var moveNode = GetNode(planItem);

			//Bereits im Plan enthaltender Job wird verschoben
			CommandList command = new CommandList();
			// X and Y are edited together in one command list; for a dragged fallback, these are
			// the owner's node and adjusted row.
			command.Add(new ConfigTabPage.EditAttributeCommand(ConfigTabPage, moveNode, new Tuple<string, string, string>("x", planItem.X.ToString(), x.ToString())));
			command.Add(new ConfigTabPage.EditAttributeCommand(ConfigTabPage, moveNode, new Tuple<string, string, string>("y", planItem.Y.ToString(), y.ToString())));

			ConfigTabPage.HandleCommand(command);
		}

		/// <summary>
		/// If the jobName item has no fallback, the fallbackName item becomes its fallback;
		/// otherwise the existing fallback is detached and fallbackName is ignored. An unknown
		/// jobName, or an unknown fallbackName when setting, does nothing.
		/// </summary>
		internal void ToggleFallback(string jobName, string fallbackName)
		{
			PlanItem fallbackItem = PlanConfiguration.GetPlanItem(jobName);
			if (fallbackItem == null) return;

			if (fallbackItem.Fallback == null)
			{
				PlanItem errorItem = PlanConfiguration.GetPlanItem(fallbackName);
				if (errorItem != null)
				{
					SetFallback(fallbackItem, errorItem);
				}
			}
			else
			{
				RemoveFallback(fallbackItem);
			}
		}

		/// <summary>
		/// Turns a top-level job into a fallback: its Job node is deleted and a Fallback child
		/// naming it is inserted at index 0 of the owner, the position GetNode reads. Its old x/y
		/// attributes are dropped along with the node.
		/// </summary>
		private void SetFallback(PlanItem item, PlanItem fallback)
		{
			XMLTreeNode fallbackNode = GetNode(item);
			XMLTreeNode errorNode = GetNode(fallback);

			XMLTreeNode newFallbackNode = new XMLTreeNode("Fallback");
			newFallbackNode.AttributeList.Add("name", fallback.JobName);

			CommandList command = new CommandList();
			command.Add(new ConfigTabPage.DeleteCommand(ConfigTabPage, errorNode));
			command.Add(new ConfigTabPage.InsertCommand(ConfigTabPage, 0, newFallbackNode, fallbackNode));

			ConfigTabPage.HandleCommand(command);
		}

		/// <summary>
		/// Turns the fallback back into a standalone job: the Fallback child is deleted and a Job
		/// node is inserted in the root right after the owner, in the owner's column one row lower.
		/// Example: owner at (2,3) gives a new Job at (2,4).
		/// </summary>
		private void RemoveFallback(PlanItem item)
		{
			XMLTreeNode fallbackNode = GetNode(item);
			XMLTreeNode errorNode = GetNode(item.Fallback);

			XMLTreeNode newErrorNode = new XMLTreeNode("Job");
			newErrorNode.AttributeList.Add("name", item.Fallback.JobName);
			newErrorNode.AttributeList.Add("x", item.X.ToString());
			newErrorNode.AttributeList.Add("y", (item.Y + 1).ToString());

			CommandList command = new CommandList();
			command.Add(new ConfigTabPage.DeleteCommand(ConfigTabPage, errorNode));
			command.Add(new ConfigTabPage.InsertCommand(ConfigTabPage, fallbackNode.Index + 1, newErrorNode, fallbackNode.Parent));

			ConfigTabPage.HandleCommand(command);
		}

		/// <summary>
		/// Finds the XML node for a plan item by name. Normal items are matched among the root's
		/// children. A fallback is matched only as the first child node of its owner's node.
		/// Returns null when no node matches.
		/// </summary>
		private XMLTreeNode GetNode(PlanItem item)
		{
			//Suche den Node für das PlanItem
			if (item.FallbackOf == null)
			{
				//Normales Item
				foreach (var child in ConfigTabPage.Root.Children)
				{
					if (child.AttributeList.GetValueFor("name") == item.JobName) return child;
				}
			}
			else
			{
				//Fallback Item
				string parentName = item.FallbackOf.JobName;

				foreach (var child in ConfigTabPage.Root.Children)
				{
					if (child.AttributeList.GetValueFor("name") == parentName)
					{
						//Parentknote gefunden
						var node = child.FirstNode as XMLTreeNode;
						if (node != null && node.AttributeList.GetValueFor("name") == item.JobName) return node;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Lists all available jobs sorted by name under a search box. A job is hidden while it is
		/// used in the plan or does not match the search text. A JobPanel dropped here is removed
		/// from the plan.
		/// </summary>
		private class WizardJobListPanel : BorderLayout
		{
			/// <summary>
			/// Names of all jobs currently in the plan; filled only by Update.
			/// </summary>
			private readonly HashSet<string> usedJobNames = new();

			private readonly BarLayout searchPanel;
			private readonly TextBox searchTextField;
			private readonly BarLayout jobListConainer;

			internal WizardJobListPanel(PlanConfiguration planConfiguration)
			{
				TRCGUI.Initialize(this);

				SuspendLayout();

				DoubleBuffered = true;
				BackColor = System.Drawing.Color.White;
				ResizeRedraw = true;
				AllowDrop = true;

				SetStyle(ControlStyles.ResizeRedraw, true);
				SetStyle(ControlStyles.ContainerControl, true);
				SetStyle(ControlStyles.Selectable, true);

				// Margins scale from a 96 DPI baseline with integer math; at 144 DPI, 20 becomes
				// 30 and 5 becomes 7.
				jobListConainer = new BarLayout(Orientation.Vertical, ControlAlignment.Center, ControlAlignment.Near) { Margin = new(20 * TRCGUI.DeviceDpi / 96), Padding = new(5 * TRCGUI.DeviceDpi / 96) };

				List<JobConfiguration> jobConfigurationSortedList = JobConfiguration.GetAvailableJobs();
				// String.CompareTo is culture-sensitive, so the order follows the current culture.
				jobConfigurationSortedList.Sort((a, b) => a.Name.CompareTo(b.Name));

				jobListConainer.SuspendLayout();
				foreach (var item in jobConfigurationSortedList)
				{
					jobListConainer.Controls.Add(new JobPanel(item.Name));
				}
				jobListConainer.ResumeLayout();

				searchPanel = new BarLayout(Orientation.Horizontal, ControlAlignment.Streched, ControlAlignment.Center) { Margin = new(TRCGUI.IconSize / 2), Padding = new(TRCGUI.IconSize / 2) };
				var searchImage = new PictureBox() { Image = Icon.Get("Search"), Size = new(TRCGUI.IconSize, TRCGUI.IconSize) };
				searchTextField = new TextBox() { AutoSize = true };

				searchTextField.TextChanged += SearchTextChanged;

				searchPanel.Controls.Add(searchImage);
				searchPanel.Controls.Add(searchTextField);

				SetNorth(searchPanel, 0f, false);
				// Update calls SearchTextChanged, which reads searchTextField, so it must run
				// after the text box is created.
				Update(planConfiguration);
				SetCenter(new ScrollLayout(jobListConainer) { SmallYChange = 3 * Font.Height });

				ResumeLayout();
			}

			/// <summary>
			/// Rebuilds the used-name set from the given configuration and reapplies the current
			/// filter.
			/// </summary>
			internal void Update(PlanConfiguration planConfiguration)
			{
				usedJobNames.Clear();
				foreach (var item in planConfiguration.GetPlanItems())
				{
					usedJobNames.Add(item.JobName);
				}

				SearchTextChanged(null, EventArgs.Empty);
			}

			/// <summary>
			/// Appends a panel for jobName, then moves it to the index of the first panel whose
			/// Name compared with jobName returns 1. If none does, it stays last. The filter is
			/// reapplied afterwards.
			/// </summary>
			internal void Add(string jobName)
			{
				JobPanel newJobPanel = new JobPanel(jobName);

				jobListConainer.Controls.Add(newJobPanel);

				for (int i = 0; i < jobListConainer.Controls.Count; i++)
				{
					var item = jobListConainer.Controls[i] as JobPanel;
					if (item != null)
					{
						if (string.Compare(item.Name, jobName) == 1)
						{
							jobListConainer.Controls.SetChildIndex(newJobPanel, i);
							break;
						}
					}
				}

				SearchTextChanged(null, EventArgs.Empty);
			}

			/// <summary>
			/// With an empty filter, only jobs already in the plan are hidden. Otherwise a job is
			/// also hidden unless its name contains the trimmed text, ignoring case. For example, "
			/// imp " matches a name containing "Imp". The list is then laid out again to reflect
			/// the changed IsHidden values.
			/// </summary>
			private void SearchTextChanged(object sender, EventArgs e)
			{
				string searchString = searchTextField.Text.Trim().ToUpperInvariant();
				if (string.IsNullOrEmpty(searchString))
				{
					foreach (var item in jobListConainer.Controls)
					{
						if (item is JobPanel jobPanel)
						{
							jobPanel.IsHidden = usedJobNames.Contains(jobPanel.JobName);
						}
					}
				}
				else
				{
					foreach (var item in jobListConainer.Controls)
					{
						if (item is JobPanel jobPanel)
						{
							jobPanel.IsHidden = usedJobNames.Contains(jobPanel.JobName) || !jobPanel.JobName.Contains(searchString, StringComparison.InvariantCultureIgnoreCase);
						}
					}
				}

				jobListConainer.PerformLayout();
			}

			protected override void OnDragEnter(DragEventArgs dragevent)
			{
				base.OnDragEnter(dragevent);
				if (dragevent.Data.GetDataPresent(typeof(JobPanel)))
				{
					// Masking with AllowedEffect yields None when the source does not permit a
					// move.
					dragevent.Effect = DragDropEffects.Move & dragevent.AllowedEffect;
				}
				else
				{
					dragevent.Effect = DragDropEffects.None;
				}
			}

			/// <summary>
			/// Dropping a plan job onto the list walks up the parent chain to the wizard and
			/// deletes that job from the plan. The drop effect is then reset to None.
			/// </summary>
			protected override void OnDragDrop(DragEventArgs dragevent)
			{
				base.OnDragDrop(dragevent);

				var sourceJobPanel = dragevent.Data.GetData(typeof(JobPanel)) as JobPanel;
				if (sourceJobPanel != null)
				{
					Control p = Parent;
					while (p != null)
					{
						if (p is PlanConfigurationWizard fileLayout)
						{
							fileLayout.OnDelete(sourceJobPanel.JobName);
							break;
						}

						p = p.Parent;
					}

					//Command nicht mehr gültig machen
					dragevent.Effect = DragDropEffects.None;
				}
			}
		}
	}
}
