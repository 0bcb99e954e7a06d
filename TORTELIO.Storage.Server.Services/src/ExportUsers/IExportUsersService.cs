/*
 * Declares exporting users with their folders, favorites, roles, file and folder rights, and mail.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.ExportUsers
{
    public interface IExportUsersService
    {
        Dictionary<long, FolderExportData> GetFolderTree(List<ExportFolderInfo> all);

        /// <summary>
        /// customerId defaults to 1, and so does ExportRoles'. Calls through this interface use
        /// these defaults whatever an implementation declares.
        /// </summary>
        User ExportOnlyFoldersUser(UserExportData userExportData, List<FolderExportData> folders, int customerId = 1);

        User ExportUser(CsExportUserRequest request);

        void ExportFavorites(UserExportData userExportData);

        void ExportRoles(int customerId = 1);

        void ExportUserRoles(User user);

        void ExportFileRights(UserExportData user, FileExportData fileExportData, DocumentInfo doc);

        void ExportFolderRights(UserExportData user, FolderExportData folderExportData);

        User ExportUser(UserExportData userExportData, int customerId);

        void ExportUserMails(User user, ExportEmail mail);
    }
}
