/*
 * Reads and upserts a single note per user in the UserNotes table, opening a new connection from
 * the base class for each call and disposing it before returning.
 */
using System;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.UserNotes;
using TORTELIO.Storage.Server.Dal.UserNotes.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.UserNotes
{
    [Obsolete("Old")]
    public class UserNotesRepository : RepositoryBase, IUserNotesRepository
	{
	    public UserNotesRepository(IConnectionProvider connectionProvider): base(connectionProvider, ConstsRepositories.R7StorageServerUserActions) { }

        public UserNote Get(long userId)
        {
            using (var connection = GetConnection())
            {
                // FirstOrDefault yields null when the user has no note row.
                return connection.Query<UserNote>(" SELECT \"UserId\", \"Note\" FROM public.\"UserNotes\" WHERE \"UserId\"= @userId", new { userId}, commandType: CommandType.Text).FirstOrDefault();
            }
        }

	    public void Update(UserNote userNote)
	    {
	        using (var connection = GetConnection())
	        {
	            // ON CONFLICT on UserId needs a unique constraint or index on that column, so
	            // calling again for the same user overwrites Note instead of adding a second row.
	            connection.Query(@"INSERT INTO public.""UserNotes""(""UserId"", ""Note"") VALUES(@userId,@note) ON CONFLICT(""UserId"") DO UPDATE SET ""Note"" = @note", new {userNote.UserId,userNote.Note}, commandType: CommandType.Text);
	        }
        }
	}
}
