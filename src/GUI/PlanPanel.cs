// ============================================================================
//
// GUI for an execution plan.
//
// ============================================================================
namespace PRIVARA.GUI
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    using PRIVARA.Config;
    using PRIVARA.PRIVARAForms;

    /// <summary>
    /// Panel displaying an execution plan
    /// </summary>
    [DesignerCategory("")]
    internal class PlanPanel : Control
    {
        /// <summary>
        /// Connector segments and dependency arrows in panel coordinates, rebuilt from scratch by
        /// Update and drawn by OnPaint beneath the child job panels.
        /// </summary>
        private readonly List<Line> lineList;

        /// <summary>
        /// True shows each job with its last run and marks outdated runs; false is the editing
        /// mode, where panels carry only a job name and the control accepts drops.
        /// </summary>
        private readonly bool enablePanels;

        /// <summary>
        /// Kept across Update calls so the selection can be restored after the job panels are
        /// recreated; it is set to empty when no panel matches.
        /// </summary>
        private string selectedJobName;

        /// <summary>
        /// Computed in Update and returned unchanged by GetPreferredSize, whatever size is
        /// proposed.
        /// </summary>
        private Size preferedSize;

        internal PlanPanel(PlanConfiguration planConfiguration, bool activatePanels)
        {
            this.enablePanels = activatePanels;
            TRCGUI.Initialize(this);
            this.Dock = DockStyle.Fill;
            this.DoubleBuffered = true;
            // Dropping is enabled only in editing mode, so OnDragEnter and OnDragDrop act only
            // when run status is not shown.
            this.AllowDrop = !activatePanels;
            // ResizeRedraw repaints the whole control on resize, and the double-buffering styles
            // draw the lines off screen so redrawing does not flicker.
            this.SetStyle(ControlStyles.ResizeRedraw, true);
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.UserPaint, true);
            this.BackColor = Color.WhiteSmoke;

            this.lineList = new List<Line>();

            this.Update(planConfiguration);
        }

        /// <summary>
        /// Update the plan
        /// </summary>
        /// <param name="planConfiguration">plan</param>
        internal void Update(PlanConfiguration planConfiguration)
        {
            // Layout is suspended while every child panel is removed and re-added, and resumed
            // near the end of this method.
            this.SuspendLayout();

            // Both the lines and the child panels are discarded, because all geometry is
            // recomputed from the configuration below.
            this.lineList.Clear();
            this.Controls.Clear();

            int x;
            int y;
            int maxX = 0;
            int maxY = 0;
            // The first pass creates and places every panel. The line passes that follow read the
            // JobPanel of fallbacks and successors, so each item must have its panel before any
            // line is built.
            foreach (PlanItem planItem in planConfiguration.GetPlanItems())
            {
                JobPanel newPanel;
                if (this.enablePanels)
                {
                    var lastRun = JobRun.GetLastRun(planItem.JobName);
                    newPanel = new JobPanel(planItem.JobName, lastRun, false);
                }
                else
                {
                    newPanel = new JobPanel(planItem.JobName);
                }

                // Grid cells become pixels: each cell is one panel plus one padding wide, with a
                // leading padding. For example, grid column 2 gives x = 2 * (PanelWidth +
                // PanelPadding) + PanelPadding.
                x = (planItem.X * (JobPanel.PanelWidth + JobPanel.PanelPadding)) + JobPanel.PanelPadding;
                y = (planItem.Y * (JobPanel.PanelHeight + JobPanel.PanelPadding)) + JobPanel.PanelPadding;
                newPanel.Location = new Point(x, y);

                // The panel is stored on the plan item so the later passes and SetOutdated can
                // read its bounds and run.
                planItem.JobPanel = newPanel;

                this.Controls.Add(newPanel);

                // maxX and maxY track the largest top-left corner, not the far edge of the panel.
                if (x > maxX)
                {
                    maxX = x;
                }

                if (y > maxY)
                {
                    maxY = y;
                }
            }

            // Two cells are added past the last panel origin: one holds that panel and the other
            // leaves an empty cell to the right and below for dropping new jobs.
            maxX += 2 * (JobPanel.PanelWidth + JobPanel.PanelPadding);
            maxY += 2 * (JobPanel.PanelHeight + JobPanel.PanelPadding);
            this.preferedSize = new Size(maxX, maxY);

            foreach (PlanItem planItem in planConfiguration.GetPlanItems())
            {
                // Each item with a fallback gets four vertical segments spanning the padding gap
                // under its panel. The outer two sit on the frame edges at frame thickness; the
                // inner two sit near one and two thirds of the width at double thickness.
                if (planItem.Fallback != null)
                {
                    // Half the frame thickness is added so a pen of frame thickness, centered on
                    // x, lines up with the panel's left frame.
                    x = planItem.JobPanel.Left + JobPanel.HalfFrameThickness;
                    y = planItem.JobPanel.Bottom;

                    this.lineList.Add(new Line
                    {
                        X1 = x,
                        Y1 = y,
                        X2 = x,
                        Y2 = y + JobPanel.PanelPadding,
                        Color = JobPanel.FALLBACK_COLOR,
                        Thickness = JobPanel.FrameThickness,
                        Arrow = false,
                    });
                    // Frame thickness is taken away here because the inner segment is twice as
                    // wide, which keeps it visually inside the third.
                    x += (planItem.JobPanel.Width / 3) - JobPanel.FrameThickness;
                    this.lineList.Add(new Line
                    {
                        X1 = x,
                        Y1 = y,
                        X2 = x,
                        Y2 = y + JobPanel.PanelPadding,
                        Color = JobPanel.FALLBACK_COLOR,
                        Thickness = 2 * JobPanel.FrameThickness,
                        Arrow = false,
                    });
                    x += planItem.JobPanel.Width / 3;
                    this.lineList.Add(new Line
                    {
                        X1 = x,
                        Y1 = y,
                        X2 = x,
                        Y2 = y + JobPanel.PanelPadding,
                        Color = JobPanel.FALLBACK_COLOR,
                        Thickness = 2 * JobPanel.FrameThickness,
                        Arrow = false,
                    });
                    // The last segment is placed from the right edge, not by another third, so
                    // integer division of the width cannot shift it off the frame.
                    x = planItem.JobPanel.Right - JobPanel.HalfFrameThickness;
                    this.lineList.Add(new Line
                    {
                        X1 = x,
                        Y1 = y,
                        X2 = x,
                        Y2 = y + JobPanel.PanelPadding,
                        Color = JobPanel.FALLBACK_COLOR,
                        Thickness = JobPanel.FrameThickness,
                        Arrow = false,
                    });
                }
            }

            foreach (PlanItem planItem in planConfiguration.GetPlanItems())
            {
                // An item is paired with either its fallback or the item it is a fallback of,
                // whichever is set, so shared successors can be detected from both sides.
                var otherPlanItem = planItem.Fallback ?? planItem.FallbackOf;
                foreach (PlanItem successorItem in planItem.SuccessorList)
                {
                    // When both members of a pair lead to the same successor, only the member that
                    // owns the fallback draws, and its arrow starts halfway between its top and
                    // the fallback's bottom. The fallback draws nothing for that successor, so one
                    // arrow replaces two.
                    if (otherPlanItem != null && otherPlanItem.SuccessorList.Contains(successorItem))
                    {
                        // shared successor: one line from the middle of the job and its fallback
                        if (planItem.Fallback == otherPlanItem)
                        {
                            this.lineList.Add(new Line
                            {
                                X1 = planItem.JobPanel.Right - JobPanel.HalfFrameThickness,
                                Y1 = (planItem.JobPanel.Top + otherPlanItem.JobPanel.Bottom) / 2,
                                X2 = successorItem.JobPanel.Left,
                                Y2 = (successorItem.JobPanel.Top + successorItem.JobPanel.Bottom) / 2,
                                Color = JobPanel.DEPENDENCY_COLOR,
                                Thickness = JobPanel.FrameThickness,
                                Arrow = true,
                            });
                        }
                    }
                    else
                    {
                        // An unshared successor gets an arrow from the right frame of this panel
                        // at its vertical middle to the left edge of the successor at its vertical
                        // middle.
                        this.lineList.Add(new Line
                        {
                            X1 = planItem.JobPanel.Right - JobPanel.HalfFrameThickness,
                            Y1 = (planItem.JobPanel.Top + planItem.JobPanel.Bottom) / 2,
                            X2 = successorItem.JobPanel.Left,
                            Y2 = (successorItem.JobPanel.Top + successorItem.JobPanel.Bottom) / 2,
                            Color = JobPanel.DEPENDENCY_COLOR,
                            Thickness = JobPanel.FrameThickness,
                            Arrow = true,
                        });
                    }
                }
            }

            // Only in run-status mode: each item with a run pushes its own start time through
            // everything reachable from it.
            if (this.enablePanels)
            {
                foreach (PlanItem planItem in planConfiguration.GetPlanItems())
                {
                    if (planItem.JobPanel.JobRun != null)
                    {
                        SetOutdated(planItem, planItem.JobPanel.JobRun.StartTime);
                    }
                }
            }

            this.ResumeLayout();
            // Reapplies the remembered selection to the new panels and clears it if that job is no
            // longer in the plan.
            this.SetSelectedJob(this.selectedJobName);

            // A full repaint is requested because lineList changed and the lines are drawn by this
            // control, not by the children.
            this.Invalidate();
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            return this.preferedSize;
        }

        /// <summary>
        /// Depth-first walk over the fallback and successors. Each reached panel whose run started
        /// before startTime is marked outdated. The starting item compares against its own start
        /// time, so it is never marked by its own call.
        /// </summary>
        private static void SetOutdated(PlanItem item, DateTime startTime)
        {
            if (item.JobPanel.JobRun != null && item.JobPanel.JobRun.StartTime < startTime)
            {
                item.JobPanel.SetOutdated();
            }

            if (item.Fallback != null)
            {
                PlanPanel.SetOutdated(item.Fallback, startTime);
            }

            foreach (var successorItem in item.SuccessorList)
            {
                PlanPanel.SetOutdated(successorItem, startTime);
            }
        }

        internal string GetSelectedJobName()
        {
            return this.selectedJobName;
        }

        internal void SetSelectedJob(string jobName)
        {
            // Every job panel is visited so the previous selection is cleared in the same pass as
            // the new one is set.
            bool found = false;
            foreach (Control control in this.Controls)
            {
                if (control is JobPanel jobPanel)
                {
                    if (jobPanel.JobName == jobName)
                    {
                        jobPanel.SetSelected(true);
                        found = true;
                    }
                    else
                    {
                        jobPanel.SetSelected(false);
                    }
                }
            }

            this.selectedJobName = found ? jobName : string.Empty;
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            // One pen is shared by all lines, and Line.Paint overwrites its color and width each
            // time; the using block disposes it after painting.
            using (Pen pen = new Pen(Color.Black))
            {
                Graphics g = eventArgs.Graphics;
                foreach (var line in this.lineList)
                {
                    line.Paint(g, pen);
                }

                // The base call runs after the lines are drawn, so Paint event handlers draw on
                // top of them.
                base.OnPaint(eventArgs);
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs eventArgs)
        {
            base.OnMouseDoubleClick(eventArgs);
            // The first search finds the panel under the click, with its hit area extended down by
            // one padding. A double-click in the gap below a panel therefore still selects that
            // panel.
            var selectedPoint = new Point(eventArgs.Location.X, eventArgs.Location.Y);

            JobPanel startPanel = null;
            foreach (Control control in this.Controls)
            {
                if (control is JobPanel jobPanel && jobPanel.Left < selectedPoint.X && jobPanel.Right > selectedPoint.X)
                {
                    if (jobPanel.Top < selectedPoint.Y && (jobPanel.Bottom + JobPanel.PanelPadding) > selectedPoint.Y)
                    {
                        startPanel = jobPanel;
                        break;
                    }
                }
            }

            if (startPanel == null)
            {
                return;
            }

            // The second panel must start below the click within one padding, so both panels must
            // be in the same column around the gap that was clicked.
            JobPanel successorPanel = null;
            foreach (Control control in this.Controls)
            {
                if (control is JobPanel jobPanel && jobPanel.Left < selectedPoint.X && jobPanel.Right > selectedPoint.X)
                {
                    if (jobPanel.Top > selectedPoint.Y && jobPanel.Top < (selectedPoint.Y + JobPanel.PanelPadding))
                    {
                        successorPanel = jobPanel;
                        break;
                    }
                }
            }

            if (successorPanel == null)
            {
                return;
            }

            // The nearest PlanConfigurationWizard ancestor handles the change; without one, the
            // double-click does nothing.
            for (Control parent = this.Parent; parent != null; parent = parent.Parent)
            {
                if (parent is PlanConfigurationWizard wizard)
                {
                    wizard.ToggleFallback(startPanel.JobName, successorPanel.JobName);
                    break;
                }
            }
        }

        /// <summary>
        /// A drag enter event
        /// </summary>
        /// <param name="dragevent">drag event arguments</param>
        protected override void OnDragEnter(DragEventArgs dragevent)
        {
            base.OnDragEnter(dragevent);
            if (dragevent.Data.GetDataPresent(typeof(JobPanel)))
            {
                // The move effect is offered only if the drag source allows it; anything that is
                // not a JobPanel is refused.
                dragevent.Effect = DragDropEffects.Move & dragevent.AllowedEffect;
            }
            else
            {
                dragevent.Effect = DragDropEffects.None;
            }
        }

        protected override void OnDragDrop(DragEventArgs drageventArgs)
        {
            base.OnDragDrop(drageventArgs);
            if (drageventArgs.Data.GetData(typeof(JobPanel)) is JobPanel draggedPanel)
            {
                // Drop coordinates arrive in screen space and are converted to this control's
                // client space before mapping to the grid.
                var droppPoint = this.PointToClient(new Point(drageventArgs.X, drageventArgs.Y));
                // Integer division gives the grid cell under the drop point. For example, if a
                // cell is 100 pixels wide, a drop at client x 250 gives column 2.
                var gridX = droppPoint.X / (JobPanel.PanelWidth + JobPanel.PanelPadding);
                var gridY = droppPoint.Y / (JobPanel.PanelHeight + JobPanel.PanelPadding);

                for (Control parent = this.Parent; parent != null; parent = parent.Parent)
                {
                    if (parent is PlanConfigurationWizard wizard)
                    {
                        wizard.InsertOrMoveJob(draggedPanel.JobName, gridX, gridY);
                        break;
                    }
                }

                // The effect is set to none after handing the move to the wizard.
                drageventArgs.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Define line
        /// </summary>
        private class Line
        {
            /// <summary>
            /// Start X
            /// </summary>
            public int X1;

            /// <summary>
            /// Start Y
            /// </summary>
            public int Y1;

            /// <summary>
            /// End X
            /// </summary>
            public int X2;

            /// <summary>
            /// End Y
            /// </summary>
            public int Y2;

            /// <summary>
            /// Line thickness
            /// </summary>
            public float Thickness;

            /// <summary>
            /// Line color
            /// </summary>
            public Color Color;

            /// <summary>
            /// Add an arrow at the end
            /// </summary>
            public bool Arrow;

            /// <summary>
            /// Draw line
            /// </summary>
            /// <param name="g">target graphics</param>
            /// <param name="pen">drawing pen</param>
            public void Paint(Graphics g, Pen pen)
            {
                // The shared pen is reconfigured on every call because each line carries its own
                // color and thickness.
                pen.Color = this.Color;
                pen.Width = this.Thickness;
                g.DrawLine(pen, this.X1, this.Y1, this.X2, this.Y2);
                if (this.Arrow)
                {
                    // The arrowhead scales with thickness. For example, thickness 2 gives a spread
                    // of 6 pixels either side and a length of 12 pixels back from the tip.
                    var ySpread = (int)(3 * this.Thickness);
                    var xLength = ySpread * 2;
                    // A sloped line gets a rotated arrowhead. A horizontal line skips the
                    // transform and draws both barbs pointing toward increasing X.
                    if (this.Y2 != this.Y1)
                    {
                        // The graphics state is saved so the translate and rotate below are undone
                        // before the next line is drawn.
                        GraphicsState state = g.Save();
                        // Atan2 gives the line's direction in radians, which is converted to
                        // degrees because RotateTransform expects degrees.
                        var angle = 180.0 * Math.Atan2(this.Y2 - this.Y1, this.X2 - this.X1) / Math.PI;
                        g.TranslateTransform(this.X2, this.Y2);
                        g.RotateTransform((float)angle);
                        // After translating to the end point and rotating, the tip is at the
                        // origin and both barbs reach back along the negative x axis.
                        g.DrawLine(pen, -xLength, -ySpread, 0, 0);
                        g.DrawLine(pen, -xLength, ySpread, 0, 0);
                        g.Restore(state);
                    }
                    else
                    {
                        g.DrawLine(pen, this.X2 - xLength, this.Y2 - ySpread, this.X2, this.Y2);
                        g.DrawLine(pen, this.X2 - xLength, this.Y2 + ySpread, this.X2, this.Y2);
                    }
                }
            }
        }
    }
}
