/*
 * Immutable call/put entries are collected into a schedule with two maps, one for long and one for
 * short entries, each keyed by effective date. Multiplying a schedule by a factor rebuilds it
 * through the item multiplication, so the sign of the factor decides which map an entry lands in,
 * and a zero factor yields an empty schedule.
 */
using System.Collections.Generic;
using PRIVARA.Config;

namespace PRIVARA.Core
{
    /// <summary>
    /// Item make of Call and Put in one item
    /// </summary>
    internal class CallPutItem
    {
        internal Date NoticeDate { get; }

        internal Date EffectiveDate { get; }

        internal bool IsLong { get; }

        internal double Redemption { get; }

        /// <summary>
        /// Notice and effective date coincide; the item is long with zero redemption.
        /// </summary>
        internal CallPutItem(Date effectiveDate)
        {
            NoticeDate = effectiveDate;
            EffectiveDate = effectiveDate;
            IsLong = true;
            Redemption = 0;
        }

        internal CallPutItem(Date noticeDate, Date effectiveDate)
        {
            NoticeDate = noticeDate;
            EffectiveDate = effectiveDate;
            IsLong = true;
            Redemption = 0;
        }

        internal CallPutItem(Date noticeDate, Date effectiveDate, bool isLong)
        {
            NoticeDate = noticeDate;
            EffectiveDate = effectiveDate;
            IsLong = isLong;
            Redemption = 0;
        }

        internal CallPutItem(Date noticeDate, Date effectiveDate, bool isLong, double redemption)
        {
            NoticeDate = noticeDate;
            EffectiveDate = effectiveDate;
            IsLong = isLong;
            Redemption = redemption;
        }

        /// <summary>
        /// The notional's sign picks the direction: a positive notional makes a call short and a
        /// put long, and a negative notional flips both. Redemption is always the absolute notional
        /// times the percent, e.g. notional -1,000,000, isCall true, percent 1.02 gives IsLong true
        /// and Redemption 1,020,000.
        /// </summary>
        internal CallPutItem (Date noticeDate, Date effectiveDate, double notional, bool isCall, double redemptionPercent)
        {
            NoticeDate = noticeDate;
            EffectiveDate = effectiveDate;
            if (notional > 0)
            { 
                IsLong = !isCall;
                Redemption = notional * redemptionPercent;
            }
            else
            {
                IsLong = isCall;
                Redemption = -notional * redemptionPercent;
            }
        }

        /// <summary>
        /// A negative factor flips long and short, and the redemption scales by the absolute
        /// factor, e.g. -2 times a long item with redemption 100 gives a short item with redemption
        /// 200. Zero returns null, which CallPutSchedule.Add then drops.
        /// </summary>
        public static CallPutItem operator *(double factor, CallPutItem item)
        {
            if (factor == 0)
            {
                return null;
            }
            bool isLong = factor > 0 ? item.IsLong : !item.IsLong;
            return new CallPutItem(item.NoticeDate, item.EffectiveDate, isLong, System.Math.Abs(factor) * item.Redemption);
        }
    }

    internal class CallPutSchedule 
    {
        /// <summary>
        /// Keyed by effective date, so adding a second item with the same date and direction
        /// replaces the first.
        /// </summary>
        private readonly Dictionary<Date, CallPutItem> LongDict;
        private readonly Dictionary<Date, CallPutItem> ShortDict;

        internal bool IsEmpty => LongDict.Count == 0 && ShortDict.Count == 0;

        internal CallPutSchedule()
        {
            LongDict = new Dictionary<Date, CallPutItem>();
            ShortDict = new Dictionary<Date, CallPutItem>();
        }

        /// <summary>
        /// Only the maps are copied, so both schedules share the same items; this is harmless
        /// because items cannot change after construction.
        /// </summary>
        internal CallPutSchedule(CallPutSchedule other)
        {
            LongDict = new Dictionary<Date, CallPutItem>(other.LongDict);
            ShortDict = new Dictionary<Date, CallPutItem>(other.ShortDict);
        }


        /// <summary>
        /// Null is ignored so that zero-scaled items from the multiplication operator vanish
        /// quietly.
        /// </summary>
        internal void Add(CallPutItem item)
        {
            if (item == null)
            {
                return;
            }
            if (item.IsLong)
            {
                LongDict[item.EffectiveDate] = item;
            }
            else
            {
                ShortDict[item.EffectiveDate] = item;
            }
        }

        /// <summary>
        /// The pay date must equal the item's effective date exactly to be found.
        /// </summary>
        internal bool TryGetLongOption(Date payDate, out CallPutItem item)
        {
            return LongDict.TryGetValue(payDate, out item);
        }

        internal bool TryGetShortOption(Date payDate, out CallPutItem item)
        {
            return ShortDict.TryGetValue(payDate, out item);
        }

        public static CallPutSchedule operator *(double factor, CallPutSchedule callPutSchedule)
        {
            CallPutSchedule result = new CallPutSchedule();
            foreach (var item in callPutSchedule.LongDict)
            {
                result.Add(factor * item.Value);
            }
            foreach (var item in callPutSchedule.ShortDict)
            {
                result.Add(factor * item.Value);
            }
            return result;
        }

        public static CallPutSchedule operator *(CallPutSchedule callPutSchedule, double factor)
        {
            return factor * callPutSchedule;
        }
    }


    internal class CapFloorVola
    {
    }
}
