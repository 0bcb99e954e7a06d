/*
 * Runs the chat repositories directly against the storage database. Room seeds users and a room
 * with its members through the real repositories. The tests then check who remains a member after
 * a bulk member delete and after a delete by someone who is not the owner. Logins and room names
 * pass through Storage.Unique, so data from earlier runs never clashes.
 */
using TORTELIO.Storage.Dal.Postgre.Impl.Auth;
using TORTELIO.Storage.Dal.Postgre.Impl.Chats;
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Dal.Tests;

public class ChatsTests
{
    private readonly ChatMemberRepository _members = new(Storage.Connections);

    /// <summary>
    /// A room owned by its first user, with every user as a member under the user's login as jid.
    /// </summary>
    private (string Room, User[] Users) Room(params string[] names)
    {
        var users = new UserRepository(Storage.Connections, null);
        // Room relies on Add setting each user's Id, which is used below as the owner and member
        // ids.
        var added = names.Select(x => new User { Login = Storage.Unique(x), Name = x, CustomerId = 1, Status = UserStatus.Active }).ToArray();
        foreach (var user in added)
            users.Add(user);
        var room = Storage.Unique("room");
        new ChatRoomRepository(Storage.Connections, _members).Save(new ChatRoomInfo
        {
            GroupUid = room, Title = "Team", OwnerId = added[0].Id,
            Members = added.Select(x => new ChatMember { GroupUid = room, Jid = x.Login, UserId = x.Id, IsEnabled = true }).ToList()
        });
        return (room, added);
    }

    /// <summary>
    /// Sorting the ids lets the asserts compare member lists regardless of the order the store
    /// returns.
    /// </summary>
    private long[] MemberIds(string room) => _members.Get(room).Data.Select(x => x.UserId).OrderBy(x => x).ToArray();

    [Fact]
    public void ABulkDeleteRemovesTheListedMembersOnly()
    {
        var (room, users) = Room("anna", "boris", "vera");
        var chats = new ChatRepository(Storage.Connections, null, null, new ChatRoomRepository(Storage.Connections, _members), _members);

        // Boris is removed by his jid, which is his login, and the owner, Anna, acts as the user
        // doing it, so Anna and Vera must remain.
        chats.DeleteEoChatGroupMemberBulk(new ChatRoomMembers { RoomName = room, MembersJid = new List<string> { users[1].Login } }, users[0].Id);
        Assert.Equal(new[] { users[0].Id, users[2].Id }.OrderBy(x => x), MemberIds(room));
    }

    [Fact]
    public void DeletingARoomOneDoesNotOwnKeepsItsMembers()
    {
        var (room, users) = Room("anna", "boris");
        // Boris is a member but not the owner, so after his delete the room must still list both
        // users.
        new ChatRoomRepository(Storage.Connections, _members).Delete(room, users[1].Id);
        Assert.Equal(users.Select(x => x.Id).OrderBy(x => x), MemberIds(room));
    }
}
