/*
 * Stores and looks up client registrations (name, client id, secret, redirect URL, application
 * key) and authorization codes that tie a client to a user. Client lookups share one SELECT and
 * differ only in the WHERE column; code lookups do the same with their own SELECT. Each lookup
 * returns null when no row matches.
 */
using Dapper;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using System.Data;
using System.Linq;

namespace TORTELIO.Storage.Server.Dal.Impl.Auth
{
	public class ClientsRepository : RepositoryBase, IClientsRepository
	{
		readonly string _select = @"SELECT a.[Id]
								  ,a.[Name]
								  ,a.[ClientId]
								  ,a.[ClientSecret]
								  ,a.[RedirectUrl]
								  ,a.[ApplicationKey]
								  ,a.[Timestamp]
							  FROM [dbo].[AuthClients] a with(nolock)";

		readonly string _selectCode = @"SELECT ac.[Id]
								  ,ac.[Code]
								  ,ac.[ClientId]
								  ,ac.[UserId]
								  ,ac.[Timestamp]
							  FROM [dbo].[AuthorizationCode] ac with(nolock)";

		public ClientsRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		public AuthClient GetByApplicationKey(string key)
		{
			using (var conn = GetConnection())
				return conn.Query<AuthClient>(_select + " WHERE a.[ApplicationKey] = @key", new { key }, commandType: CommandType.Text).FirstOrDefault();
		}

		public AuthClient GetByClientId(string clientId)
		{
			var queryText = _select + " WHERE a.[ClientId] = @clientId";

			using (var conn = GetConnection())
				return conn.Query<AuthClient>(queryText, new { clientId }, commandType: CommandType.Text).FirstOrDefault();
		}


		/// <summary>
		/// Inserts only if no row with the same Code exists, so saving a code twice keeps the first
		/// row; Timestamp is set by the server to current UTC time rather than taken from the
		/// object.
		/// </summary>
		public void SaveCode(AuthorizationCode code)
		{
			var queryText = @"INSERT INTO [dbo].[AuthorizationCode]([Code],[ClientId],[UserId],[Timestamp]) SELECT @code,@clientId,@userId,GETUTCDATE() WHERE NOT EXISTS( SELECT TOP 1 1 FROM [dbo].[AuthorizationCode] with(nolock) WHERE [Code] = @code) ";

			using (var conn = GetConnection())
				conn.Query<AuthorizationCode>(queryText, new { code.Code, code.ClientId, code.UserId });
		}


		public AuthorizationCode GetCode(string code)
		{
			var queryText = _selectCode + " WHERE ac.[Code] = @code";

			using (var conn = GetConnection())
				return conn.Query<AuthorizationCode>(queryText, new { code }, commandType: CommandType.Text).FirstOrDefault();
		}

		/// <summary>
		/// The generated id is read in the same batch as the insert, then written into the given
		/// object, which is returned.
		/// </summary>
		public AuthClient AddClient(AuthClient client)
		{
			const string queryText = @"INSERT INTO [dbo].[AuthClients]
           ([Name]
           ,[ClientId]
           ,[ClientSecret]
           ,[RedirectUrl]
           ,[ApplicationKey])
     VALUES(@name, @clientId, @clientSecret, @redirectUrl, @applicationKey);
			SELECT @@Identity";
			using (var conn = GetConnection())
			{
				client.Id = conn.Query<long>(queryText, new {client.Name, client.ClientId, client.ClientSecret, client.RedirectUrl, client.ApplicationKey }, commandType: CommandType.Text).First();
			}
			return client;
		}

		/// <summary>
		/// Removes every row with this code; a missing code simply deletes nothing.
		/// </summary>
		public void DeleteCode(string code)
		{
			var queryText = @"DELETE FROM [dbo].[AuthorizationCode] WHERE [Code]=@code";

			using (var conn = GetConnection())
				conn.Query(queryText, new { code }, commandType: CommandType.Text);
		}	
	}	
}
