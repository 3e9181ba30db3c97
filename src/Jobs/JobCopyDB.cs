/*
 * Copies the primary database to a target file and can then prune older copies. FromXML reads the
 * target path, the overwrite mode and an optional age tenor. Run adjusts the target name for
 * SQLite, refuses to copy onto one of the database's own files, applies the overwrite mode to an
 * existing target, calls the database's backup, and finally deletes matching files last written
 * before today minus the tenor. Failures come back as exit codes with Message set, except in the
 * pruning step, whose errors are only reported.
 */
using PRIVARA.Core;
using System;
using System.IO;
using System.Xml;
using PRIVARA.Databases;
using PRIVARA.Properties;

namespace PRIVARA.Jobs
{
    /// <summary>
    /// Creates a backup of the underlying database.
    /// </summary>
    /// <remarks>
    /// Xml example:
    /// <Action type="CopyDB" to="./path/to/where/you/want/to/copy/Database.dat" overwrite="Always" delete_tenor="15D"/>
    /// </remarks>
    internal class JobCopyDB : AbstractJob
    {
        private enum OverwriteMode
        {
            Always,
            ModifiedToday,
            Never
        }

        private OverwriteMode overwriteMode;
        private string copyTo;
        /// <summary>
        /// Age limit for pruning old copies; when it IsNull, no pruning happens and ToXML omits
        /// delete_tenor.
        /// </summary>
        private Tenor deleteTenor;

        public JobCopyDB()
        {
            this.deleteTenor = new Tenor();
            this.overwriteMode = OverwriteMode.Never;
            this.copyTo = null;
        }

        public override void FromXML(XmlElement element)
        {
            if (element.Name != "CopyDB") throw new XmlException("CopyDB expected in XML");
            // The overwrite and to attributes are required: a missing one yields a null attribute,
            // and the Value access then throws.
            this.overwriteMode = Parser.ParseEnum<OverwriteMode>(element.Attributes["overwrite"].Value);
            this.copyTo = element.Attributes["to"].Value;
            if (element.HasAttribute("delete_tenor"))
            {
                string tenorAsString = element.Attributes["delete_tenor"].Value;
                this.deleteTenor = Tenor.Parse(tenorAsString);
                // A negative tenor is made positive, so -15D becomes 15D, and subtracting it in
                // DeleteOldFiles moves the cutoff back in time.
                if (this.deleteTenor.Count < 0) this.deleteTenor = new Tenor(-this.deleteTenor.Count, this.deleteTenor.Unit);
            }
        }

        public override void ToXML(XMLBuilder xmlBuilder)
        {
            if (this.deleteTenor.IsNull) xmlBuilder.WriteEmptyTag("CopyDB", "to", this.copyTo, "overwrite", this.overwriteMode.ToString());
            else xmlBuilder.WriteEmptyTag("CopyDB", "to", this.copyTo, "overwrite", this.overwriteMode.ToString(), "delete_tenor", this.deleteTenor.ToString());
        }

        public override int Run()
        {
            try
            {
                this.Message = null;

                if (PRIVARAGlobalSettings.PrimaryDatabase.Type == DatabaseType.SQLite)
                {
                    // If copying a local database, target must end with .sqlite3
                    if (!copyTo.EndsWith(".sqlite3"))
                    {
                        // copyTo itself is changed, so later runs find the suffix already present,
                        // and ToXML writes the extended name.
                        copyTo = $"{copyTo}.sqlite3";
                    }
                }

                // the file has to have the correct extension...
                var src = PRIVARAGlobalSettings.GetFilename(copyTo);

                if (PRIVARAGlobalSettings.PrimaryDatabase.Type == DatabaseType.SQLite)
                {
                    foreach (var f in PRIVARAGlobalSettings.PrimaryDatabase.Files)
                    {
                        // Exact string comparison against each file the SQLite database uses; a
                        // copy onto one of them is rejected before anything is deleted.
                        if (f.Equals(src))
                        {
                            Message = "Copy Database to itself is not possible";
                            return PRIVARAExitCode.INVALID_ARGUMENT;
                        }
                    }
                }

                if (File.Exists(src))
                {
                    switch (this.overwriteMode)
                    {
                        case OverwriteMode.Always:
                            if (!Tools.Delete(src)) return PRIVARAExitCode.FAILED_CREATING_FILE;
                            break;
                        case OverwriteMode.ModifiedToday:
                            // Only a target last written today may be replaced; an older one is
                            // kept and reported through the application message, and the run ends
                            // with FILE_LOCK while Message stays unset.
                            if (new Date(File.GetLastWriteTime(src)) == Date.Today())
                            {
                                if (!Tools.Delete(src)) return PRIVARAExitCode.FAILED_CREATING_FILE;
                            }
                            else
                            {
                                PRIVARAApplication.Message(string.Format(PRIVARARes.FileCannotBeDeleted, src, "overwrite = ModifiedToday"));
                                return PRIVARAExitCode.FILE_LOCK;
                            }
                            break;
                        case OverwriteMode.Never:
                            this.Message = string.Format(PRIVARARes.ErrorFileExists, src);
                            return PRIVARAExitCode.FAILED_CREATING_FILE;
                        default:
                            throw new SwitchException(typeof(OverwriteMode), this.overwriteMode.ToString());
                    }
                }
                // Reached only when the target is absent or was deleted above.
                PRIVARAGlobalSettings.PrimaryDatabase.BackupDatabase(src);
                // Runs only after the backup returned, since any exception above skips it.
                this.DeleteOldFiles();
            }
            catch (Exception e)
            {
                this.Message = e.Message;
                return PRIVARAExitCode.UNEXPECTED;
            }
            return PRIVARAExitCode.OK;
        }

        private void DeleteOldFiles()
        {
            if (this.deleteTenor.IsNull) return;
            try
            {
                // Cutoff date: with delete_tenor 15D, files last written more than 15 days before
                // today are deleted.
                Date d = Date.Today() - this.deleteTenor;
                string pattern = PRIVARAGlobalSettings.GetFilePattern(this.copyTo);
                int count = pattern.Length;
                foreach (string existingFile in Directory.GetFiles(Path.GetDirectoryName(pattern), Path.GetFileName(pattern)))
                {
                    // Keeps only matches whose full path is exactly as long as the pattern, so
                    // names of a different length are left alone even when the directory search
                    // returned them.
                    if (existingFile.Length == count)
                    {
                        var date = new Date(File.GetLastWriteTime(existingFile));
                        if (date < d)
                        {
                            Tools.Delete(existingFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Pruning errors are only reported, so Run still returns OK after a successful
                // backup.
                PRIVARAApplication.Message(e);
            }
        }

        /// <summary>
        /// Counts the '@' characters in s; for example "a@b@" gives 2.
        /// </summary>
        private static int ParamCount(string s)
        {
            int count = 0;
            foreach (char c in s)
            {
                if (c == '@') count++;
            }
            return count;
        }
    }
}
