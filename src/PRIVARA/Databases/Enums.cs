namespace PRIVARA.Databases;

public enum ContentType
{
    Boolean,
    Int,
    AutoIndex,
    Double,
    Date,
    DateTime,
    Text,
    TreeText,
    LimitText,
    Tenor,
    Rating,
    Dictionary,
    XML,
    Blob,
    Hash
}

public enum DatabaseType
{
    SQLite,
    SQLServer
}

/// <summary>
/// Exit codes of the jobs' Run() (JobRun: 0 ok, 1 to 31 error, from 32 warning)
/// </summary>
internal static class PRIVARAExitCode
{
    internal const int OK = 0;
    internal const int UNEXPECTED = 1;
    internal const int INVALID_ARGUMENT = 2;
    internal const int FAILED_CREATING_FILE = 3;
    internal const int FILE_LOCK = 4;
}

internal enum ResultCodes
{
    Completed = 0,
    Failure = 1,
    Aborted = 2
}
