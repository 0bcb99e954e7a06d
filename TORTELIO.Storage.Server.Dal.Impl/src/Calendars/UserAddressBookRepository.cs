/*
 * Provides Dapper-based data access for user address books and the contact links stored in them.
 * Each method opens its own connection through GetConnection, runs one text command and disposes
 * the connection. No state is shared besides the two static SELECT prefixes. Read methods assemble
 * WHERE clauses from lists of condition strings passed to SqlHelper.GetWhere. The two save methods
 * insert when Id is 0 and update otherwise, writing the generated identity back onto the item they
 * were given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using System.Data;
using System.Data.SqlClient;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;

namespace TORTELIO.Storage.Server.Dal.Impl.Calendars
{
    public sealed class UserAddressBookRepository : RepositoryBase, IUserAddressBookRepository
    {
        /// <summary>
        /// Binds the repository to the R7StorageServerConnection constant; every query here obtains
        /// its connection through GetConnection.
        /// </summary>
        public UserAddressBookRepository()
            : base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Shared prefix for address book reads; callers append a WHERE clause after a space.
        /// with(nolock) reads without shared locks, so rows from uncommitted transactions can be
        /// returned.
        /// </summary>
        private static readonly string _select = "SELECT [Id] ,[Color]  ,[Name], [OwnerId],[Type] FROM [dbo].[UserAddressBooks] entity with(nolock) ";

        public void Delete(long id)
        {
            // Both statements run in one batch: all links of the book are removed unconditionally,
            // but the book row itself only when its Type is not 0, so a type 0 book survives with
            // no links.
            var cmd = @"DELETE FROM [dbo].[UserAddressBookLinks] WHERE [AddressBookId]=@id;
							DELETE FROM [dbo].[UserAddressBooks] WHERE [Id]=@id  AND [Type]<>0;";
            using (var d = GetConnection())
            {
                d.Execute(cmd, new { id }, commandType: CommandType.Text);
            }
        }

        public UserAddressBook Get(long id)
        {
            // A single condition makes the " OR " joiner irrelevant; FirstOrDefault yields null
            // when no book has this id.
            var q = new List<string> { $"entity.[Id]={id}" };
            var where = SqlHelper.GetWhere(q, " OR ");
            var cmd = _select + " " + where;
            using (var t = GetConnection())
            {
                return t.Query<UserAddressBook>(cmd, null, commandType: CommandType.Text).FirstOrDefault();
            }
        }

        public List<UserAddressBook> Get(List<long> ids)
        {
            // Returning early avoids sending an IN() with no values, which SQL Server rejects.
            if (!ids.FastAny())
            {
                return new List<UserAddressBook>();
            }

            // Ids are written as literals, e.g. [3, 7] becomes "entity.[Id] IN(3,7)".
            var q = new List<string> { "entity.[Id] IN(" + string.Join(",", ids) + ")" };
            var where = SqlHelper.GetWhere(q);
            var cmd = _select + " " + where;
            using (var v = GetConnection())
            {
                return v.Query<UserAddressBook>(cmd, null, commandType: CommandType.Text).ToList();
            }
        }


        public UserAddressBookLink SaveLink(UserAddressBookLink item)
        {

            var existsWhere = string.Empty;
            // The insert is guarded so a book gets at most one link per contact; when a link with
            // the same AddressBookId and ContactId exists, the SELECT yields no row and nothing is
            // inserted.
            existsWhere = "WHERE NOT EXISTS(SELECT top 1 1 FROM [dbo].[UserAddressBookLinks] as c WHERE c.[AddressBookId]=@AddressBookId AND c.[ContactId]=@ContactId ) ";


            // The trailing select @@identity returns the identity generated by the insert, which
            // ExecuteScalar reads into item.Id.
            var sqlInsert = @"INSERT INTO [dbo].[UserAddressBookLinks]
							   ([OwnerId],[LocalPhone],[BirthDate],[Surname],[MiddleName],[FirstName],[Company] ,[PhoneNumbers] ,[Email] ,[About] ,[Address] ,[Position] ,[Department],[Name] ,[AddressBookId], [ContactId])
						 SELECT
							   @OwnerId,@LocalPhone,@BirthDate,@Surname,@MiddleName,@FirstName,@Company,@PhoneNumbers ,@Email ,@About ,@Address ,@Position ,@Department,@Name ,@AddressBookId  ,@ContactId " + existsWhere + @";
			        select @@identity;";

            // OwnerId and ContactId are not updated, so they stay as first inserted, while
            // AddressBookId can change and thereby move the link to another book.
            var sqlUpdate = @"UPDATE [dbo].[UserAddressBookLinks]
					   SET [LocalPhone]=@LocalPhone,[BirthDate]=@BirthDate,[Surname]=@Surname,[MiddleName]=@MiddleName,[FirstName]=@FirstName,[AddressBookId]=@AddressBookId,[Company] = @Company,[Name] = @Name,[PhoneNumbers]=@PhoneNumbers ,[Email]=@Email ,[About]=@About ,[Address]=@Address ,[Position]=@Position ,[Department]=@Department
					 WHERE [Id]=@Id";


            // PhoneNumbers is built from the attached Contact, not from the item: work phones
            // first, then mobile phones, blank entries dropped, joined with commas. E.g. WorkPhone
            // ["101", " "] and MobilePhone ["555"] give "101,555"; with no Contact the stored
            // value is an empty string.
            var listPhone = new List<string>();

            var contact = item.Contact;
            if (contact != null)
            {
                if (contact.WorkPhone.FastAny())
                    listPhone.AddRange(contact.WorkPhone.Where(x => !string.IsNullOrWhiteSpace(x)));

                if (contact.MobilePhone.FastAny())
                    listPhone.AddRange(contact.MobilePhone.Where(x => !string.IsNullOrWhiteSpace(x)));

            }

            var param = new
            {
                item.LocalPhone,
                item.BirthDate,
                item.Id,
                item.Name,
                item.ContactId,
                item.About,
                item.Department,
                item.Email,
                item.Position,
                item.Company,
                item.Address,
                item.Surname,
                item.FirstName,
                item.MiddleName,
                PhoneNumbers = string.Join(",", listPhone),
                item.AddressBookId,
                item.OwnerId
            };
            using (var q = GetConnection())
            {
                // Id 0 marks a link that has not been stored yet.
                if (item.Id == 0)
                {
                    item.Id = q.ExecuteScalar<long>(sqlInsert, param, commandType: CommandType.Text);
                }
                else
                {
                    q.Execute(sqlUpdate, param, commandType: CommandType.Text);
                }
            }
            // The same instance is returned, with Id filled in after an insert.
            return item;
        }


        public List<UserAddressBookLink> GetLinks(UserAddressBookRequest request)
        {
            // A search is always scoped to address books; without any book ids no query is run.
            if (!request.AddressBookIds.FastAny())
                return new List<UserAddressBookLink>(0);

            var q = new List<string>();
            // Ids here filter on the linked ContactId, not on the link's own Id.
            if (request.Ids.FastAny())
                q.Add("ua.[ContactId] IN(" + string.Join(",", request.Ids) + ")");


            q.Add("[AddressBookId] IN(" + string.Join(",", request.AddressBookIds) + ")");


            var param = new DynamicParameters();
            if (!string.IsNullOrEmpty(request.Query))
            {
                // With UseLike the query is wrapped in % for a substring match on the link's name,
                // email and department and the contact's full name and email; otherwise it must
                // equal either email exactly.
                if (request.UseLike)
                {
                    param.Add("@query", "%" + request.Query + "%");
                    q.Add("(ua.[Name] LIKE @query OR ua.[Email] LIKE @query OR ua.[Department] LIKE @query OR c.[FullName] LIKE @query OR c.[Email] LIKE @query)");
                }
                else
                {
                    param.Add("@query", request.Query);
                    q.Add("(ua.[Email] = @query OR c.[Email] = @query)");
                }
            }

            // Email and Phone conditions are ORed into one parenthesized group, e.g. both set
            // gives "(c.[Email]=@email OR c.[PhoneNumber]=@phone)", so a contact matching either
            // one passes.
            var qW = new List<string>();

            if (!string.IsNullOrWhiteSpace(request.Email))
            {
                param.Add("@email", request.Email);
                qW.Add("c.[Email]=@email");
            }

            if (!string.IsNullOrWhiteSpace(request.Phone))
            {
                param.Add("@phone", request.Phone);
                qW.Add("c.[PhoneNumber]=@phone");
            }

            if (qW.Any())
                q.Add("(" + string.Join(" OR ", qW) + ")");


            // FullName is the sort column when SortOrderField is set but not one of the listed
            // values. Entries are ordered by their Id when SortOrderField is null.
            var sortField = "c.[FullName]";
            var order = string.Empty;
            if (request.SortOrderField != null)
            {
                switch (request.SortOrderField)
                {
                    case UserSortField.City:
                        sortField = "c.[City]";
                        break;
                    case UserSortField.Department:
                        sortField = "c.[Department]";
                        break;
                    case UserSortField.Company:
                        sortField = "c.[Company]";
                        break;
                    case UserSortField.Email:
                        sortField = "c.[Email]";
                        break;
                    case UserSortField.Surname:
                        sortField = "c.[Surname]";
                        break;
                    case UserSortField.Login:
                        sortField = "c.[Login]";
                        break;
                }


                // SortOrder is appended as text after the column, e.g. City with a descending
                // order value produces "ORDER BY c.[City]" followed by that value's string form.
                order = string.Format("ORDER BY {0} {1}", sortField, request.SortOrder);
            }

            if (string.IsNullOrEmpty(order))
                order = "ORDER BY ua.[Id]";

            // OFFSET/FETCH needs an ORDER BY, which the fallback above always supplies. E.g.
            // Offset 20 and Size 10 give " OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY", i.e. rows 21
            // to 30.
            var offset = request.Offset;

            var limit = string.Empty;
            if (offset == 0)
            {
                limit = string.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", offset, request.Size);
            }
            else
            {
                limit = string.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", offset, request.Size);
            }

            // The inner join drops links whose ContactId has no row in Contacts, and it lets the
            // c. conditions and sort columns refer to the contact.
            var cmd = _selectLinks + "  INNER JOIN  [dbo].[Contacts] AS c ON c.[Id]=ua.[ContactId] " + SqlHelper.GetWhere(q) + " " + order + " " + limit;
            using (var v = GetConnection())
            {
                return v.Query<UserAddressBookLink>(cmd, param, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// OwnerId and BirthDate are not selected, so links read through this prefix keep their
        /// default values for those properties.
        /// </summary>
        private static readonly string _selectLinks = "SELECT ua.[LocalPhone],ua.[Surname],ua.[MiddleName],ua.[FirstName],ua.[Company],ua.[PhoneNumbers] ,ua.[Email] ,ua.[About] ,ua.[Address] ,ua.[Position] ,ua.[Department] ,ua.[Id],ua.[AddressBookId],ua.[ContactId],ua.[Name]  FROM [dbo].[UserAddressBookLinks] as ua ";


        public List<UserAddressBookLink> GetLinkByIds(List<long> ids)
        {
            if (!ids.FastAny())
                return new List<UserAddressBookLink>(0);
            // Looks links up by their own primary key, e.g. [5, 9] gives "WHERE ua.[Id] IN(5,9)".
            var cmd = _selectLinks + " WHERE ua.[Id] IN(" + string.Join(",", ids) + ")";

            using (var v = GetConnection())
                return v.Query<UserAddressBookLink>(cmd, null, commandType: CommandType.Text).ToList();
        }

        public List<UserAddressBookLink> GetLinkByContactIds(List<long> ids, List<long> addressBookIds)
        {
            {
                // Matches contacts by id but only within the given address books.
                if (!ids.FastAny())
                    return new List<UserAddressBookLink>(0);
                var cmd = _selectLinks + " WHERE ua.[ContactId] IN(" + string.Join(",", ids) + ") AND ua.[AddressBookId] IN (" + string.Join(",", addressBookIds) + ")";

                using (var v = GetConnection())
                    return v.Query<UserAddressBookLink>(cmd, null, commandType: CommandType.Text).ToList();
            }
        }

        public UserAddressBookLink GetLink(long id)
        {
            // Returns null when no link has this id.
            var cmd = string.Format("{0} WHERE [Id]={1}", _selectLinks, id);

            using (var v = GetConnection())
                return v.Query<UserAddressBookLink>(cmd, null, commandType: CommandType.Text).FirstOrDefault();
        }

        public void DeleteLinks(List<long> ids)
        {
            // With no ids nothing is sent, so an empty IN() never reaches the server.
            if (!ids.FastAny())
                return;
            var cmd = "DELETE FROM [dbo].[UserAddressBookLinks] WHERE [Id] IN(" + string.Join(",", ids) + ");";
            using (var v = GetConnection())
                v.Execute(cmd, null, commandType: CommandType.Text);


        }

        public List<UserAddressBook> Get(User user)
        {
            var q = new List<string>();
            // Books owned by the user are ORed with the access-rights condition SqlHelper builds
            // for the user and the Contact entity type, so books reachable through rights are
            // returned along with owned ones.
            q.Add(string.Format("entity.[OwnerId]={0}", user.Id));
            var whereaRights = SqlHelper.GetConditionAccessRightsExists(user, EntityTypes.Contact);
            if (!string.IsNullOrEmpty(whereaRights))
            {
                q.Add(whereaRights);
            }

            var where = SqlHelper.GetWhere(q, " OR ");
            var cmd = _select + " " + where;
            using (var t = GetConnection())
            {
                return t.Query<UserAddressBook>(cmd, null, commandType: CommandType.Text).ToList();
            }
        }

        public UserAddressBook Save(UserAddressBook item)
        {

            var existsWhere = string.Empty;
            // For Default, External, Video and Fs books the insert is skipped when the owner
            // already has a book of that type, keeping one per owner per type; other types can
            // repeat.
            if (item.Type == UserAddressBookType.Default || item.Type == UserAddressBookType.External
                || item.Type == UserAddressBookType.Video || item.Type == UserAddressBookType.Fs)
                existsWhere = "WHERE NOT EXISTS(SELECT top 1 1 FROM [dbo].[UserAddressBooks] as c WHERE c.[OwnerId]=@OwnerId AND c.[Type]=@Type ) ";


            var sqlInsert = @"INSERT INTO [dbo].[UserAddressBooks]
							   ([Name] ,[Color], [OwnerId],[Type])
						 SELECT
							   @Name ,@Color  ,@OwnerId,@Type " + existsWhere + @";
			        select @@identity;";

            // The update can change Type without the per-type existence check that the insert
            // applies.
            var sqlUpdate = @"UPDATE [dbo].[UserAddressBooks]
					   SET [Name] = @Name  ,[Color]=@Color , [Type]=@Type
					 WHERE [Id]=@Id";

            var param = new
            {
                item.Id,
                item.Name,
                item.OwnerId,
                item.Color,
                Type = (int)item.Type
            };
            using (var q = GetConnection())
            {
                if (item.Id == 0)
                {
                    item.Id = q.ExecuteScalar<long>(sqlInsert, param, commandType: CommandType.Text);
                }
                else
                {
                    q.Execute(sqlUpdate, param, commandType: CommandType.Text);
                }
            }
            return item;
        }


        public void UpdateLinks(long id, long newId)
        {
            // Repoints every link to contact id onto newId, across all books and owners.
            var cmd = @"UPDATE [dbo].[UserAddressBookLinks] SET [ContactId] = @newId WHERE [ContactId] = @id";
            using (var v = GetConnection())
            {
                v.Query(cmd, new { newId, id }, commandType: CommandType.Text);
            }
        }
    }
}
