/*
 * Declares customer registration by a user, adding a user by admin request, and a bool check on
 * whether a customer id may take another user.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Auth
{
    public interface IRegistrationService
    {
        CustomerInfoModel Register(CustomerInfoModel customer, User user);

        ChatUserShort AddUserByAdmin(AddAdminUserRequest request);

        bool IsCanAddUser(int customerId);
    }
}
