using System;

namespace pHM.DVBLib.Common
{
    public static class Misc
    {
        /// <summary>
        /// Gives {time, date} in DOS format: time is hour, minute and second / 2 in 5, 6 and 5 bits;
        /// date is year - 1980, month and day in 7, 4 and 5 bits.
        /// </summary>
        public static ushort[] DateTimeToDos(DateTime dateTime)
        {
            ushort time = (ushort)((dateTime.Hour << 11) | (dateTime.Minute << 5) | (dateTime.Second / 2));
            ushort date = (ushort)(((dateTime.Year - 1980) << 9) | (dateTime.Month << 5) | dateTime.Day);
            return new ushort[] { time, date };
        }

        /// <summary>
        /// The inverse of DateTimeToDos. A value that is no valid date, such as the 0 of the root
        /// and "." entries, gives DateTime.MinValue.
        /// </summary>
        public static DateTime DosToDateTime(ushort date, ushort time)
        {
            int year = 1980 + (date >> 9), month = (date >> 5) & 15, day = date & 31;
            int hour = time >> 11, minute = (time >> 5) & 63, second = (time & 31) * 2;
            if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59 || second > 59)
                return DateTime.MinValue;
            return new DateTime(year, month, day, hour, minute, second);
        }
    }
}
