/*
 * Plain row shape with Dapper-style properties; StoppedAt, ImportedAt, MessageId and Error are
 * nullable, so a row may lack any of them.
 */
using System;

namespace TORTELIO.Dialogs.Service.Data
{
	/// <summary>
	/// A recording session.
	/// </summary>
	public sealed class RecordingRow
	{
		public string? EgressId { get; set; }
		public long ChatId { get; set; }
		public long StartedBy { get; set; }
		public string? FilePath { get; set; }
		public DateTime StartedAt { get; set; }
		public DateTime? StoppedAt { get; set; }
		public DateTime? ImportedAt { get; set; }
		public long? MessageId { get; set; }
		public string? Error { get; set; }
	}
}
