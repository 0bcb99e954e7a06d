using System;
using System.Collections.Generic;
using Bralanor.Msa.Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Models.Documents;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Helpers;
using Service.Registry;
using DocumentType = TORTELIO.Storage.Server.Contracts.Entities.DocumentType;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    /// <summary>
    /// Body of the callback posted for an upload; Status and Key are passed through as sent, and
    /// History lists the changes with the user behind each. Token is the document server's
    /// signature of these fields, when it signs them.
    /// </summary>
    public sealed class FileUploadCallbackRequest
    {
        public int Status { get; set; }

        public string Key { get; set; }

        /// <value>The url.</value>
        public string Url { get; set; }

        public FileUploadCallbackHistory History { get; set; }

        public string Token { get; set; }
    }

    public sealed class FileUploadCallbackHistory
    {
        public FileUploadCallbackChange[] Changes { get; set; }
    }

    public sealed class FileUploadCallbackChange
    {
        public FileUploadCallbackUser User { get; set; }
    }

    public sealed class FileUploadCallbackUser
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Multipart form for uploading a file. A set DocumentId adds a new version to that document,
    /// otherwise a new document is created.
    /// </summary>
    public sealed class FileUploadRequest
    {
        /// <summary>
        /// Id of editing document (when creating new version)
        /// </summary>
        /// <value>The document identifier.</value>
        public long? DocumentId { get; set; }

        /// <value>The directory identifier.</value>
        public long? DirectoryId { get; set; }

        /// <summary>
        /// Another way to name the target directory, next to DirectoryId and DirectoryType.
        /// </summary>
        public string DirectoryUid { get; set; }

        /// <value>The type of the directory.</value>
        public DirectoryType? DirectoryType { get; set; }

        public FileAccessModifier? FileAccessModifier { get; set; }

        public IFormFile File { get; set; }
    }

    /// <summary>
    /// Copies the documents in Ids, optionally under a new Name and into ToDirectoryId.
    /// </summary>
    public sealed class DocumentCopyRequestModel
    {
        public List<long> Ids { get; set; }
        
        public string Name { get; set; }

        public long? ToDirectoryId { get; set; }
    }

    /// <summary>
    /// One request shape shared by bulk operations; each operation reads only the fields it needs.
    /// </summary>
    public sealed class MassDocumentRequest
    {
        public long[] Ids { get; set; }
        
        public long? ToDirectoryId { get; set; }
        
        public List<long> ToUserIds { get; set; }
        
        public List<long> ToRoleIds { get; set; }
        
        public AccessType? AccessType { get; set; }
        
        public Boolean Notify { get; set; }
        
        /// <summary>
        /// Nullable so that leaving it out can be told apart from an explicit false.
        /// </summary>
        public bool? Recursive { get; set; }
        
        public bool IgnoreCache { get; set; }
    }
}
