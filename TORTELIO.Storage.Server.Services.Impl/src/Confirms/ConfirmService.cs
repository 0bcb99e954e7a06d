using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Impl.Confirms
{
    /// <summary>
    /// Invitations are "Invite" confirm requests of a customer: the code, the name as the value
    /// and the end date as the expiry. The administrators of the customer manage them; the link
    /// leads to the site (message setting siteUrl) with the code.
    /// </summary>
    public class ConfirmService : IConfirmService
    {
        private static readonly string Key = ConfirmRequestKeyEnum.Invite.ToString();

        private readonly IConfirmRequestsRepository _confirmRequestsRepository;
        private readonly IMessageSettingsService _messageSettingsService;

        public ConfirmService(IConfirmRequestsRepository confirmRequestsRepository, IMessageSettingsService messageSettingsService)
        {
            _confirmRequestsRepository = confirmRequestsRepository;
            _messageSettingsService = messageSettingsService;
        }

        /// <summary>
        /// Another customer's invitations only for a super user.
        /// </summary>
        public List<InvitationData> GetInvitations(User user, int customerId)
        {
            if (customerId != user.CustomerId && !user.IsSuperAdmin())
                throw NoRights();

            return _confirmRequestsRepository.Get(Key, customerId)
                .Select(x => new InvitationData { Code = x.HashKey, Name = x.Value, Date = x.Expired })
                .ToList();
        }

        public string CreateInvitation(User user, string name, DateTime? date)
        {
            return CreateInvitation(user, new InvitationData { Name = name, Date = date });
        }

        public string CreateInvitation(User user, InvitationData data)
        {
            if (!user.IsAdmin())
                throw NoRights();

            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _confirmRequestsRepository.Add(new ConfirmRequestsAdd
            {
                UserId = user.Id,
                CustomerId = user.CustomerId,
                NameKey = Key,
                HashKey = code,
                Value = data?.Name ?? string.Empty,
                Expired = data?.Date
            });

            var site = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault).TrimEnd('/');
            return $"{site}/invitation?code={code}";
        }

        /// <summary>
        /// The data of an invitation that exists and has not ended, with the customer the new user
        /// registers in; else null.
        /// </summary>
        public InvitationData ValidateInvitation(string code)
        {
            var invitation = string.IsNullOrWhiteSpace(code) ? null : _confirmRequestsRepository.Get(Key, code);
            return invitation == null ? null : new InvitationData { Code = invitation.HashKey, Name = invitation.Value, Date = invitation.Expired, CustomerId = invitation.CustomerId };
        }

        public void DeleteInvitation(string code, User user)
        {
            Find(code, user);
            _confirmRequestsRepository.Clear(Key, code);
        }

        public void UpdateInvitation(InvitationData data, User user)
        {
            var invitation = Find(data?.Code, user);
            invitation.Value = data.Name ?? invitation.Value;
            invitation.Expired = data.Date;
            _confirmRequestsRepository.Update(invitation);
        }

        /// <summary>
        /// The invitation, ended or not, when the user administers its customer.
        /// </summary>
        private ConfirmRequestEntity Find(string code, User user)
        {
            var invitation = string.IsNullOrWhiteSpace(code) ? null : _confirmRequestsRepository.Get(Key, code, true);
            if (invitation == null)
                throw new ApiException(ApiStatusCode.NotFound, "InvitationNotFound");
            if (!user.IsAdmin(invitation.CustomerId) && !user.IsSuperAdmin())
                throw NoRights();
            return invitation;
        }

        private static ApiException NoRights()
        {
            return new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.GeneralErrors.NoRights, "NoRights");
        }
    }
}
