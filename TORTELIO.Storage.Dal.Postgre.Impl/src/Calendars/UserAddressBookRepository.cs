/*
 * Stores user address books and the links that attach contacts to them in PostgreSQL, using
 * Dapper. Each method opens its own connection from GetConnection and disposes it before
 * returning. A link row belongs to one book, points at one Contacts row and may carry its own
 * values that override the contact's. Save and SaveLink insert when Id is 0 and update otherwise,
 * and they write the generated Id back onto the object passed in. The read methods build WHERE
 * text from conditions and id lists, and most of them pass it through SqlHelper.GetWhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Dal;
using Dapper;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Calendars
{
    using Server.Contracts.Helpers;
    using Server.Dal.Addresses;
    using Server.Contracts;
    using Server.Contracts.Models;
    using System.Data.Common;

    public sealed class UserAddressBookRepository : RepositoryBase, IUserAddressBookRepository
    {
        const string Select = @"SELECT ""Id"", ""Color"", ""Name"", ""OwnerId"", ""Type"" FROM public.""UserAddressBooks"" entity ";
        /// <summary>
        /// For each name, company, department, email, address and birth-date column, coalesce takes
        /// the link's value when it is not null and the contact's value otherwise. For example, a
        /// null ua.FirstName with c.FirstName "Anna" yields "Anna". Name falls back to c.FullName,
        /// while LocalPhone, PhoneNumbers, About and Position come only from the link. Because of
        /// the inner join, a link whose ContactId has no Contacts row is never returned.
        /// </summary>
        static readonly string _selectLinks = @"SELECT  coalesce(ua.""BirthDate"",c.""BirthDate"") as ""BirthDate"",ua.""LocalPhone"",coalesce(ua.""FirstName"",c.""FirstName"") as ""FirstName"" ,coalesce(ua.""MiddleName"",c.""MiddleName"") as ""MiddleName"", coalesce(ua.""Surname"",c.""Surname"") as ""Surname"", coalesce(ua.""Company"",c.""Company"") as ""Company"",coalesce(ua.""Department"",c.""Department"") as ""Department"",coalesce(ua.""Name"",c.""FullName"") as ""Name"",coalesce(ua.""Email"",c.""Email"") as ""Email"",coalesce(ua.""Address"",c.""Address"") as ""Address"",ua.""PhoneNumbers"" ,ua.""About"" ,ua.""Position"" ,ua.""Id"",ua.""AddressBookId"",ua.""ContactId"" FROM public.""UserAddressBookLinks"" ua  INNER JOIN  public.""Contacts"" AS c ON c.""Id""=ua.""ContactId""";

        /// <summary>
        /// The base class receives the connection provider together with the named storage
        /// connection constant used for every query here.
        /// </summary>
        public UserAddressBookRepository(IConnectionProvider connectionProvider)
           : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }



        public void Delete(long id)
        {
            using (var connection = GetConnection())
            {
                // Both statements run in one command, and the links go first. A book whose Type is
                // 0 keeps its row, but its links are still removed, so it ends up empty rather
                // than deleted.
                string script = @"DELETE FROM public.""UserAddressBookLinks"" WHERE ""AddressBookId""=:id;DELETE FROM public.""UserAddressBooks"" WHERE ""Id""=:id AND ""Type""<>0;";
                connection.Execute(script, new { id = id });
            }
        }

        public UserAddressBook Get(long id)
        {
            // id is a long, so the condition is inlined as plain digits rather than bound as a
            // parameter.
            var where = SqlHelper.GetWhere(new List<string>() { $@"entity.""Id""={id}" }, " OR ");

            var script = $@"SELECT ""Id"", ""Color"", ""Name"", ""OwnerId"", ""Type"" FROM public.""UserAddressBooks"" entity  {where}";
            using (var connection = GetConnection())
            {
                // FirstOrDefault returns null when no book has this id.
                return connection.Query<UserAddressBook>(script).FirstOrDefault();
            }
        }

        public List<UserAddressBook> Get(List<long> ids)
        {
            // An empty id list returns a new empty list without opening a connection, so no empty
            // IN() clause is ever built.
            if (!ids.FastAny())
                return new List<UserAddressBook>();

            var where = SqlHelper.GetWhere(new List<string>() { @"entity.""Id"" IN(" + string.Join(",", ids) + ")" }, " AND ");

            var script = $@"SELECT ""Id"", ""Color"", ""Name"", ""OwnerId"", ""Type"" FROM public.""UserAddressBooks"" entity  {where}";
            using (var connection = GetConnection())
            {
                return connection.Query<UserAddressBook>(script).ToList();
            }
        }

        public UserAddressBookLink SaveLink(UserAddressBookLink item)
        {
            // The insert is a SELECT guarded by NOT EXISTS, so a second link between the same book
            // and contact inserts nothing. In that case RETURNING yields no row and
            // ExecuteScalar<long> gives 0, so item.Id stays 0 and no error is raised.
            var script = @"INSERT INTO public.""UserAddressBookLinks""(""OwnerId"",""LocalPhone"",""BirthDate"",""FirstName"" ,""MiddleName"" ,""Surname"",""Company"" ,""PhoneNumbers"" ,""Email"" ,""About"" ,""Address"" ,""Position"" ,""Department"" ,""Name"" ,""AddressBookId"", ""ContactId"") SELECT :OwnerId,:LocalPhone,:BirthDate,:FirstName,:MiddleName,:Surname,:Company ,:PhoneNumbers ,:Email ,:About ,:Address ,:Position ,:Department ,:Name ,:AddressBookId,:ContactId WHERE NOT EXISTS(SELECT c.""ContactId"" FROM public.""UserAddressBookLinks"" as c WHERE c.""AddressBookId""=:AddressBookId AND c.""ContactId""=:ContactId )   RETURNING ""Id"";";
            // OwnerId is not in the SET list, so a link keeps the owner it was inserted with.
            var scriptUpdate = @"UPDATE public.""UserAddressBookLinks"" SET ""ContactId""=:ContactId,""LocalPhone""=:LocalPhone,""BirthDate""=:BirthDate,""FirstName""=:FirstName ,""MiddleName""=:MiddleName ,""Surname""=:Surname,""AddressBookId""=:AddressBookId,""Name"" = :Name,""PhoneNumbers""=:PhoneNumbers ,""Email""=:Email ,""About""=:About ,""Address""=:Address ,""Position""=:Position ,""Company""=:Company,""Department""=:Department  WHERE ""Id""=:Id";

            // A single parameter object serves both statements; the insert ignores Id and the
            // update ignores OwnerId.
            var parameters = new
            {
                LocalPhone = item.LocalPhone,
                BirthDate = item.BirthDate,
                Id = item.Id,
                Name = item.Name,
                ContactId = item.ContactId,
                About = item.About,
                Department = item.Department,
                Company = item.Company,
                Email = item.Email,
                Position = item.Position,
                Address = item.Address,
                FirstName = item.FirstName,
                MiddleName = item.MiddleName,
                Surname = item.Surname,
                PhoneNumbers = item.PhoneNumbers,
                AddressBookId = item.AddressBookId,
                OwnerId = item.OwnerId,
            };

            using (var connection = GetConnection())
            {
                // An Id of 0 marks a new link; any other value is treated as an existing row to
                // overwrite in full.
                if (item.Id == 0)
                {
                    item.Id = connection.ExecuteScalar<long>(script, parameters);
                }
                else
                {
                    connection.Execute(scriptUpdate, parameters);
                }
            }

            return item;

        }

        public List<UserAddressBookLink> GetLinkByContactIds(List<long> ids, List<long> addressBookIds)
        {
            // Only the contact ids are checked here. A row must match both lists, because the two
            // IN clauses are joined by AND.
            if (!ids.FastAny())
                return new List<UserAddressBookLink>(0);

            var script = _selectLinks + " WHERE ua.\"ContactId\" IN(" + string.Join(",", ids) + ") AND ua.\"AddressBookId\" IN(" + string.Join(",", addressBookIds) + ")";
            using (var connection = GetConnection())
            {
                return connection.Query<UserAddressBookLink>(script).ToList();
            }
        }

        public List<UserAddressBookLink> GetLinks(UserAddressBookRequest request)
        {
            // The call returns nothing unless at least one of book ids, contact ids or a user is
            // given. A text query, email or phone on its own is not enough to run the search.
            if (!request.AddressBookIds.FastAny() && !request.Ids.FastAny() && request.User == null)
                return new List<UserAddressBookLink>(0);

            var whereConditions = new List<string>();
            if (request.Ids.FastAny())
            {
                // Ids holds contact ids, so it filters on ContactId and not on the link's own Id.
                whereConditions.Add("ua.\"ContactId\" IN(" + string.Join(",", request.Ids) + ")");
            }

            var parameters = new DynamicParameters();

            if (request.User != null)
            {
                whereConditions.Add("ua.\"OwnerId\"=:ownerId");
                parameters.Add("ownerId", request.User.Id);
            }

            if (request.AddressBookIds.FastAny())
            {
                whereConditions.Add("ua.\"AddressBookId\" IN(" + string.Join(",", request.AddressBookIds) + ")");
            }

            if (!string.IsNullOrEmpty(request.Query))
            {
                // Wrapping the text in % turns it into a substring search, and ILIKE ignores case.
                // For example, "ann" becomes "%ann%", which matches "Joanna" in the link name,
                // email or department, or in the contact's full name or email.
                if (request.UseLike)
                {
                    parameters.Add(":query", "%" + request.Query + "%");
                    whereConditions.Add("(ua.\"Name\" ILIKE :query OR ua.\"Email\" ILIKE :query OR ua.\"Department\" ILIKE :query OR c.\"FullName\" ILIKE :query OR c.\"Email\" ILIKE :query)");
                }
                else
                {
                    // Without UseLike the text must equal the link email or the contact email
                    // exactly.
                    parameters.Add(":query", request.Query);
                    whereConditions.Add("(ua.\"Email\" = :query OR c.\"Email\" = :query)");
                }
            }
            //эти условия надо объединить через OR
            var orConditions = new List<string>();
            if (!string.IsNullOrWhiteSpace(request.Email))
            {
                parameters.Add(":email", request.Email);
                orConditions.Add("c.\"Email\"=:email");
            }
            if (!string.IsNullOrWhiteSpace(request.Phone))
            {
                parameters.Add(":phone", request.Phone);
                orConditions.Add("c.\"PhoneNumber\"=:phone");
            }
            // The parentheses keep the email/phone alternatives together as one AND term. For
            // example, the result is … AND (c."Email"=:email OR c."PhoneNumber"=:phone).
            if (orConditions.Any())
            {
                whereConditions.Add("(" + string.Join(" OR ", orConditions) + ")");
            }

            string sortByField = "c.\"FullName\"";
            string sortOrder = string.Empty;
            // An ORDER BY is emitted only when a sort field is given; otherwise none is added and
            // the database chooses the row order.
            if (request.SortOrderField != null)
            {
                // Sorting uses the contact's columns, not the coalesced link values shown in the
                // result, and any unlisted enum value sorts by FullName.
                switch (request.SortOrderField)
                {
                    case Server.Dal.Auth.UserSortField.City:
                        {
                            sortByField = "c.\"City\"";

                            break;
                        }
                    case Server.Dal.Auth.UserSortField.Department:
                        {
                            sortByField = "c.\"Department\"";

                            break;
                        }
                    case Server.Dal.Auth.UserSortField.Company:
                        {
                            sortByField = "c.\"Company\"";

                            break;
                        }
                    case Server.Dal.Auth.UserSortField.Email:
                        {
                            sortByField = "c.\"Email\"";

                            break;
                        }
                    case Server.Dal.Auth.UserSortField.Surname:
                        {
                            sortByField = "c.\"Surname\"";

                            break;
                        }
                    case Server.Dal.Auth.UserSortField.Login:
                        {
                            sortByField = "c.\"Login\"";

                            break;
                        }
                    default:
                        {
                            sortByField = "c.\"FullName\"";

                            break;
                        }
                }

                 // request.SortOrder is appended as text directly after the column.
                 sortOrder = $"ORDER BY {sortByField} {request.SortOrder}";
            }
           

            int offset = request.Offset;
            int size = request.Size;

            string limit = string.Empty;

            // An offset of 0 omits the OFFSET clause. For example, Size 20 and Offset 40 give "
            // LIMIT(20) OFFSET 40", which is the third page of twenty.
            if (offset == 0)
            {
                limit = $" LIMIT({size})";
            }
            else
            {
                limit = $" LIMIT({size}) OFFSET {offset}";
            }

            // Conditions are joined by AND, and ordering and paging are appended after the WHERE
            // clause.
            var script = $@"{_selectLinks} {SqlHelper.GetWhere(whereConditions, " AND ")}  {sortOrder} {limit}";

            using (var connection = GetConnection())
            {
                return connection.Query<UserAddressBookLink>(script, parameters).ToList();
            }
        }

        public List<UserAddressBookLink> GetLinkByIds(List<long> ids)
        {
            if (!ids.FastAny())
                return new List<UserAddressBookLink>(0);

            // This filters on the link's primary key, unlike GetLinkByContactIds, which filters on
            // ContactId.
            var script = _selectLinks + " WHERE ua.\"Id\" IN(" + string.Join(",", ids) + ")";
            using (var connection = GetConnection())
            {
                return connection.Query<UserAddressBookLink>(script).ToList();
            }
        }

        public void DeleteLinks(List<long> ids)
        {
            // An empty list returns without touching the database.
            if (!ids.FastAny())
                return;

            var script = @"DELETE FROM public.""UserAddressBookLinks"" WHERE ""Id"" IN(" + string.Join(",", ids) + ");";
            using (var connection = GetConnection())
            {
                connection.Execute(script);
            }
        }

        public List<UserAddressBook> Get(User user)
        {
            var where = new List<string>();

            where.Add($@"entity.""OwnerId""={user.Id}");

            // The owner condition and the access-rights condition are joined with OR. The result
            // is the user's own books plus any book the access condition for the Contact entity
            // type admits. When that condition is empty, only owned books are returned.
            var accessRightsWhere = SqlHelper.GetConditionAccessRightsExists(user, EntityTypes.Contact);
            if (!string.IsNullOrEmpty(accessRightsWhere))
            {
                where.Add(accessRightsWhere);
            }

            var sqlWhere = SqlHelper.GetWhere(where, " OR ");
            var script = $@"SELECT ""Id"", ""Color"", ""Name"", ""OwnerId"", ""Type"" FROM public.""UserAddressBooks"" entity  {sqlWhere}";
            using (var connection = GetConnection())
            {
                return connection.Query<UserAddressBook>(script).ToList();
            }
        }

        public UserAddressBookLink GetLink(long id)
        {
            // The id is inlined, and LIMIT 1 together with QueryFirstOrDefault gives null when no
            // link matches.
            string script = $"{_selectLinks} WHERE ua.\"Id\"={id} LIMIT 1";
            using (var connection = GetConnection())
            {
                return connection.QueryFirstOrDefault<UserAddressBookLink>(script);
            }
        }

        public UserAddressBook Save(UserAddressBook item)
        {
            var where = string.Empty;
            // For Sharing, Favorite, Global and Trash books, the insert is guarded so an owner who
            // already has a book of that type gets no second one. The insert then returns no row,
            // and Id stays 0. Other types are inserted without this check.
            if (item.Type == UserAddressBookType.Sharing || item.Type == UserAddressBookType.Favorite || item.Type == UserAddressBookType.Global || item.Type == UserAddressBookType.Trash)
            {
                where = @"WHERE NOT EXISTS(SELECT c.""OwnerId"" FROM public.""UserAddressBooks"" as c WHERE c.""OwnerId""=:OwnerId AND c.""Type""=:Type ) ";
            }

            var script = @"INSERT INTO public.""UserAddressBooks""(""Name"" ,""Color"", ""OwnerId"",""Type"")SELECT :Name ,:Color  ,:OwnerId,:Type " + where + "  RETURNING \"Id\";";
            // OwnerId is not updated, so a book stays with its original owner while its name,
            // color and type can change.
            var scriptUpdate = @"UPDATE public.""UserAddressBooks"" SET ""Name"" = :Name  ,""Color""=:Color , ""Type""=:Type WHERE ""Id""=:Id";

            // The enum is sent as an int, which is the same integer form that Delete compares
            // against 0.
            var parameters = new
            {
                Name = item.Name,
                Color = item.Color,
                OwnerId = item.OwnerId,
                Type = ((int)item.Type),
                Id = item.Id
            };

            using (var connection = GetConnection())
            {
                if (item.Id == 0)
                {
                    item.Id = connection.ExecuteScalar<long>(script, parameters);
                }
                else
                {
                    connection.Execute(scriptUpdate, parameters);
                }
            }

            return item;
        }

        public void UpdateLinks(long id, long newId)
        {
            // Every link pointing at contact id is moved to newId, across all books and owners.
            var script = $@"UPDATE public.""UserAddressBookLinks"" SET ""ContactId"" = :newId WHERE ""ContactId"" = :id";
            using (var connection = GetConnection())
            {
                // The statement returns no rows, and the buffered query result is discarded.
                connection.Query(script, new { newId = newId, id = id }, buffered: true);
            }


        }
    }
}
