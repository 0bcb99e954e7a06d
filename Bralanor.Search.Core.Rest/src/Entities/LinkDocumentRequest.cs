/*
 * Links document ids to an entity id; sent by LinkDocument.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Rest.Entities;

public class LinkDocumentRequest
{
    public long EntityId { get; set; }
    public List<string> DocumentIds { get; set; }
    public string IndexName { get; set; }
}
