/*
 * Shows one plan as a scrollable panel of job panels and runs the plan's jobs on a background
 * thread owned by the nested JobThread. Toolbar commands arrive through HandleCommand. Start-all
 * and resume pause the worker, queue PlanItems in the order of orderedItemList, then release it.
 * The worker runs each queued job and runs a failed job's fallback right after it. During a bulk
 * run it collects items whose predecessors failed, so it clears them instead of running them.
 * Closing the tab is refused while work is queued or running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Drawing;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.GUI
{
    [DesignerCategoryAttribute("")]
    internal class PlanTabPage : TabPage, IToolStripReceiver, ICancelClose
    {
        /// <summary>
        /// Bit values that are OR-ed into a Flags instance by OnCheck, so each distinct problem is
        /// reported once however many items show it.
        /// </summary>
        private const int FlagRunMissing = 1;
        private const int FlagFallbackError = 2;
        private const int FlagRunWithError = 4;
        private const int FlagRunWithWarning = 8;
        private const int FlagPreRunMissing = 16;
        private const int FlagPreRunWithError = 32;
        private const int FlagPreRunOutdated = 64;

        /// <summary>
        /// Created once per page; its thread starts in the constructor and ends only when
        /// cancelationTokenSource is cancelled in OnClosing.
        /// </summary>
        private readonly JobThread jobThread;
        private readonly CancellationTokenSource cancelationTokenSource;
        private PlanConfiguration planConfiguration;
        /// <summary>
        /// Kept as the same instance for the page's lifetime: OnRefresh clears and refills it
        /// rather than replacing it.
        /// </summary>
        private readonly IndexedList<string, PlanItem> orderedItemList;
        private readonly PlanPanel planPanel;

        internal PlanTabPage(PlanConfiguration planConfiguration)
        {
            TRCGUI.Initialize(this);
            AutoScroll = true;
            DoubleBuffered = true;
            UseVisualStyleBackColor = false;
            BackColor = Color.WhiteSmoke;
            this.planConfiguration = planConfiguration;
            this.Name = planConfiguration.Name;
            this.Text = Properties.PRIVARARes.Plan + " " + planConfiguration.Name;
            orderedItemList = planConfiguration.GetPlanItemsByDependency();
            cancelationTokenSource = new CancellationTokenSource();
            // Starts the worker thread immediately, before the panel exists. The thread takes no
            // item until something is queued, and queuing happens only through later commands.
            jobThread = new JobThread(this, cancelationTokenSource.Token);
            planPanel = new PlanPanel(planConfiguration, true);
            Controls.Add(new ScrollLayout(planPanel)
            {
                SmallXChange = 3 * JobPanel.PanelPadding,
                SmallYChange = JobPanel.PanelPadding
            });
        }
        /// <summary>
        /// Single consumer of a queue that the UI thread fills. The volatile flags let the UI
        /// thread pause dequeuing (isStartAllowed), detect a bulk run and see whether work is
        /// pending (IsActive).
        /// </summary>
        private class JobThread
        {
            /// <summary>
            /// True from StartBulkOperation until the queue drains. While set, failures add
            /// successors to doNotStartInBulkSet, and PlanTabPage.Add refuses single jobs.
            /// </summary>
            private volatile bool isInBulkExcecution;
            /// <summary>
            /// Cleared while the UI thread fills or empties the queue, so the worker never dequeues
            /// a half-built batch.
            /// </summary>
            private volatile bool isStartAllowed;
            private volatile bool isExecuting;
            private readonly ConcurrentQueue<PlanItem> queueOfJobNames;
            private readonly Thread thread;
            private readonly CancellationToken cancellationToken;
            private readonly PlanTabPage planTabPage;
            /// <summary>
            /// Items that must not run in the current bulk run because a predecessor failed, was
            /// stopped or was itself skipped. It is emptied when the queue drains.
            /// </summary>
            private readonly HashSet<PlanItem> doNotStartInBulkSet;

            /// <summary>
            /// Counts a job as active both while it waits in the queue and while the worker
            /// executes it.
            /// </summary>
            internal bool IsActive => !queueOfJobNames.IsEmpty || isExecuting;
            internal bool IsInBulkExcecution => isInBulkExcecution;

            internal JobThread(PlanTabPage planTabPage, CancellationToken cancellationToken)
            {
                this.planTabPage = planTabPage;
                this.cancellationToken = cancellationToken;
                this.queueOfJobNames = new ConcurrentQueue<PlanItem>();
                this.doNotStartInBulkSet = new HashSet<PlanItem>();
                this.thread = new Thread(ThreadStart)
                {
                    Name = "Job thread in Plan Tab Page"
                };
                // isStartAllowed is still false here, so the already running loop cannot dequeue
                // before these fields are set.
                this.thread.Start();
                this.isStartAllowed = true;
                this.isInBulkExcecution = false;
            }

            /// <summary>
            /// Returns true only when nothing is queued or running. The worker then stays paused
            /// and the skip set is reset until EndBulkOperation is called, which callers do in a
            /// finally block.
            /// </summary>
            internal bool StartBulkOperation()
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;
                if (!IsActive)
                {
                    isStartAllowed = false;
                    isInBulkExcecution = true;
                    doNotStartInBulkSet.Clear();
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Always re-allows dequeuing, including after a refused StartBulkOperation or a
            /// cancelled question. It ends the bulk state only if nothing was queued.
            /// </summary>
            internal void EndBulkOperation()
            {
                if (queueOfJobNames.IsEmpty)
                    isInBulkExcecution = false; // nothing queued, e.g. the question on a holiday was cancelled
                isStartAllowed = true;
            }

            /// <summary>
            /// Returns false without queuing after cancellation or for a null item. Otherwise the
            /// item is dequeued when isStartAllowed is true.
            /// </summary>
            internal bool Add(PlanItem planItem)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;
                if (planItem == null)
                    return false;

                queueOfJobNames.Enqueue(planItem);
                return true;
            }

            /// <summary>
            /// Removes only items still waiting; a job the worker is already executing runs to its
            /// end.
            /// </summary>
            internal void Stop()
            {
                isStartAllowed = false;   // the job thread takes no job while the queue is emptied
                // Each removed item's panel has its play marker reset, since it will not run now.
                while (queueOfJobNames.TryDequeue(out PlanItem? item))
                    item.JobPanel.ResetPlay();
                isStartAllowed = true;
            }

            /// <summary>
            /// Worker loop: one item per pass. After each item it updates the bulk state, clears
            /// isExecuting and may refresh the toolbar. It sleeps between passes and exits once the
            /// token is cancelled.
            /// </summary>
            internal void ThreadStart()
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // isExecuting is set only after a successful dequeue, so IsActive is driven by
                    // the queue until then.
                    if (isStartAllowed && queueOfJobNames.TryDequeue(out PlanItem? item))
                    {
                        isExecuting = true;
                        // A skipped item is not run; its successors join the set so the skip
                        // carries on down the chain.
                        if (doNotStartInBulkSet.Contains(item))
                        {
                            item.JobPanel.ClearStatus();
                            doNotStartInBulkSet.UnionWith(item.GetAllSuccessors());
                        }
                        else if (item.JobPanel.IsBreaking)
                        {
                            // A panel marked as breaking stops the chain here: the job is not run
                            // and its successors are kept from starting.
                            item.JobPanel.SetStopped();
                            doNotStartInBulkSet.UnionWith(item.GetAllSuccessors());
                        }
                        else
                        {
                            JobPanel jobPanel = item.JobPanel;
                            jobPanel.SetRunningStatus();
                            // Runs the job synchronously on this thread. The panel's skipping
                            // state is passed to Execute.
                            JobRun jobRun = JobRun.Execute(item.JobName, jobPanel.IsSkipping);
                            // SetRun goes through Invoke because the panel belongs to the UI
                            // thread.
                            jobPanel.Invoke(() => jobPanel.SetRun(jobRun));
                            // Any later job that depends on this one now holds a result older than
                            // this run, so it is marked outdated. The item itself is excluded in
                            // case the successor set contains it.
                            foreach (PlanItem successor in item.GetAllSuccessors())
                                if (successor != item)
                                    successor.JobPanel.SetOutdated();

                            // A failed job with a fallback gets that fallback run at once.
                            // Fallbacks are never queued on their own by OnStartAll.
                            if (jobRun.IsError)
                            {
                                // With no fallback, a failure in a bulk run blocks all successors.
                                // Outside a bulk run they stay as they are.
                                if (item.Fallback == null)
                                {
                                    if (isInBulkExcecution)
                                        doNotStartInBulkSet.UnionWith(item.GetAllSuccessors());
                                }
                                else
                                {
                                    // From here jobPanel and jobRun refer to the fallback, so the
                                    // same running, run and outdated steps are applied to it.
                                    jobPanel = item.Fallback.JobPanel;

                                    jobPanel.SetRunningStatus();
                                    jobRun = JobRun.Execute(item.Fallback.JobName, jobPanel.IsSkipping);
                                    jobPanel.Invoke(() => jobPanel.SetRun(jobRun));
                                    foreach (PlanItem successor in item.Fallback.GetAllSuccessors())
                                        if (successor != item.Fallback)
                                            successor.JobPanel.SetOutdated();

                                    // When the fallback fails too, in a bulk run the successors of
                                    // both the job and the fallback are blocked.
                                    if (jobRun.IsError)
                                    {
                                        if (isInBulkExcecution)
                                            doNotStartInBulkSet.UnionWith(item.GetAllSuccessors());
                                        if (isInBulkExcecution)
                                            doNotStartInBulkSet.UnionWith(item.Fallback.GetAllSuccessors());
                                    }
                                    else
                                        UpdateJobsToSkip(item.Fallback, item, item);
                                }
                            }
                            else if (item.Fallback != null)
                            {
                                // The job succeeded, so its fallback is shown as skipped. In a
                                // bulk run the successors only the fallback leads to are marked
                                // skipped as well.
                                item.Fallback.JobPanel.RunAsSkipped();
                                if (isInBulkExcecution)
                                    UpdateJobsToSkip(item, item.Fallback, null);
                            }
                        }

                        // The bulk run ends when the last queued item is done, so a later single
                        // start never sees stale skip entries.
                        if (queueOfJobNames.IsEmpty)
                        {
                            isInBulkExcecution = false;
                            doNotStartInBulkSet.Clear();
                        }
                        isExecuting = false;
                        try
                        {
                            // The selected tab must be read on the UI thread, hence the Invoke.
                            // Any exception while checking or refreshing is ignored, so the loop
                            // keeps running.
                            if (!planTabPage.IsDisposed && !cancellationToken.IsCancellationRequested &&
                                planTabPage.Invoke(() => GetSelectedTab()) == planTabPage)
                                planTabPage.RefreshToolBar();
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Runs on every pass, also right after a job, so a queue that is not empty is
                    // still drained at most one item per 10 ms pause.
                    Thread.Sleep(10); // an idle plan tab must not keep a core busy
                }
            }

            /// <summary>
            /// Returns null when the page is not inside a TabControl, so the comparison in
            /// ThreadStart fails and no refresh happens.
            /// </summary>
            private TabPage? GetSelectedTab()
            {
                return planTabPage?.TabControl?.SelectedTab;
            }
        }

        public PRIVARAMainForm PRIVARAMainForm => (PRIVARAMainForm)TopLevelControl;
        public ToolStrip ToolStrip => PRIVARAMainForm?.ToolStrip;
        /// <summary>
        /// Parent is cast directly, so this is null without a parent and throws if the parent is
        /// not a TabControl.
        /// </summary>
        public TabControl TabControl => (TabControl)Parent;

        /// <summary>
        /// Refused only while a bulk run is in progress. The result of jobThread.Add is not passed
        /// on, so true means only that the request was not refused for that reason.
        /// </summary>
        internal bool Add(string jobName)
        {
            if (jobThread.IsInBulkExcecution)
                return false;
            jobThread.Add(orderedItemList.GetValueFor(jobName));
            return true;
        }

        /// <summary>
        /// Closing is vetoed while jobs are queued or running. Otherwise the worker loop is told to
        /// end and the token source is disposed.
        /// </summary>
        public void OnClosing(CancelEventArgs e)
        {
            if (jobThread.IsActive)
            {
                e.Cancel = true;
                return;
            }

            cancelationTokenSource.Cancel();
            // Ensures no item is still being executed before the token source is disposed.
            while (jobThread.IsActive)
                Thread.Yield();

            cancelationTokenSource.Dispose();
        }

        /// <summary>
        /// Start, StartAll and RefreshDB are offered only when the worker is idle, and Stop only
        /// when it is busy. Check and Settings are always enabled.
        /// </summary>
        public bool IsEnabled(ToolStripCommandEnum command)
        {
            switch (command)
            {
                case ToolStripCommandEnum.Nothing: return false;
                case ToolStripCommandEnum.Check: return true;
                case ToolStripCommandEnum.CopyItem: return false;
                case ToolStripCommandEnum.Cut: return false;
                case ToolStripCommandEnum.Delete: return false;
                case ToolStripCommandEnum.Excel: return false;
                case ToolStripCommandEnum.Export: return false;
                case ToolStripCommandEnum.Help: return false;
                case ToolStripCommandEnum.Import: return false;
                case ToolStripCommandEnum.InsertItem: return false;
                case ToolStripCommandEnum.MoveDown: return false;
                case ToolStripCommandEnum.MoveLeft: return false;
                case ToolStripCommandEnum.MoveRight: return false;
                case ToolStripCommandEnum.MoveUp: return false;
                case ToolStripCommandEnum.NewItem: return false;
                case ToolStripCommandEnum.Open: return false;
                case ToolStripCommandEnum.Paste: return false;
                case ToolStripCommandEnum.Print: return false;
                case ToolStripCommandEnum.Redo: return false;
                case ToolStripCommandEnum.SaveDB: return false;
                case ToolStripCommandEnum.RefreshDB: return !jobThread.IsActive;
                case ToolStripCommandEnum.Settings: return true;
                case ToolStripCommandEnum.StartAll: return !jobThread.IsActive;
                case ToolStripCommandEnum.Start: return !jobThread.IsActive;
                case ToolStripCommandEnum.Stop: return jobThread.IsActive;

                case ToolStripCommandEnum.Undo: return false;
                case ToolStripCommandEnum.Wizard: return false;
                // Any enum value without a case here throws, so a new command must be added to
                // this switch.
                default: throw new SwitchException(typeof(ToolStripCommandEnum), command.ToString());
            }
        }
        public bool IsVisible(ToolStripCommandEnum command) => true;
        /// <summary>
        /// The idle and busy tests are repeated here because the worker may have changed state
        /// since the toolbar was last refreshed.
        /// </summary>
        public void HandleCommand(ToolStripCommandEnum command)
        {
            switch (command)
            {
                case ToolStripCommandEnum.RefreshDB: OnRefresh(); break;
                case ToolStripCommandEnum.Check: OnCheck(); break;
                case ToolStripCommandEnum.Help: OnHelp(); break;
                case ToolStripCommandEnum.Settings: OnSettings(); break;
                case ToolStripCommandEnum.StartAll: if (!jobThread.IsActive) OnStartAll(); break;
                case ToolStripCommandEnum.Start: if (!jobThread.IsActive) OnResume(); break;
                case ToolStripCommandEnum.Stop: if (jobThread.IsActive) jobThread.Stop(); break;

                // Print and Wizard are accepted and ignored. Every command without a case, such as
                // Cut, throws.
                case ToolStripCommandEnum.Print: break;
                case ToolStripCommandEnum.Wizard: break;
                default: throw new SwitchException(typeof(ToolStripCommandEnum), command.ToString());
            }
        }

        /// <summary>
        /// Reloads the plan by name. If that fails, the previous configuration, item list and panel
        /// are kept and a message is shown.
        /// </summary>
        private void OnRefresh()
        {
            PlanConfiguration? pc = PlanConfiguration.GetCurrentPlan(planConfiguration.Name);
            if (pc != null)
                planConfiguration = pc;
            else
            {
                MessageBox.Show(Properties.PRIVARARes.WarningPlanReloadFailed, "PRIVARA", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return;
            }

            // Refilled from the new configuration so later commands see the reloaded items and
            // their dependency order.
            orderedItemList.Clear();
            foreach (var item in planConfiguration.GetPlanItemsByDependency())
                orderedItemList.Add(item.Key, item.Value);

            planPanel.Update(planConfiguration);
        }

        /// <summary>
        /// Sets the skip markers for an item and its fallback from their panels' last runs. If the
        /// item succeeded, the fallback and its exclusive successors are marked skipped. If only
        /// the fallback succeeded, the item's exclusive successors are skipped, except the item
        /// itself.
        /// </summary>
        private static void UpdateJobsToSkip(PlanItem item)
        {
            PlanItem? opponent = item.Fallback;
            if (opponent != null)
            {
                if (!item.JobPanel.JobRun.IsError)
                {
                    UpdateJobsToSkip(item, opponent, null);
                    opponent.JobPanel.SetSkip();
                }
                else if (!opponent.JobPanel.JobRun.IsError)
                    UpdateJobsToSkip(opponent, item, item);
            }
        }

        /// <summary>
        /// Marks as skipped every successor of ugly that good does not also lead to, except ignore.
        /// For example, good's set {A, C} and ugly's set {B, C} leave only B marked, since C is
        /// still reached through good.
        /// </summary>
        private static void UpdateJobsToSkip(PlanItem good, PlanItem ugly, PlanItem ignore)
        {
            HashSet<PlanItem> goodSuccessors = good.GetAllSuccessors();
            HashSet<PlanItem> uglySuccessors = ugly.GetAllSuccessors();
            // Removes the shared successors from the set ugly's GetAllSuccessors returned.
            uglySuccessors.ExceptWith(goodSuccessors);
            foreach (PlanItem item in uglySuccessors)
                if (item != ignore)
                    item.JobPanel.SetSkip();
        }

        /// <summary>
        /// Reports the state of the plan from each job's last stored run, without running anything.
        /// Problems are gathered as flags and shown as one message.
        /// </summary>
        private void OnCheck()
        {
            string message = string.Empty;
            Flags flags;
            string inconsistentPredecessors;
            foreach (PlanItem item in orderedItemList.Values)
            {
                // An unknown job stops the check at once; the message names only the first unknown
                // job found.
                if (JobConfiguration.GetCurrentConfiguration(item.JobName) == null)
                {
                    message += string.Format(Properties.PRIVARARes.PlanErrorUnknownJob, item.JobName) + Environment.NewLine;
                    MessageBox.Show(message, "PRIVARA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            flags = new Flags();
            inconsistentPredecessors = "";
            foreach (PlanItem item in orderedItemList.Values)
            {
                JobPanel jobPanel = item.JobPanel;
                JobRun? jobRun = JobRun.GetLastRun(item.JobName);
                // With no stored run, a job that has successors means they ran without it. A
                // fallback only saves the item if the fallback's own last run succeeded.
                if (jobRun == null)
                {
                    if (item.SuccessorList.Count > 0)
                        flags.SetFlags(FlagPreRunMissing);
                    if (item.Fallback == null)
                        flags.SetFlags(FlagRunMissing);
                    else
                    {
                        JobRun? runFallback = JobRun.GetLastRun(item.Fallback.JobName);
                        if (runFallback == null || runFallback.IsError)
                            flags.SetFlags(FlagFallbackError);
                    }
                }
                else if (jobRun.IsError)
                {
                    // An error is reported as a predecessor problem only when no fallback can take
                    // the job's place.
                    flags.SetFlags(FlagRunWithError);
                    if (item.Fallback == null && item.SuccessorList.Count > 0)
                        flags.SetFlags(FlagPreRunWithError);
                }
                else
                {
                    if (jobRun.IsWarning)
                        flags.SetFlags(FlagRunWithWarning);
                    // A successor that started before this job's last run used older input. The
                    // job's name is listed once for each such successor, so it can appear more
                    // than once.
                    foreach (PlanItem successor in item.SuccessorList)
                        if (successor.JobPanel.JobRun != null && successor.JobPanel.JobRun.StartTime < jobRun.StartTime)
                        {
                            flags.SetFlags(FlagPreRunOutdated);
                            if (!string.IsNullOrEmpty(inconsistentPredecessors))
                                inconsistentPredecessors += Environment.NewLine;
                            inconsistentPredecessors += "    " + jobRun.JobName;
                        }
                }
            }

            // message is still empty here, because any content added earlier made the method
            // return.
            if (message == string.Empty && flags.HasNoFlag)
                MessageBox.Show(Properties.PRIVARARes.PlanIsOK, "PRIVARA", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
            {
                if (flags.HasFlags(FlagRunMissing))
                    message += Properties.PRIVARARes.PlanErrorRunMissing + Environment.NewLine;
                if (flags.HasFlags(FlagFallbackError))
                    message += Properties.PRIVARARes.PlanErrorFallbackError + Environment.NewLine;
                if (flags.HasFlags(FlagRunWithError))
                    message += Properties.PRIVARARes.PlanErrorRunWithError + Environment.NewLine;
                if (flags.HasFlags(FlagRunWithWarning))
                    message += Properties.PRIVARARes.PlanErrorRunWithWarning + Environment.NewLine;

                if (flags.HasFlags(FlagPreRunMissing))
                    message += Properties.PRIVARARes.PlanErrorPreRunMissing + Environment.NewLine;
                if (flags.HasFlags(FlagPreRunWithError))
                    message += Properties.PRIVARARes.PlanErrorPreRunWithError + Environment.NewLine;
                if (flags.HasFlags(FlagPreRunOutdated))
                {
                    message += Properties.PRIVARARes.PlanErrorPreRunOutdated + Environment.NewLine;
                    message += inconsistentPredecessors;
                }
                MessageBox.Show(message, "PRIVARA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Queues every job that is not a fallback, in the order of orderedItemList, while the
        /// worker is paused. Fallbacks are run by the worker only when their job fails.
        /// </summary>
        private void OnStartAll()
        {
            try
            {
                if (jobThread.StartBulkOperation())
                {
                    if (PRIVARAGlobalSettings.IsHoliday)
                        if (MessageBox.Show(Properties.PRIVARARes.QuestionStartPlanOnHoliday, "PRIVARA", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                            return;

                    // Items are queued in list order, and the worker takes them first in, first
                    // out, so the list order is the run order.
                    foreach (PlanItem item in orderedItemList.Values)
                    {
                        if (item.FallbackOf == null)
                        {
                            jobThread.Add(item);
                            item.JobPanel.SetPlay();
                        }
                    }
                }
            }
            finally
            {
                // Runs even when the bulk start was refused or the holiday question was declined,
                // so the worker is never left paused.
                jobThread.EndBulkOperation();
            }
        }

        /// <summary>
        /// Re-runs only what is needed. This covers jobs with no run or a failed run, successors
        /// older than their predecessor, and everything downstream of these.
        /// </summary>
        private void OnResume()
        {
            try
            {
                if (jobThread.StartBulkOperation())
                {
                    if (PRIVARAGlobalSettings.IsHoliday)
                        if (MessageBox.Show(Properties.PRIVARARes.QuestionStartPlanOnHoliday, "PRIVARA", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                            return;
                    // Holds job names, so a job is queued at most once however many paths reach
                    // it.
                    HashSet<string> playItems = new HashSet<string>();
                    foreach (PlanItem item in orderedItemList.Values)
                    {
                        JobRun? jobRun = item.JobPanel.JobRun;
                        if ((jobRun == null) || jobRun.IsError)
                            playItems.Add(item.JobName);
                        else
                            foreach (PlanItem successor in item.SuccessorList)
                                if (successor.JobPanel.JobRun != null && successor.JobPanel.JobRun.StartTime < jobRun.StartTime)
                                    playItems.Add(successor.JobName);
                    }

                    // Names added inside this loop are picked up by later iterations. The spread
                    // to successors within one pass depends on successors coming after their
                    // predecessors in orderedItemList. For example, with A before B before C and A
                    // failed: A is queued and adds B, then B is queued and adds C, then C is
                    // queued.
                    foreach (PlanItem item in orderedItemList.Values)
                        if (playItems.Contains(item.JobName))
                        {
                            if (item.FallbackOf == null) // a fallback runs with its job, as in OnStartAll
                            {
                                jobThread.Add(item);
                                item.JobPanel.SetPlay();
                            }
                            // Adding the fallback's name keeps it out of the skip handling in the
                            // next loop.
                            if (item.Fallback != null)
                                playItems.Add(item.Fallback.JobName);
                            foreach (PlanItem successor in item.SuccessorList)
                                playItems.Add(successor.JobName);
                        }

                    // For each job whose fallback is not being replayed, the fallback's last run
                    // decides what happens. If it has no usable run, the job is marked to play.
                    // Otherwise the skip markers are set from the existing runs.
                    foreach (PlanItem item in orderedItemList.Values)
                        if (item.Fallback != null && !playItems.Contains(item.Fallback.JobName))
                        {
                            if ((item.Fallback.JobPanel.JobRun == null) || item.Fallback.JobPanel.JobRun.IsError)
                                item.JobPanel.SetPlay();
                            else
                                UpdateJobsToSkip(item);
                        }
                }
            }
            finally
            {
                jobThread.EndBulkOperation();
            }
        }

        /// <summary>
        /// Opens the plan's configuration in a new tab of the main window. Any exception while
        /// creating or adding it is ignored.
        /// </summary>
        private void OnSettings()
        {
            try
            {
                if (planConfiguration != null)
                {
                    ConfigTabPage configTabPage = new ConfigTabPage(Properties.PRIVARARes.Plan, planConfiguration, true)
                    {
                        Text = Properties.PRIVARARes.Plan
                    };
                    PRIVARAApplication.MainForm.AddTabPage(configTabPage);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Left empty; IsEnabled reports Help as disabled.
        /// </summary>
        private static void OnHelp()
        {
        }
    }
}
