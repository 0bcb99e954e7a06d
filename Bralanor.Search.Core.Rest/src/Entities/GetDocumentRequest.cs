/*
 * Lookup sent by GetByIds; with no Ids, no request is made.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Rest.Entities;

public sealed class GetDocumentRequest
{
    public List<string> Ids { get; set; }
    public string IndexName { get; set; }
    public List<string> Fields { get; set; }
}
