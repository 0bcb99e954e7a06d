/*
 * Declares one batch calendar lookup made with a viewer's credentials over many user ids,
 * returning a DateTime per user id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Solnolix;

public interface IKs24Calendar
{
	/// <summary>
	/// The result is a dictionary keyed by user id, so it may hold fewer entries than ids
	/// requested.
	/// </summary>
	Task<IReadOnlyDictionary<long, DateTime>> GetBusyUntilAsync (Ks24Credentials viewer,
		IReadOnlyCollection<long> userIds, CancellationToken cancellationToken);
}
