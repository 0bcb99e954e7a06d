/*
 * Declares storage operations for call links, which are looked up by a string code, and for call
 * recordings, which are keyed by an egress id string. Callers use it to insert recordings, find
 * the active recording of a chat, pull a limited batch of pending imports, and close each
 * recording out as imported, failed or stopped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Dialogs.Service.Data;

public interface ICallLinkRepository
{
	Task InsertLinkAsync (CallLinkRow link, CancellationToken cancellationToken);

	/// <summary>
	/// The lookup time is passed in by the caller rather than read inside the repository.
	/// </summary>
	Task<CallLinkRow> FindLinkAsync (string code, DateTime now, CancellationToken cancellationToken);

	Task InsertRecordingAsync (RecordingRow recording, CancellationToken cancellationToken);

	Task<RecordingRow> GetActiveRecordingAsync (long chatId, CancellationToken cancellationToken);

	Task<IReadOnlyList<RecordingRow>> GetPendingImportsAsync (int limit, CancellationToken cancellationToken);

	/// <summary>
	/// Imported and failed are two separate outcomes for one egress id. The imported path records
	/// the id of the message that was produced, and the failed path records an error text.
	/// </summary>
	Task MarkImportedAsync (string egressId, long messageId, DateTime at, CancellationToken cancellationToken);

	Task MarkFailedAsync (string egressId, string error, DateTime at, CancellationToken cancellationToken);

	Task StopRecordingAsync (string egressId, DateTime stoppedAt, CancellationToken cancellationToken);
}
