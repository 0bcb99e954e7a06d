/*
 * Named filter with integer and string value lists, sent in SearchDocumentRequest.Filters.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Rest.Entities;

public sealed class SearchFilterData
{
    public string Name { get; set; }
    public List<int> IntItems { get; set; }
    public List<string> StrItems { get; set; }
}
