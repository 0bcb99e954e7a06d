/*
 * Sets the note text for one user id.
 */
namespace TORTELIO.Storage.Server.Api.Host.Models.V2.UserNotes
{
    public class UpdateNoteRequest
    {
        public long UserId { get; set; }
        public string Note { get; set; }
    }
}
