/*
 * Holds one email message file's identifiers, content type and its location and base URIs, with no
 * behaviour.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Entities.Email
{
	public sealed class EmailMessageFile
	{
		public string Id { get; set; }

		public string ContentId { get; set; }

		public Uri ContentLocation { get; set; }

		public string ContentType { get; set; }

		public Uri ContentBase { get; set; }
	}
}
