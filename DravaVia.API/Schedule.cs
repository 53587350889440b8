/*
 * Stores weekly hour slots parsed from a comma-separated list of "day:hour" strings and tests
 * whether a time falls in one by exact string match. ToString rebuilds the list in the same form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DravaVia.API
{
    public class Schedule
    {
        List<string> data;

        public Schedule(string data)
        {
            // Entries are not trimmed, so " 1:3" never matches.
            this.data = new List<string>(data.Split(','));
        }

        // [0 = Monday .. 6 = Sunday]:[0..23]
        string indicator(DateTime dt)
        {
            // Sunday is left out of the switch and keeps this default of 6.
            int day = 6;
            switch (dt.DayOfWeek)
            {
                case DayOfWeek.Monday: day = 0; break;
                case DayOfWeek.Tuesday: day = 1; break;
                case DayOfWeek.Wednesday: day = 2; break;
                case DayOfWeek.Thursday: day = 3; break;
                case DayOfWeek.Friday: day = 4; break;
                case DayOfWeek.Saturday: day = 5; break;
            }
            // The hour has no padding: Friday 09:15 gives "4:9", so an entry "4:09" never matches.
            return day.ToString() + ":" + dt.Hour;
        }

        public bool ContainsNow()
        {
            return data.Contains(indicator(DateTime.Now));
        }

        public bool Contains(DateTime dt)
        {
            return data.Contains(indicator(dt));
        }

        public void Clear()
        {
            data.Clear();
        }

        public override string ToString()
        {
            return string.Join(",", data.ToArray());
        }

    }
}
