/*
 * Bit-flag set of weekdays with conversions to and from System.DayOfWeek. Each day has its own
 * bit, from Monday = 1 up to Sunday = 64, so Monday|Friday is the value 17. Map on a flag set
 * expands it into a list of DayOfWeek values. Map on a single DayOfWeek gives its one flag, and Is
 * uses that flag with HasFlag to test membership in a set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
namespace TORTELIO.Storage.Server.Dal.Events.Entities
{
    /// <summary>
    /// Flags allows days to be combined with | and printed as a set; None = 0 is the empty set.
    /// </summary>
    [Flags]
    public enum DayOfWeekFlag
    {
        None = 0,
        Monday = 1,
        Tuesday = 1 << 1,
        Wednesday = 1 << 2,
        Thursday = 1 << 3,
        Friday = 1 << 4,
        Saturday = 1 << 5,
        Sunday = 1 << 6
    }

    /// <summary>
    /// For forward compability(because DayOfWeekFlag - is non serilizable
    /// dynamics object)
    /// </summary>
    public static class DayOfWeekFlagExt
    {
        /// <summary>
        /// Days are added in the order Friday, Saturday, Thursday, Wednesday, Tuesday, Monday,
        /// Sunday, not in calendar order. For example, 17 (Monday|Friday) gives [Friday, Monday],
        /// and None gives an empty list.
        /// </summary>
        public static List<DayOfWeek> Map(this DayOfWeekFlag flag)
        {
            var retFlag = new List<DayOfWeek>();
            if(flag.HasFlag(DayOfWeekFlag.Friday))
            {
                retFlag.Add(DayOfWeek.Friday);
            }
            if(flag.HasFlag(DayOfWeekFlag.Saturday))
            {
                retFlag.Add(DayOfWeek.Saturday);
            }
            if(flag.HasFlag(DayOfWeekFlag.Thursday))
            {
                retFlag.Add(DayOfWeek.Thursday);
            }
            if(flag.HasFlag(DayOfWeekFlag.Wednesday))
            {
                retFlag.Add(DayOfWeek.Wednesday);
            }
            if(flag.HasFlag(DayOfWeekFlag.Tuesday))
            {
                retFlag.Add(DayOfWeek.Tuesday);
            }
            if(flag.HasFlag(DayOfWeekFlag.Monday))
            {
                retFlag.Add(DayOfWeek.Monday);
            }
            if(flag.HasFlag(DayOfWeekFlag.Sunday))
            {
                retFlag.Add(DayOfWeek.Sunday);
            }

            return retFlag;
        }

        /// <summary>
        /// Example: Wednesday maps to 4, and with flag 21 (Monday|Wednesday|Friday) HasFlag(4) is
        /// true. A day that maps to null returns false.
        /// </summary>
        public static bool Is(this DayOfWeek dayOf, DayOfWeekFlag flag)
        {
            var value = dayOf.Map();
            if(value.HasValue && flag.HasFlag(value.Value)) return true;

            return false;
        }

        public static DayOfWeekFlag? Map(this DayOfWeek dayOf)
        {
            switch(dayOf)
            {
                case DayOfWeek.Monday:
                    return DayOfWeekFlag.Monday;
                case DayOfWeek.Friday:
                    return DayOfWeekFlag.Friday;
                case DayOfWeek.Saturday:
                    return DayOfWeekFlag.Saturday;
                case DayOfWeek.Thursday:
                    return DayOfWeekFlag.Thursday;
                case DayOfWeek.Wednesday:
                    return DayOfWeekFlag.Wednesday;
                case DayOfWeek.Tuesday:
                    return DayOfWeekFlag.Tuesday;
                case DayOfWeek.Sunday:
                    return DayOfWeekFlag.Sunday;
                // Any value outside the seven named days, such as an integer cast to DayOfWeek,
                // returns null.
                default:
                    return null;
            }
        }
    }
}
