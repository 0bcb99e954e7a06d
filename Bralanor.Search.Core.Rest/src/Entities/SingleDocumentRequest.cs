/*
 * One document for Indexing, which turns a non-empty Title and Text into the title and content
 * fields of a one-item bulk request.
 */
using System;

namespace Bralanor.Search.Core.Rest.Entities;

public sealed class SingleDocumentRequest
{
    public string Id { get; set; }
    public string Text { get; set; }
    public string Title { get; set; }
    public bool Overwrite { get; set; }
    public DateTime? PublishTime { get; set; }
    public DateTime? Timestamp { get; set; }
    public string IndexName { get; set; }
}
