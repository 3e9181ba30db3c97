namespace PRIVARA.Jobs;

/// Result of a file operation, returned as the exit code of the job (0 is OK, 1 to 31 are errors)
internal enum ResultCodes
{
    Completed = 0,
    Failure = 1,
    Aborted = 2,
}
