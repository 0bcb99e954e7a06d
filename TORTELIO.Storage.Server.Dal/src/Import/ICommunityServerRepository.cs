/*
 * Contract for reading users, folders, files, mailboxes, mail state and calendars from the export
 * source, implemented by CommunityServerRepository.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities;

namespace TORTELIO.Storage.Server.Dal.Import
{
    public interface ICommunityServerRepository
    {
        List<ExportUserInfo> GetUserInfoAll();

        List<ExportUserInfo> GetUserInfoByUser(string userId);

        List<ExportFolderInfo> GetAllFolders();

        List<ExportFileInfo> GetFileInfoAll();

        List<ExportEmail> GetEmail(string userId);

        List<int> GetSharedCalendars(string userId);

        List<ExportCalendar> GetCalendars(string userId);

        List<ExportEvent> GetEvents(int calendarId);

        /// <summary>
        /// minId defaults to 0, which starts from the first message. Each call returns at most 1000
        /// rows, so the caller passes the last id again to continue.
        /// </summary>
        List<ExportEmailMessageInfo> GetEmailMessageInfo(string userId, int minId = 0);

        /// <summary>
        /// Returns null when no message matches.
        /// </summary>
        ExportEmailMessageInfo GetEmailMessageInfo(string address, string uid, string md5);
    }
}
