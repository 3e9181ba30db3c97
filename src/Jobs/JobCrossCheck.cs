/*
 * Implements a two-person confirmation step keyed by a name and the global reference date: a first
 * user confirms, then a second, different user confirms. The state is a single row in
 * AUDIT_CROSS_CHECK holding both users, their times and a hash over those values. ReadStatus loads
 * the row and checks the hash, WriteStatus replaces it, and DeleteStatus removes it. Run needs the
 * main window; it shows ConfirmDialog with buttons chosen from the stored state and updates or
 * deletes the row according to the user's choice. It ends with OK once a second confirmation is
 * stored and with 32 while that confirmation is missing, except when a requested deletion is
 * declined, which returns OK at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.Jobs
{
    /// <summary>
    /// Creates a cross check dependency to other jobs.
    /// </summary>
    /// <remarks>
    /// Xml Example:
    /// <Action type="CrossCheck" name="RateReader"/>
    /// </remarks>
    internal class JobCrossCheck : AbstractJob
    {
        /// <summary>
        /// Key of the check, read from the name attribute; it is used in every query and in the
        /// hash.
        /// </summary>
        private string name;

        public JobCrossCheck()
        {
        }

        public override void FromXML(XmlElement element)
        {
            if (element.Name != "CrossCheck") throw new XmlException("CrossCheck expected in XML");
            this.name = element.Attributes["name"].Value;
        }

        public override int Run()
        {
            this.Message = null;
            // A console run has no window to host the dialog, and ConfirmDialog sizes itself from
            // MainForm, so the check is refused with exit code 2.
            if (PRIVARAApplication.MainForm == null)
            {
                this.Message = PRIVARARes.NoCrossCheckInConsole;
                return 2;
            }
            CrossCheckStatus ccs = this.ReadStatus();
            ConfirmDialog dlg;
            // No stored row, or an empty first user: only confirming is offered.
            if (string.IsNullOrEmpty(ccs.user1))
            {
                dlg = new ConfirmDialog(true, false);
            }
            else if (ccs.hashOK == false)
            {
                this.DeleteStatus();
                ccs = new CrossCheckStatus();
                dlg = new ConfirmDialog(true, false);
            }
            else
            {
                // A first confirmation exists: the same user may not confirm again, but anyone may
                // delete. Example: if A confirmed first, A sees only delete and cancel, while B
                // also sees confirm.
                if (string.IsNullOrEmpty(ccs.user2))
                {
                    dlg = new ConfirmDialog(ccs.user1 != PRIVARAApplication.GetUserName(), true);
                }
                else
                {
                    // Both confirmations exist: only deletion or cancel remain.
                    dlg = new ConfirmDialog(false, true);
                }
            }
            switch (dlg.ShowDialog())
            {
                case DialogResult.Yes:
                    // Fills the first empty slot with the current user and time, then rehashes so
                    // that the stored row checks out on the next ReadStatus.
                    if (string.IsNullOrEmpty(ccs.user1))
                    {
                        ccs.user1 = PRIVARAApplication.GetUserName();
                        ccs.dt1 = DateTime.Now;
                    }
                    else
                    {
                        ccs.user2 = PRIVARAApplication.GetUserName();
                        ccs.dt2 = DateTime.Now;
                    }
                    ccs.ComputeHash(this.name);
                    this.WriteStatus(ccs);
                    break;
                case DialogResult.No:
                    // Deletion asks once more; declining returns OK at once without checking
                    // completeness.
                    if (MessageBox.Show(PRIVARARes.CrossCheckConfirmDelete, PRIVARARes.PleaseConfirm, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        this.DeleteStatus();
                        ccs = new CrossCheckStatus();
                    }
                    else
                    {
                        return PRIVARAExitCode.OK;
                    }
                    break;
            }
            // Cancel and the other two paths end here: OK only with a second user, otherwise 32.
            // Example: A's first confirmation yields 32, and B's later one yields OK.
            if (string.IsNullOrEmpty(ccs.user2))
            {
                this.Message = PRIVARARes.CrossCheckIncomplete;
                return 32;
            }
            return PRIVARAExitCode.OK;
        }

        public override void ToXML(XMLBuilder xmlBuilder)
        {
            xmlBuilder.WriteEmptyTag("CrossCheck", "name", this.name);
        }

        private CrossCheckStatus ReadStatus()
        {
            CrossCheckStatus ccs = new CrossCheckStatus();
            // Reads the row for this name and the global reference date; with no row, the returned
            // status has no users and hashOK is false.
            using (Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand("SELECT DATETIME_1,USERNAME_1,DATETIME_2,USERNAME_2,HASH FROM AUDIT_CROSS_CHECK WHERE NAME=@N and REF_DATE=@D"))
            {
                Parameter prmFileName = command.CreateAndAddParameter(ContentType.Text, "@N");
                prmFileName.Set(this.name);
                Parameter prmDate = command.CreateAndAddParameter(ContentType.Date, "@D");
                prmDate.Set(PRIVARAGlobalSettings.ReferenceDate);
                using (DataReader dtr = command.ExecuteReader())
                {
                    if (dtr.HasRows)
                    {
                        // Only the first row is read; WriteStatus deletes before inserting, so it
                        // keeps one row per name and date.
                        if (dtr.Read())
                        {
                            ccs.dt1 = dtr.GetDateTime(0);
                            ccs.user1 = dtr.GetString(1);
                            ccs.dt2 = dtr.GetDateTime(2);
                            ccs.user2 = dtr.GetString(3);
                            // Recomputes the hash from the fields just read and compares it with
                            // the stored one; ComputeHash uses the second pair only when user2 is
                            // non-empty.
                            ccs.ComputeHash(this.name);
                            ccs.hashOK = ccs.hash == dtr.GetLong(4);
                        }
                    }
                }
            }
            return ccs;
        }

        /// <summary>
        /// Removes the row for this name and reference date; when there is no row, nothing changes.
        /// </summary>
        private void DeleteStatus()
        {
            using (Command commandDelete = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand("DELETE FROM AUDIT_CROSS_CHECK WHERE NAME=@N and REF_DATE=@D"))
            {
                Parameter prmFileName = commandDelete.CreateAndAddParameter(ContentType.Text, "@N");
                prmFileName.Set(this.name);
                Parameter prmDate = commandDelete.CreateAndAddParameter(ContentType.Date, "@D");
                prmDate.Set(PRIVARAGlobalSettings.ReferenceDate);
                commandDelete.ExecuteNonQuery();
            }
        }

        private void WriteStatus(CrossCheckStatus status)
        {
            // Deleting and then inserting keeps a single row per name and date instead of updating
            // in place.
            this.DeleteStatus();
            using (Command commandInsert = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand("INSERT INTO AUDIT_CROSS_CHECK (NAME, REF_DATE, DATETIME_1, USERNAME_1, DATETIME_2, USERNAME_2, HASH) VALUES (@N, @D, @T, @U, @V, @W, @H)"))
            {
                // Parameters are added in the order of the VALUES list, as the trailing index
                // comments mark.
                Parameter prmName = commandInsert.CreateAndAddParameter(ContentType.Text, "@N");//0
                prmName.Set(this.name);
                Parameter prmDate = commandInsert.CreateAndAddParameter(ContentType.Date, "@D");//1
                prmDate.Set(PRIVARAGlobalSettings.ReferenceDate);
                Parameter prmDT1 = commandInsert.CreateAndAddParameter(ContentType.DateTime, "@T");//2
                prmDT1.Set(status.dt1);
                Parameter prmUser1 = commandInsert.CreateAndAddParameter(ContentType.Text, "@U");//3
                prmUser1.Set(status.user1);
                // Without a second user, the second time and name parameters are cleared instead
                // of being set from status.
                if (string.IsNullOrEmpty(status.user2))
                {
                    Parameter prmDT2 = commandInsert.CreateAndAddParameter(ContentType.DateTime, "@V");//4
                    prmDT2.Clear();
                    Parameter prmUser2 = commandInsert.CreateAndAddParameter(ContentType.Text, "@W");//5
                    prmUser2.Clear();
                }
                else
                {
                    Parameter prmDT2 = commandInsert.CreateAndAddParameter(ContentType.DateTime, "@V");//4
                    prmDT2.Set(status.dt2);
                    Parameter prmUser2 = commandInsert.CreateAndAddParameter(ContentType.Text, "@W");//5
                    prmUser2.Set(status.user2);
                }
                Parameter hash = commandInsert.CreateAndAddParameter(ContentType.Hash, "@H");//6
                hash.Set(status.hash);
                commandInsert.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// In-memory copy of one AUDIT_CROSS_CHECK row plus hashOK, which stays false unless
        /// ReadStatus finds a row whose hash matches.
        /// </summary>
        private class CrossCheckStatus
        {
            internal DateTime dt1;
            internal string user1;
            internal DateTime dt2;
            internal string user2;
            internal long hash;
            internal bool hashOK;

            internal CrossCheckStatus()
            {
                this.user1 = this.user2 = null;
            }

            /// <summary>
            /// Hashes the name, the reference date and the first user and time, adding the second
            /// time and user only when user2 is set.
            /// </summary>
            internal void ComputeHash(string name)
            {
                if (string.IsNullOrEmpty(this.user2))
                {
                    this.hash = Hash.GetHash(name, PRIVARAGlobalSettings.ReferenceDate, this.dt1, this.user1);
                }
                else
                {
                    this.hash = Hash.GetHash(name, PRIVARAGlobalSettings.ReferenceDate, this.dt1, this.user1, this.dt2, this.user2);
                }
            }
        }

        /// <summary>
        /// Modal dialog whose confirm and delete buttons exist only when allowed, while cancel is
        /// always present. Each button's DialogResult (Yes, No, Cancel) is what Run switches on.
        /// </summary>
        private class ConfirmDialog : Form
        {
            private readonly BorderLayout borderLayout;
            private readonly BarLayout southPanel;
            private readonly Button confirmButton;
            private readonly Button deleteButton;
            private readonly Button cancelButton;

            internal ConfirmDialog(bool canConfirm, bool canDelete)
            {
                this.Text = PRIVARARes.PleaseConfirm;
                this.Size = new Size(400, 200);
                this.borderLayout = new BorderLayout();
                this.southPanel = new BarLayout(Orientation.Horizontal, ControlAlignment.Center, ControlAlignment.Center)
                {
                    Dock = DockStyle.Fill
                };
                if (canConfirm)
                {
                    this.confirmButton = new Button
                    {
                        Text = PRIVARARes.CrossCheckConfirm,
                        DialogResult = DialogResult.Yes
                    };
                    this.confirmButton.Click += this.OnClick;
                    this.southPanel.Controls.Add(this.confirmButton);
                }
                if (canDelete)
                {
                    this.deleteButton = new Button
                    {
                        Text = PRIVARARes.CrossCheckDelete,
                        DialogResult = DialogResult.No
                    };
                    this.deleteButton.Click += this.OnClick;
                    this.southPanel.Controls.Add(this.deleteButton);
                }
                this.cancelButton = new Button
                {
                    Text = PRIVARARes.CrossCheckCancel,
                    DialogResult = DialogResult.Cancel
                };
                this.cancelButton.Click += this.OnClick;
                TRCGUI.SetUniquePreferredSize(this.confirmButton, this.deleteButton, this.cancelButton);
                this.southPanel.Controls.Add(this.cancelButton);
                // Both size calculations use MainForm, which Run has checked is non-null before
                // creating the dialog.
                this.borderLayout.SetSouth(this.southPanel, this.southPanel.GetPreferredSize(PRIVARAApplication.MainForm.Size).Height, true);
                // Widens the window so that the whole button bar fits: Width minus
                // ClientSize.Width is the border, so with Width 400, ClientSize.Width 384 and a
                // bar 450 wide, the new Width is 466.
                this.Width = Math.Max(this.Width, this.southPanel.GetPreferredSize(PRIVARAApplication.MainForm.Size).Width + this.Width - this.ClientSize.Width);   // all buttons in sight
                this.borderLayout.SetCenter(new CenterPanel());
                this.Controls.Add(this.borderLayout);
                this.SetStyle(ControlStyles.ResizeRedraw, true);
            }

            /// <summary>
            /// Copies the clicked button's result onto the form and hides it, which ends ShowDialog
            /// with that result.
            /// </summary>
            private void OnClick(object sender, EventArgs e)
            {
                Button bt = sender as Button;
                if (bt != null)
                {
                    this.DialogResult = bt.DialogResult;
                    this.Hide();
                }
            }

            /// <summary>
            /// Fills the centre with the question icon on the left and the prompt text word-wrapped
            /// in the remaining width, both vertically centred and repainted on resize.
            /// </summary>
            private class CenterPanel : Panel
            {
                private static readonly Bitmap bitmap = SystemIcons.Question.ToBitmap();
                private const int MARGIN = 3;

                internal CenterPanel()
                {
                    this.Dock = DockStyle.Fill;
                    this.Text = PRIVARARes.CrossCheckQuestion;
                    this.SetStyle(ControlStyles.ResizeRedraw, true);

                }

                protected override void OnPaint(PaintEventArgs eventArgs)
                {
                    base.OnPaint(eventArgs);

                    var g = eventArgs.Graphics;
                    int x = MARGIN;
                    // Centres the icon vertically but never above the top margin: a 100-pixel
                    // panel and a 32-pixel icon give y = 34 + 3 = 37.
                    int y = Math.Max(0, (this.Height - bitmap.Height) / 2) + MARGIN;
                    g.DrawImage(bitmap, x, y);
                    x += bitmap.Width + MARGIN;
                    // The text may use only the width to the right of the icon, and its measured
                    // height is used to centre it vertically.
                    Size sz = TextRenderer.MeasureText(this.Text, this.Font, new Size(this.Width - x, this.Height), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                    int yOffset = sz.Height;
                    y = (this.Height - yOffset) / 2 + MARGIN;
                    Rectangle rect = new Rectangle(x, y, sz.Width, sz.Height);
                    TextRenderer.DrawText(g, this.Text, this.Font, rect, this.ForeColor, TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                }
            }
        }
    }
}
