/*
 * Attaches a free text note to a user id.
 */
namespace TORTELIO.Storage.Server.Dal.UserNotes.Entities
{
    public class UserNote
    {
        public long UserId { get; set; }

        public string Note { get; set; }
    }
}
