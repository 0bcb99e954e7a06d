/*
 * Reads and upserts one note per user in the UserNotes table on the R7StorageServerConnection
 * connection; the class is marked Obsolete.
 */
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Dal.UserNotes;
using TORTELIO.Storage.Server.Dal.UserNotes.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.UserNotes
{
    [System.Obsolete("Old")]
    public class UserNotesRepository : RepositoryBase,IUserNotesRepository
    {
        public UserNotesRepository () : base (ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Returns the first note row for the user, or null when there is none.
        /// </summary>
        public UserNote  Get(long userId)
        {
            using (var connection = GetConnection()){
                const string query = " SELECT UserId, Note FROM [dbo].[UserNotes] with(nolock) WHERE UserId = @userId";
                return connection.Query<UserNote>(query, new { userId }, commandType: CommandType.Text).FirstOrDefault();
            }
        }

        public void Update(UserNote userNote)
        {
            using (var connection = GetConnection())
            {
                // Checks for an existing row, then updates it or inserts a new one, so a single
                // call either creates or replaces the user's note.
                const string query = @"	IF (SELECT TOP 1 1 FROM [dbo].[UserNotes] with(nolock) WHERE UserId = @userId) IS NOT NULL
									UPDATE [dbo].[UserNotes] 
											SET Note = @note 
										WHERE userId = @userId
								ELSE
									INSERT INTO [dbo].[UserNotes](UserId, Note)
									VALUES(@userId, @note)	";
                connection.Query(query, new { userId = userNote.UserId, note = userNote.Note }, commandType: CommandType.Text);
            }
        }
    }
}
