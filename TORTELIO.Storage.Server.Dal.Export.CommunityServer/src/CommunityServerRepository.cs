/*
 * Maps MySQL rows onto the export entity classes through Dapper, matching column aliases to
 * property names. Each public method builds one SQL statement, passes its parameters as an
 * anonymous object and hands both to Query. No state is kept between calls except the
 * configuration, so the methods can be called in any order.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Extensions.Configuration;
using MySql.Data.MySqlClient;
using TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities;
using TORTELIO.Storage.Server.Dal.Import;

namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer
{
    /// <summary>
    /// Reads users, folders, files, mailboxes, mail state and calendars of the export source
    /// (its MySQL database, ConnectionStrings:CommunityServer). Only active, not removed rows.
    /// </summary>
    public sealed class CommunityServerRepository : ICommunityServerRepository
    {
        /// <summary>
        /// The user SELECT ends in a WHERE clause so GetUserInfoByUser can append an AND condition.
        /// The LEFT JOIN keeps users that have no core_usersecurity row, and their PasswordHash
        /// comes back null. CONCAT_WS skips NULL parts, so a missing last name gives the first name
        /// alone. The CASE turns sex 1 into 1 and any other value, NULL included, into 0, matching
        /// SexExport.
        /// </summary>
        const string UserSql = @"SELECT u.id AS ExternalId, u.tenant AS Tenant, u.username AS Login,
            CONCAT_WS(' ', u.firstname, u.lastname) AS Name, u.firstname AS FirstName, u.lastname AS LastName,
            u.email AS Email, u.phone AS Phone, s.pwdhash AS PasswordHash, u.title AS Position, u.location AS Location,
            u.contacts AS Contacts, CASE WHEN u.sex = 1 THEN 1 ELSE 0 END AS Sex, u.bithdate AS BirthDate, u.create_on AS CreatedOn
            FROM core_user u LEFT JOIN core_usersecurity s ON s.userid = u.id AND s.tenant = u.tenant
            WHERE u.removed = 0 AND u.status = 1";

        /// <summary>
        /// Read on every query to look up the CommunityServer connection string.
        /// </summary>
        readonly IConfiguration _configuration;

        public CommunityServerRepository(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public List<ExportUserInfo> GetUserInfoAll() => Query<ExportUserInfo>(UserSql);

        /// <summary>
        /// Returns an empty list when the id matches no row that passes the base filter.
        /// </summary>
        public List<ExportUserInfo> GetUserInfoByUser(string userId) =>
            Query<ExportUserInfo>(UserSql + " AND u.id = @userId", new { userId });

        /// <summary>
        /// Has no removal filter. IsFavorite is 1 when a same-tenant tag with flag 32 links to the
        /// folder with entry_type 1. The folder id is cast to text so it can be compared with
        /// entry_id.
        /// </summary>
        public List<ExportFolderInfo> GetAllFolders() =>
            Query<ExportFolderInfo>(@"SELECT f.id AS Id, f.parent_id AS ParentId, f.title AS Title, f.folder_type AS FolderType,
                EXISTS(SELECT 1 FROM files_tag t JOIN files_tag_link l ON l.tag_id = t.id AND l.tenant_id = t.tenant_id
                    WHERE t.flag = 32 AND l.entry_type = 1 AND l.entry_id = CAST(f.id AS CHAR) AND t.tenant_id = f.tenant_id) AS IsFavorite,
                f.create_by AS CreateBy FROM files_folder f");

        /// <summary>
        /// current_version = 1 gives one row per file. IsFavorite uses the folder test with
        /// entry_type 2.
        /// </summary>
        public List<ExportFileInfo> GetFileInfoAll() =>
            Query<ExportFileInfo>(@"SELECT f.id AS Id, f.folder_id AS FolderId, f.version AS Version, f.title AS Title,
                f.create_by AS CreateBy, f.comment AS Comment, f.content_length AS Length,
                EXISTS(SELECT 1 FROM files_tag t JOIN files_tag_link l ON l.tag_id = t.id AND l.tenant_id = t.tenant_id
                    WHERE t.flag = 32 AND l.entry_type = 2 AND l.entry_id = CAST(f.id AS CHAR) AND t.tenant_id = f.tenant_id) AS IsFavorite
                FROM files_file f WHERE f.current_version = 1");

        public List<ExportEmail> GetEmail(string userId) =>
            Query<ExportEmail>(@"SELECT id_user AS UserId, address AS Address, imap_password AS Password
                FROM mail_mailbox WHERE id_user = @userId AND is_removed = 0", new { userId });

        public List<int> GetSharedCalendars(string userId) =>
            Query<int>("SELECT calendar_id FROM calendar_calendar_item WHERE item_id = @userId AND is_group = 0", new { userId });

        public List<ExportCalendar> GetCalendars(string userId) =>
            Query<ExportCalendar>(@"SELECT id AS Id, name AS Name, text_color AS TextColor, background_color AS BackColor
                FROM calendar_calendars WHERE owner_id = @userId", new { userId });

        public List<ExportEvent> GetEvents(int calendarId) =>
            Query<ExportEvent>(@"SELECT id AS Id, name AS Name, description AS Description, start_date AS StartDate,
                end_date AS EndDate, all_day_long AS AllDayLong, rrule AS Rrule FROM calendar_events WHERE calendar_id = @calendarId",
                new { calendarId });

        /// <summary>
        /// Keyset paging returns at most 1000 rows with id above minId, in id order. If a call with
        /// minId 0 returns ids up to 1000, the next call passes 1000. An empty list ends the walk.
        /// </summary>
        public List<ExportEmailMessageInfo> GetEmailMessageInfo(string userId, int minId = 0) =>
            Query<ExportEmailMessageInfo>(@"SELECT id AS Id, unread AS Unread, importance AS Importance, is_removed AS IsRemoved, uidl AS Uidl
                FROM mail_mail WHERE id_user = @userId AND id > @minId ORDER BY id LIMIT 1000", new { userId, minId });

        /// <summary>
        /// Returns null when no message matches all three of address, uidl and md5.
        /// </summary>
        public ExportEmailMessageInfo GetEmailMessageInfo(string address, string uid, string md5) =>
            Query<ExportEmailMessageInfo>(@"SELECT id AS Id, unread AS Unread, importance AS Importance, is_removed AS IsRemoved, uidl AS Uidl
                FROM mail_mail WHERE address = @address AND uidl = @uid AND md5 = @md5 LIMIT 1", new { address, uid, md5 }).FirstOrDefault();

        /// <summary>
        /// Opens and disposes a new connection on every call. ToList builds the list before the
        /// connection is disposed.
        /// </summary>
        List<T> Query<T>(string sql, object param = null)
        {
            using (IDbConnection connection = new MySqlConnection(_configuration.GetConnectionString("CommunityServer")))
                return connection.Query<T>(sql, param).ToList();
        }
    }
}
