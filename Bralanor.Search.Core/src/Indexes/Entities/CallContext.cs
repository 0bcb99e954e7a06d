/*
 * Mutable state for building a query: left and right Query lists with current starting on left, a
 * fresh BooleanQuery, and the last condition's occur, distance and bothway options.
 */
using Bralanor.Search.Core.Searcher.Entities;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Entities;

class CallContext
{
    public List<Query> left = new();
    public List<Query> rigth = new();
    public List<Query> current;
    public BooleanQuery booleanQuery;

    //составные option последнего condition
    public Occur? condition;

    public int? distance;

    public bool? bothway;

    internal CallContext()
    {
        current = left;
        booleanQuery = new BooleanQuery();
    }

    public bool IsDistance
    {
        get { return distance.HasValue; }
    }
}
