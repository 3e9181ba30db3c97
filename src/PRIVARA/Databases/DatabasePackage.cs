/*
 * Imports and exports configuration packages as ZIP archives of XML documents. OpenAndLoadZip
 * reads an archive and uses its ValidFrom.txt as the global reference date. It then turns each XML
 * entry into a configuration, saves it to the database and afterwards restores the previous
 * reference date. SaveAsZip packs a directory tree and can add a Hash.hex file, while
 * SaveCurrentConfigurations writes the database's present configurations together with a
 * ValidFrom.txt. The Hash.hex written by SaveAsZip and the check in CheckIsPRIVARAPackage depend
 * on the same hash rule and on the same order of XML files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Properties;

using ZipFile = PRIVARA.Core.ZipFile;

namespace PRIVARA.Databases
{
    internal static class DatabasePackage
    {
        internal static void OpenAndLoadZip(Database db, string zipFilename)
        {
            // Kept so the finally block can restore the global reference date, which the import
            // replaces. The finally block also runs on the early returns and after an exception.
            Date topReferenceDate = PRIVARAGlobalSettings.ReferenceDate;
            try
            {
                using (ZipFile zipFile = new ZipFile(zipFilename, ZipArchiveMode.Read))
                {
                    // The result only decides whether loaded configurations are confirmed as
                    // originals; a failed check does not stop the import.
                    bool isPRIVARAPackage = CheckIsPRIVARAPackage(zipFile);
                    List<string> fileList = zipFile.GetFiles();
                    Date validFrom = new Date();
                    // Only the first entry named ValidFrom.txt, in any letter case, is used. If
                    // its text gives a null date, the user is told and nothing is imported.
                    foreach (string file in fileList)
                    {
                        if (string.Equals(file, "ValidFrom.txt", StringComparison.InvariantCultureIgnoreCase))
                        {
                            validFrom = new Date(zipFile.GetFileAsString(file));
                            if (!validFrom.IsNull) break;
                            MessageBox.Show(string.Format(PRIVARARes.InvalidValidFromDate, file, validFrom), "PRIVARA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }
                    // Without a usable ValidFrom.txt the user may choose to import under the
                    // current reference date; any answer but Yes aborts.
                    if (validFrom.IsNull)
                    {
                        DialogResult option = MessageBox.Show(string.Format(PRIVARARes.NoValidFromDate, topReferenceDate), "PRIVARA", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (option != DialogResult.Yes)
                            return;
                    }
                    else
                        PRIVARAGlobalSettings.ReferenceDate = validFrom;

                    // Each .xml entry is loaded in the listed order, while Hash.hex, text and PDF
                    // entries are skipped. A null result means the root element named no known
                    // document type.
                    foreach (string file in fileList)
                    {
                        if (file.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
                        {
                            ConfigurationInfo ci = LoadXml(zipFile.GetFileAsString(file), db);
                            if (isPRIVARAPackage && ci != null)
                                ci.ConfirmAsPRIVARAOriginal(db);
                        }
                    }
                    MessageBox.Show(string.Format(PRIVARARes.ImportDatabasePackageDone, zipFilename), "PRIVARA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one partway through the loop, is only reported;
                // configurations already saved by earlier entries stay in the database.
                PRIVARAApplication.Message(PRIVARARes.ExceptionError, ex);
            }
            finally
            {
                PRIVARAGlobalSettings.ReferenceDate = topReferenceDate;
            }
        }

        /// <summary>
        /// Adds every .xml under path in ordinal sort order, then Hash.hex if requested, then every
        /// .pdf and .txt. The sort fixes both the order in which hashes are written and the order
        /// in which XML entries are added. CheckIsPRIVARAPackage relies on that order when it pairs
        /// hash lines with XML entries.
        /// </summary>
        internal static void SaveAsZip(string zipFilename, string path, bool asPRIVARAPackage)
        {
            List<string> fileList = new List<string>();
            CollectFiles(path, fileList, "*.xml");
            fileList.Sort(StringComparer.Ordinal);
            if (asPRIVARAPackage)
            {
                string hashFilename = Path.Combine(path, "Hash.hex");
                // Hash.hex is created inside path itself, next to the files it describes; only the
                // XML files are hashed.
                CreateHashFile(hashFilename, fileList);
                fileList.Add(hashFilename);
            }
            using (ZipFile zipFile = new ZipFile(zipFilename, ZipArchiveMode.Create) { RootDirectory = path })
            {
                foreach (string filename in fileList)
                    zipFile.AddFile(filename);
                // The list is reused for the unhashed attachments, which are added after Hash.hex.
                fileList.Clear();
                CollectFiles(path, fileList, "*.pdf");
                CollectFiles(path, fileList, "*.txt");
                foreach (string filename in fileList)
                    zipFile.AddFile(filename);
                zipFile.Close();
            }
        }

        /// <summary>
        /// Builds a package from the live configuration rather than from files. It covers the
        /// primary database's tables and each stored configuration of the other handled document
        /// types. An entry goes under Initial/ when the same relative name is in the initial
        /// configuration archive, and under Custom/ otherwise.
        /// </summary>
        internal static void SaveCurrentConfigurations(string zipFilename)
        {
            HashSet<string> initialFileList = GetInitialFileSet();
            using (ZipFile zipFile = new ZipFile(zipFilename, ZipArchiveMode.Create))
            {
                // Every DocumentTypeEnum value needs a case here, because an unhandled value
                // throws SwitchException.
                foreach (DocumentTypeEnum docType in Enum.GetValues<DocumentTypeEnum>())
                {
                    string entryFilename;
                    switch (docType)
                    {
                        case DocumentTypeEnum.ExecuteSQL:
                            // Currently no support for ExecuteSQL.
                            break;

                        case DocumentTypeEnum.PRIVARAGlobalSettings:
                            // Currently no support for PRIVARAGlobalSettings.
                            break;

                        case DocumentTypeEnum.Table:
                            XMLBuilder xml = new XMLBuilder();
                            foreach (TableConfiguration tableConfig in PRIVARAGlobalSettings.PrimaryDatabase.GetTableConfiguration())
                            {
                                // Tables whose names start with BAK_, in any case, are left out.
                                if (tableConfig.Name.StartsWith("BAK_", StringComparison.InvariantCultureIgnoreCase))
                                    continue;

                                // CONFIG_TABLE goes to the folder root as 00_CONFIG_TABLE.xml
                                // instead of into the table subdirectory; the Initial/ or Custom/
                                // prefix is still applied.
                                if (tableConfig.Name.Equals("CONFIG_TABLE", StringComparison.InvariantCultureIgnoreCase))
                                    entryFilename = "00_" + tableConfig.Name + ".xml";
                                else
                                    entryFilename = ConfigurationInfo.GetSubDir(docType) + "/" + tableConfig.Name + ".xml";

                                entryFilename = initialFileList.Contains(entryFilename) ? "Initial/" + entryFilename : "Custom/" + entryFilename;

                                // One builder is reused for all tables, so it is cleared before
                                // each one.
                                xml.Clear();
                                // the stored configuration (content types such as Date), the schema's only where none is stored
                                TableConfiguration.GetCurrentTableConfiguration(PRIVARAGlobalSettings.PrimaryDatabase, tableConfig.Name, TableDifference.RecreateDifference).ToXML(xml);
                                zipFile.AddFile(entryFilename, xml);
                            }
                            break;

                        case DocumentTypeEnum.Calendar:
                        case DocumentTypeEnum.Job:
                        case DocumentTypeEnum.Plan:
                        case DocumentTypeEnum.IRCurve:
                        case DocumentTypeEnum.CurveAssignment:
                        case DocumentTypeEnum.Report:
                            entryFilename = ConfigurationInfo.GetSubDir(docType) + "/";
                            foreach (ConfigurationInfo ci in ConfigurationInfo.GetAvailableConfigurations(docType))
                            {
                                // Configurations whose IsEmpty returns true produce no entry.
                                if (ci.IsEmpty()) continue;
                                entryFilename = ConfigurationInfo.GetSubDir(docType) + "/" + ci.Name + ".xml";
                                if (initialFileList.Contains(entryFilename))
                                    zipFile.AddFile("Initial/" + entryFilename, ci.XML);
                                else
                                    zipFile.AddFile("Custom/" + entryFilename, ci.XML);
                            }
                            break;

                        default:
                            throw new SwitchException(typeof(DocumentTypeEnum), docType.ToString());
                    }
                }
                // Records the current reference date at the archive root, where OpenAndLoadZip
                // looks for it on import.
                zipFile.AddFile("ValidFrom.txt", PRIVARAGlobalSettings.ReferenceDate);
                zipFile.Close();
            }
        }

        /// <summary>
        /// Recurses depth-first: a directory's matching files are appended before those of its
        /// subdirectories, so callers sort afterwards when order matters.
        /// </summary>
        private static void CollectFiles(string currentDir, List<string> fileList, string searchPattern)
        {
            foreach (string file in Directory.GetFiles(currentDir, searchPattern))
                fileList.Add(Path.Combine(currentDir, file));
                
            foreach (string dir in Directory.GetDirectories(currentDir))
                CollectFiles(Path.Combine(currentDir, dir), fileList, searchPattern);
        }

        /// <summary>
        /// Writes one line per file in list order, holding its hash as upper-case hex zero-padded
        /// on the left to 16 digits.
        /// </summary>
        private static void CreateHashFile(string hashFile, List<string> fileList)
        {
            using (FileStream fs = new FileStream(hashFile, FileMode.Create))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    foreach (string filename in fileList)
                    {
                        ulong hash = ComputeHash(filename);
                        sw.WriteLine(hash.ToString("X").PadLeft(16, '0'));
                    }
                    sw.Close();
                }
            }
        }

        private static ulong ComputeHash(string filename)
        {
            return ComputeHash_(File.ReadAllText(filename));
        }

        private static ulong ComputeHash(ZipFile zipFile, string file)
        {
            return ComputeHash_(zipFile.GetFileAsString(file));
        }

        /// <summary>
        /// Starts from a fixed seed and folds in each byte as hash = 5839 * hash + 2543 * byte.
        /// Both the content and the order of the bytes therefore change the result. The text is
        /// encoded as ASCII first, which replaces each non-ASCII character with '?'.
        /// </summary>
        private static ulong ComputeHash_(string content)
        {
            ReadOnlySpan<byte> byteContents = System.Text.Encoding.ASCII.GetBytes(content);
            ulong hash = 12681767109131153406UL;
            for (int i = 0; i < byteContents.Length; i++)
            {
                hash = 5839UL * hash + 2543UL * byteContents[i];
            }
            return hash;
        }

        /// <summary>
        /// Returns false when the archive has no non-empty Hash.hex entry. Otherwise line i of
        /// Hash.hex is compared with the hash of the i-th .xml entry in GetFiles order, and any
        /// mismatch gives false. NumberStyles.HexNumber allows surrounding white space, so a
        /// carriage return left over from splitting on '\n' still parses.
        /// </summary>
        private static bool CheckIsPRIVARAPackage(ZipFile zipFile)
        {
            // Check existence of Hash.hex file (avoid exceptions by old ZIP files).
            string hashfile = zipFile.GetFileAsString("Hash.hex");
            if (string.IsNullOrEmpty(hashfile))
                return false;

            // Verify content of Hash.hex
            string[] hashfiles = hashfile.Split('\n');
            int i = 0;
            foreach (string file in zipFile.GetFiles())
            {
                if (file.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
                {
                    ulong hash = ulong.Parse(hashfiles[i], System.Globalization.NumberStyles.HexNumber);
                    ulong contentHash = ComputeHash(zipFile, file);
                    if (hash != contentHash) 
                        return false;
                    i++;
                }
            }
            return true;
        }

        /// <summary>
        /// The document type comes from the root element name, matched case-sensitively against
        /// DocumentTypeEnum. The matching configuration object then parses the whole text and saves
        /// itself to db. An unknown root is reported and gives null.
        /// </summary>
        private static ConfigurationInfo LoadXml(string xml, Database db)
        {
            string root = XMLFile.Parse(xml).Name;
            if (Enum.TryParse(root, out DocumentTypeEnum docType))
            {
                AbstractConfiguration ac = ConfigurationInfo.GetConfiguration(docType);
                ac.FromXML(xml);
                return ac.SaveToDB(db);
            }

            PRIVARAApplication.Message(string.Format(PRIVARARes.ErrorXMLInvalidDocType,  root));
            return null;
        }

        /// <summary>
        /// Collects the names of the .xml entries in the initial configuration archive. The default
        /// HashSet comparer matches them case-sensitively against the names built in
        /// SaveCurrentConfigurations.
        /// </summary>
        private static HashSet<string> GetInitialFileSet()
        {
            HashSet<string> fileList = new HashSet<string>();
            using (ZipFile zipFile = new ZipFile(PRIVARAApplication.InitialDatabaseConfiguration, ZipArchiveMode.Read))
            {
                foreach (string file in zipFile.GetFiles())
                    if (file.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
                        fileList.Add(file);
                return fileList;
            }
        }
    }
}
