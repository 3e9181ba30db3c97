/*
 * Orders two contents so that a null reference or a content whose IsNull is true sorts after every
 * real value. Two nulls compare equal; otherwise x.CompareTo(y) decides.
 */
using System;

namespace PRIVARA.Core
{
    internal static class ContentSorter
    {
        public static int Compare(IContent x, IContent y)
        {
            if (x == y)
                return 0;

            bool x_null = x == null || x.IsNull;
            bool y_null = y == null || y.IsNull;

            if (x_null)
            {
                if (y_null)
                    return 0;
                else
                    return 1;
            }

            if (y_null)
                return -1;

            return x.CompareTo(y);
        }
    }
}
