/*
 * Stores and reads per-owner email labels in the "EmailLabels" table through Dapper, opening a new
 * connection from the base class for each call. Save inserts new labels keyed by an MD5 of owner
 * and name, or updates existing ones by Id, and writes the resulting Id back onto each item. Reads
 * filter by owner, id or hash.
 */
using System.Linq;
using Dapper;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Emails;
using System.Collections.Generic;
using System.Data;
using System.Transactions;


namespace TORTELIO.Storage.Dal.Postgre.Impl.Emails
{
    public sealed class EmailLabelRepository : RepositoryBase, IEmailLabelRepository
    {
        /// <summary>
        /// Every read appends its WHERE clause to this column list, and Dapper maps the selected
        /// columns onto EmailLabel properties by name.
        /// </summary>
        const string Select=@"SELECT ""Id"" ,""Name"" ,""OwnerId"",""Hash"",""Color"" FROM public.""EmailLabels""";
        
        public EmailLabelRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }
        
        public List<EmailLabel> Save(List<EmailLabel> items)
        {
            using (var connection = GetConnection())
            {
                // Items are saved one at a time with no transaction opened here, so a failure
                // partway leaves earlier items written with their Ids already set.
                foreach(var item in items)
                {
                    // For example, owner 5 and name "Work" hash the text "5_Work", and a null
                    // OwnerId gives "_Work".
                    var hash=$@"{item.OwnerId}_{item.Name}".ComputeMd5String();
                    // The hash is recomputed from owner and name on every save, so renaming a
                    // label changes its hash; the insert is skipped when a row with this hash
                    // already exists, and then the existing row's Id is returned instead.
                    var insertSql=@"WITH ins AS (INSERT INTO public.""EmailLabels""  (""Name"" ,""Hash"",""OwnerId"",""Color"") SELECT :Name,:hash,:OwnerId,:Color WHERE NOT EXISTS(SELECT ""Id"" FROM public.""EmailLabels"" AS c  WHERE c.""Hash""=:hash) RETURNING ""Id"") SELECT ""Id"" FROM ins UNION ALL SELECT ""Id"" FROM public.""EmailLabels"" WHERE ""Hash""=:hash LIMIT 1;";
                    // A positive Id switches to an update that only matches a row of the same
                    // owner. The trailing SELECT returns the given Id even when no row matched.
                    if (item.Id>0)
                    {
                        insertSql=@"UPDATE public.""EmailLabels"" SET ""Color""=:Color, ""Hash""=:hash,""Name""=:name WHERE ""Id""=:Id AND ""OwnerId""=:OwnerId; SELECT :Id;";
                    }
                    
                     // The returned Id replaces item.Id, so the input list is changed in place and
                     // then returned.
                     item.Id=connection.ExecuteScalar<long>(insertSql, new{
                         hash=hash,
                         Name=item.Name,
                         Id=item.Id,
                         OwnerId=item.OwnerId,
                         Color=item.Color
                     }, commandType:CommandType.Text);  
                }
            }
            
            return items;
        }
        
        /// <summary>
        /// Matches on Hash alone, with no owner filter, and returns null when no row matches.
        /// </summary>
        public EmailLabel GetByExternalId(string hash)
        {
            using var connection = GetConnection();
            return connection
                    .Query<EmailLabel>(Select+$@" WHERE ""Hash""=:hash ", new {hash}, commandType:CommandType.Text )
                    .FirstOrDefault();
        }
        
         /// <summary>
         /// Unlike GetByUserId, this also returns labels whose OwnerId is NULL.
         /// </summary>
         public List<EmailLabel> Get(long userId)
        {
            using (var connection = GetConnection())
            {
                return
                    connection
                       .Query<EmailLabel>(Select+" WHERE \"OwnerId\"=:userId OR \"OwnerId\" is NULL ", new
                        {
                            userId
                        }
                       )
                       .ToList();
            }
        }
        
         /// <summary>
         /// When the Id belongs to another owner, nothing is deleted and no error is raised.
         /// </summary>
         public void Delete(long id,long userId)
        {
            using (var connection = GetConnection())
            {
                connection
                   .Execute(@"DELETE FROM public.""EmailLabels"" WHERE ""Id""=:id AND  ""OwnerId""=:userId ", new
                    {
                        id,
                        userId
                    }
                   );
            }
        }
        
        /// <summary>
        /// Returns null when the label is missing or belongs to another owner.
        /// </summary>
        public EmailLabel Get(long id,long userId)
        {
            using var connection = GetConnection();
            return connection
                    .Query<EmailLabel>(Select+@" WHERE ""Id""=:id AND ""OwnerId""=:userId", new {id,userId}, commandType:CommandType.Text )
                    .FirstOrDefault();
        }
        
        public List<EmailLabel> GetByUserId(long userId)
        {
            using var connection = GetConnection();
            return connection
                    .Query<EmailLabel>(Select+@" WHERE ""OwnerId""=:userId ", new {userId}, commandType:CommandType.Text ).ToList();
        }
    }
}
