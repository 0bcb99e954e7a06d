/*
 * Turns an incoming document model into a core index document by copying its identity and times
 * and adding one index field per named, non-empty field entry. GetDocument calls GetFields and
 * returns null when that produces nothing, so callers get either a populated document or null.
 */
using Bralanor.Search.Api.Host.Controllers.Entities;
using System.Collections.Concurrent;
using Bralanor.Search.Core.Documents;
using System.Collections.Generic;
using System;
using Bralanor.Search.Core.Helpers;

namespace Bralanor.Search.Api.Host.Helpers;

public static class DocumentIndexingExtensions
{
    /// <summary>
    /// Конвертует модель документа в индекс документа
    /// </summary>
    /// <param name="d"></param>
    /// <returns></returns>
    public static Core.Documents.IndexDocument GetDocument(this DocumentData d)
    {
        var data = d;

        // A missing Id is filled in on the caller's object as well, so the model and the index
        // document end up with the same generated identifier.
        d.Id ??= Guid.NewGuid().ToString();
        // Missing Timestamp or PublishTime default to the current UTC time.
        var doc = new Core.Documents.IndexDocument(d.Id ?? Guid.NewGuid().ToString(), 0, d.Timestamp ?? DateTime.UtcNow, d.PublishTime ?? DateTime.UtcNow, DocumentType.Default);

        var indexFields = GetFields(d);
        var any = false;
        foreach (var field in indexFields)
        {
            doc.Add(field);
            any = true;
        }

        // A document with no usable fields is not indexed; callers must handle the null result.
        if (!any)
        {
            return null;
        }

        return doc;
    }

    public static IndexField[] GetFields(this DocumentData data)
    {
        var now = DateTime.UtcNow;

        List<IndexField> fields = [];

        foreach (FieldDocumentData item in data.Fields)
        {
            // Entries with an empty name or empty value are dropped, e.g. {Name:"title", Value:""}
            // adds nothing.
            if (!string.IsNullOrEmpty(item.Name) && !string.IsNullOrEmpty(item.Value))
            {
                fields.Add(item.Name.GetField(item.Value));
            }
        }

        return [.. fields];
    }
}
