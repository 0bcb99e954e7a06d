/*
 * Maps a System.DayOfWeek value onto the DaysOfWeek flags enum, so one calendar day can be tested
 * against a combined set of selected days.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
	public static class DaysOfWeekExt
	{
		public static bool Is(this DayOfWeek dayOf, DaysOfWeek flag)
		{
			switch (dayOf) {
			case DayOfWeek.Sunday:
				return flag.HasFlag(DaysOfWeek.Sunday);
			case DayOfWeek.Monday:
				return flag.HasFlag(DaysOfWeek.Monday);
			case DayOfWeek.Tuesday:
				return flag.HasFlag(DaysOfWeek.Tuesday);
			case DayOfWeek.Wednesday:
				return flag.HasFlag(DaysOfWeek.Wednesday);
			case DayOfWeek.Thursday:
				return flag.HasFlag(DaysOfWeek.Thursday);
			case DayOfWeek.Friday:
				return flag.HasFlag(DaysOfWeek.Friday);
			case DayOfWeek.Saturday:
				return flag.HasFlag(DaysOfWeek.Saturday);
			// A value outside Sunday to Saturday, such as an out-of-range cast integer, reports
			// false instead of throwing.
			default:
				return false;
			}
		}
	}
}
