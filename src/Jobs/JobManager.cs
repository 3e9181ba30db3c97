/*
 * Turns one job element of a job configuration into a job object. Create picks the job class from
 * the element's tag name, then hands the same element to the new job so that it reads its own
 * settings.
 */
using System.Xml;

namespace PRIVARA.Jobs
{
    /// <summary>
    /// Creates the jobs of a job configuration from their XML elements.
    /// </summary>
    internal static class JobManager
    {
        /// <summary>
        /// Create matches element names against these names through nameof, so renaming a member
        /// here changes the tag it accepts. Job, Fallback and Successor have no case in Create and
        /// are rejected there like any unknown name.
        /// </summary>
        internal enum TagNames
        {
            Job,
            Fallback,
            Successor,
            Import,
            Export,
            FileOperation,
            CopyDB,
            CrossCheck,
            DataCheck,
            Bootstrapping,
            Transaction,
            SQL,
            OptimizeDB,
            TradeFallback,
            RemoveDuplicates
        }

        internal static AbstractJob Create(XmlElement element)
        {
            // The match is an exact, case-sensitive string comparison: an element named "import"
            // falls to the default arm and throws XmlException.
            AbstractJob job = element.Name switch
            {
                nameof(TagNames.Import) => new JobImport(),
                nameof(TagNames.Export) => new JobExport(),
                nameof(TagNames.FileOperation) => new JobFileOperation(),
                nameof(TagNames.CopyDB) => new JobCopyDB(),
                nameof(TagNames.CrossCheck) => new JobCrossCheck(),
                nameof(TagNames.DataCheck) => new JobDataCheck(),
                nameof(TagNames.Bootstrapping) => new JobBootstrapping(),
                nameof(TagNames.Transaction) => new JobTransaction(),
                nameof(TagNames.SQL) => new JobSQL(),
                nameof(TagNames.OptimizeDB) => new JobOptimizeDB(),
                nameof(TagNames.TradeFallback) => new JobTradeFallback(),
                nameof(TagNames.RemoveDuplicates) => new JobRemoveDuplicates(),
                _ => throw new XmlException("Unknown job " + element.Name + " in XML")
            };
            // FromXML runs only after the concrete type is chosen, so each job class reads the
            // element in its own way.
            job.FromXML(element);
            return job;
        }
    }
}
