using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Impl.Confirms
{
    /// <summary>
    /// Invitations that let new users join a customer.
    /// </summary>
    public interface IConfirmService
    {
        List<InvitationData> GetInvitations(User user, int customerId);

        /// <summary>
        /// Creates an invitation and returns its link.
        /// </summary>
        string CreateInvitation(User user, string name, DateTime? date);

        string CreateInvitation(User user, InvitationData data);

        /// <summary>
        /// The invitation that the code names, while it has not ended; else null.
        /// </summary>
        InvitationData ValidateInvitation(string code);

        void DeleteInvitation(string code, User user);

        void UpdateInvitation(InvitationData data, User user);
    }
}
