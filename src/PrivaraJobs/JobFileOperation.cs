/*
 * Runs one file job (copy, move, download, delete or a format conversion) described by a
 * FileOperation XML element whose single child element is named after the operation. FromXML fills
 * the operation, conversion and source and destination fields, and ToXML writes them back in the
 * same shape. Run sends control to one private worker per operation and turns any exception into
 * Message plus a Failure result. Copy, Move, Delete and Convert resolve the source through
 * GetInputFiles, which can show a dialog on the main form's thread, and GetOutputFiles then pairs
 * each input with a destination path by index.
 */
namespace PRIVARA.Jobs;

using PRIVARA.Core;
using System;
using System.Collections.Generic;
using System.Xml;
using PRIVARA.Databases;
using System.IO;

/// Implementation of a job
internal class JobFileOperation : AbstractJob
{
    /// <summary>
    /// Member names double as the child element names read by Enum.Parse and written by ToXML, so
    /// renaming one changes the stored XML format.
    /// </summary>
    internal enum OperationEnum { None, Copy, Move, Download, Delete, Convert, }
    /// <summary>
    /// Names are stored in the Convert element's method attribute and parsed back by name, so they
    /// are part of the XML format as well.
    /// </summary>
    internal enum ConversionEnum
    {
        None,
        /// Specification: file, to
        VRControlPivot,
        /// Only in Future: GenoSave
        GenoSave,
    }
    /// <summary>
    /// Stays None until FromXML reads a child element; None makes ToXML write nothing and Run
    /// return a warning instead of doing work.
    /// </summary>
    private OperationEnum operation;
    private ConversionEnum conversion;
    /// <summary>
    /// Source as read from the XML: a file, directory or wildcard pattern for file operations, a
    /// URL for Download; it is resolved through PRIVARAGlobalSettings before use.
    /// </summary>
    private string fromSpecification;
    /// <summary>
    /// Destination file or directory, resolved the same way; Delete never reads it.
    /// </summary>
    private string toSpecification;
    /// <summary>
    /// When true, GetInputFiles shows a dialog for a missing source instead of returning no files.
    /// </summary>
    private bool userDialog;
    internal JobFileOperation()
    {
    }

    /// <summary>
    /// An operation of None writes no element at all, so an unconfigured job disappears from the
    /// output. In every other case the attribute names match the ones FromXML reads; for example,
    /// Copy is written as a FileOperation element holding an empty Copy element with filespec and
    /// to attributes.
    /// </summary>
    public override void ToXML(XMLBuilder xmlBuilder)
    {
        IndexedList<string, string> args = [];
        switch (operation)
        {
        case OperationEnum.None:
            return;
        case OperationEnum.Copy:
            args.Add("filespec", fromSpecification);
            args.Add("to", toSpecification);
            break;
        case OperationEnum.Move:
            args.Add("filespec", fromSpecification);
            args.Add("to", toSpecification);
            break;
        case OperationEnum.Download:
            args.Add("url", fromSpecification);
            args.Add("to", toSpecification);
            break;
        case OperationEnum.Delete:
            args.Add("filespec", fromSpecification);
            break;
        case OperationEnum.Convert:
            args.Add("file", fromSpecification);
            args.Add("to", toSpecification);
            args.Add("method", conversion.ToString());
            break;
        default:
            throw new SwitchException(typeof(OperationEnum), operation.ToString());
        }
        // The attribute is written only when set; on reading, a missing attribute leaves
        // userDialog false.
        if (userDialog)
        {
            xmlBuilder.WriteStartTag("FileOperation", "userdialog", bool.TrueString);
        }
        else
        {
            xmlBuilder.WriteStartTag("FileOperation");
        }
        xmlBuilder.WriteEmptyTag(operation.ToString(), args);
        xmlBuilder.WriteCloseTag();
    }

    /// <summary>
    /// Resets every field first so that a reused instance keeps nothing from an earlier load. Every
    /// case returns, so only the first child element counts and later ones are ignored. With no
    /// children the operation stays None. A child whose name is not an OperationEnum member makes
    /// Enum.Parse throw.
    /// </summary>
    public override void FromXML(XmlElement element)
    {
        operation = OperationEnum.None;
        conversion = ConversionEnum.None;
        fromSpecification = string.Empty;
        toSpecification = string.Empty;
        // TryParse leaves userDialog false when the attribute is missing or is not a boolean
        // string.
        bool.TryParse(element.GetAttribute("userdialog"), out userDialog);
        foreach (XmlElement subElement in element.ChildNodes)
        {
            operation = Enum.Parse<OperationEnum>(subElement.Name);
            switch (operation)
            {
            case OperationEnum.None:
                return;
            case OperationEnum.Copy:
                fromSpecification = subElement.GetAttribute("filespec").Trim();
                toSpecification = subElement.GetAttribute("to").Trim();
                return;
            case OperationEnum.Move:
                fromSpecification = subElement.GetAttribute("filespec").Trim();
                toSpecification = subElement.GetAttribute("to").Trim();
                return;
            case OperationEnum.Download:
                fromSpecification = subElement.GetAttribute("url").Trim();
                toSpecification = subElement.GetAttribute("to").Trim();
                return;
            case OperationEnum.Delete:
                fromSpecification = subElement.GetAttribute("filespec").Trim();
                return;
            case OperationEnum.Convert:
                fromSpecification = subElement.GetAttribute("file").Trim();
                toSpecification = subElement.GetAttribute("to").Trim();
                // Enum.Parse throws when the method attribute is missing or names no
                // ConversionEnum member.
                conversion = Enum.Parse<ConversionEnum>(subElement.GetAttribute("method"));
                return;
            default:
                throw new SwitchException(typeof(OperationEnum), operation.ToString());
            }
        }
    }

    /// <summary>
    /// Clears Message and then runs the worker for the loaded operation; None returns 42 with a
    /// warning in Message rather than a ResultCodes value. Workers signal invalid input by throwing
    /// ArgumentException, and this catch reports that, like any other exception, as Failure with
    /// the exception text in Message.
    /// </summary>
    public override int Run()
    {
        try
        {
            Message = null;
            switch (operation)
            {
            case OperationEnum.None:
                Message = Properties.PRIVARARes.WarningNoFileOperation;
                return 42;
            case OperationEnum.Copy:
                return Copy();
            case OperationEnum.Move:
                return Move();
            case OperationEnum.Download:
                return Download();
            case OperationEnum.Delete:
                return Delete();
            case OperationEnum.Convert:
                return Convert();
            default:
                throw new SwitchException(typeof(OperationEnum), operation.ToString());
            }
        }
        catch (Exception e)
        {
            Message = e.Message;
            return (int)ResultCodes.Failure;
        }
    }
    /// <summary>
    /// Pairs each resolved input with the output at the same index and overwrites existing targets.
    /// An empty input list throws, so Run reports Failure with a not-found message naming the
    /// unresolved specification.
    /// </summary>
    private int Copy()
    {
        string[] fromFiles = GetInputFiles();
        // GetOutputFiles returns null for an empty input list; the array is only indexed when
        // inputs exist.
        string[] toFiles = GetOutputFiles(fromFiles);

        if (fromFiles.Length > 0)
        {
            for (int i = 0; i < fromFiles.Length; i++)
            {
                File.Copy(fromFiles[i], toFiles[i], overwrite: true);
            }
        }
        else
        {
            throw new ArgumentException(string.Format(Properties.PRIVARARes.ErrorFileNotFound, fromSpecification));
        }

        return (int)ResultCodes.Completed;
    }
    /// <summary>
    /// Same pairing and empty-input rule as Copy, but File.Move with overwrite replaces an existing
    /// destination and removes the source.
    /// </summary>
    private int Move()
    {
        string[] fromFiles = GetInputFiles();
        string[] toFiles = GetOutputFiles(fromFiles);

        if (fromFiles.Length > 0)
        {
            for (int i = 0; i < fromFiles.Length; i++)
            {
                File.Move(fromFiles[i], toFiles[i], overwrite: true);
            }
        }
        else
        {
            throw new ArgumentException(string.Format(Properties.PRIVARARes.ErrorFileNotFound, fromSpecification));
        }

        return (int)ResultCodes.Completed;
    }

    /// <summary>
    /// Deletes every resolved input; unlike Copy and Move, an empty list is not an error and still
    /// returns Completed.
    /// </summary>
    private int Delete()
    {
        string[] targetFiles = GetInputFiles();
        foreach (var targetFile in targetFiles)
        {
            File.Delete(targetFile);
        }
        return (int)ResultCodes.Completed;
    }

    /// <summary>
    /// Resolves the URL and target file name through PRIVARAGlobalSettings and hands both to
    /// Downloader. Exceptions are caught here and not in Run, so a failed download returns Aborted
    /// rather than Failure, with the error text in Message.
    /// </summary>
    private int Download()
    {
        try
        {
            string to = PRIVARAGlobalSettings.GetFilename(toSpecification);
            Downloader.DownloadFile(PRIVARAGlobalSettings.GetURL(fromSpecification), to);
            return (int)ResultCodes.Completed;
        }
        catch (Exception e)
        {
            Message = e.Message;
        }
        return (int)ResultCodes.Aborted;
    }
    /// <summary>
    /// Checks each pair just before converting it: the source must be non-empty and exist, the
    /// destination must be non-empty, and the two paths must differ ignoring case so the output
    /// never replaces the file being read. Because the checks run per pair, earlier pairs may
    /// already be converted when a later pair throws. ConversionEnum.None passes the checks and
    /// writes nothing.
    /// </summary>
    private int Convert()
    {
        string[] fromFiles = GetInputFiles();
        string[] toFiles = GetOutputFiles(fromFiles);
        if (fromFiles == null || fromFiles.Length == 0)
        {
            throw new ArgumentException(Properties.PRIVARARes.WarningNoFileSourceSpecified);
        }
        for (int i = 0; i < fromFiles.Length; i++)
        {
            if (string.IsNullOrEmpty(fromFiles[i]))
            {
                throw new ArgumentException(Properties.PRIVARARes.WarningNoFileSourceSpecified);
            }
            if (!File.Exists(fromFiles[i]))
            {
                throw new ArgumentException(string.Format(Properties.PRIVARARes.ErrorFileNotFound, fromFiles[i]));
            }
            if (string.IsNullOrEmpty(toFiles[i]))
            {
                throw new ArgumentException(Properties.PRIVARARes.ErrorInvalidFileDestinationSpecified);
            }
            if (string.Equals(fromFiles[i], toFiles[i], StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ArgumentException("Invalid input (two different file names expected) in Convert!");
            }

            switch (conversion)
            {
            case ConversionEnum.None:
                break;
            case ConversionEnum.VRControlPivot:
                ConvertVRControlPivot(fromFiles[i], toFiles[i]);
                break;
            case ConversionEnum.GenoSave:
                ConvertGenoSave(fromFiles[i], toFiles[i]);
                break;
            default:
                throw new SwitchException(typeof(ConversionEnum), conversion.ToString());
            }

        }
        return (int)ResultCodes.Completed;
    }
    /// <summary>
    /// Returns the concrete files a specification names. A spec containing ? or * is split into
    /// folder and pattern for Directory.GetFiles; for example, data\*.csv lists the matching files
    /// directly inside data, without subfolders. An existing directory yields its top-level files,
    /// an existing file yields itself, and anything else yields an empty result unless userDialog
    /// is set.
    /// </summary>
    private string[] GetInputFiles()
    {
        if (string.IsNullOrEmpty(fromSpecification))
        {
            throw new ArgumentException(Properties.PRIVARARes.WarningNoFileSourceSpecified);
        }
        string filespec = PRIVARAGlobalSettings.GetFilename(fromSpecification);
        if (filespec.Contains('?') || filespec.Contains('*'))
        {
            string path = Path.GetDirectoryName(filespec);
            string name = Path.GetFileName(filespec);
            return Directory.GetFiles(path, name);
        }
        else
        {
            // File.Exists is false for directories, so both checks are needed before
            // GetAttributes, which would throw for a path that does not exist.
            if (File.Exists(filespec) || Directory.Exists(filespec))
            {
                FileAttributes attributes = File.GetAttributes(filespec);
                if (attributes.HasFlag(FileAttributes.Directory))
                {
                    return Directory.GetFiles(filespec);
                }
                else
                {
                    return [filespec];
                }
            }
            else
            {
                if (userDialog)
                {
                    // The dialog has to run on the UI thread, so it is queued on the main form,
                    // and EndInvoke blocks until it finishes. The lambda writes its outcome back
                    // into the captured filespec, which is read after EndInvoke.
                    var result = PRIVARAApplication.MainForm.BeginInvoke(() =>
                    {
                        try
                        {
                            PRIVARAForms.RetrieveFileDialog dialog = new PRIVARAForms.RetrieveFileDialog(filespec);
                            switch (dialog.ShowDialog())
                            {
                            // The dialog performs its own action; filespec keeps the original
                            // path, which is then returned as the single input.
                            case PRIVARAForms.RetrieveFileDialog.ResultEnum.FileAction:
                                dialog.PerformFileAction();
                                break;
                            case PRIVARAForms.RetrieveFileDialog.ResultEnum.OpenOnly:
                                // cancel this action but open new file based on search result
                                filespec = dialog.Filename;
                                // The user-picked file replaces the source, and Message records
                                // the substitution.
                                this.Message = "Alternative file " + filespec + " selected for file operation " +
                                               this.operation.ToString();
                                break;
                            case PRIVARAForms.RetrieveFileDialog.ResultEnum.Abort:
                                // Abort empties filespec, so the method returns no files.
                                filespec = string.Empty;
                                break;
                            default:
                                throw new SwitchException(typeof(PRIVARAForms.RetrieveFileDialog.ResultEnum), dialog.Result.ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            this.Message = e.Message;
                            // A null filespec also produces an empty result, while the exception
                            // text is kept in Message.
                            filespec = null;
                        }
                    });
                    PRIVARAApplication.MainForm.EndInvoke(result);
                    // An empty result makes Copy and Move throw file-not-found, while Delete
                    // completes with nothing deleted.
                    if (string.IsNullOrEmpty(filespec))
                    {
                        return [];
                    }
                    else
                    {
                        return [filespec];
                    }
                }
                else
                {
                    return [];
                }
            }
        }

    }
    /// <summary>
    /// Maps inputs to destinations by index. For one input, an existing directory destination gets
    /// the input's file name appended; any other destination is used as the file path even if it
    /// does not exist yet. For several inputs the destination must be an existing directory,
    /// otherwise this throws; for example, a.csv and b.csv with destination out become out\a.csv
    /// and out\b.csv.
    /// </summary>
    private string[] GetOutputFiles(string[] inputFiles)
    {
        if (inputFiles == null || inputFiles.Length == 0)
        {
            return null;
        }
        string outputSpecification = PRIVARAGlobalSettings.GetFilename(toSpecification);
        if (inputFiles.Length == 1)
        {
            if (File.Exists(outputSpecification) || Directory.Exists(outputSpecification))
            {
                FileAttributes attributes = File.GetAttributes(outputSpecification);
                if (attributes.HasFlag(FileAttributes.Directory))
                {
                    outputSpecification = Path.Combine(outputSpecification, Path.GetFileName(inputFiles[0]));
                }
                // else return as it is
            }
            return [outputSpecification];
        }
        else
        {
            if (Directory.Exists(outputSpecification) && File.GetAttributes(outputSpecification).HasFlag(FileAttributes.Directory))
            {
                string[] result = new string[inputFiles.Length];
                for (int i = 0; i < inputFiles.Length; i++)
                {
                    result[i] = Path.Combine(outputSpecification, Path.GetFileName(inputFiles[i]));
                }
                return result;
            }
            else
            {
                throw new ArgumentException(Properties.PRIVARARes.ErrorInvalidFileDestinationSpecified);
            }
        }
    }
    /// <summary>
    /// Reads a delimited text export in two passes. The first pass counts lines starting with
    /// ***TABLE*** and takes the separator from the last such line that has exactly one character
    /// after the marker, with semicolon as the default. The second pass skips to the last marker,
    /// so only the final table is converted. That table's first line supplies the headers and its
    /// second line supplies the control column names.
    /// </summary>
    private static void ConvertVRControlPivot(string inputFile, string outputFile)
    {
        StreamReader reader = new StreamReader(new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read));

        int tableCount = 0;
        char separator = ';';
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.StartsWith("***TABLE***"))
            {
                tableCount++;
                if (line.Length == "***TABLE***".Length + 1)
                {
                    separator = line["***TABLE***".Length];
                }
            }
        }
        // Rewinding needs DiscardBufferedData because the reader has already buffered text past
        // the new position. A stream that cannot seek is reopened instead.
        if (reader.BaseStream.CanSeek)
        {
            reader.BaseStream.Position = 0;
            reader.DiscardBufferedData();
        }
        else
        {
            reader.Close();
            reader = new StreamReader(new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read));
        }
        // Counts the markers back down so the loop stops just after the last one.
        do
        {
            line = reader.ReadLine();
            if (line == null)
            {
                break;
            }
            else if (line.StartsWith("***TABLE***"))
            {
                tableCount--;
                if (tableCount == 0)
                {
                    break;
                }
            }
        } while (true);
        line = reader.ReadLine();
        string[] headers = line.Split(separator);
        line = reader.ReadLine();
        string[] addons = line.Split(separator);
        List<int> controlIndizes = [];
        List<int> addonIndizes = [];
        // A column with a blank header and a non-blank second-row entry is a control column copied
        // to the output. A column with a non-blank header is a pivot candidate. Columns blank in
        // both rows are dropped. For example, headers ;;A;B with second row Id;Name;; give control
        // columns 0 and 1 and candidates 2 and 3.
        for (int i = 0; i < addons.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(headers[i]))
            {
                if (!string.IsNullOrWhiteSpace(addons[i]))
                {
                    controlIndizes.Add(i);
                }
            }
            else
            {
                addonIndizes.Add(i);
            }
        }
        // The output row holds the control columns followed by one PIVOT column, and this array is
        // reused for every data row.
        string[] outputFields = new string[controlIndizes.Count + 1];
        for (int i = 0; i < controlIndizes.Count; i++)
        {
            outputFields[i] = addons[controlIndizes[i]];
        }
        outputFields[controlIndizes.Count] = "PIVOT";


        // The output is written with the same separator that was detected in the input.
        CSVFile outputFile2 = new CSVFile(outputFile, FileMode.Create) { Separator = separator };

        outputFile2.WriteLine(outputFields);
        // Rows whose field count differs from the second header row are skipped. Each kept row
        // copies its control fields and sets PIVOT to the header of the first candidate column, in
        // column order, that holds a non-blank value, or to empty if there is none. With the
        // headers above, the row 7;X;;1 becomes 7;X;B.
        while ((line = reader.ReadLine()) != null)
        {
            string[] fields = line.Split(separator);
            if (fields.Length == addons.Length)
            {
                for (int i = 0; i < controlIndizes.Count; i++)
                {
                    outputFields[i] = fields[controlIndizes[i]];
                }
                outputFields[controlIndizes.Count] = "";
                foreach (int j in addonIndizes)
                {
                    if (!string.IsNullOrWhiteSpace(fields[j]))
                    {
                        outputFields[controlIndizes.Count] = headers[j];
                        break;
                    }
                }
                outputFile2.WriteLine(outputFields);
            }
        }
        reader.Close();
        outputFile2.Close();
    }

    private static void ConvertGenoSave(string inputFile, string outputFile)
    {

        throw new NotImplementedException("Sorry, GenoSave is not supported yet!");
    }
}
