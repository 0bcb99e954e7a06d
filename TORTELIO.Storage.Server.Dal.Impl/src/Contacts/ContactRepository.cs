/*
 * Reads and writes contact rows in the Contacts table through Dapper, joined with Users so each
 * contact carries its user id and photo id. Contacts are soft-deleted by setting State to
 * DeletedState, and every read filters those rows out. Save inserts or updates each contact,
 * filling in a Jid from GetNewJidNumber when the contact has none, and writes the resulting id
 * back onto the passed objects. Search assembles a filtered, sorted and paged query from a
 * request, and Union merges one contact into another across the related chat tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;

using TORTELIO.Storage.Server.Contracts;
namespace TORTELIO.Storage.Server.Dal.Impl.Contacts
{
	public sealed class ContactRepository : RepositoryBase, IContactRepository
	{
		/// <summary>
		/// State value for soft-deleted rows; Delete writes it and every read query excludes it.
		/// </summary>
		private const int DeletedState = -1;
		/// <summary>
		/// Save writes this State on both insert and update, so saving a soft-deleted contact by Id
		/// makes it active again.
		/// </summary>
		private const int ActiveState = 1;

		#region impl
		/// <summary>
		/// Sets or clears (null imageId) the image and stamps Modified with UTC time; it does not
		/// check State, so deleted rows are updated too.
		/// </summary>
		public void UpdateAvatar(long id, long? imageId)
		{
			using (var connection = GetConnection())
			{
				string query = "update [dbo].[Contacts]  set [ImageId]=@ImageId, [Modified]=@Modified WHERE [Id]= @id";
				connection.Query<int>(query, new { ImageId = imageId, Modified= DateTime.UtcNow, id = id }, null, true, null, CommandType.Text);
			}
		}

		public List<Contact> GetAll()
		{
			using (var connection = GetConnection())
			{
				string query = SelectQuery + @"
				where c.[State] <> @deleted ";
				return connection.Query<Contact>(query,new { deleted = DeletedState }).ToList();
			}
		}

		/// <summary>
		/// Soft delete: the row stays in the table with State -1, so Get, GetAll and the lookups
		/// stop returning it but Union and UpdateAvatar still see it.
		/// </summary>
		public void Delete(long id)
		{
			using (var connection = GetConnection())
			{
				string query = $" UPDATE [dbo].[Contacts] SET State={DeletedState} WHERE Id=@id";
				connection.Execute(query, new { id = id });
			}
		}

		/// <summary>
		/// Returns null when the id does not exist or the row is soft-deleted.
		/// </summary>
		public Contact Get(long id)
		{
			using (var connection = GetConnection())
			{
				
				var parameters = new DynamicParameters();
				parameters.Add("@id", id);
				parameters.Add("@deleted",DeletedState);
				string query = SelectQuery + " where c.[Id] =@id AND c.[State] <> @deleted";
				return connection.Query<Contact>(query,parameters).FirstOrDefault();
			}
		}

		public List<Contact> Get(List<long> ids)
		{
			// If FastAny reports no ids, an empty list is returned and no connection is opened.
			if(!ids.FastAny())
				return new List<Contact>();

			using (var connection = GetConnection())
			{
				var parameters=new DynamicParameters();
				var table=ids.Select(x => new {ID=x}).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
				parameters.Add("@ids", table);
				parameters.Add("@deleted", DeletedState);

				string query = SelectQuery + " where c.[Id] IN(" + string.Join(",", ids) + ") AND c.[State] <> @deleted";
				return connection.Query<Contact>(query, parameters).ToList();
			}
		}

		public List<Contact> GetUsersByPhones(List<string> phones)
		{
			// Anonymous types compare by value, so Distinct removes repeated phone numbers before
			// they go into the table-valued parameter.
			var list = phones.Select(x => new {ID= x}).Distinct();
			var parameters = new DynamicParameters();
			parameters.Add("@ids", list.ToDataTable().AsTableValuedParameter("[dbo].[ListOfStrings]"));
			parameters.Add("@deleted", DeletedState);
			using (var connection = GetConnection())
			{
				// Save stores phones after NormalizePhone, so the given phones must already be in
				// that form to match.
				var query =
					SelectQuery + " where c.[PhoneNumber] IN (SELECT ID FROM @ids) AND c.[State] <> @deleted";
				return connection.Query<Contact>(query, parameters).ToList();
			}

		}

		public List<Contact> Save(List<Contact> items)
		{
// If a row with the same ExternalId exists, its id is returned and nothing is inserted; otherwise
// the new identity is returned. The NOT EXISTS repeats the check at insert time.
const string InsertQuery =
@"
				DECLARE @ContactId BIGINT 
				
				SELECT TOP 1 @ContactId = [Id] FROM [dbo].[Contacts] c WITH(NOLOCK) WHERE c.[ExternalId]=@ExternalId

				IF @ContactId IS NULL
				BEGIN
					INSERT INTO [dbo].[Contacts]
						   ([Type]
						   ,[FullName]
                           ,[FirstName]
                           ,[Surname]
                           ,[MiddleName]
                           ,[Json]
						   ,[Email]
                           ,[IsConfirmed]
                           ,[Jid]
                           ,[ImportedByUserId]
						   ,[BirthDate]
						   ,[ImageId]
						   ,[Login]
						   ,[Notes]
						   ,[ArchivedDate]
						   ,[State]
						   ,[ExternalId]
						   ,[PhoneNumber]
                           ,[AddressId]
						   ,[Address]
						   ,[Company],[City],[Department])
					 SELECT
						   @Type
						   ,@FullName,@FirstName,@Surname,@middleName,@Json
						   ,@Email,@IsConfirmed,@Jid,@ImportedByUserId
						   ,@BirthDate
						   ,@ImageId
						   ,@Login
						   ,@Notes
						   ,@ArchivedDate
						   ,@State
						   ,@ExternalId
						   ,@PhoneNumber
                           ,@AddressId
						   ,@Address
						   ,@Company,@City,@Department WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[Contacts] c WITH(NOLOCK) WHERE c.[ExternalId]=@ExternalId)
								
						SELECT @@IDENTITY; END 
				ELSE 
						SELECT @ContactId ";

// Ends with SELECT @Id so ExecuteScalar yields the same id the update path was given.
const string UpdateQuery =
@"
					UPDATE [dbo].[Contacts]
							   SET [Type]=@Type
						   ,[FullName]=@FullName,[FirstName]=@FirstName,[Surname]=@Surname,[MiddleName]=@MiddleName,[Json]=@Json
						   ,[BirthDate]=@BirthDate
						   ,[ImageId]=@ImageId
						   ,[Login]=@Login,[Email]=@Email,[IsConfirmed]=@IsConfirmed,[Jid]=@Jid,[ImportedByUserId]=@ImportedByUserId
						   ,[Notes]=@Notes
						   ,[ArchivedDate]=@ArchivedDate
						   ,[State]=@State
						   ,[ExternalId]=@ExternalId
						   ,[PhoneNumber]= @PhoneNumber
                           ,[AddressId] = @AddressId
						   ,[Address] = @Address
						   ,[Company]=@Company,[City]=@City,[Department]=@Department
						WHERE [Id]=@Id; SELECT @Id ";
			using (var connection = GetConnection())
			{
				foreach (var contact in items)
				{
					// Null entries are skipped but stay in the returned list.
					if (contact == null) continue;
					if (string.IsNullOrEmpty(contact.Jid))
					{
						contact.Jid = GetNewJidNumber();
					}
					contact.OriginalType = contact.Type;
					string query = InsertQuery;
					// Id greater than zero selects the update; zero or negative selects the
					// insert-or-reuse path.
					if (contact.Id > 0) query = UpdateQuery;
					// Email is stored lowercased, and that lowercased value is also the second
					// fallback for ExternalId below.
					contact.Email = contact.Email?.ToLowerInvariant();
                    contact.FullName = contact.GetFullName();
					// The scalar result replaces contact.Id, so callers see the stored id on the
					// same objects they passed in. ExternalId falls back to Email, then Login;
					// Comment is written to the Notes column.
					contact.Id=connection.ExecuteScalar<long>(query, new
						{
						    contact.Type,contact.ImportedByUserId,contact.Jid
							,contact.Email,contact.IsConfirmed
							,contact.MiddleName,contact.FirstName,contact.Json,contact.Surname,FullName=contact.FullName??contact.Login
							,contact.BirthDate,contact.ImageId,contact.Login,Notes=contact.Comment,contact.ArchivedDate,State = ActiveState
							,UserId=contact.UserId,ExternalId=contact.ExternalId??contact.Email??contact.Login
							,contact.Id,PhoneNumber=!string.IsNullOrEmpty(contact.PhoneNumber)? contact.PhoneNumber.NormalizePhone():null
							,contact.AddressId,contact.Address
							,contact.Company,contact.City,contact.Department
						});
				}
			}

			return items;
		}

		/// <summary>
		/// All entries of query end up combined through SqlHelper.GetWhere with " AND ".
		/// </summary>
		public List<Contact> Search(ContactSearchRequest request)
		{
			var query = new List<string>();
			if(request.CustomerIds.FastAny())
			{
				// The customer filter uses the LEFT JOINed Users row, so contacts without a user
				// have a NULL CustomerId and never match it.
				var customerIds = "u.[CustomerId] IN (" + string.Join(",", request.CustomerIds) + ")";
				if (request.Ids.FastAny())
				{
					var delimiter = " OR ";
					// OR is used only when IsConcut is set and Query is not blank. Example: Ids
					// [5], CustomerIds [2], IsConcut true, Query "ann" gives "(c.[Id] IN (5) OR
					// u.[CustomerId] IN (2))"; with Query empty the same ids are joined by AND.
					if(!request.IsConcut || string.IsNullOrWhiteSpace(request.Query))
						delimiter = " AND ";
					query.Add("(c.[Id] IN ("+ string.Join(",", request.Ids) + ")" + delimiter + customerIds+")");
				}
				else
					query.Add(customerIds);
			}
			else if (request.Ids.FastAny())
			{
				query.Add("c.[Id] IN (" + string.Join(",", request.Ids)+")");
			}
			
			if (request.RoleIds.FastAny())
			{
				var roleIds = string.Join(",", request.RoleIds);
				query.Add("u.[Id] IN (SELECT rur.[UserId] FROM [dbo].[RoleUserRelations] rur WHERE rur.[RoleId] IN(" + roleIds + "))");
			}
			var parameters = new DynamicParameters();
			var queryParameters = new List<string>();
			if (!string.IsNullOrWhiteSpace(request.Email))
			{
				parameters.Add("@email", request.Email);
				queryParameters.Add("c.[Email]=@email");
			}

			if (!string.IsNullOrWhiteSpace(request.Phone))
			{
				parameters.Add("@phone",request.Phone);
				queryParameters.Add("c.[PhoneNumber]=@phone");
			}

			if (!string.IsNullOrEmpty(request.Query))
			{
				parameters.Add("@query", request.Query);
				// UseLike gives substring matches on FullName or Email; otherwise the text must
				// equal one of the name parts or the email exactly.
				if (request.UseLike)
				query.Add("(c.[FullName] LIKE '%'+@query+'%' OR c.[Email] LIKE '%'+@query+'%')");
				else query.Add("(c.[MiddleName] = @query OR c.[Surname] = @query OR c.[FirstName] = @query OR c.[FullName] = @query OR c.[Email] = @query)");
			}
		
			query.Add("c.[State] <> @deleted");
			parameters.Add("@deleted", DeletedState);

			// Used when SortOrderField is null or holds a value not listed below.
			string sortColumn = "c.[FullName]";
			var sort = string.Empty;
			if (request.SortOrderField != null)
			{
				switch (request.SortOrderField.Value)
				{
					case UserSortField.Login: sortColumn = "c.[Login]";
						break;
					case UserSortField.Email: sortColumn = "c.[Email]";
						break;
					case UserSortField.Surname: sortColumn = "c.[Surname]";
						break;
					case UserSortField.Department: sortColumn = "c.[Department]";
						break;
					case UserSortField.Company: sortColumn = "c.[Company]";
						break;
					case UserSortField.City: sortColumn = "c.[City]";
						break;
				}

			}

			// The value of SortOrder (its default when null) is written as text after the column.
			// SQL Server needs an ORDER BY for the OFFSET/FETCH paging that follows.
			sort = $"ORDER BY {sortColumn} {request.SortOrder.GetValueOrDefault()}";

			// Both branches build the same paging clause; Offset counts rows to skip and Size rows
			// to return.
			var offset = request.Offset;
			var limit = string.Empty;
			if (offset == 0)
			{
				limit = $" OFFSET {offset} ROWS FETCH NEXT {request.Size} ROWS ONLY";
			}
			else
			{
				limit = $" OFFSET {offset} ROWS FETCH NEXT {request.Size} ROWS ONLY";
			}
			using (var connection = GetConnection())
			{
				var selectQuery = SelectQuery + " " + SqlHelper.GetWhere(query," AND ") + " " + sort + " " + limit;
				return connection.Query<Contact>(selectQuery, parameters).ToList();
			}
		}
		
		/// <summary>
		/// Matches either Login or PhoneNumber; the argument is not normalized here, so it must
		/// already be in stored form to match PhoneNumber.
		/// </summary>
		public Contact GetByPhone(string phone)
		{

			using (var connection = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add("@phone", phone);
				parameters.Add("@deleted", DeletedState);
				string query = SelectQuery + @"
						where (c.[Login]=@phone OR c.[PhoneNumber]=@phone) AND c.[State] <> @deleted";
				return connection.Query<Contact>(query,parameters).FirstOrDefault();
			}
		}

		public Contact GetByJid(string jid)
		{

			using (var connection = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add("@jid", jid);
				parameters.Add("@deleted", DeletedState);
				string query = SelectQuery + @"
						where (c.[Jid]=@jid) AND c.[State] <> @deleted";
				return connection.Query<Contact>(query,parameters).FirstOrDefault();
			}
		}

		/// <summary>
		/// Save stores Email lowercased but this lookup passes the argument as given, so a
		/// mixed-case email matches only if the column collation ignores case.
		/// </summary>
		public Contact GetByEmail(string email)
		{
			using (var connection = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add("@email", email);
				parameters.Add("@deleted", DeletedState);
				string query = SelectQuery + @"
						where (c.[Login]=@email OR c.[Email]=@email) AND c.[State] <> @deleted";
				return connection.Query<Contact>(query,parameters).FirstOrDefault();
			}

		}

		/// <summary>
		/// Merges contact deleteId into id. Recommendations from an owner who already recommends id
		/// are deleted first so the re-pointing does not leave two rows per owner. References in
		/// Users and the chat tables are then moved. The source row is hard-deleted, not
		/// soft-deleted, and its phone and Jid are captured via OUTPUT and copied onto the target
		/// only when non-null (ISNULL keeps the target's values otherwise, including when no row
		/// was deleted).
		/// </summary>
		public void Union(long id, long deleteId)
		{
			const string query = @"UPDATE [dbo].[Users] SET [ContactId] = @id WHERE [ContactId] = @from 

						                         DELETE rec
                             FROM [dbo].[ChatUserRecommendations] rec 
                             WHERE [ContactId]= @from
                               AND EXISTS(SELECT [Id] FROM [dbo].[ChatUserRecommendations] r WITH(NOLOCK)
                                    WHERE r.[ContactId] = @id AND rec.[OwnerId] = r.[OwnerId]
                               )
						                         UPDATE [dbo].[ChatUserRecommendations] SET [ContactId] = @id WHERE [ContactId] = @from 
						                         UPDATE [dbo].[ChatContactPhones] SET [ChatContactId] = @id WHERE [ChatContactId] = @from 
						                         UPDATE [dbo].[ChatGeolocation] SET [ContactId] = @id WHERE [ContactId] = @from 
						                         UPDATE [dbo].[ChatUserRelations] SET [ContactId] = @id WHERE [ContactId] = @from 
						                         UPDATE [dbo].[ChatContactEmails] SET [ChatContactId] = @id WHERE [ChatContactId] = @from 
						                         UPDATE [dbo].[ChatContactLocations] SET [ContactId] = @id WHERE [ContactId] = @from 

						                         DECLARE @phone TABLE ([Phone] NVARCHAR(25), [Jid] VARCHAR(255))

						                         DELETE [dbo].[Contacts]  
						                         OUTPUT  deleted.[PhoneNumber], deleted.[Jid] INTO @phone
						                         WHERE [Id] = @from 

						                         UPDATE [dbo].[Contacts] SET [PhoneNumber] = ISNULL((SELECT TOP 1 [Phone] FROM @phone), [PhoneNumber]), 
															 [Jid] = ISNULL((SELECT TOP 1 [Jid] FROM @phone), [Jid])
						                         WHERE [Id] = @id
						                         ";
			using (var connection = GetConnection())
			{
				connection.Execute(query, new { id = id, from = deleteId });

			}

		}
		#endregion

		#region Helpers
		/// <summary>
		/// Per-instance generator used only by GetNewJidNumber.
		/// </summary>
		Random _rnd;

		public ContactRepository()
			: base(ConstsRepositories.R7StorageServerConnection)
		{
			_rnd = new Random();
		}

		/// <summary>
		/// The LEFT JOIN keeps contacts without a user, leaving UserId and PhotoId null. A contact
		/// linked from several users appears once per user, and single-row lookups then take the
		/// first. NOLOCK reads may include uncommitted rows.
		/// </summary>
		private static string SelectQuery = @"SELECT c.[City] , c.[Company] , c.[Department],c.[Id],c.[FullName],c.[FirstName],c.[Surname],c.[MiddleName],c.[Json]
							  , c.[Type]
							  , c.[Jid]
							  , c.[BirthDate]
                              , c.[Email]
                              , c.[IsConfirmed]
                              , c.[ImportedByUserId]
							  , c.[ImageId]
							  , c.[Login]
							  , c.[Notes]
							  , c.[ArchivedDate]
							  , c.[State]
							  , c.[ExternalId]
							  , c.[PhoneNumber]
						      ,u.[Id] as [UserId],u.[PhotoId] as [PhotoId]
							  ,c.[Address]
						  FROM [dbo].[Contacts] c WITH(nolock) 
							LEFT JOIN [dbo].[Users] u WITH(nolock) ON u.ContactId=c.Id ";

		/// <summary>
		/// Draws random 64-bit values until one is not already used as a Jid, querying the database
		/// once per attempt. A ulong has at most 20 decimal digits, so padding to 20 gives
		/// fixed-width strings, e.g. 42 becomes "00000000000000000042".
		/// </summary>
		public string GetNewJidNumber()
		{
			var bytes = new byte[8];
			string json;
			ulong i;
			do
			{
				_rnd.NextBytes(bytes);
				i = BitConverter.ToUInt64(bytes, 0);
				json = i.ToString().PadLeft(20, '0')??"";

			} while (ExistJid(json));

			return json;
		}

		/// <summary>
		/// True when any contact row, deleted or not, already has this Jid.
		/// </summary>
		public bool ExistJid( string jid)
		{
			
			using (var connection = GetConnection())
			{
				var query = "SELECT [jid] FROM [dbo].[Contacts] with(nolock) WHERE [jid] = @Jid";
				return connection.Query<dynamic>(query, new {jid = jid}).Any();
			}
		}
		#endregion
	}

}
