using PRIVARA.Core;
using PRIVARA.GUI;

namespace PRIVARA.Config;

/// <summary>
/// Identity is the job name: Equals and GetHashCode use only JobName, so sets treat items with the
/// same name as one.
/// </summary>
internal class PlanItem
{
    // JobNames are unique
    internal string JobName;
    internal int X; // column of the layout
    internal int Y; // row of the layout
    internal PlanItem Fallback;
    internal PlanItem FallbackOf;
    internal readonly List<PlanItem> SuccessorList;
    internal JobPanel JobPanel;

    internal PlanItem(string jobName)
    {
        SuccessorList = new List<PlanItem>();
        JobName = jobName;
        // -1 marks an unplaced item. IsValidXY rejects it, which forces a layout computation.
        X = -1;
        Y = -1;
        Fallback = null;
        FallbackOf = null;
    }

    /// <summary>
    /// Fallbacks are written nested inside their job's element, matching the DTD. x and y are
    /// always written.
    /// </summary>
    internal void ToXML(XMLBuilder xmlBuilder)
    {
        if (FallbackOf != null)
        {
            // fallback items are written with the job they belong to
            return;
        }
        xmlBuilder.WriteStartTag(PRIVARA.Jobs.JobManager.TagNames.Job.ToString(), new string[] 
        {
            "name", JobName, 
            "x", X.ToString(),
            "y", Y.ToString()
        });
        if (Fallback != null)
        {
            xmlBuilder.WriteStartTag(nameof(Fallback), "name", Fallback.JobName);
            foreach (PlanItem succ in Fallback.SuccessorList)
            {
                xmlBuilder.WriteEmptyTag(PRIVARA.Jobs.JobManager.TagNames.Successor.ToString(), "name", succ.JobName);
            }
            xmlBuilder.WriteCloseTag(); // Fallback
        }
        foreach (PlanItem succ in SuccessorList)
        {
            xmlBuilder.WriteEmptyTag(PRIVARA.Jobs.JobManager.TagNames.Successor.ToString(), "name", succ.JobName);
        }
        xmlBuilder.WriteCloseTag(); // Job
    }

    public override string ToString()
    {
        return JobName;
    }
    public override int GetHashCode()
    {
        return JobName.GetHashCode();
    }

    public override bool Equals(object other)
    {
        if (other is PlanItem planItem)
        {
            return JobName == planItem.JobName;
        }
        return false;
    }

    /// <summary>
    /// The result includes this item itself and follows only SuccessorList, never fallbacks.
    /// </summary>
    internal HashSet<PlanItem> GetAllSuccessors()
    {
        HashSet<PlanItem> set = new HashSet<PlanItem>();
        GetAllSuccessors(set);
        return set;
    }

    private void GetAllSuccessors(HashSet<PlanItem> hashset)
    {
        if (hashset.Add(this))
        {
            foreach (PlanItem succ in SuccessorList)
            {
                succ.GetAllSuccessors(hashset);
            }
        }
    }
}
