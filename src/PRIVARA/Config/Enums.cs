/*
 * Enums of the configuration layer: document kinds, calendar rule kinds, curve instrument kinds,
 * holiday shift modes and table difference levels.
 */
using PRIVARA.Office;

namespace PRIVARA.Config;

internal enum DocumentTypeEnum
{
    Table,
    Calendar,
    Job,
    Plan,
    IRCurve,
    CurveAssignment,
    Report,
    ExecuteSQL,
    PRIVARAGlobalSettings
}

internal enum CalenderConfigType
{
    DayOfWeek,
    DayOfYear,
    EasterOffset,
    WeekdayOfMonth,
    AdventOffset,
    WorkOnUltimo
}

/// <summary>
/// Member names double as the instrument element names in IRCurve XML, which YieldCurveConfigItem
/// parses into and writes from this enum.
/// </summary>
internal enum YieldCurveInstrumentTypeEnum
{
    Loan,
    FRA,
    Swap,
    IndexSwap,
    BasisSwap
}

internal enum HolidayFloatingType
{
    None,
    Nearest,
    Following,
    Preceeding
}

internal enum TableDifference
{
    NoDifference,
    IndexDifference,
    RecreateDifference
}
