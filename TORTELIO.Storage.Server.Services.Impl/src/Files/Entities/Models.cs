/*
 * Request and result models for file operations: FileRequest and FileListRequest name the acting
 * user and whether access rights should be checked, and FileResult pairs a content stream with the
 * file's metadata and its external identifiers.
 */
using System;
using System.IO;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;

// ReSharper disable once CheckNamespace
namespace TORTELIO.Storage.Server.Services.Impl.Files.Entities
{
    public sealed class FileDataModel
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public FileStatus Status { get; set; }

        public string MimeType { get; set; }

        public long Size { get; set; }

        public string Description { get; set; }

        public long OwnerId { get; set; }

        public DateTime? Timestamp { get; set; }

        public int AccessModifier { get; set; }
    }

    /// <summary>
    /// Not sealed, unlike the other models in this file, so other request types can derive from it.
    /// </summary>
    public class FileListRequest
    {
        public User User { get; set; }

        public bool CheckAccessRights { get; set; }

        public string Query { get; set; }

        public int Offset { get; set; }

        public int Count { get; set; }
    }

    public sealed class FileRequest
    {
        public long Id { get; set; }

        public User User { get; set; }

        public bool CheckAccessRights { get; set; }
    }

    public sealed class FileResult
    {
        public Stream Stream { get; set; }

        public FileDataModel File { get; set; }

        /// <summary>
        /// These external ids are strings, kept apart from the numeric Id in FileDataModel.
        /// </summary>
        public string ExternalFolderId { get; set; }
        
        public string ExternalId { get; set; }
    }
}
