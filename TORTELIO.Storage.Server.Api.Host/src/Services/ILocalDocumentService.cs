/*
 * Defines the document and file operations the API controllers call. There are list, single and
 * search reads, rights-aware reads, copy, favourite and share queries, format conversion, several
 * download paths that return MVC action results, and uploads from a URL, a form file, a file
 * collection or an already-built FileResult. Optional arguments are compile-time constants placed
 * into each caller, so changing a default changes behaviour only after callers are recompiled.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Controllers;
using TORTELIO.Storage.Server.Api.Host.Models.Documents;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using LinkItem = TORTELIO.Storage.Server.Contracts.Entities.LinkItem;
using FileResult = TORTELIO.Storage.Server.Services.Impl.Files.Entities.FileResult;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    /// <summary>
    /// Documents and files as the API controllers use them (LocalDocumentService).
    /// </summary>
    public interface ILocalDocumentService
    {
        long GetOldLink(long id, User user);

        /// <summary>
        /// Returns untyped objects, so callers must know the element shape themselves.
        /// </summary>
        List<object> GetSharedUsers(User user, long entityId);

        FileEntityExt SaveFile(IFormFile file, FileAccessModifier fileAccessModifier, User user);

        FileEntityExt SaveFileEntityExt(Stream stream, FileEntity fileInfo);

        /// <summary>
        /// The overload taking a request returns a list; the overload taking an id returns one
        /// model.
        /// </summary>
        List<DocumentDataModel> Get(DocumentRequestModel request, User user);

        DocumentDataModel Get(long id, User user);

        /// <summary>
        /// Without arguments for them, directoryId is null and field is SearchField.AllTime.
        /// </summary>
        IEnumerable<DocumentDataModel> Search(string text, User user, long? directoryId = null, SearchField field = SearchField.AllTime);

        /// <summary>
        /// doNotCheckRights defaults to false, so the user's rights are checked unless a caller
        /// opts out.
        /// </summary>
        bool Read(long id, User user, bool doNotCheckRights = false);

        List<DocumentDataModel> Copy(DocumentCopyRequest request);

        bool Favorite(long id, int status, User user);

        AccessRightResponse GetShares(User user);

        long Convert(long id, string type, User user, string uid);

        /// <summary>
        /// user may be omitted and stays null; download defaults to false.
        /// </summary>
        IActionResult DownloadByLink(LinkItem link, User user = null, bool download = false);

        /// <summary>
        /// Range processing and download both default to false; fileId and uid are null unless
        /// given.
        /// </summary>
        IActionResult Download(long id, User user, bool enableRangeProcessing = false, bool download = false, long? fileId = null, string uid = null);

        IActionResult DownloadOffline(long id, User user, bool enableRangeProcessing = false, bool download = false, string uid = null);

        /// <summary>
        /// With the defaults, generateNewVersion is true and keepVersion is false.
        /// </summary>
        List<DocumentDataModel> Upload(string url, long id, User user, Device device, bool generateNewVersion = true, bool keepVersion = false);

        List<DocumentDataModel> Create(CreateDocumentRequest request, User user);

        List<DocumentDataModel> Upload(IFormFile file, User user, DocumentUploadInfo docHeaderInfo);

        /// <summary>
        /// FileResult here is the service-layer file entity aliased at the top, not the MVC
        /// FileResult.
        /// </summary>
        List<DocumentDataModel> Upload(FileResult file, User user, DocumentUploadInfo docHeaderInfo);

        List<DocumentDataModel> Upload(IFormFileCollection files, User user, DocumentUploadInfo docHeaderInfo);
    }
}
