using System;
using System.Collections.Generic;
using PRIVARA.Config;

namespace PRIVARA.Core
{
    /// <summary>
    /// Resembles a calendar as used in finance. 
    /// It defines which days are considered to be holidays. Each calendar has an associated name.
    /// Holidays can be based on national festivities (e.g. Feiertage in Germany or Nationalfeiertage in 
    /// Austria) where the calendars are constructed from the local law.
    /// Holidays can be based on bank practice, e.g. 24. December for the SIX or 29. 12 treatment in 
    /// Eonia calendar. Holidays can be based on certain conventions e.g. volatility pricing conventions
    /// to evaluate OTC options. 
    /// 
    /// Calendars are mainly used for two purposes:
    /// (1) to determine the pay date of a transaction
    /// (2) to assist in the market data generation by e.g. building forward IR curves, where the 
    /// valuation of a swap during a holiday might require some reassessments of the original quote
    /// 
    /// </summary>
    internal sealed class Calendar
    {
        /// <summary>
        /// Indexed by (int)DayOfWeek, so Sunday is 0 and Saturday is 6. True marks a weekly holiday
        /// such as a weekend day.
        /// </summary>
        private readonly bool[] dayOfWeekHoliday;
        private readonly HashSet<Date> holidaySet;
        /// <summary>
        /// Dates forced to be banking days. IsHoliday lets them win over both weekly and dated
        /// holidays.
        /// </summary>
        private readonly HashSet<Date> workingSet;

        /// <summary>
        /// Creates an empty calendar
        /// </summary>
        public Calendar()
        {
            dayOfWeekHoliday = new bool[7];
            holidaySet = new HashSet<Date>();
            workingSet = new HashSet<Date>();
        }

        /// <summary>
        /// If the calendar name is not empty or null, loads the configuration form db
        /// </summary>
        /// <param name="calendarName"></param>
        public Calendar(string calendarName)
        {
            dayOfWeekHoliday = new bool[7];
            holidaySet = new HashSet<Date>();
            workingSet = new HashSet<Date>();
            // A null or empty name gives a calendar with no holidays, so every date counts as a
            // banking day.
            if (string.IsNullOrEmpty(calendarName))
            {
                //-- Empty calendar name is allowed
                return;
            }

            ConfigurationInfo ci = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Calendar, calendarName);
            if (ci == null)
            {
                //-- Calendar not found, empty and not existing are considered the same
                return;
            }
            var config = new CalendarConfig();
            config.FromXML(ci.XML);
            // The weekday array must exist before the holiday list is built, because floating
            // holidays are shifted off weekly holidays while the list is built.
            workingSet = CreateWorkingDays(config);
            dayOfWeekHoliday = CreateDayOfWeekHoliday(config);
            var holidayList = CreateHolidayList(config, dayOfWeekHoliday, false);
            // Dated holidays on a weekly holiday are dropped, since IsHoliday already catches them
            // through the weekday array. Holidays shifted off a weekly holiday have already moved
            // and stay.
            holidayList.RemoveAll(t => dayOfWeekHoliday[(int)t.Item1.DayOfWeek]);
            // Two rules hitting the same date collapse into one entry here.
            holidaySet = new HashSet<Date>(holidayList.Count);
            foreach (var holiday in holidayList)
            {
                holidaySet.Add(holiday.Item1);
            }
        }

        /// <summary>
        /// Creates the calendar from the holiday configuration
        /// </summary>
        /// <param name="config"></param>
        public Calendar(CalendarConfig config)
        {
            // Same steps as the name-based constructor. Config is read directly and must not be
            // null.
            workingSet = CreateWorkingDays(config);
            dayOfWeekHoliday = CreateDayOfWeekHoliday(config);
            var holidayList = CreateHolidayList(config, dayOfWeekHoliday, false);
            holidayList.RemoveAll(t => dayOfWeekHoliday[(int)t.Item1.DayOfWeek]);
            holidaySet = new HashSet<Date>(holidayList.Count);
            foreach (var holiday in holidayList)
            {
                holidaySet.Add(holiday.Item1);
            }
        }

        /// <summary>
        /// Returns true if the given day is a day-of-week holiday, e.g. Sunday or Saterday
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public bool IsHoliday(DayOfWeek d)
        {
            return dayOfWeekHoliday[(int)d];
        }

        /// <summary>
        /// Returns true if the given date DOES NOT represent a banking day
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public bool IsHoliday(Date d)
        {
            // Checked first so that a WorkOnUltimo month end stays a banking day even on a
            // Saturday or a dated holiday.
            if (workingSet.Contains(d))
            {
                return false;
            }

            if (dayOfWeekHoliday[(int)d.DayOfWeek])
            {
                return true;
            }

            if (holidaySet.Contains(d))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if the given date is on the end of the month, allowing that the rest of the month is composed by banking holidays.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public bool IsEndOfMonth(Date date)
        {
            if (IsHoliday(date))
            {
                //-- Holidays cannot be ultimo 
                return false;
            }

            if (date.IsEndOfMonth())
            {
                //-- Returns true, as the last day of the month is  not a holiday
                return true;
            }

            //-- Iterate to the end of the month, return false if any date is not a holiday
            int month = date.Month;
            // Example with Saturday and Sunday as weekly holidays: Friday the 29th in a month
            // ending on Sunday the 31st returns true, since the 30th and 31st are both holidays.
            date = date.NextDay();
            // Stops at the first day of the next month, so at most 30 further dates are checked.
            while (date.Month == month)
            {
                if (!IsHoliday(date))
                {
                    return false;
                }
                date = date.NextDay();
            }

            //-- All remaining days of the month are holidays
            return true;
        }

        /// <summary>
        /// Creates a list of all holidays, including the name of each holiday.
        /// Note: This API has been provided for C#, but probably provides not all the required functionality
        /// for a C# programmer. 
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static List<Tuple<Date, string>> GetHolidayList(CalendarConfig config)
        {
            // Unlike the constructors, this list keeps dated holidays that fall on a weekly
            // holiday and carries their names. WorkOnUltimo dates are still removed.
            bool[] dayOfWeek = CreateDayOfWeekHoliday(config);
            return CreateHolidayList(config, dayOfWeek, true);
        }



        #region local methods

        /// <summary>
        /// Gets the "reverse holidays" from the configuration
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        private static HashSet<Date> CreateWorkingDays(CalendarConfig config)
        {
            HashSet<Date> result = new HashSet<Date>();
            foreach (var item in config.List)
            {
                if (item.Type == CalenderConfigType.WorkOnUltimo)
                {
                    // Since and Until are both inclusive. If Since is greater than Until, nothing
                    // is added.
                    for (int year = item.Since; year <= item.Until; year++)
                    {
                        for (int month = 1; month <= 12; month++)
                        {
                            // Adds every calendar month end in the range, whatever its weekday.
                            result.Add(Date.EndOfMonth(year, month));
                        }
                    }
                }
            }

            return result;
        }

    

        private static bool[] CreateDayOfWeekHoliday(CalendarConfig config)
        {
            // Length 7, so every DayOfWeek value is a valid index.
            bool[] result = new bool[(int)DayOfWeek.Saturday + 1];
            foreach (var item in config.List)
            {
                if (item.Type == CalenderConfigType.DayOfWeek)
                {
                    // For DayOfWeek entries, the weekday name is held in HolidayName.
                    result[(int)Parser.ParseEnum<DayOfWeek>(item.HolidayName)] = true;
                }
            }
            return result;
        }

        private static List<Tuple<Date, string>> CreateHolidayList(CalendarConfig config, bool[] dayOfWeekHoliday, bool provideNames)
        {
            // The capacity is only an estimate of up to 1000 dates per entry; the list grows past
            // it if needed.
            List<Tuple<Date, string>> result = new List<Tuple<Date, string>>(1000 * config.List.Count);
            string name;
            foreach (var item in config.List)
            {
                // Names stay null unless requested, so the constructors do not carry them.
                name = provideNames ? item.HolidayName : null;
                switch (item.Type)
                {
                    case CalenderConfigType.DayOfYear:
                        {
                            for (int year = item.Since; year <= item.Until; year++)
                            {
                                Date d = new Date(year, item.Month, item.Day);

                                //-- Shift calculation
                                switch (item.Floating)
                                {
                                    case HolidayFloatingType.None:
                                        //-- Nothing to do if no floating is provided
                                        break;
                                    // Example with Saturday and Sunday as weekly holidays: a
                                    // Saturday holiday moves to Monday.
                                    case HolidayFloatingType.Following:
                                        // Needs at least one day of the week that is not a weekly
                                        // holiday, or this loop does not end.
                                        while (dayOfWeekHoliday[(int)d.DayOfWeek])
                                        {
                                            d = d.NextDay();
                                        }
                                        break;
                                    // Same example: a Saturday holiday moves back to Friday.
                                    case HolidayFloatingType.Preceeding:
                                        while (dayOfWeekHoliday[(int)d.DayOfWeek])
                                        {
                                            d = d.PreviousDay();
                                        }
                                        break;
                                    // Searches both directions one day at a time. With Saturday
                                    // and Sunday as weekly holidays, a Saturday holiday moves to
                                    // Friday and a Sunday holiday moves to Monday.
                                    case HolidayFloatingType.Nearest:
                                        if (dayOfWeekHoliday[(int)d.DayOfWeek])
                                        {
                                            var lud = d - 1; //- Days lower
                                            var hud = d + 1; //- Days higher
                                            // Stops as soon as either side reaches a day that is
                                            // not a weekly holiday.
                                            while (dayOfWeekHoliday[(int)lud.DayOfWeek] && dayOfWeekHoliday[(int)hud.DayOfWeek])
                                            {
                                                lud = lud.PreviousDay();
                                                hud = hud.NextDay();
                                            }
                                            // If both sides are free at the same distance, the
                                            // later day wins.
                                            if (dayOfWeekHoliday[(int)hud.DayOfWeek])
                                            {
                                                d = lud;
                                            }
                                            else
                                            {
                                                d = hud;
                                            }
                                        }
                                        break;
                                    default:
                                        throw new SwitchException(typeof(HolidayFloatingType), item.Floating.ToString());
                                }
                                // A shifted date can leave its year. For example, 1 January on a
                                // Sunday under Preceeding moves into the previous December.
                                result.Add(new Tuple<Date, string>(d, name));
                            }
                        }
                        break;

                    case CalenderConfigType.EasterOffset:
                        {
                            for (int year = item.Since; year <= item.Until; year++)
                            {
                                var d = Date.EasterOfYear(year);
                                // Offset counts days from the date given by Date.EasterOfYear and
                                // may be negative.
                                d += item.Offset;
                                result.Add(new Tuple<Date, string>(d, name));
                            }
                        }
                        break;

                    case CalenderConfigType.WeekdayOfMonth:
                        {
                            for (int year = item.Since; year <= item.Until; year++)
                            {
                                // Offset moves the found weekday by that many days; zero keeps it.
                                var d = Date.WeekdayOfMonth(year, item.Month, item.DayOfWeek, item.Week);
                                if (item.Offset != 0)
                                {
                                    d += item.Offset;
                                }
                                result.Add(new Tuple<Date, string>(d, name));
                            }
                        }
                        break;

                    case CalenderConfigType.AdventOffset:
                        {
                            for (int year = item.Since; year <= item.Until; year++)
                            {
                                var d = Date.AdventOfYear(year);
                                d += item.Offset;
                                result.Add(new Tuple<Date, string>(d, name));
                            }
                        }
                        break;
                    // These entries are read by CreateDayOfWeekHoliday and CreateWorkingDays
                    // instead.
                    case CalenderConfigType.DayOfWeek:
                    case CalenderConfigType.WorkOnUltimo:
                        //-- Ignorable, as not a holiday
                        break;

                    default:
                        throw new SwitchException(typeof(CalenderConfigType), item.Type.ToString());
                }
            }
            //-- Remove working days, processed results
            HashSet<Date> workingSet = CreateWorkingDays(config);
            if (workingSet.Count> 0)
            { 
                result.RemoveAll(t => workingSet.Contains(t.Item1));
            }
            return result;
        }
        #endregion

    }
}
