/*
 * Core enums for cash-flow kinds, day-count conventions, expression result types, DTD attribute
 * declaration kinds, limit check results, date rolling conventions and trade kinds.
 */
namespace PRIVARA.Core;

internal enum CashFlowType
{
    Unknown,
    Interest,
    Principal,
    Fee,
    Dividend,
    Redemption
}

internal enum DayCountConventionEnum
{
    ACT_365,
    ACT_360,
    _30_360,
    _30E_360
}

/// <summary>
/// Values act as bit flags: ANY is 15 = 1 + 2 + 4 + 8, the union of BOOL, INT, DOUBLE and TEXT.
/// </summary>
internal enum ExpressionType
{
    NULL,
    BOOL,
    INT,
    DOUBLE = 4,
    TEXT = 8,
    ANY = 15

}

internal enum DTDAttributeType
{
    IsRequired,      // #REQUIRED
    IsImplied,       // #IMPLIED
    HasDefault,      // "somedefventValue"
    IsFixed,         // #FIXED "somdefinedValue"
    Invalid,         // no attribute declaration found
}

internal enum LimitResultEnum
{
    Null,
    OK,
    Warning,
    Error
}

internal enum RollingConvention
{
    None,
    F,
    P,
    MF,
    MP
}

internal enum TradeType
{
    Unknown,
    Cash = 4,
    CashFlow = 5,
    CashAccount = 6,
    MoneyMarket = 7,
    Loan = 8,
    CDS = 16,
    Repo = 20,
    Bond = 24,
    Swap = 32,
    CapFloor = 33,
    Swaption = 34,
    FRA = 35,
    Equity = 64,
    FundShare = 65,
    FXSpot=128,
    FXSwap=160,
    Fund=256

}
