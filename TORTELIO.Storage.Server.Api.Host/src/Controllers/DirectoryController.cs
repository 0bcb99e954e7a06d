/*
 * Plain request shapes carrying directory move and archive parameters, with no logic of their own.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
	public sealed class MoveDirectoryRequest
	{
		/// <summary>
		/// Nullable, so a request may leave the copy rule unset.
		/// </summary>
		public CopyRules? Rule { get; set; }
		public List<long> Ids { get; set; }
		public long? ToDirectoryId { get; set; }
	}

	public sealed class ArchiveDirectoryRequest
	{
		public List<long> DocumentIds { get; set; }
		public long Id { get; set; }
	}
}
