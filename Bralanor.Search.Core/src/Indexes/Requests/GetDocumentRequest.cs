/*
 * Carries the document ids to fetch, the index name and the fields to return.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Requests
{
	public sealed class GetDocumentRequest
	{
		public List<string> Ids { get; set; }
		public string IndexName { get; set; }
		public List<string> Fields { get; set; }
	}
}
