using System;

namespace PRIVARA.Office
{
    /// <summary>
    /// Thrown when an element of the spreadsheet cannot be cloned to derive a new style from it.
    /// </summary>
    internal sealed class CloneNotSupportedException : Exception
    {
    }
}
