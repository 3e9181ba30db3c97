/*
 * Defines three NII grid periods, monthly, quarterly and annually, with Monthly as default.
 */
namespace PRIVARA.Reporting
{
  internal enum NIIGridEnum
  {
    Monthly,
    Quarterly,
    Annually
  }
}
