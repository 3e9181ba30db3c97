/*
 * Holds a named, ordered list of jobs read from a Job XML element and writes it back. FromXML
 * clears the list, checks the root name and hands each child element to JobManager.Create, keeping
 * the children's order; ToXML writes the jobs back in that same order. The static helpers load
 * stored configurations of document type Job: GetCurrentConfiguration loads one by name, and
 * GetAvailableJobs loads every non-empty one and leaves out any that fail to parse.
 */
using System.Xml;

using PRIVARA.Core;
using PRIVARA.Jobs;
using PRIVARA.Properties;

namespace PRIVARA.Config;

/// <summary>
/// A job configuration whose only content is its name and the ordered JobList; the DTD below
/// declares which job elements and attributes its XML may hold.
/// </summary>
internal class JobConfiguration : AbstractConfiguration
{
    // The jobs are run in the order of the XML, each one is an AbstractJob created by the JobManager
    private const string DocumentTypeDefinition = @"<!DOCTYPE Job [
            <!ELEMENT Job (Import|Export|FileOperation|CopyDB|CrossCheck|DataCheck|Bootstrapping|Transaction|SQL|OptimizeDB|TradeFallback|RemoveDuplicates)*>
            <!ATTLIST Job name CDATA #REQUIRED>

            <!ELEMENT Import ((Zip|Excel|CSV|XML|Query), IntoTable)>
            <!ATTLIST Import userdialog (True|False) ""False"">

            <!ELEMENT Export ((Table|Report|Query), (Excel|CSV))>
            <!ELEMENT Table EMPTY>
            <!ATTLIST Table name CDATA #REQUIRED>
            <!ELEMENT Report EMPTY>
            <!ATTLIST Report name CDATA #REQUIRED>

            <!ELEMENT Zip (Excel|CSV|XML)?>
            <!ATTLIST Zip name CDATA #REQUIRED>
            <!ATTLIST Zip entry CDATA #IMPLIED>

            <!ELEMENT Excel EMPTY>
            <!ATTLIST Excel name CDATA #IMPLIED>
            <!ATTLIST Excel sheet CDATA #IMPLIED>
            <!ATTLIST Excel range CDATA #IMPLIED>
            <!ATTLIST Excel find CDATA #IMPLIED>
            <!ATTLIST Excel header (True|False) ""True"">

            <!ELEMENT CSV EMPTY>
            <!ATTLIST CSV name CDATA #IMPLIED>
            <!ATTLIST CSV separator CDATA #IMPLIED>
            <!ATTLIST CSV reportindent CDATA #IMPLIED>
            <!ATTLIST CSV decimal CDATA #IMPLIED>
            <!ATTLIST CSV dateformat CDATA #IMPLIED>
            <!ATTLIST CSV skiplines CDATA #IMPLIED>
            <!ATTLIST CSV skipuntil CDATA #IMPLIED>
            <!ATTLIST CSV encoding CDATA #IMPLIED>
            <!ATTLIST CSV header (True|False) ""True"">
            <!ATTLIST CSV quoted (True|False) ""False"">
            <!ATTLIST CSV append (True|False) ""False"">

            <!ELEMENT XML (Datatag*)>
            <!ATTLIST XML name CDATA #IMPLIED>
            <!ATTLIST XML decimal CDATA #IMPLIED>
            <!ATTLIST XML dateformat CDATA #IMPLIED>
            <!ELEMENT Datatag EMPTY>
            <!ATTLIST Datatag name CDATA #REQUIRED>
            <!ATTLIST Datatag attributedata (True|False) #REQUIRED>

            <!ELEMENT Query (Connection?, SQL)>
            <!ATTLIST Query type (SQLite|SQLServer) #IMPLIED>
            <!ELEMENT Connection ANY>
            <!ATTLIST Connection type (SQLite|SQLServer) #IMPLIED>

            <!ELEMENT IntoTable (Column*)>
            <!ATTLIST IntoTable name CDATA #REQUIRED>
            <!ATTLIST IntoTable append (True|False) ""False"">
            <!-- A column of the source is given by name or by id (1 = first column), or all columns matching like -->
            <!ELEMENT Column EMPTY>
            <!ATTLIST Column name CDATA #IMPLIED>
            <!ATTLIST Column id CDATA #IMPLIED>
            <!ATTLIST Column as CDATA #IMPLIED>
            <!ATTLIST Column like CDATA #IMPLIED>
            <!ATTLIST Column into CDATA #IMPLIED>

            <!ELEMENT FileOperation (Copy|Move|Download|Delete|Convert)>
            <!ATTLIST FileOperation userdialog (True|False) ""False"">
            <!ELEMENT Copy EMPTY>
            <!ATTLIST Copy filespec CDATA #REQUIRED>
            <!ATTLIST Copy to CDATA #REQUIRED>
            <!ELEMENT Move EMPTY>
            <!ATTLIST Move filespec CDATA #REQUIRED>
            <!ATTLIST Move to CDATA #REQUIRED>
            <!ELEMENT Download EMPTY>
            <!ATTLIST Download url CDATA #REQUIRED>
            <!ATTLIST Download to CDATA #REQUIRED>
            <!ELEMENT Delete EMPTY>
            <!ATTLIST Delete filespec CDATA #REQUIRED>
            <!ELEMENT Convert EMPTY>
            <!ATTLIST Convert file CDATA #REQUIRED>
            <!ATTLIST Convert to CDATA #REQUIRED>
            <!ATTLIST Convert method (VRControlPivot|GenoSave) ""VRControlPivot"">

            <!ELEMENT CopyDB EMPTY>
            <!ATTLIST CopyDB to CDATA #REQUIRED>
            <!ATTLIST CopyDB overwrite (Always|ModifiedToday|Never) #REQUIRED>
            <!ATTLIST CopyDB delete_tenor CDATA #IMPLIED>

            <!ELEMENT CrossCheck EMPTY>
            <!ATTLIST CrossCheck name CDATA #REQUIRED>

            <!ELEMENT DataCheck (IsEmpty|NotEmpty|EqualCount)*>
            <!ATTLIST DataCheck name CDATA #REQUIRED>
            <!ELEMENT IsEmpty (SQL)>
            <!ATTLIST IsEmpty comment CDATA #IMPLIED>
            <!ELEMENT NotEmpty (SQL)>
            <!ATTLIST NotEmpty comment CDATA #IMPLIED>
            <!ELEMENT EqualCount (Sum, Sum)>
            <!ELEMENT Sum (SQL+)>

            <!ELEMENT Bootstrapping EMPTY>
            <!ATTLIST Bootstrapping md (IR) ""IR"">

            <!ELEMENT Transaction (SQL*)>
            <!ELEMENT SQL ANY>
            <!ATTLIST SQL comment CDATA #IMPLIED>

            <!ELEMENT OptimizeDB EMPTY>
            <!ATTLIST OptimizeDB housekeeping (True|False) ""False"">

            <!ELEMENT TradeFallback EMPTY>
            <!ATTLIST TradeFallback system CDATA #REQUIRED>
            <!ATTLIST TradeFallback comment CDATA #IMPLIED>

            <!ELEMENT RemoveDuplicates (KeyColumn+, NumericalColumn*)>
            <!ATTLIST RemoveDuplicates table CDATA #REQUIRED>
            <!ATTLIST RemoveDuplicates action (Error|Remove|Merge) ""Error"">
            <!ELEMENT KeyColumn EMPTY>
            <!ATTLIST KeyColumn name CDATA #REQUIRED>
            <!ELEMENT NumericalColumn EMPTY>
            <!ATTLIST NumericalColumn name CDATA #REQUIRED>
            <!ATTLIST NumericalColumn agg CDATA #IMPLIED>
        ]>";

    public override string DTD => DocumentTypeDefinition;
    public override DocumentTypeEnum DocType => DocumentTypeEnum.Job;
    public override string Name { get; set; }
    /// <summary>
    /// Get-only and created once in the constructor. Clear and FromXML empty this same list rather
    /// than replacing it, so a reference taken to it keeps seeing the current jobs.
    /// </summary>
    public List<AbstractJob> JobList { get; }

    public JobConfiguration()
    {
        JobList = new List<AbstractJob>();
    }

    public override void Clear()
    {
        JobList.Clear();
    }

    public override void FromXML(XmlElement element)
    {
        // Clearing first keeps a second load from appending to the jobs of the first.
        Clear();
        // DocType.ToString() is the enum name, so the root must be named Job; any other name
        // throws before anything is read.
        if (element.Name != DocType.ToString())
        {
            throw new ArgumentException(string.Format(PRIVARARes.ErrorXMLInvalidDocType, element.Name));
        }
        // GetAttribute gives an empty string when the name attribute is missing.
        Name = element.GetAttribute("name");
        // Only element children become jobs; whitespace, text and comment nodes are skipped.
        foreach (XmlNode node in element.ChildNodes)
        {
            if (node is XmlElement jobElement)
            {
                // An exception from JobManager.Create ends the load here, leaving the jobs created
                // so far in JobList.
                JobList.Add(JobManager.Create(jobElement));
            }
        }
    }

    public override void ToXML(XMLBuilder xmlBuilder)
    {
        // The name is written as an attribute of the Job start tag, which is where FromXML reads
        // it back.
        xmlBuilder.WriteStartTag(DocType.ToString(), "name", Name);
        // Each job writes its own element in list order, so writing and reloading keeps the run
        // order.
        foreach (AbstractJob job in JobList)
        {
            job.ToXML(xmlBuilder);
        }
        xmlBuilder.WriteCloseTag();
    }

    internal static JobConfiguration GetCurrentConfiguration(string name)
    {
        ConfigurationInfo configurationInfo = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Job, name);
        // Missing or empty stored info gives null rather than an empty configuration.
        if (configurationInfo == null || configurationInfo.IsEmpty())
        {
            return null;
        }
        JobConfiguration jobConfiguration = new JobConfiguration();
        // Parse errors here reach the caller, unlike in GetAvailableJobs.
        jobConfiguration.FromXML(configurationInfo.XML);
        return jobConfiguration;
    }

    internal static List<JobConfiguration> GetAvailableJobs()
    {
        List<JobConfiguration> list = new List<JobConfiguration>();
        List<ConfigurationInfo> configurations = ConfigurationInfo.GetAvailableConfigurations(DocumentTypeEnum.Job);
        // Empty configurations are removed before parsing, so they never appear in the result.
        configurations.RemoveAll(ci => ci.IsEmpty());
        foreach (ConfigurationInfo item in configurations)
        {
            // A configuration whose XML fails to parse is dropped silently, so the others still
            // load.
            try
            {
                JobConfiguration jobConfiguration = new JobConfiguration();
                jobConfiguration.FromXML(item.XML);
                list.Add(jobConfiguration);
            }
            catch (Exception)
            {
                // Ignore the item
            }
        }
        return list;
    }
}
