using System;

using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Reporting {
    /// <summary>
    /// Contains information about the Key contsructed in ReportDateBuilder.
    /// </summary>
    internal class KeyInfo {
        /// <summary>
        /// This column allows drilldown
        /// </summary>
        internal const int DRILLDOWN = 1;

        /// <summary>
        /// Current date of the report
        /// </summary>
        internal const int SIMPLE = 2;

        /// <summary>
        /// The column is enumerable/static
        /// </summary>
        internal const int STATIC = 4;

        /// <summary>
        /// Equals 7, with all three basic flags set.
        /// </summary>
        internal const int DRILLDOWN_SIMPLE_STATIC = DRILLDOWN | SIMPLE | STATIC;

        /// <summary>
        /// Equals 64, which leaves the bits 8, 16 and 32 unassigned.
        /// </summary>
        internal const int HIDDEN = 0b1000000;


        private int Flags;

        /// <summary>
        /// The ContentType of this column.
        /// </summary>
        internal ContentType ContentType {
            get; 
            set; 
        }

        /// <summary>
        /// The date of this column or NullDate for a rolling column.
        /// </summary>
        internal Date Date { 
            get; 
            set; 
        }

        internal bool IsSuitableForDrilldown => (Flags & DRILLDOWN) == DRILLDOWN;
        internal bool IsSimple => (Flags & SIMPLE) == SIMPLE;
        internal bool IsStatic => (Flags & STATIC) == STATIC;
        internal bool IsHidden => (Flags & HIDDEN) == HIDDEN;

        /// <summary>
        /// Sets only DRILLDOWN, and only when the content type allows it; SIMPLE is never set by
        /// this constructor.
        /// </summary>
        internal KeyInfo(ContentType contentType) {
            Flags |= contentType.IsSuitableForDrilldown() ? DRILLDOWN : 0;
            Date = new Date();
            ContentType = contentType;
        }

        internal KeyInfo(ContentType contentType, int flags) {
            // DRILLDOWN is forced to match the content type, and STATIC survives only for
            // drilldown-capable types. For example, SIMPLE|STATIC with a non-drilldown type
            // becomes SIMPLE (2).
            if(contentType.IsSuitableForDrilldown()) {
                flags |= DRILLDOWN;
            } else {
                flags &= ~(DRILLDOWN | STATIC);
            }


            Flags = flags;
            Date = new Date();
            ContentType = contentType;
        }

        /// <summary>
        /// Overrides the default Date that the chained constructor sets.
        /// </summary>
        internal KeyInfo(ContentType contentType, Date date, int flags) : this(contentType, flags) {
            Date = date;
        }

        /// <summary>
        /// Hides this column.
        /// </summary>
        internal void Hide() {
            Flags |= HIDDEN;
        }
    } // class
} // namespace
