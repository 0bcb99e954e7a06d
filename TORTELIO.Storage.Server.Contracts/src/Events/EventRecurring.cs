using System;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Contracts.Events
{
	/// <summary>
	/// Recurrence rule of an event. Nullable fields mark parts of the rule that are not in use.
	/// </summary>
	public sealed class EventRecurring
	{
		/// <summary>
		/// Hours starts at 12, not 0, so a new rule falls at 12:00:00 unless the time is set.
		/// </summary>
		public EventRecurring ()
		{
			Hours = 12;
		}

		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		public long Id { get; set; }

		/// <summary>
		/// Gets or sets the start date.
		/// </summary>
		/// <value>The start date.</value>
		public DateTime? StartDate { get; set; }

		/// <summary>
		/// Gets or sets the end date.
		/// </summary>
		/// <value>The end date.</value>
		public DateTime? EndDate { get; set; }
		
		/// <summary>
		/// Gets or sets the interval - count
		/// </summary>
		/// <value>The interval.</value>
		public int? Interval { get; set; }

		/// <summary>
		/// Gets or sets the hours.
		/// </summary>
		/// <value>The hours.</value>
		public int Hours { get; set; }

		/// <summary>
		/// Gets or sets the minutes.
		/// </summary>
		/// <value>The minutes.</value>
		public int Minutes { get; set; }

		/// <summary>
		/// Hours, Minutes and Seconds give the time of day of each occurrence, e.g. 12, 30, 0 is
		/// 12:30:00.
		/// </summary>
		public int Seconds { get; set; }
		/// <summary>
		/// Gets or sets the day number.
		/// </summary>
		/// <value>The day number.</value>
		public int? DayNumber { get; set; }

		/// <summary>
		/// Gets or sets the month number.
		/// </summary>
		/// <value>The month number.</value>
		public int? MonthNumber { get; set; }

		/// <summary>
		/// Gets or sets the week number;
		/// Monday: 1 - Sunday: 7
		/// </summary>
		/// <value>The week number.</value>
		public int? WeekNumber { get; set; }

		/// <summary>
		/// Gets or sets the count.
		/// </summary>
		/// <value>The count.</value>
		public int? Count { get; set; }

		/// <summary>
		/// Gets or sets the day of week.
		/// </summary>
		/// <value>The day of week.</value>
		public DaysOfWeek? DayOfWeek { get; set; }

		/// <summary>
		/// Copies the rule fields but not Id, so the copy can be saved as a new record.
		/// </summary>
		public EventRecurring Clone ()
		{
			// Every field added to this class has to be added here too, or clones silently drop
			// it.
			return new EventRecurring () {
				Count = Count,
				DayNumber = DayNumber,
				DayOfWeek = DayOfWeek,
				EndDate = EndDate,
				Interval = Interval,
				Hours = Hours,
				Minutes = Minutes,
				Seconds = Seconds,
				MonthNumber = MonthNumber,
				WeekNumber = WeekNumber,
				StartDate = StartDate
			};
		}
	}
}
