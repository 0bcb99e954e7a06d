/*
 * Declares the operations against a customer's directory server, configured through
 * LdapSettingsModel. They cover signing a user in, checking the field mapping and the connection,
 * and reading users, user ids, and groups with their members.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.LDap
{
    /// <summary>
    /// Sign-in against a customer's directory server, and reading its users and groups.
    /// </summary>
    public interface ILdapProviderAuthService
    {
        ChatUserShort Login(string login, string password, LdapSettingsModel settings, Customer customer, User user);

        bool CheckMapping(LdapSettingsModel settings);

        AddLdapUser GetUser(LdapSettingsModel settings, int customerId, string uId);

        /// <summary>
        /// The ids are not returned; they are handed to the action callback in lists, with
        /// batchSize chosen by the caller.
        /// </summary>
        void GetAllUIds(LdapSettingsModel settings, Action<List<string>> action, int batchSize, DateTime? changeDate);

        List<AdminAddRoleToUser> GetAllRoles(LdapSettingsModel settings, bool isLoadMembers, int customerId, DateTime? changeDate);

        AdminAddRoleToUser GetRoleMembers(LdapSettingsModel settings, string dn);

        void Test(LdapSettingsModel settings);
    }
}
