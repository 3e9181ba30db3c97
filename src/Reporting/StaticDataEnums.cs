/*
 * Defines StaticDataEnum, a ushort-backed list of static data fields and HGB category keys, and
 * TradeStatus, whose eight members reappear by name inside StaticDataEnum.
 */
namespace PRIVARA.Reporting
{
  /// <summary>
  /// Members are numbered by position from zero, so inserting one shifts every later value, and all
  /// must fit in a ushort.
  /// </summary>
  internal enum StaticDataEnum : ushort
  {
    ReferenceDate,
    
    Entity,

    System_ID,
    Fund_ID,
    Portfolio_ID,
    Asset_ID,
    Trade_ID,
    
    TradeType,
    Name, 

    Currency,
    Notional,
    Quantity,
    Maturity,
    MaturityBucket,
    
    Issuer,
    Counterparty,
    CreditRiskEntity,
    Rating,
    LetterRating,
    CreditQualityStep,
    HY_IG,
    
    IsPayer,
    Coupon,
    FixCoupon,
    FloatCurrentFixing,

    TradeStatus,
    
    HGBCurrency,
    HGBCategory,
    HGBAktivPassiv,
    HGBCustomCategory,

    HGBBuchkurs,
    HGBBuchwert,

    HGBBarkurs,
    HGBBarwert,
    
    HGBStückzins,
    HGBKaufkurs,
    HGBKaufwert,

    HGBZinszahlungen,
    HGBKurszahlungen,
    
    NII_Year,
    NII_Quarter,
    NII_Month,
    
    NII_Currency,
    NII_Notional,
    NII_Interest,
    NII_Rate,
    
    /// <summary>
    /// These names match TradeStatus in the same order, but their numbers differ, so converting
    /// between the two enums must go by name.
    /// </summary>
    New,
    Continued,
    Increased,
    Decreased,
    Swapped,
    Canceled,
    Matured,
    Ancient,
    
    PRIVARA_ID,
    TRADE_DATE_ID,
    TRADE_DETAIL_ID,
    
    /// <summary>
    /// None is not zero here; default(StaticDataEnum) is ReferenceDate.
    /// </summary>
    None,

     // HGB Kategorien
    Handelsbuch,
    Liquiditätsbestand,
    Umlaufvermoegen,
    Anlagevermoegen,
    
    Bewertungseinheiten,

    InternesGeschaeftAktiv,
    SonstigeNonHGBAktiv,
    
    SonstigeAktiv,

    Kundeneinlagen,
    TermingelderBanken,
    TermingelderInstitutionelleNichtBanken,
    Pfandbriefe,
    Schuldscheindarlehen,
    Foerderdarlehen,
    Inhaberschuldverschreibungen,
    NachrangigeVerbindlichkeiten,
    Eigenkapital,

    InternesGeschaeftPassiv,
    SonstigeNonHGBPassiv,

    SonstigePassiv
  }

  internal enum TradeStatus
  {
    New,
    Continued,
    Increased,
    Decreased,
    Swapped,
    Canceled,
    Matured,
    Ancient
  }
}
