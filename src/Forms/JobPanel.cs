/*
 * Draws one job as a fixed-size tile with its name, a settings icon, info and warning icons, stop,
 * start and skip buttons and a status line, and colors it by the outcome of the job's last run.
 * All state lives in a set of bit flags: the buttons and the outside calls change the flags, and
 * UpdateStatus, UpdateBackColor and UpdateWarning turn them into text, color and icon, passing the
 * work to the UI thread when needed. The play button queues the job through the nearest
 * PlanTabPage parent and keeps a snapshot so that ResetPlay can undo it. A second constructor
 * builds a smaller tile for a configuration wizard, where the tile is selected, dragged and
 * Alt-clicked instead of run. A nested dialog lays out the last run's details from measured text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;
using Icon = PRIVARA.PRIVARAForms.Icon;
using Label = PRIVARA.PRIVARAForms.Label;

namespace PRIVARA.GUI;

/// <summary>
/// Every layout value is static and shared by all tiles, so all tiles in a process have the same
/// size. The constructor that runs decides between wizard mode and run mode, and that choice holds
/// for the panel's whole life.
/// </summary>
[System.ComponentModel.DesignerCategory("")]
internal class JobPanel : Panel, IHiddenControl
{
    /// <summary>
    /// These are the back colors that UpdateBackColor picks from the outcome flags, plus the border
    /// colors used by OnPaint and the selection color used only in wizard mode. FALLBACK_COLOR and
    /// DEPENDENCY_COLOR are both black, so the fallback mark does not change how the border looks.
    /// </summary>
    internal static readonly Color DEPENDENCY_COLOR = Color.Black;
    internal static readonly Color FALLBACK_COLOR = Color.Black;
    internal static readonly Color RUNNING_COLOR = Color.DarkGreen;
    internal static readonly Color DONE_COLOR = Color.Lime;
    internal static readonly Color WARNING_COLOR = Color.Gold;
    internal static readonly Color ERROR_COLOR = Color.Red;
    internal static readonly Color NORUN_COLOR = Color.LightGray;
    internal static readonly Color SKIP_COLOR = Color.DodgerBlue;
    internal static readonly Color SELECTED_COLOR = Color.Gray;

    /// <summary>
    /// Each flag has its own bit, so several can be set at once. SCHEDULED through OUTDATED track
    /// user choices and queue state, and MESSAGE through ERROR come from the last run. SetRun
    /// clears every flag here except FALLBACK and STOP.
    /// </summary>
    private const int FLAG_SCHEDULED = 0x00000001;
    private const int FLAG_FALLBACK  = 0x00000002;
    private const int FLAG_STOP      = 0x00000004;
    private const int FLAG_PLAY      = 0x00000008;
    private const int FLAG_SKIP      = 0x00000010;
    private const int FLAG_OUTDATED  = 0x00000020;
    private const int FLAG_MESSAGE   = 0x00000200;
    private const int FLAG_DONE_OK   = 0x00000400;
    private const int FLAG_WARNING   = 0x00000800;
    private const int FLAG_ERROR     = 0x00001000;

    internal static readonly int FrameThickness;
    internal static readonly int MarginAll;
    internal static readonly int PanelWidth;
    internal static readonly int PanelHeight;
    internal static readonly int PanelPadding;
    internal static readonly int LineHeight;
    internal static readonly int IconSize;
    internal static readonly int HalfFrameThickness;
    internal static readonly int OnePlusHalfFrameThickness;

    static JobPanel()
    {
        // The margin is scaled from 96 dpi with integer division: it is 3 at 96 dpi and 4 at 144
        // dpi (432 / 96 = 4.5, cut to 4).
        MarginAll = 3 * TRCGUI.DeviceDpi / 96;
        // Math.Min caps the integer dpi ratio at 1. So the frame is 2 pixels at 96 dpi and above,
        // and 0 below 96 dpi, where the ratio is 0.
        FrameThickness = 2 * Math.Min(1, TRCGUI.DeviceDpi / 96);
        IconSize = TRCGUI.IconSize;
        // A line is tall enough for both an icon and a line of text. Example: icon 16, font height
        // 15 and margin 3 give 19. Then PanelHeight is 3 * 19 + 2 * 2 = 61, PanelWidth is 5 * 61 /
        // 2 = 152 and PanelPadding is 15.
        LineHeight = Math.Max(IconSize, PRIVARAGlobalSettings.Font.Height) + MarginAll;
        PanelHeight = 3 * LineHeight + 2 * FrameThickness;
        PanelWidth = 5 * PanelHeight / 2;
        PanelPadding = PanelHeight / 4;
        // OnPaint's pen is centered on the outline, so the rectangle is offset by half the frame
        // width. With a 2-pixel frame these values are 1 and 2.
        HalfFrameThickness = FrameThickness >> 1;
        OnePlusHalfFrameThickness = HalfFrameThickness + 1;
    }

    internal string JobName { get; }

    /// <summary>
    /// These expose the user's pause and stop choices. SetRun also sets FLAG_SKIP for a skipped
    /// run, so IsSkipping is true after that as well.
    /// </summary>
    internal bool IsSkipping => flags.HasFlags(FLAG_SKIP);
    internal bool IsBreaking => flags.HasFlags(FLAG_STOP);

    internal JobRun JobRun => run;

    /// <summary>
    /// flags holds the tile's whole state. flagsBeforePlay and statusBeforePlay are the snapshot
    /// taken when the job is queued, and ResetPlay restores it.
    /// </summary>
    private Flags flags;
    private Flags flagsBeforePlay;
    private string statusBeforePlay = string.Empty;
    private JobRun run;
    private readonly Label jobNameLabel;
    private readonly Label status;
    private readonly MyPictureBox play;
    private readonly MyPictureBox stop;
    private readonly MyPictureBox pause;
    private readonly MyPictureBox warning;
    private readonly MyPictureBox info;
    private readonly MyPictureBox xml;
    /// <summary>
    /// In wizard mode the tile can be selected, dragged and Alt-clicked, and SetSelected takes
    /// effect.
    /// </summary>
    private readonly bool wizardMode;

    public bool IsHidden { get; set; }

    /// <summary>
    /// This builds a wizard-mode tile: only the name label, the settings icon and three disabled
    /// buttons. info, warning and status stay null, so the methods that read them are meant for
    /// tiles built by the other constructor.
    /// </summary>
    public JobPanel(string jobConfigName)
    {
        wizardMode = true;
        TRCGUI.Initialize(this);
        IsHidden = false;
        // Layout is suspended while the children are created and added, and resumed once at the
        // end.
        SuspendLayout();
        DoubleBuffered = true;
        // UserPaint with double buffering lets OnPaint draw the border over a buffered background.
        // ResizeRedraw repaints the border on every size change.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
            | ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, true);
        JobName = jobConfigName;
        Size = new Size(PanelWidth, PanelHeight);
        BackColor = NORUN_COLOR;

        // The label leaves room on the right for the settings icon. Its width is the panel width,
        // less frame and margin on both sides, less one icon.
        jobNameLabel = new Label
        {
            Location = new Point(FrameThickness + MarginAll, FrameThickness + MarginAll),
            AutoSize = false,
            Size = new Size(PanelWidth - 2 * (FrameThickness + MarginAll) - IconSize, LineHeight - MarginAll),
            Margin = new Padding(0),
            Text = jobConfigName
        };
        // The label covers most of the first line, so its click and mouse-down events are passed
        // on to the panel's own handlers. Without this, Alt-click and drag would only work on the
        // parts of the panel the label does not cover.
        jobNameLabel.Click += OnLabelClick;
        jobNameLabel.MouseDown += OnMouseDown;

        xml = new MyPictureBox
        {
            Image = Icon.Get("Settings"),
            Location = new Point(PanelWidth - FrameThickness - MarginAll - IconSize, FrameThickness + MarginAll),
        };
        // Stop, play and pause sit left to right on the third line, one margin apart. For the nth
        // button, x is frame + n * margin + (n - 1) * icon.
        stop = new MyPictureBox
        {
            Image = Icon.Get("Stop"),
            Location = new Point(FrameThickness + MarginAll, FrameThickness + 2 * LineHeight),
            Frame = true,
            Enabled = false
        };
        play = new MyPictureBox
        {
            Image = Icon.Get("Start"),
            Location = new Point(FrameThickness + 2 * MarginAll + IconSize, FrameThickness + 2 * LineHeight),
            Frame = true,
            Enabled = false
        };
        pause = new MyPictureBox
        {
            Image = Icon.Get("PauseGo"),
            Location = new Point(FrameThickness + 3 * MarginAll + 2 * IconSize, FrameThickness + 2 * LineHeight),
            Frame = true,
            Enabled = false
        };
        xml.Click += ShowXML;
        Controls.Add(jobNameLabel);
        Controls.Add(xml);
        Controls.Add(stop);
        Controls.Add(play);
        Controls.Add(pause);
        ResumeLayout();
    }

    /// <summary>
    /// This builds a run-mode tile for a job and its last run, which may be null. isFallback only
    /// sets FLAG_FALLBACK, and that flag only picks the border color.
    /// </summary>
    public JobPanel(string jobConfigName, JobRun lastRun, bool isFallback)
    {
        wizardMode = false;
        TRCGUI.Initialize(this);
        IsHidden = false;
        SuspendLayout();
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
            | ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, true);
        JobName = jobConfigName;
        if (isFallback)
        {
            flags.SetFlags(FLAG_FALLBACK);
        }
        Size = new Size(PanelWidth, PanelHeight);
        jobNameLabel = new Label
        {
            Location = new Point(FrameThickness + MarginAll, FrameThickness + MarginAll),
            AutoSize = false,
            Size = new Size(PanelWidth - 2 * (FrameThickness + MarginAll) - IconSize, LineHeight - MarginAll),
            Margin = new Padding(0),
            Text = jobConfigName
        };

        xml = new MyPictureBox
        {
            Image = Icon.Get("Settings"),
            Location = new Point(PanelWidth - FrameThickness - MarginAll - IconSize, FrameThickness + MarginAll),
        };
        // info sits at the left of the second line, and warning is centered on it.
        info = new MyPictureBox
        {
            Image = Icon.Get("InfoNoColor"),
            Location = new Point(FrameThickness + MarginAll, FrameThickness + LineHeight),
        };
        // warning.Tag starts as false, so while there is no message, UpdateWarning's first call
        // sees no change and leaves the invisible icon.
        warning = new MyPictureBox
        {
            Location = new Point((PanelWidth - IconSize) / 2, FrameThickness + LineHeight),
            Tag = false,
            Image = Icon.Get("InvisibleIcon")
        };
        stop = new MyPictureBox
        {
            Image = Icon.Get("Stop"),
            Location = new Point(FrameThickness + MarginAll, FrameThickness + 2 * LineHeight),
            Frame = true
        };
        play = new MyPictureBox
        {
            Image = Icon.Get("Start"),
            Location = new Point(FrameThickness + 2 * MarginAll + IconSize, FrameThickness + 2 * LineHeight),
            Frame = true
        };
        pause = new MyPictureBox
        {
            Image = Icon.Get("PauseGo"),
            Location = new Point(FrameThickness + 3 * MarginAll + 2 * IconSize, FrameThickness + 2 * LineHeight),
            Frame = true
        };
        // status takes the right half of the third line, beside the buttons.
        status = new Label
        {
            Text = string.Empty,
            Location = new Point(PanelWidth / 2, FrameThickness + 2 * LineHeight),
            Size = new Size(PanelWidth / 2 - FrameThickness, LineHeight)
        };
        xml.Click += ShowXML;
        info.Click += ShowInfo;
        warning.Click += ShowMessage;
        stop.Click += StopClick;
        play.Click += PlayClick;
        pause.Click += SkipClick;
        Controls.Add(jobNameLabel);
        Controls.Add(xml);
        Controls.Add(info);
        Controls.Add(warning);
        Controls.Add(stop);
        Controls.Add(play);
        Controls.Add(pause);
        Controls.Add(status);
        // SetRun fills in the outcome flags, warning icon, status text and back color. This is
        // what gives a run-mode tile its first back color.
        SetRun(lastRun);
        ResumeLayout();
    }

    internal void ClearStatus()
    {
        UpdateStatus(string.Empty);
    }

    /// <summary>
    /// This queues the job from outside. It saves flags and status for ResetPlay, replaces stop or
    /// skip with play, and shows the scheduled text unless FLAG_SCHEDULED is already set. It never
    /// sets FLAG_SCHEDULED itself.
    /// </summary>
    internal void SetPlay()
    {
        flagsBeforePlay = flags;
        statusBeforePlay = status.Text;
        flags.RemoveFlags(FLAG_STOP | FLAG_SKIP);
        flags.SetFlags(FLAG_PLAY);
        if (flags.HasFlags(FLAG_SCHEDULED))
        {
            return;
        }
        UpdateStatus(PRIVARARes.StatusScheduled);
    }

    // taken out of the queue: the flags and the status of before SetPlay or the play button, the outdated mark kept
    internal void ResetPlay()
    {
        // The mark is read before flags is overwritten, because the snapshot may not have it. This
        // step only adds the mark back; it never clears one the snapshot carries.
        bool outdated = flags.HasFlags(FLAG_OUTDATED);
        flags = flagsBeforePlay;
        if (outdated)
        {
            flags.SetFlags(FLAG_OUTDATED);
        }
        UpdateStatus(statusBeforePlay);
    }

    /// <summary>
    /// This forces a skip from outside. Unlike SkipClick, which toggles, it always sets the skip
    /// flag and the skip text.
    /// </summary>
    internal void SetSkip()
    {
        flags.RemoveFlags(FLAG_PLAY | FLAG_STOP);
        flags.SetFlags(FLAG_SKIP);
        UpdateStatus(PRIVARARes.StatusSkip);
    }

    /// <summary>
    /// The result of JobRun.Execute goes through SetRun like any other run, so a skipped outcome
    /// gets its flags, color and text the same way.
    /// </summary>
    internal void RunAsSkipped()
    {
        SetRun(JobRun.Execute(JobName, true));
    }

    /// <summary>
    /// This rebuilds all state that comes from the run. The outcome flags exclude each other and
    /// are checked in the order OK, skipped, warning, error, so a run that is none of the first
    /// three shows as an error. A null run sets no outcome flag and gives NORUN_COLOR.
    /// </summary>
    internal void SetRun(JobRun jobRun)
    {
        flags.RemoveFlags(FLAG_SCHEDULED | FLAG_PLAY | FLAG_SKIP | FLAG_OUTDATED
            | FLAG_MESSAGE | FLAG_DONE_OK | FLAG_WARNING | FLAG_ERROR);
        run = jobRun;
        if (run is not null)
        {
            // FLAG_MESSAGE does not depend on the outcome, so an OK run with a message also gets
            // the warning icon.
            if (!string.IsNullOrEmpty(run.Message))
            {
                flags.SetFlags(FLAG_MESSAGE);
            }
            if (run.IsOK)
            {
                flags.SetFlags(FLAG_DONE_OK);
            }
            else if (run.IsSkipped)
            {
                flags.SetFlags(FLAG_SKIP);
            }
            else if (run.IsWarning)
            {
                flags.SetFlags(FLAG_WARNING);
            }
            else
            {
                flags.SetFlags(FLAG_ERROR);
            }
        }
        // UpdateWarning must run after the flags are set, because it reads FLAG_MESSAGE.
        // UpdateStatus then shows the skip text for a skipped run, or else the stop text if
        // FLAG_STOP survived, or else nothing.
        UpdateWarning();
        UpdateStatus();
        UpdateBackColor();
    }

    /// <summary>
    /// Returning early keeps repeated calls from recomputing the color. The mark only dims a tile
    /// that has an outcome color.
    /// </summary>
    internal void SetOutdated()
    {
        if (flags.HasFlags(FLAG_OUTDATED))
        {
            return;
        }
        flags.SetFlags(FLAG_OUTDATED);
        UpdateBackColor();
    }

    /// <summary>
    /// Clearing FLAG_MESSAGE before UpdateWarning hides the warning icon while the job runs. The
    /// outcome flags stay, and SetStopped later falls back to them. The flags change on the calling
    /// thread; the controls change on the UI thread.
    /// </summary>
    internal void SetRunningStatus()
    {
        flags.RemoveFlags(FLAG_SCHEDULED | FLAG_PLAY | FLAG_OUTDATED | FLAG_MESSAGE);
        if (InvokeRequired)
        {
            Invoke(() =>
            {
                BackColor = RUNNING_COLOR;
                UpdateWarning();
                UpdateStatus(PRIVARARes.StatusRunning);
                // Refresh forces an immediate repaint instead of only invalidating the control.
                Refresh();
            });
        }
        else
        {
            BackColor = RUNNING_COLOR;
            UpdateWarning();
            UpdateStatus(PRIVARARes.StatusRunning);
            Refresh();
        }
    }

    /// <summary>
    /// The outcome flags from the last SetRun are left alone, so UpdateBackColor brings back that
    /// run's color. Because SetRunningStatus cleared FLAG_OUTDATED, that color is no longer dimmed.
    /// </summary>
    internal void SetStopped()
    {
        flags.RemoveFlags(FLAG_SCHEDULED);
        if (InvokeRequired)
        {
            Invoke(() =>
            {
                UpdateStatus(PRIVARARes.UserStop);
                UpdateBackColor();
            });
        }
        else
        {
            UpdateStatus(PRIVARARes.UserStop);
            UpdateBackColor();
        }
    }

    /// <summary>
    /// This opens the job's current configuration in a new tab of the main form. Any exception is
    /// shown in a message box instead of leaving the click handler.
    /// </summary>
    private void ShowXML(object sender, EventArgs eventArgs)
    {
        try
        {
            if (JobName is not null)
            {
                JobConfiguration configuration = JobConfiguration.GetCurrentConfiguration(JobName);
                ConfigTabPage page = new(PRIVARARes.Job, configuration, false) { Text = PRIVARARes.Job };
                PRIVARAApplication.MainForm.AddTabPage(page);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "PRIVARA", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The dialog shows either the last run or, when run is null, the job name with dashes. With
    /// neither there is nothing to show, and any exception from the dialog is swallowed.
    /// </summary>
    private void ShowInfo(object sender, EventArgs e)
    {
        try
        {
            if (run is null && string.IsNullOrEmpty(JobName))
            {
                return;
            }
            new InfoDialog(run, JobName).ShowDialog();
        }
        catch (Exception)
        {
            // ignore
        }
    }

    /// <summary>
    /// The icon starts as exclamation, becomes information for an OK run, and becomes error for an
    /// error run. IsError is checked last, so it wins if both are true.
    /// </summary>
    private void ShowMessage(object sender, EventArgs e)
    {
        if (run is not null && !string.IsNullOrEmpty(run.Message))
        {
            MessageBoxIcon icon = MessageBoxIcon.Exclamation;
            if (run.IsOK)
            {
                icon = MessageBoxIcon.Information;
            }
            if (run.IsError)
            {
                icon = MessageBoxIcon.Error;
            }
            MessageBox.Show(run.Message,
                $"{run.JobName} (RUN_ID={run.RunID})",
                MessageBoxButtons.OK, icon);
        }
    }

    /// <summary>
    /// Stop replaces play and skip but leaves FLAG_SCHEDULED, so a queued job stays queued and
    /// carries the stop mark that IsBreaking reports.
    /// </summary>
    private void StopClick(object sender, EventArgs e)
    {
        flags.RemoveFlags(FLAG_PLAY | FLAG_SKIP);
        flags.SetFlags(FLAG_STOP);
        UpdateStatus(PRIVARARes.StatusStop);
    }

    /// <summary>
    /// before is read ahead of the flag changes and becomes the snapshot. If the job is already
    /// scheduled, only the flags change. Otherwise the job is added to the first PlanTabPage up the
    /// parent chain, and the snapshot and FLAG_SCHEDULED are kept only if Add returns true.
    /// </summary>
    private void PlayClick(object sender, EventArgs e)
    {
        Flags before = flags;
        flags.RemoveFlags(FLAG_STOP | FLAG_SKIP);
        flags.SetFlags(FLAG_PLAY);
        if (flags.HasFlags(FLAG_SCHEDULED))
        {
            return;
        }
        // If there is no PlanTabPage ancestor, the loop ends at null and nothing is queued, while
        // FLAG_PLAY stays set.
        Control parent = Parent;
        while (parent is not null)
        {
            if (parent is PlanTabPage tab)
            {
                if (tab.Add(JobName))
                {
                    flagsBeforePlay = before;
                    statusBeforePlay = status.Text;
                    flags.SetFlags(FLAG_SCHEDULED);
                    // FLAG_PLAY is set at this point, so this shows the scheduled text.
                    UpdateStatus();
                }
                return;
            }
            else
            {
                parent = parent.Parent;
            }
        }
    }

    /// <summary>
    /// Pressing pause a second time turns skip off again, which leaves an empty status because play
    /// and stop were cleared. The back color is not changed here.
    /// </summary>
    private void SkipClick(object sender, EventArgs e)
    {
        flags.RemoveFlags(FLAG_PLAY | FLAG_STOP);
        flags.ToggleFlags(FLAG_SKIP);
        UpdateStatus();
    }

    /// <summary>
    /// Tag holds the bool applied last time, so the image is swapped only when the message state
    /// changes. bool.Equals against the boxed Tag compares values.
    /// </summary>
    private void UpdateWarning()
    {
        bool showWarning = flags.HasFlags(FLAG_MESSAGE);
        if (showWarning.Equals(warning.Tag))
        {
            return;
        }
        warning.Tag = showWarning;
        if (warning.InvokeRequired)
        {
            _ = warning.Invoke(() => warning.Image = showWarning
                ? Icon.Get("WarningNoColor") : Icon.Get("InvisibleIcon"));
        }
        else
        {
            warning.Image = showWarning ? Icon.Get("WarningNoColor") : Icon.Get("InvisibleIcon");
        }
    }

    /// <summary>
    /// The color priority is done, warning, error, skip, then not run, so a user skip only shows
    /// blue when no run outcome is set. Outdated dims a run color by halving its saturation and
    /// setting its lightness to 0.66, which turns lime into a pale green. NORUN_COLOR is never
    /// dimmed.
    /// </summary>
    private void UpdateBackColor()
    {
        Color color;
        bool hasRunColor = true;
        if (flags.HasFlags(FLAG_DONE_OK))
        {
            color = DONE_COLOR;
        }
        else if (flags.HasFlags(FLAG_WARNING))
        {
            color = WARNING_COLOR;
        }
        else if (flags.HasFlags(FLAG_ERROR))
        {
            color = ERROR_COLOR;
        }
        else if (flags.HasFlags(FLAG_SKIP))
        {
            color = SKIP_COLOR;
        }
        else
        {
            color = NORUN_COLOR;
            hasRunColor = false;
        }
        if (hasRunColor && flags.HasFlags(FLAG_OUTDATED))
        {
            HSLColor hslColor = new(color);
            hslColor = new HSLColor(hslColor.Hue, 0.5 * hslColor.Saturation, 0.66);
            color = hslColor.ToColor();
        }

        // Skipping an unchanged color avoids an Invoke and a repaint.
        if (color == BackColor)
        {
            return;
        }
        if (InvokeRequired)
        {
            _ = Invoke(() => BackColor = color);
        }
        else
        {
            BackColor = color;
        }
    }

    /// <summary>
    /// Skip wins over play, and play wins over stop. FLAG_SCHEDULED has no text of its own; the
    /// scheduled text comes from FLAG_PLAY.
    /// </summary>
    private void UpdateStatus()
    {
        string text = string.Empty;
        if (flags.HasFlags(FLAG_SKIP))
        {
            text = PRIVARARes.StatusSkip;
        }
        else if (flags.HasFlags(FLAG_PLAY))
        {
            text = PRIVARARes.StatusScheduled;
        }
        else if (flags.HasFlags(FLAG_STOP))
        {
            text = PRIVARARes.StatusStop;
        }
        UpdateStatus(text);
    }

    /// <summary>
    /// Equal text is skipped, so repeated calls from worker threads cost no Invoke. The marshalled
    /// lambda sets the label on the label's own thread.
    /// </summary>
    private void UpdateStatus(string text)
    {
        if (string.Equals(status.Text, text))
        {
            return;
        }
        if (status.InvokeRequired)
        {
            _ = status.Invoke(() => status.Text = text);
        }
        else
        {
            status.Text = text;
        }
    }

    private void OnLabelClick(object sender, EventArgs e)
    {
        OnClick(e);
    }

    /// <summary>
    /// Only Alt on its own, not Alt with Ctrl or Shift, toggles the job's line in the first
    /// PlanConfigurationWizard up the parent chain. Outside wizard mode, a click only raises the
    /// base event.
    /// </summary>
    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (wizardMode && ModifierKeys == Keys.Alt)
        {
            Control parent = Parent;
            while (parent is not null)
            {
                if (parent is PlanConfigurationWizard wizard)
                {
                    wizard.ToggleLineWith(JobName);
                    return;
                }
                parent = parent.Parent;
            }
        }
    }

    private void OnMouseDown(object sender, MouseEventArgs e)
    {
        OnMouseDown(e);
    }

    /// <summary>
    /// A plain press in wizard mode selects the job in the nearest PlanPanel and starts a move drag
    /// with the panel itself as the data. The drag starts even when no PlanPanel is found. A press
    /// with Alt or any other modifier skips all of this, which leaves Alt-click to OnClick.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (wizardMode && ModifierKeys.Equals(Keys.None))
        {
            Control parent = Parent;
            while (parent is not null)
            {
                if (parent is PlanPanel wizardPanel)
                {
                    wizardPanel.SetSelectedJob(JobName);
                    break;
                }
                parent = parent.Parent;
            }

            // start dragging
            DoDragDrop(this, DragDropEffects.Move);
        }
    }

    /// <summary>
    /// This is ignored in run mode, where the back color belongs to the run state.
    /// </summary>
    internal void SetSelected(bool selected)
    {
        if (wizardMode)
        {
            BackColor = selected ? SELECTED_COLOR : NORUN_COLOR;
        }
    }

    /// <summary>
    /// The pen is FrameThickness wide and centered on the outline. With 2 pixels the rectangle is
    /// drawn at (1, 1) with size Width - 2 by Height - 2, so the stroke fills the outer two pixels
    /// on each side.
    /// </summary>
    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        base.OnPaint(eventArgs);

        using Pen border = new(flags.HasFlags(FLAG_FALLBACK) ? FALLBACK_COLOR : DEPENDENCY_COLOR)
        {
            Width = FrameThickness,
        };
        eventArgs.Graphics.DrawRectangle(border, HalfFrameThickness, HalfFrameThickness,
            Width - OnePlusHalfFrameThickness, Height - OnePlusHalfFrameThickness);
    }

    /// <summary>
    /// This picture box draws its image itself: grayed out when disabled, and with a one-pixel
    /// black border if Frame is set.
    /// </summary>
    private class MyPictureBox : PictureBox
    {
        internal bool Frame { get; set; }

        internal MyPictureBox()
        {
            Frame = false;
            // AutoSize makes the box the size of its image, so the frame drawn in OnPaint fits
            // tightly around the icon.
            SizeMode = PictureBoxSizeMode.AutoSize;
            DoubleBuffered = true;
        }

        /// <summary>
        /// When there is an image, the base painting is not called, so the image is drawn only
        /// once, here.
        /// </summary>
        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            if (Image is null)
            {
                base.OnPaint(eventArgs);
                return;
            }

            using Pen pen = new(Color.Black);
            Graphics g = eventArgs.Graphics;
            pen.Width = 1.0f;
            if (Enabled)
            {
                g.DrawImage(Image, 0, 0);
            }
            else
            {
                ControlPaint.DrawImageDisabled(g, Image, 0, 0, BackColor);
            }
            if (Frame)
            {
                // The right and bottom edges sit at Width - 1 and Height - 1 so that they stay
                // inside the box.
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }
    }

    /// <summary>
    /// This modal details dialog lays out three columns of measured text (captions, " : "
    /// separators and values) and sizes itself to fit them.
    /// </summary>
    private class InfoDialog : Form
    {
        private const int MARGIN = 3;

        /// <summary>
        /// TextInfo pairs a string with its precomputed drawing rectangle, which is the measured
        /// size plus MARGIN in each direction.
        /// </summary>
        private class TextInfo
        {
            internal string Text;
            internal Rectangle Rect;

            internal TextInfo(int x, int y, string text)
            {
                Text = text;
                Size textSize = TRCGUI.MeasureText(text);
                Rect = new Rectangle(x, y, textSize.Width + MARGIN, textSize.Height + MARGIN);
            }
        }

        private readonly int LINE_HEIGHT;
        private readonly int HALF_LINE;
        private readonly List<TextInfo> stringList;
        private readonly Button okButton;
        private readonly Bitmap bitmap;

        public InfoDialog(JobRun run, string jobName)
        {
            // LINE_HEIGHT is forced to be even so that HALF_LINE is exact. Font height 13 + 3 = 16
            // gives 8; font height 14 + 3 = 17 is raised to 18, giving 9.
            LINE_HEIGHT = Font.Height + MARGIN;
            if ((LINE_HEIGHT & 0x01) == 1)
            {
                LINE_HEIGHT ++;
            }
            HALF_LINE = LINE_HEIGHT >> 1;

            okButton = new Button
            {
                Margin = new Padding(MARGIN),
                Visible = true,
                Enabled = true,
                FlatStyle = FlatStyle.System,
                TextAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = true,
                Text = @"OK"
            };
            // MARGIN is added to the button's height, and the window height below includes it.
            okButton.Size += new Size(0, MARGIN);
            okButton.Click += OnOK;
            AcceptButton = okButton;
            ControlBox = true;
            MaximizeBox = false;
            MinimizeBox = false;
            ForeColor = Color.Black;

            bitmap = SystemIcons.Information.ToBitmap();

            // The first column starts after the icon, which OnPaint draws at HALF_LINE, so about
            // half a line of space is left on each side. Example: a line of 18 and a 32-pixel icon
            // give x = 50.
            int x = LINE_HEIGHT + bitmap.Width;
            int y = HALF_LINE;
            stringList = [];
            if (run is not null)
            {
                Text = run.JobName;
                TimeSpan averageTime = JobRun.GetAverageSuccessRunTime(run.JobName);

                stringList.Add(new TextInfo(x, y, PRIVARARes.JobInfoLastRunAt));
                stringList.Add(new TextInfo(x, y + LINE_HEIGHT, PRIVARARes.JobInfoLastRunBy));
                stringList.Add(new TextInfo(x, y + 2 * LINE_HEIGHT, PRIVARARes.JobInfoLastRunTime));
                stringList.Add(new TextInfo(x, y + 3 * LINE_HEIGHT, PRIVARARes.JobInfoAverageRunTime));
                stringList.Add(new TextInfo(x, y + 4 * LINE_HEIGHT, PRIVARARes.JobInfoExitCode));
                // The next column starts past the widest caption plus MARGIN, so all the
                // separators line up.
                x += stringList.Max(ti => ti.Rect.Width) + MARGIN;

                stringList.Add(new TextInfo(x, y, " : "));
                stringList.Add(new TextInfo(x, y + LINE_HEIGHT, " : "));
                stringList.Add(new TextInfo(x, y + 2 * LINE_HEIGHT, " : "));
                stringList.Add(new TextInfo(x, y + 3 * LINE_HEIGHT, " : "));
                stringList.Add(new TextInfo(x, y + 4 * LINE_HEIGHT, " : "));
                // All separators have the same text and width, so the last one's right edge is the
                // column's edge.
                x = stringList[^1].Rect.Right + MARGIN;

                stringList.Add(new TextInfo(x, y, run.StartTime.ToString(PRIVARAGlobalSettings.The)));
                stringList.Add(new TextInfo(x, y + LINE_HEIGHT, run.UserName));
                // hh is the hours part of the TimeSpan, so whole days drop out: a 26-hour run
                // shows 02:00:00.00.
                stringList.Add(new TextInfo(x, y + 2 * LINE_HEIGHT, (run.EndTime - run.StartTime).ToString(@"hh\:mm\:ss\.ff")));
                stringList.Add(new TextInfo(x, y + 3 * LINE_HEIGHT, averageTime.ToString(@"hh\:mm\:ss\.ff")));
                stringList.Add(new TextInfo(x, y + 4 * LINE_HEIGHT, run.ExitCodeAsString));
                // Max runs over every entry so far, captions included, so the value column is at
                // least as wide as the widest caption. y then moves past the five rows plus one
                // spare line.
                x += stringList.Max(ti => ti.Rect.Width) + MARGIN;
                y += 6 * LINE_HEIGHT;
            }
            else
            {
                Text = jobName;
                TimeSpan averageTime = JobRun.GetAverageSuccessRunTime(jobName);

                stringList.Add(new TextInfo(x, y, PRIVARARes.JobInfoLastRunAt));
                stringList.Add(new TextInfo(x, y + LINE_HEIGHT, PRIVARARes.JobInfoLastRunBy));
                stringList.Add(new TextInfo(x, y + 2 * LINE_HEIGHT, PRIVARARes.JobInfoLastRunTime));
                stringList.Add(new TextInfo(x, y + 3 * LINE_HEIGHT, PRIVARARes.JobInfoAverageRunTime));
                stringList.Add(new TextInfo(x, y + 4 * LINE_HEIGHT, PRIVARARes.JobInfoExitCode));
                x += stringList.Max(ti => ti.Rect.Width) + MARGIN;

                stringList.Add(new TextInfo(x, y, " : "));
                stringList.Add(new TextInfo(x, y + LINE_HEIGHT, " : "));
                stringList.Add(new TextInfo(x, y + 2 * LINE_HEIGHT, " : "));
                stringList.Add(new TextInfo(x, y + 3 * LINE_HEIGHT, " : "));
                stringList.Add(new TextInfo(x, y + 4 * LINE_HEIGHT, " : "));
                x = stringList[^1].Rect.Right + MARGIN;

                // Without a run, only the average time is known, and the other values are shown as
                // dashes.
                stringList.Add(new TextInfo(x, y, " - "));
                stringList.Add(new TextInfo(x, y + LINE_HEIGHT, " - "));
                stringList.Add(new TextInfo(x, y + 2 * LINE_HEIGHT, " - "));
                stringList.Add(new TextInfo(x, y + 3 * LINE_HEIGHT, averageTime.ToString(@"hh\:mm\:ss\.ff")));
                stringList.Add(new TextInfo(x, y + 4 * LINE_HEIGHT, " - "));
                x += stringList.Max(ti => ti.Rect.Width) + MARGIN;
                y += 6 * LINE_HEIGHT;
            }
            // The window height is y plus the button height plus the minimum window height, and
            // both frame borders are added to both dimensions through Size addition.
            y += okButton.Size.Height;

            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Controls.Add(okButton);
            Size = new Size(x, y + SystemInformation.MinimumWindowSize.Height) + SystemInformation.FrameBorderSize + SystemInformation.FrameBorderSize;
        }

        /// <summary>
        /// Setting DialogResult on a modal form ends ShowDialog with that result.
        /// </summary>
        private void OnOK(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Hide();
        }

        /// <summary>
        /// The button is centered and kept HALF_LINE above the extra MinimumWindowSize height that
        /// the constructor added. This runs on every resize.
        /// </summary>
        protected override void OnResize(EventArgs eventArgs)
        {
            okButton.Location = new Point((Width - okButton.Width) / 2,
                Height - HALF_LINE - okButton.Height - SystemInformation.MinimumWindowSize.Height);
        }

        /// <summary>
        /// The information icon is drawn at (HALF_LINE, LINE_HEIGHT), and each text is drawn into
        /// its measured rectangle with the form's font and the black fore color.
        /// </summary>
        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            base.OnPaint(eventArgs);
            Graphics g = eventArgs.Graphics;
            g.DrawImage(bitmap, HALF_LINE, LINE_HEIGHT);
            foreach (TextInfo ti in stringList)
            {
                TextRenderer.DrawText(g, ti.Text, Font, ti.Rect, ForeColor);
            }
        }
    }
}
