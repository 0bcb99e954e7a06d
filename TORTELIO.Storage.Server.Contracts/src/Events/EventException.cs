using System;

namespace TORTELIO.Storage.Server.Contracts.Events
{
	/// <summary>
	/// An exception to a recurring series, holding its own dates, status and detail.
	/// FromRecurringId links it back to the series it was split from.
	/// </summary>
	public sealed class EventException
	{
		/// <summary>
		/// Leaves every field at its default, so OwnerId and FromRecurringId start at zero until
		/// set.
		/// </summary>
		public EventException ()
		{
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
		/// Gets or sets the owner identifier.
		/// </summary>
		/// <value>The owner identifier.</value>
		public long OwnerId { get; set; }

		/// <summary>
		/// Gets or sets the detail identifier.
		/// </summary>
		/// <value>The detail identifier.</value>
		public long? DetailId { get; set; }

		/// <summary>
		/// Из какого повтора появилось данное исключение
		/// </summary>
		public long FromRecurringId { get; set; }

		/// <summary>
		/// Status of this single exception, kept apart from the status of the series it came from.
		/// </summary>
		public EventStatus Status { get; set; }

		/// <summary>
		/// Detail of the exception itself; DetailId may be null while this object is still set.
		/// </summary>
		public EventDetail Detail { get; set; }
	}
}
