/*
 * Contract for a search-server client that covers index status, index management, indexing,
 * deletion and search. Members with a body are default implementations that throw
 * NotSupportedException. An implementer must supply its own public versions to make them usable,
 * and SearchService supplies every one of them.
 */
using System;
using System.Collections.Generic;

using Bralanor.Search.Core.Rest.Entities;

namespace Bralanor.Search.Core.Rest;

public interface ISearchService
{
    string GetVersion();

    IndexRepositoryInfo[] GetInfo();

    bool IsExists(string name);

    /// <summary>
    /// In SearchService this check creates the index when the server answers 404, so it can change
    /// server state.
    /// </summary>
    bool IsReady(string name);

    void CreateIndex(string name);

    void Clear();

    IndexSearchResult Search(SearchDocumentRequest request);

    /// <summary>
    /// Both Indexing overloads end in the same bulk POST; this one first maps title and text into
    /// fields.
    /// </summary>
    void Indexing(SingleDocumentRequest request);

    [Obsolete("The API host has no endpoint for linking documents, the call fails with 404")]
    void LinkDocument(LinkDocumentRequest request);

    void DeleteDocument(DeleteDocumentRequest request);

    void Indexing(IndexingDocumentBulkRequest data);

    /// <summary>
    /// A call through the interface reaches an implementer's public method with the same signature
    /// when one exists; otherwise this default throws.
    /// </summary>
    public IndexSearchResult Search(
        string indexName,
        string text,
        string field = null,
        IEnumerable<string> fields = null,
        int? count = null,
        int? offset = null)
    {
        throw new NotSupportedException();
    }

    public IndexSearchResult ShortSearch(
        string indexName,
        string text,
        string field = null,
        IEnumerable<string> fields = null,
        int? count = null,
        int? offset = null)
    {
        throw new NotSupportedException();
    }

    public GetByIdResponse GetByIds(GetDocumentRequest request)
    {
        throw new NotSupportedException();
    }

    public List<string> GetExistingIds(string indexName, IEnumerable<string> ids)
    {
        throw new NotSupportedException();
    }

    public IndexRepositoryInfo[] GetState(string name)
    {
        throw new NotSupportedException();
    }

    public void DropAndCreateIndex(string name)
    {
        throw new NotSupportedException();
    }

    public void DropIndex(string name)
    {
        throw new NotSupportedException();
    }

    public void Flush(string name)
    {
        throw new NotSupportedException();
    }

    public void Close(string name)
    {
        throw new NotSupportedException();
    }

    public void Reindex(string name)
    {
        throw new NotSupportedException();
    }

    public string ParseQuery(string text)
    {
        throw new NotSupportedException();
    }
}
