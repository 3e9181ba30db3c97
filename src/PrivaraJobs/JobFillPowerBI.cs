/*
 * Loads a report configuration, or the default trade report when none is named, and writes its
 * data rows into the POWER_BI_ONE_DATE table. With history set, it also stores them for the
 * reference date in POWER_BI_ALL_DATES. Before writing, CheckTable adds any report column a table
 * lacks, rebuilds the table and saves its configuration. The one-date table is fully replaced on
 * every run. The all-dates table keeps other dates and only has the reference date's rows replaced
 * by a copy of the one-date table, so the one-date export has to run first.
 */
namespace PRIVARA.Jobs;

using PRIVARA.Config;
using PRIVARA.Core;
using System.Xml;
using PRIVARA.Reporting;
using PRIVARA.Databases;
using System.Text;
using System.Collections.Generic;
using System;
using PRIVARA;

/// Implementation of a job
[Obsolete("Was used as an approach to provide data to an external tool. Will be enabled if there is some customer for it")]
internal class JobFillPowerBI : AbstractJob
{
    private string? report;
    private bool history;
    /// <summary>
    /// Keys written as an empty string instead of null content when an item has no value for them
    /// in InsertData.
    /// </summary>
    private static readonly HashSet<Key> primaryKeySet;
    static JobFillPowerBI()
    {
        primaryKeySet = new HashSet<Key>();
        primaryKeySet.Add(Key.New("DATE"));
        primaryKeySet.Add(Key.New("SYSTEM_ID"));
        primaryKeySet.Add(Key.New("FUND_ID"));
        primaryKeySet.Add(Key.New("PORTFOLIO_ID"));
        primaryKeySet.Add(Key.New("ASSET_ID"));
        primaryKeySet.Add(Key.New("TRADE_ID"));
    }
    public JobFillPowerBI()
    {
        report = null;
        history = false;
    }

    /// <summary>
    /// Accepts only a FillPowerBI element. A missing report attribute yields an empty string, which
    /// Run treats as no report, and history stays false unless its attribute parses as true.
    /// </summary>
    public override void FromXML(XmlElement element)
    {
        if (element.Name != "FillPowerBI")
        {
            throw new XmlException("FillPowerBI expected in XML");
        }
        report = element.GetAttribute("report");
        bool.TryParse(element.GetAttribute("history"), out history);
    }
    /// <summary>
    /// Writes each attribute only when it differs from the constructor default, and the result
    /// reads back through FromXML to the same state.
    /// </summary>
    public override void ToXML(XMLBuilder xmlBuilder)
    {
        IndexedList<string, string> args = [];
        if (!string.IsNullOrEmpty(report))
        {
            args.Add("report", report);
        }
        if (history)
        {
            args.Add("history", history.ToString());
        }
        xmlBuilder.WriteEmptyTag("FillPowerBI", args);
    }
    /// <summary>
    /// A report name with no current configuration returns Aborted with the name in Message. A
    /// report with no items returns 32 with a no-data message. Any exception becomes Failure with
    /// its text in Message.
    /// </summary>
    public override int Run()
    {
        try
        {
            Message = null;
            ReportConfiguration report;
            if (string.IsNullOrEmpty(this.report))
            {
                report = ReportConfiguration.DefaultTradeReport();
            }
            else
            {
                ConfigurationInfo? info = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Report, this.report);
                if (info == null)
                {
                    Message = Properties.PRIVARARes.ConfigMissing + " (" + this.report + ")";
                    return (int)ResultCodes.Aborted;
                }
                report = new ReportConfiguration();
                report.FromXML(info.XML);
            }
            ReportData data = report.ProvideData();

            if (data == null || data.ItemList.Count == 0)
            {
                Message = Properties.PRIVARARes.NoDataToExport;
                return 32;
            }
            else
            {
                // The one-date table is filled first because the history export copies its
                // contents.
                ExportPowerBI(data, allDateTable: false);
                if (history)
                {
                    ExportPowerBI(data, allDateTable: true);
                }
                return (int)ResultCodes.Completed;
            }
        }
        catch (Exception e)
        {
            Message = e.Message;
            return (int)ResultCodes.Failure;
        }
    }

    /// <summary>
    /// For the all-dates table, the reference date's rows are deleted first, so a rerun for the
    /// same date replaces that date's history instead of duplicating it. The one-date table is
    /// emptied completely and refilled from the report data.
    /// </summary>
    private static void ExportPowerBI(ReportData data, bool allDateTable)
    {
        Database db = PRIVARAGlobalSettings.PrimaryDatabase;
        if (allDateTable)
        {
            CheckTable(db, "POWER_BI_ALL_DATES", data);
            using (Command delete = db.CreateCommand("DELETE FROM " + "POWER_BI_ALL_DATES" + " WHERE DATE=@D"))
            {
                delete.CreateAndAddParameter(ContentType.Date, "@D").Set(PRIVARAGlobalSettings.ReferenceDate);
                delete.ExecuteNonQuery();

                db.CopyFullTableContent("POWER_BI_ONE_DATE", "POWER_BI_ALL_DATES");
            }
        }
        else
        {
            CheckTable(db, "POWER_BI_ONE_DATE", data);
            using (Command delete = db.CreateCommand("DELETE FROM POWER_BI_ONE_DATE"))
            {
                delete.ExecuteNonQuery();

                InsertData(db, "POWER_BI_ONE_DATE", data);
            }
        }
    }
    /// <summary>
    /// The table configuration must exist and contain a DATE column, since InsertData always writes
    /// [DATE]. Report keys with no matching column are added as nullable columns of the report's
    /// content type. The table is then rebuilt, and its configuration is saved and confirmed so the
    /// stored definition matches the new table.
    /// </summary>
    private static void CheckTable(Database db, string tableName, ReportData data)
    {
        Key dateKey = Key.New("DATE");

        TableConfiguration? tableConfiguration = db.GetTableConfiguration(tableName);
        if (tableConfiguration == null)
        {
            throw new ArgumentException(string.Format(Properties.PRIVARARes.ErrorInvalidTableName, tableName));
        }
        KeyContainer keySet = new KeyContainer();
        foreach (var ct in tableConfiguration.Columns)
        {
            keySet.Add(ct.ColumnID);
        }
        if (!keySet.Contains(dateKey))
        {
            throw new ArgumentException(string.Format(Properties.PRIVARARes.ErrorColumnNotFound, dateKey.ToString(), tableName));
        }
        List<ColumnDefinition> missing = [];
        foreach (var key in data.KeyList)
        {
            if (!keySet.Contains(key))
            {
                missing.Add(new ColumnDefinition(key.ToString(), data.GetContentType(key), nullable: true, defaultValue: null));
            }
        }
        if (missing.Count > 0)
        {
            foreach (var ct in missing)
            {
                tableConfiguration.AddColumn(ct);
            }
            db.RebuildTable(tableConfiguration);
            ConfigurationInfo info = new ConfigurationInfo(DocumentTypeEnum.Table);
            XMLBuilder xmlBuilder = new XMLBuilder();
            tableConfiguration.ToXML(xmlBuilder);
            info.XML = xmlBuilder.ToString();
            info.Name = tableName;
            info.RevokeConfirmation();
            info.Save(db);
            info.ConfirmAsPRIVARAOriginal(db);
        }
    }

    private static void InsertData(Database db, string tableName, ReportData data)
    {
        StringBuilder query = new StringBuilder();
        List<Tuple<Key, int, bool>> indices = new List<Tuple<Key, int, bool>>();
        foreach (var key in data.KeyList)
        {
            // Each tuple holds the key, its index in the item rows, and whether it is in
            // primaryKeySet.
            indices.Add(new Tuple<Key, int, bool>(key, data.GetDataIndex(key), primaryKeySet.Contains(key)));
        }
        Parameter[] parameters = new Parameter[indices.Count];

        query.Append("INSERT INTO ").Append(tableName).Append(" ( [DATE]");
        for (int i = 0; i < indices.Count; i++)
        {
            query.Append(',');
            query.Append('[');
            query.Append(indices[i].Item1.ToString());
            query.Append(']');
        }
        query.Append(") VALUES (@D");
        for (int i = 0; i < indices.Count; i++)
        {
            query.Append(",@P" + i);
        }
        query.Append(')');

        try
        {
            db.BeginTransaction();
            using (Command insert = db.CreateCommand(query))
            {
                insert.CreateAndAddParameter(ContentType.Date, "@D").Set(PRIVARAGlobalSettings.ReferenceDate);
                for (int i = 0; i < indices.Count; i++)
                {
                    Key key = indices[i].Item1;
                    parameters[i] = insert.CreateAndAddParameter(data.GetContentType(key), "@P" + i);
                }
                foreach (var item in data.ItemList)
                {
                    for (int i = 0; i < indices.Count; i++)
                    {
                        // Keys in primaryKeySet get an empty string when the item has no content
                        // for them; other keys pass the possibly null content straight through.
                        if (indices[i].Item3)
                        {
                            IContent? content = item[indices[i].Item2];
                            if (content == null)
                            {
                                parameters[i].Set(string.Empty);
                            }
                            else
                            {
                                parameters[i].SetContent(content);
                            }
                        }
                        else
                        {
                            parameters[i].SetContent(item[indices[i].Item2]);
                        }
                    }
                    insert.ExecuteNonQuery();
                }
                db.Commit();
            }
        }
        catch (Exception)
        {
            db.Rollback();
            throw;
        }
    }

}
