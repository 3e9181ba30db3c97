/*
 * Runs a named job configuration and records each run as a row in the AUDIT_RUN table. Execute
 * captures the reference date, user and start time, then inserts either a skip row or a start row.
 * For a start row it runs the configuration's jobs in order, folds their return codes into one
 * exit code and message, and updates the row. Static queries read back the newest run for a date
 * and job, and average the duration of recent successful runs with SQL specific to the database
 * type. Code 0 means OK, -128 skipped, 32 and above a warning, and anything else an error.
 */
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.Jobs;

namespace PRIVARA.Config;

internal class JobRun
{
    /// <summary>
    /// Codes from 1 to 31 are errors and codes from 32 up are warnings. IsError also counts
    /// negative codes other than -128, such as the -1 a start row holds until it is finished.
    /// </summary>
    internal const int WARNING_MIN_CODE = 32;
    private const int SKIP_CODE = -128;
    private const int OK_CODE = 0;

    public string JobName { get; private set; }
    public long RunID { get; private set; }
    public Date ReferenceDate { get; private set; }
    public DateTime StartTime { get; private set; }
    public DateTime EndTime { get; private set; }
    public string UserName { get; private set; }
    public string Message { get; private set; }
    private int ExitCode;

    public bool IsSkipped => ExitCode == SKIP_CODE;
    public bool IsOK => ExitCode == OK_CODE;
    public bool IsWarning => ExitCode >= WARNING_MIN_CODE;
    public bool IsError => ExitCode != OK_CODE && !IsSkipped && !IsWarning;
    public string ExitCodeAsString => ExitCode.ToString();

    private JobRun()
    {
        // convenience constructor
    }
    /// <summary>
    /// EndTime stays MinValue until a job completes, so a configuration with an empty job list
    /// writes MinValue as its end time.
    /// </summary>
    private JobRun(string name)
    {
        JobName = name;
        ReferenceDate = PRIVARAGlobalSettings.ReferenceDate;
        UserName = PRIVARAApplication.GetUserName();
        StartTime = DateTime.Now;
        EndTime = DateTime.MinValue;
        ExitCode = OK_CODE;
        Message = null;
    }
    /// <summary>
    /// Only 1 to 31 counts here, unlike IsError, which also treats negative codes other than -128
    /// as errors.
    /// </summary>
    public static bool IsErrorCode(int exitCode) => exitCode > 0 && exitCode < WARNING_MIN_CODE;

    /// <summary>
    /// Returns the run whatever happens; failures are reported through ExitCode and Message, not
    /// thrown. When skipTheExecution is true, only a skip row is written and no job runs.
    /// </summary>
    public static JobRun Execute(string jobConfigurationName, bool skipTheExecution)
    {
        JobRun jobRun = new JobRun(jobConfigurationName);
        try
        {
            if (skipTheExecution)
            {
                jobRun.CreateSkipEntryInAuditRun();
            }
            else
            {
                // The start row is inserted before the configuration lookup, so an unknown job
                // name still leaves an audit row, finished with code 20.
                jobRun.CreateStartEntryInAuditRun();
                JobConfiguration jobConfiguration = JobConfiguration.GetCurrentConfiguration(jobConfigurationName);
                if (jobConfiguration == null)
                {
                    jobRun.Message = string.Format(Properties.PRIVARARes.PlanErrorUnknownJob, jobConfigurationName);
                    jobRun.ExitCode = 20;
                }
                else
                {
                    foreach (AbstractJob job in jobConfiguration.JobList)
                    {
                        int retcode;
                        try
                        {
                            // Non-empty job messages are appended, separated by newlines, so the
                            // run message collects output from every job that ran.
                            retcode = job.Run();
                            if (!string.IsNullOrEmpty(job.Message))
                            {
                                if (!string.IsNullOrEmpty(jobRun.Message))
                                {
                                    jobRun.Message += Environment.NewLine;
                                }
                                jobRun.Message += job.Message;
                            }
                        }
                        catch (Exception x)
                        {
                            // A throwing job counts as error code 1, and its text replaces any
                            // messages collected so far instead of being appended.
                            retcode = 1;
                            if (string.IsNullOrEmpty(x.Message))
                            {
                                jobRun.Message = Properties.PRIVARARes.ErrorHardKill;
                            }
                            else
                            {
                                jobRun.Message = x.Message;
                            }
                        }
                        // Set after every job, so the end time is that of the last job actually
                        // run.
                        jobRun.EndTime = DateTime.Now;
                        // The lowest positive code wins, so an error outranks a warning. For
                        // example, a job returning 40 gives 40; a later job returning 5 lowers it
                        // to 5, which is an error and stops the loop. Zero or negative codes leave
                        // the result unchanged.
                        if (retcode > 0)
                        {
                            if (jobRun.ExitCode == 0)
                            {
                                jobRun.ExitCode = retcode;
                            }
                            else if (retcode < jobRun.ExitCode)
                            {
                                jobRun.ExitCode = retcode;
                            }
                        }
                        // Warnings let later jobs run; the first error stops the rest.
                        if (jobRun.IsError)
                        {
                            break;
                        }
                    }
                }
                jobRun.FinishEntryInAuditRun();
            }
        }
        catch (Exception ex)
        {
            // If this catch is reached before FinishEntryInAuditRun, the audit row keeps EXIT_CODE
            // -1 and no end time.
            jobRun.ExitCode = 19;
            jobRun.Message = ex.Message;
            PRIVARAApplication.Message(ex);
        }
        return jobRun;
    }
    /// <summary>
    /// Uses the global reference date.
    /// </summary>
    public static JobRun GetLastRun(string jobName)
    {
        return GetLastRun(PRIVARAGlobalSettings.ReferenceDate, jobName);
    }
    /// <summary>
    /// Only the newest row by START_TIME is read; returns null when the date and job have no row.
    /// </summary>
    public static JobRun GetLastRun(Date refDate, string name)
    {
        const string sql = "SELECT RUN_ID, START_TIME, END_TIME, USERNAME," +
            " EXIT_CODE, MESSAGE FROM AUDIT_RUN" +
            " WHERE REF_DATE=@D AND JOB=@N ORDER BY START_TIME DESC";
        using Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(sql);
        command.CreateAndAddParameter(ContentType.Date, "@D").Set(refDate);
        command.CreateAndAddParameter(ContentType.Text, "@N").Set(name);
        using DataReader reader = command.ExecuteReader();
        if (reader.Read())
        {
            return new JobRun()
            {
                JobName = name,
                ReferenceDate = refDate,
                RunID = reader.GetLong(0),
                StartTime = reader.GetDateTime(1),
                EndTime = reader.GetDateTime(2),
                UserName = reader.GetString(3),
                ExitCode = reader.GetInt(4),
                Message = reader.GetString(5)
            };
        }
        return null;
    }
    /// <summary>
    /// Returns a one-tick negative TimeSpan when no usable successful run exists. Any database type
    /// other than the two handled throws SwitchException.
    /// </summary>
    public static TimeSpan GetAverageSuccessRunTime(string jobName)
    {
        Database database = PRIVARAGlobalSettings.PrimaryDatabase;
        return database.Type switch
        {
            DatabaseType.SQLite => GetAverageSuccessRunTimeSQLite(database, PRIVARAGlobalSettings.ReferenceDate, jobName),
            DatabaseType.SQLServer => GetAverageSuccessRunTimeSQLServer(database, PRIVARAGlobalSettings.ReferenceDate, jobName),
            _ => throw new SwitchException(typeof(DatabaseType), database.Type.ToString()),
        };
    }
    private static TimeSpan GetAverageSuccessRunTimeSQLite(Database db, Date refDate, string jobName)
    {
        // REF_DATE<=@D includes runs from earlier reference dates. LIMIT 10 applies before null
        // end times are skipped, so fewer than ten durations may be averaged.
        const string sql = "SELECT END_TIME-START_TIME FROM AUDIT_RUN" +
            " WHERE REF_DATE<=@D AND JOB=@N AND EXIT_CODE=0" +
            " ORDER BY START_TIME DESC LIMIT 10";
        using Command command = db.CreateCommand(sql);
        command.CreateAndAddParameter(ContentType.Date, "@D").Set(refDate);
        command.CreateAndAddParameter(ContentType.Text, "@N").Set(jobName);
        using DataReader reader = command.ExecuteReader();
        int count = 0;
        double meanDiff = 0;
        while (reader.Read())
        {
            if (!reader.IsNull(0))
            {
                meanDiff += reader.GetDouble(0);
                ++count;
            }
        }
        if (count == 0)
        {
            // This is minus one tick, which callers can tell apart from any real average.
            return new TimeSpan(-1);
        }
        // The difference is treated as a fraction of a day. For example, a mean of 0.5 becomes
        // 43200 seconds, which is 12 hours.
        meanDiff /= count; // day fraction
        return TimeSpan.FromSeconds(TimeSpan.SecondsPerDay * meanDiff);
    }
    private static TimeSpan GetAverageSuccessRunTimeSQLServer(Database db, Date refDate, string jobName)
    {
        const string sql = "SELECT TOP(10) START_TIME,END_TIME FROM AUDIT_RUN" +
            " WHERE REF_DATE<=@D AND JOB=@N AND EXIT_CODE=0" +
            " ORDER BY START_TIME DESC";
        using Command command = db.CreateCommand(sql);
        command.CreateAndAddParameter(ContentType.Date, "@D").Set(refDate);
        command.CreateAndAddParameter(ContentType.Text, "@N").Set(jobName);
        using DataReader reader = command.ExecuteReader();
        int count = 0;
        var meanDiff = new TimeSpan(0);
        while (reader.Read())
        {
            // Rows without both times, such as the -1 rows of unfinished runs (these never match
            // EXIT_CODE=0), are skipped.
            if (!reader.IsNull(0) && !reader.IsNull(1))
            {
                meanDiff += reader.GetDateTime(1) - reader.GetDateTime(0);
                ++count;
            }
        }
        if (count == 0)
        {
            return new TimeSpan(-1);
        }
        // Integer tick division truncates. For example, three runs totalling 10 seconds average to
        // 3.3333333 seconds.
        meanDiff = TimeSpan.FromTicks(meanDiff.Ticks / count);
        return meanDiff;
    }
    private void CreateStartEntryInAuditRun()
    {
        // EXIT_CODE -1 marks the run as in progress until FinishEntryInAuditRun overwrites it. The
        // generated key comes back through the out parameter and becomes RunID.
        const string sql = "INSERT INTO AUDIT_RUN (REF_DATE, JOB, START_TIME, USERNAME, EXIT_CODE)" +
                        " VALUES (@D,@N,@S,@U,-1)";
        using Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(sql);
        command.CreateAndAddParameter(ContentType.Date, "@D").Set(ReferenceDate);
        command.CreateAndAddParameter(ContentType.Text, "@N").Set(JobName);
        command.CreateAndAddParameter(ContentType.DateTime, "@S").Set(StartTime);
        command.CreateAndAddParameter(ContentType.Text, "@U").Set(UserName);
        command.ExecuteNonQuery(out int runID);
        RunID = runID;
    }
    private void FinishEntryInAuditRun()
    {
        // Targets the row through the RunID captured at insert, so CreateStartEntryInAuditRun must
        // run first.
        const string sql = "UPDATE AUDIT_RUN SET END_TIME=@T, EXIT_CODE=@E, MESSAGE=@M WHERE RUN_ID=@R";
        using Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(sql);
        command.CreateAndAddParameter(ContentType.DateTime, "@T").Set(EndTime);
        command.CreateAndAddParameter(ContentType.Int, "@E").Set(ExitCode);
        command.CreateAndAddParameter(ContentType.Text, "@M").Set(Message);
        command.CreateAndAddParameter(ContentType.AutoIndex, "@R").Set(RunID);
        command.ExecuteNonQuery();
    }
    private void CreateSkipEntryInAuditRun()
    {
        // StartTime fills both START_TIME and END_TIME, giving a zero-length run. The literal -128
        // matches SKIP_CODE, and no finish update follows on this path.
        const string sql = "INSERT INTO AUDIT_RUN (REF_DATE, JOB, START_TIME, END_TIME, USERNAME, EXIT_CODE)" +
                        " VALUES (@D,@N,@S,@S,@U,-128)";
        using Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(sql);
        command.CreateAndAddParameter(ContentType.Date, "@D").Set(ReferenceDate);
        command.CreateAndAddParameter(ContentType.Text, "@N").Set(JobName);
        command.CreateAndAddParameter(ContentType.DateTime, "@S").Set(StartTime);
        command.CreateAndAddParameter(ContentType.Text, "@U").Set(UserName);
        command.ExecuteNonQuery(out int runID);
        RunID = runID;
        // Keeps the in-memory state consistent with the row, so IsSkipped is true on the returned
        // run.
        ExitCode = SKIP_CODE;
    }

}
