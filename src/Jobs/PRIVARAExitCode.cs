namespace PRIVARA.Jobs
{
    /// <summary>
    /// Exit codes of the jobs: 0 is OK, 1 to 31 are errors (see JobRun).
    /// </summary>
    internal static class PRIVARAExitCode
    {
        /// <summary>
        /// The values are not consecutive, and 3 has no name here.
        /// </summary>
        internal const int OK = 0;
        internal const int UNEXPECTED = 1;
        internal const int INVALID_ARGUMENT = 2;
        internal const int FAILED_CREATING_FILE = 4;
        internal const int FILE_LOCK = 5;
    }
}
