/*
 * Declares the folder layer that pairs stored EmailFolder records with live MailKit IMAP folders
 * and ImapClient connections. Callers hand in work as delegates. The Run overloads take Action
 * callbacks and the Execute overloads take Func callbacks that return a TValue. Each is given one
 * or two IMailFolder objects resolved from a folder id or an EmailFolder for a User. The interface
 * also lists, creates, renames, moves, deletes and refreshes folders, builds folder trees, and
 * reads or sets per-user email settings.
 */
using System;
using System.Collections.Generic;
using MailKit;
using MailKit.Net.Imap;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Emails;

namespace TORTELIO.Storage.Server.Services.Emails
{
    public interface IEmailFolderService
    {
        Dictionary<long, EmailFolder> GetEmailFolders(User user);

        List<EmailFolder> GetByUserId(long userId, long userEmailId);

        string GetLoginPlain(EmailLoginType loginType);

        string GetEmailLogin(EmailLoginType loginType, string email);

        /// <summary>
        /// RunMass hands its callback a List of IMailFolder in one call. The Run overload that
        /// takes a List of EmailFolder uses a callback that accepts a single IMailFolder instead.
        /// </summary>
        void RunMass(Action<List<IMailFolder>> action, User user,
            List<EmailFolder> folders);

        List<EmailFolder> GetChildrenFolders(long parentId, User user);

        void Run(Action<IMailFolder> action, User user, EmailFolder folder);

        void Run(Action<IMailFolder> action, User user, long folderId);

        bool MoveFolder(long fromId, long toId, User user);

        void RefreshFolders(User user);

        void RefreshMailBoxFolders(User user, UserEmail email, ImapClient imapClient);

        void Delete(EmailFolder folder);

        EmailFolder Create(string name, long? parentId, User user);

        /// <summary>
        /// This Run overload passes a UserEmail to the callback alongside the IMailFolder.
        /// </summary>
        void Run(Action<IMailFolder, UserEmail> action, User user, EmailFolder folder);

        void Run(Action<IMailFolder> action, User user, List<EmailFolder> folders);

        IMailFolder GetFolder(ImapClient imapClient, EmailFolderType emailFolderType);

        IMailFolder GetIMailFolder(ImapClient imapClient, UserEmail userEmail, string externalId);

        ImapClient GetClient(UserEmail user);

        EmailFolder GetFolder(long id, User user);

        UserEmail GetUserEmail(User user, EmailFolder folder);

        /// <summary>
        /// decypt defaults to true. A default declared on an interface member applies to calls made
        /// through IEmailFolderService, whatever default the implementing class declares.
        /// </summary>
        ImapClient GetNewImapClient(UserEmail email, bool decypt = true);

        List<EmailFolder> Rename(long folderId, string name, User user);

        EmailFolder CheckRights(long folderId, User user);

        void UpdateStatus(long folderId, EmailFolderStatus status, User user);

        void Clear(User user);

        List<EmailFolder> GetEmailFolders(EmailFolderType type, User user);

        List<EmailFolder> GetFoldersTree(User user);

        TValue Execute<TValue>(Func<IMailFolder, TValue> action, User user, long folderId);

        /// <summary>
        /// These two-folder Execute overloads hand the callback a pair of IMailFolder objects,
        /// chosen either by two ids or by two EmailFolder records.
        /// </summary>
        TValue Execute<TValue>(Func<IMailFolder, IMailFolder, TValue> action, User user, long fromFolderId, long toFolderId);

        TValue Execute<TValue>(Func<IMailFolder, IMailFolder, TValue> action, User user, EmailFolder folderFrom, EmailFolder folderTo);

        TValue Execute<TValue>(Func<IMailFolder, TValue> action, User user, EmailFolder folder);

        EmailFolder GetEmailFolder(long id, User user);

        EmailSettingsItem GetSettings(User user);

        void SetDefault(User user, EmailSettingsItem item);

        /// <summary>
        /// Takes an ISessionContext and a userEmailId instead of a User, unlike most members here.
        /// </summary>
        EmailFolder GetSpecialFolder(long userEmailId, EmailFolderType folderType, ISessionContext sessionContext);

        /// <summary>
        /// client is optional and defaults to null, so callers without an open ImapClient may leave
        /// it out.
        /// </summary>
        IMailFolder GetFolder(User user, EmailFolder folder, ImapClient client = null);
    }
}
