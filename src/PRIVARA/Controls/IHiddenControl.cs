/*
 * Declares a single readable and writable IsHidden flag for implementing types.
 */
namespace PRIVARA.PRIVARAForms
{
  internal interface IHiddenControl
  {
    bool IsHidden { get; set; }
  }
}
