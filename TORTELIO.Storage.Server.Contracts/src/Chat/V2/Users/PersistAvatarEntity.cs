/*
 * Identifies an avatar owner by id and type; ExtId joins the type name and id with an underscore,
 * so id 7 gives "<type>_7".
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Users
{
    public class PersistAvatarEntity
    {
        public long Id { get; set; }

        public AvatarType Type { get; set; }

        public string ExtId => $"{Type}_{Id}";
    }
}
