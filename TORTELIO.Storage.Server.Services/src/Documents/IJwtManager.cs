/*
 * Declares JWT encoding of a payload dictionary and decoding of a token to a string. It also
 * covers building a string and object payload pair, either from a request or from a file name,
 * MIME type, link, user and link data.
 */
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Documents
{
    /// <summary>
    /// Implicit values from Desktop 0 to External 3; reordering changes them.
    /// </summary>
    public enum EditorType
    {
        Desktop,

        Mobile,

        Embedded,

        External
    }

    public interface IJwtManager
    {
        string Encode(IDictionary<string, object> payload);

        string Decode(string token);

        /// <summary>
        /// True while a document-server secret is set, so tokens are signed and checked.
        /// </summary>
        bool Enabled { get; }

        Tuple<string, object> GetPayload(GetPayloadRequest request);

        Tuple<string, object> GetPayload(string fileName, string mimeType, LinkItem link, 
            User user, LinkDataModel dataModel);
    }
}
