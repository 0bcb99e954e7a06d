/*
 * Carries the ids of documents to delete and the index they belong to.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Requests
{
	public sealed class DeleteDocumentRequest
	{
		public List<string> Ids { get; set; }
		public string IndexName { get; set; }
	}
}
