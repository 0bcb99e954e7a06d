/*
 * Stores user mailbox accounts (address, password, owning user) in "UserEmails" and attaches mail
 * server settings to each one. A row either points at a shared EmailServers entry through a
 * positive ServerId, which MapUserEmail loads through the injected server repository with one
 * extra query per row, or carries its own inline IMAP/SMTP/POP settings, which are wrapped into an
 * unsaved EmailServer with CustomerId 0. Save writes the server's Id and settings alongside the
 * mailbox, so a server with Id 0 is stored as ServerId 0 and read back as inline settings.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Emails;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Emails
{
	public sealed class UserEmailRepository : RepositoryBase, IUserEmailRepository
	{
		/// <summary>
		/// Used only by MapUserEmail to resolve a ServerId into a full server record.
		/// </summary>
		private readonly IEmailServerRepository _serverService;
		/// <summary>
		/// Column list used by GetAll; GetByUserId, GetById and GetByEmail repeat it inline.
		/// </summary>
		private const string Select=@"SELECT ""Id"" ,""Email"" ,""Password"",""UserId"",""Timestamp"",""ImapServer"",""ImapConnectionType"",""ImapPort"",""SmtpServer"",""SmtpPort"",""SmtpConnectionType"",""PopServer"",""PopPort"",""PopConnectionType"",""ServerId"" FROM public.""UserEmails""";

		public UserEmailRepository(IConnectionProvider connectionProvider, IEmailServerRepository serverService) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
		{
			_serverService = serverService;
		}

		/// <summary>
		/// Get user mail data by user id
		/// </summary>
		/// <param name="userId">User ID</param>
		/// <returns>User mail object</returns>
		public List<UserEmail> GetByUserId(long userId, ISessionContext sessionContext = null)
		{
			// Passes the optional session context to the base connection factory; the other
			// methods use the parameterless overload.
			using var db = GetConnection(sessionContext);
			// Each returned row with a positive ServerId triggers a separate server query inside
			// MapUserEmail.
			return db.Query<UserEmailData>(@"SELECT ""Id"" ,""Email"" ,""Password"",""UserId"",""Timestamp"",""ImapServer"",""ImapConnectionType"",""ImapPort"",""SmtpServer"",""SmtpPort"",""SmtpConnectionType"",""PopServer"",""PopPort"",""PopConnectionType"",""ServerId"" FROM public.""UserEmails"" WHERE ""UserId""=:userId",
					new { userId = userId }, commandType: CommandType.Text).Select(MapUserEmail).ToList();
		}

		public List<UserEmail> GetShortActiveEmails()
		{
			using (var connection = GetConnection())
			{
				// The Status condition sits in the ON clause, and the IS NOT NULL filter then
				// drops unmatched rows, so only mailboxes whose user exists with Status 1 are
				// returned. Only Id and UserId are selected, so the other fields keep their
				// defaults.
				return connection.Query<UserEmail>(
					@"SELECT em.""Id"", em.""UserId"" FROM public.""UserEmails"" em LEFT JOIN public.""Users"" u ON u.""Id"" = em.""UserId"" AND u.""Status"" = 1 WHERE u.""Id"" IS NOT NULL", buffered: true)
					.ToList();
			}
		}

		/// <summary>
		/// Converts a raw row into a UserEmail. Timestamp and the inline columns are not copied
		/// onto the UserEmail itself; they only feed the EmailServer built below.
		/// </summary>
		private UserEmail MapUserEmail(UserEmailData x)
		{
			var result = new UserEmail
			{
				Email = x.Email,
				Password = x.Password,
				Id = x.Id,
				UserId = x.UserId
			};

			// A positive ServerId takes precedence over the inline columns. The inline settings
			// are used only when ImapServer is non-empty. Example: ServerId 0 and an empty
			// ImapServer leave EmailServer null.
			if (x.ServerId != null && x.ServerId > 0) result.EmailServer = _serverService.Get((long)x.ServerId);
			else if (!string.IsNullOrEmpty(x.ImapServer))
				result.EmailServer = new EmailServer
				{
					CustomerId = 0,
					ImapPort = x.ImapPort,
					ImapServer = x.ImapServer,
					PopPort = x.PopPort,
					PopServer = x.PopServer,
					SmtpPort = x.SmtpPort,
					SmtpServer = x.SmtpServer,
					SmtpConnectionType = x.SmtpConnectionType,
					PopConnectionType = x.PopConnectionType,
					ImapConnectionType = x.ImapConnectionType,
				};
			return result;
		}


		/// <summary>
		/// Save user mail data
		/// </summary>
		/// <param name="item">Objects that match the user email.</param>
		/// <returns>Returns stored object</returns>
		public UserEmail Save(UserEmail item)
		{
			using (var cnn = GetConnection())
			{
				// The insert path runs when Id is not positive. RETURNING gives the new key. If
				// the NOT EXISTS guard finds a row with that Id, nothing is inserted and
				// ExecuteScalar yields 0.
				var sql =
					@" INSERT INTO public.""UserEmails""  (""Email"" ,""Password"",""UserId"",""ImapServer"",""ImapConnectionType"",""ImapPort"",""SmtpServer"",""SmtpPort"",""SmtpConnectionType"",""PopServer"",""PopPort"",""PopConnectionType"",""ServerId"") SELECT :Email,:Password,:UserId,:ImapServer,:ImapConnectionType,:ImapPort,:SmtpServer,:SmtpPort,:SmtpConnectionType,:PopServer,:PopPort,:PopConnectionType,:ServerId WHERE NOT EXISTS(SELECT ""Id"" FROM public.""UserEmails"" AS c  WHERE c.""Id""=:Id) RETURNING ""Id""";

				if (item.Id > 0)
				{
					// The trailing SELECT :Id makes the scalar equal the item's own Id.
					sql =
						@"UPDATE public.""UserEmails""  SET ""Email""=:Email ,""Password""=:Password,""UserId""=:UserId,""ImapServer""=:ImapServer,""ImapConnectionType""=:ImapConnectionType, ""ImapPort""=:ImapPort,""SmtpServer""=:SmtpServer,""SmtpPort""=:SmtpPort,""SmtpConnectionType""=:SmtpConnectionType,""PopServer""=:PopServer,""PopPort""=:PopPort,""PopConnectionType""=:PopConnectionType,""ServerId""=:ServerId  WHERE ""Id""=:Id; SELECT :Id ";
				}
				var server = item.EmailServer;
				// Default parameters: with no EmailServer attached, ServerId is null, host fields
				// are null, and ports and connection types fall back to 0.
				object emailParameter = new
				{
					Id = item.Id,
					ServerId = server?.Id,
					SmtpServer = server?.SmtpServer,
					SmtpConnectionType = server?.SmtpConnectionType ?? 0,
					ImapConnectionType = server?.ImapConnectionType ?? 0,
					PopConnectionType = server?.PopConnectionType ?? 0,
					SmtpPort = server?.SmtpPort ?? 0,
					ImapPort = server?.ImapPort ?? 0,
					PopPort = server?.PopPort ?? 0,
					ImapServer = server?.ImapServer,
					PopServer = server?.PopServer,
					UserId = item.UserId,
					Password = item.Password,
					Email = item.Email
				};
				// A server with Id 0 is an unsaved, inline configuration. Its values are bound
				// directly from the server without the zero fallbacks, and ServerId is stored as
				// 0, which MapUserEmail later reads as inline settings.
				if (server != null && server.Id == 0)
				{
					emailParameter = new
					{
						Id = item.Id,
						ServerId = server.Id,
						SmtpServer = server.SmtpServer,
						SmtpConnectionType = server.SmtpConnectionType,
						SmtpPort = server.SmtpPort,
						ImapServer = server.ImapServer,
						ImapPort = server.ImapPort,
						ImapConnectionType = server.ImapConnectionType,
						PopConnectionType = server.PopConnectionType,
						PopPort = server.PopPort,
						PopServer = server.PopServer,
						UserId = item.UserId,
						Password = item.Password,
						Email = item.Email
					};
				}

				var id = cnn.ExecuteScalar<long>(sql, emailParameter);

				// Only an Id of exactly 0 is replaced by the key returned from the insert.
				if (item.Id == 0)
				{
					item.Id = id;
				}

				return item;
			}
		}

		/// <summary>
		/// Delete user mail data
		/// </summary>
		/// <param name="id">User mail object ID</param>
		public void Delete(long id)
		{
			using (var cnn = GetConnection())
			{
				// Deletes only the UserEmails row. A missing id deletes nothing and raises no
				// error.
				cnn.Execute(@"DELETE FROM public.""UserEmails"" WHERE ""Id"" = :id",
					new { id = id }, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Get on all user mail data
		/// </summary>
		/// <returns>All user mail data</returns>
		public List<UserEmail> GetAll()
		{
			var sql = Select;
			using var db = GetConnection();
			// Returns every user's mailboxes, each one resolved through MapUserEmail and so
			// possibly querying its server.
			return db.Query<UserEmailData>(sql, buffered: true, commandType: CommandType.Text).Select(MapUserEmail).ToList();
		}

		/// <summary>
		/// Get user mail data by ID
		/// </summary>
		/// <param name="id">User mail object Id</param>
		/// <returns>User mail object</returns>
		public UserEmail GetById(long id)
		{
			using var db = GetConnection();
			var user=db.QueryFirstOrDefault<UserEmailData>(@"SELECT ""Id"" ,""Email"" ,""Password"",""UserId"",""Timestamp"",""ImapServer"",""ImapConnectionType"",""ImapPort"",""SmtpServer"",""SmtpPort"",""SmtpConnectionType"",""PopServer"",""PopPort"",""PopConnectionType"",""ServerId"" FROM public.""UserEmails"" WHERE ""Id""=:id LIMIT 1",
				new { id = id }, commandType: CommandType.Text);
			// Returns null when no row has this id; MapUserEmail is only called with a real row.
			return user != null ? MapUserEmail(user) : null;
		}

		/// <summary>
		/// Get user mail data by email
		/// </summary>
		/// <param name="email">user email</param>
		/// <param name="userId">User ID</param>
		/// <returns>User mail object</returns>
		public UserEmail GetByEmail(string email, long userId)
		{
			using var db = GetConnection();
			// Requires an exact match on both the address and the owning user.
			var user=db.QueryFirstOrDefault<UserEmailData>(@"SELECT ""Id"" ,""Email"" ,""Password"",""UserId"",""Timestamp"",""ImapServer"",""ImapConnectionType"",""ImapPort"",""SmtpServer"",""SmtpPort"",""SmtpConnectionType"",""PopServer"",""PopPort"",""PopConnectionType"",""ServerId"" FROM public.""UserEmails"" WHERE ""Email""=:email AND ""UserId""=:userId LIMIT 1",
				new { email = email, userId = userId }, commandType: CommandType.Text);
			return user != null ? MapUserEmail(user) : null;
		}
	}
}
