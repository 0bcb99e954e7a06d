/*
 * Turns an incoming DocumentData into an IndexDocument. GetDocument fills a missing id with a new
 * GUID and takes both times from the data or from the current UTC time. It then adds the fields
 * that GetFields builds from the non-empty name-value pairs, and returns null when no field
 * survives.
 */
using System;
using System.Collections.Generic;
using Bralanor.Search.Api.Host.Controllers.Entities;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Documents;

namespace Bralanor.Search.Api.Host.Helpers
{
    public static class DocumentIndexingExtensions
    {
        public static IndexDocument GetDocument(this DocumentData d)
        {
            // The generated id is written back into d, so the caller's object and the built
            // document share the same id.
            d.Id = d.Id ?? Guid.NewGuid().ToString();
            var doc = new IndexDocument(d.Id ?? Guid.NewGuid().ToString(), 0, d.Timestamp ?? DateTime.UtcNow, d.PublishTime ?? DateTime.UtcNow, default(DocumentType));
            var fields = d.GetFields();

            //Validation
            var added = false;
            foreach (var f in fields)
            {
                doc.Add(f);
                added = true;
            }

            // A document with no usable field, for example one where every Value is empty, yields
            // null instead of an empty document.
            if (!added)
            {
                return null;
            }

            return doc;
        }

        /// <summary>
        /// Get the dynamic type fields of an entity
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Core.Documents.IndexField[] GetFields(this DocumentData data)
        {
            var now = DateTime.UtcNow;
            var fields = new List<Core.Documents.IndexField>();
            // data.Fields must not be null, because a foreach over null throws
            // NullReferenceException.
            foreach (var item in data.Fields)
            {
                // A pair with an empty name or an empty value is dropped, so a field with Name
                // "title" and Value "" adds nothing.
                if (!string.IsNullOrEmpty(item.Name) && !string.IsNullOrEmpty(item.Value))
                {
                    var fieldGenerated = item.Name.GetField(item.Value);
                    fields.Add(fieldGenerated);
                }
            }

            return fields.ToArray();
        }



    }
}
