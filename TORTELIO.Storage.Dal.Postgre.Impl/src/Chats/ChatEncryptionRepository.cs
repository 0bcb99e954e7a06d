/*
 * Stores and reads end-to-end chat encryption material in PostgreSQL through Dapper: device public
 * keys in PublicKeyStorage and symmetric session keys in SessionKeyStorage. Each method opens its
 * own connection from the base repository and disposes it before returning, so calls share no
 * state and need no order. Public-key lookups keep only each device's newest key and drop devices
 * whose Devices row lacks Status 1. Session keys are found by key UUID or by JID plus public-key
 * UUID. Every public-key method and AddSymKey pass JIDs through NormalizeJid, so stored and
 * queried forms agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common.Validation;
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Encryption;
using TORTELIO.Storage.Server.Dal;
using Npgsql;


using TORTELIO.Storage.Server.Common.Extensions;


namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public class ChatEncryptionRepository : RepositoryBase, IChatEncryptionRepository
    {

        /// <summary>
        /// Passes the connection-name constant to the base class, which GetConnection uses to open
        /// each per-call connection.
        /// </summary>
        public ChatEncryptionRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

        /// <summary>
        /// Looks up one session key by its symmetric-key UUID and its public-key UUID, without
        /// filtering on JID. QueryFirstOrDefault yields null when no row matches.
        /// </summary>
        public SessionKeyItem GetSymKey(string symKeyUuid, string publicKeyUuid)
        {
            using (var con = GetConnection())
            {
                var item = con.QueryFirstOrDefault<SessionKeyItem>(
                    @"SELECT ""Jid"", ""PublicKeyUUID"", ""SymKeyUUID"", ""SymKeyValue"", ""DateTime""  FROM public.""SessionKeyStorage""   WHERE  ""SymKeyUUID"" = :SymKeyUUID AND ""PublicKeyUUID"" = :PublicKeyUUID LIMIT 1",
                    new
                    {
                        SymKeyUUID = symKeyUuid,
                        PublicKeyUUID = publicKeyUuid
                    }
                );
                return item;
            }
        }

        /// <summary>
        /// Returns the newest session key for the JID and public key whose DateTime lies within
        /// seven days before UTC now, or null. Called at 12:00 on day 10, the cutoff is 12:00 on
        /// day 3, so a key stored at 13:00 on day 3 qualifies and one stored at 11:00 on day 3 does
        /// not.
        /// </summary>
        public SessionKeyItem GetActiveSymKey(string jid, string publicKeyUuid)
        {
            using (var con = GetConnection())
            {
                var item = con.QueryFirstOrDefault<SessionKeyItem>(
                    @"SELECT ""Jid"", ""PublicKeyUUID"", ""SymKeyUUID"", ""SymKeyValue"", ""DateTime""  FROM public.""SessionKeyStorage""  WHERE  ""Jid"" = :Jid AND ""PublicKeyUUID"" = :PublicKeyUUID AND ""DateTime"" > :ExpirationDate ORDER BY ""DateTime"" DESC LIMIT 1",
                    new
                    {
                        Jid = jid,
                        PublicKeyUUID = publicKeyUuid,
                        ExpirationDate = DateTime.UtcNow.AddDays(-7)
                    }
                );

                return item;
            }
        }

        /// <summary>
        /// Runs two queries: it first loads the latest key of each device of the JID, then asks
        /// Devices which of those device ids have Status 1. It keeps only the matching keys, in the
        /// order of the first query.
        /// </summary>
        public List<PublicKeyItem> GetPublicKeys(string jid)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(jid, "Jid");
            var activeTimeDevice = 30;
            // The derived table r holds each device's newest DateTime. Joining back on DeviceId
            // and that time picks the matching row, so two rows sharing a device's newest
            // timestamp would both be returned.
            var query = ""
                + @"SELECT "
                + @" t.""Jid"",t.""DeviceId"",t.""PublicKey"", t.""PublicKeyUuid"",t.""DateTime"" "
                + @"FROM "
                + @"(SELECT ""DeviceId"", MAX(""DateTime"") as ""MaxTime"" FROM public.""PublicKeyStorage"" where ""Jid"" = :Jid GROUP BY""DeviceId"") AS r "
                + @"INNER JOIN public.""PublicKeyStorage"" AS t ON t.""DeviceId"" = r.""DeviceId"" AND t.""DateTime"" = r.""MaxTime""";

            using var con = GetConnection();

            var devices = con.Query<PublicKeyItem>(
                query,
                new
                {
                    Jid = jid.NormalizeJid()
                }).ToList();

            // With no keys the Devices query is skipped and an empty list, not null, is returned.
            if (!devices.Any())
            {
                return new List<PublicKeyItem>();
            }

            query = @"Select ""DeviceUid"" FROM public.""Devices"" where ""Status"" = 1 and ""DeviceUid"" = ANY(:DeviceIds)";

            var udids = con.Query<string>(
                query,
                new { Jid = jid.NormalizeJid(), ActiveTimeDevice = activeTimeDevice, DeviceIds = devices.Select(pk => pk.DeviceId).ToArray() }
            ).ToList();

            return devices.Where(pk => udids.Contains(pk.DeviceId)).ToList();
        }

        /// <summary>
        /// Inserts one session-key row per item in a single statement. All rows share one freshly
        /// generated SymKeyUUID and one registration time, and these are returned so the caller can
        /// refer to the whole batch.
        /// </summary>
        public UuidEntity RegisterSymKeys(List<SymKeyEntity> items)
        {
            var entity = new UuidEntity()
            {
                KeyUuid = Guid.NewGuid().ToString(),
                RegisterDate = DateTime.UtcNow,
            };
            

            using (var con = GetConnection())
            {
                // unnest zips the three parallel arrays into rows, so item i supplies the i-th
                // Jid, PublicKeyUuid and SymKeyValue. An empty list inserts nothing but still
                // returns a new UUID, and a null list throws from the Select calls.
                con.Execute(
                    @"INSERT INTO public.""SessionKeyStorage""(""Jid"",""PublicKeyUUID"",""SymKeyUUID"",""SymKeyValue"",""DateTime"")" +
                    @"SELECT t.""Jid"", t.""PublicKeyUuid"", :KeyUuid, t.""SymKeyValue"", :RegisterDate FROM unnest(:Jids, :PublicKeyUuids, :SymKeyValues) AS t(""Jid"", ""PublicKeyUuid"", ""SymKeyValue"") ",
                    new
                    {
                        Jids = items.Select(x => x.Jid).ToArray(),
                        PublicKeyUuids = items.Select(x => x.PublicKeyUuid).ToArray(),
                        SymKeyValues = items.Select(x => x.SymKeyValue).ToArray(),
                        KeyUuid = entity.KeyUuid,
                        RegisterDate = entity.RegisterDate
                    }
                    
                );
                return entity;
            }
        }

        /// <summary>
        /// Batch variant keyed by normalized JID. For each requested JID it returns the newest key
        /// of every device that has a Status 1 Devices row. JIDs with no such key are absent from
        /// the dictionary rather than mapped to an empty list.
        /// </summary>
        public Dictionary<string, List<PublicKeyEntity>> GetPublicKeys(string[] jids)
        {

	        // Drops null or empty entries and collapses duplicates after normalization, so two
	        // inputs that normalize alike become one array element.
	        var jidsDataTable = jids
		        .Where(x => !string.IsNullOrEmpty(x))
		        .Select( x => x.NormalizeJid())
		        .Distinct()
		        .ToArray();

	        using var con = GetConnection();

            // The correlated subquery takes the maximum DateTime per JID and device, and EXISTS
            // keeps only devices with Status 1 in Devices.
            var result = con.Query<GetPublicKeysQueryResult>(
                "SELECT ps.\"Jid\", ps.\"PublicKey\", ps.\"PublicKeyUuid\", ps.\"DeviceId\"" +
                "FROM public.\"PublicKeyStorage\" AS ps  " + 
                "INNER JOIN unnest(:jidsTable) AS j(id) on j.id = ps.\"Jid\" and ps.\"DateTime\"=" +
                "(SELECT MAX(s.\"DateTime\") FROM public.\"PublicKeyStorage\" AS s  " + 
                "where s.\"Jid\"= ps.\"Jid\" AND s.\"DeviceId\" = ps.\"DeviceId\" )   " +
                "WHERE EXISTS(SELECT d.\"Id\" FROM public.\"Devices\"  AS d " +
                " WHERE d.\"Status\" = 1 AND d.\"DeviceUid\" = ps.\"DeviceId\") order by ps.\"Jid\" ", 
                new {jidsTable = jidsDataTable}
            );

            var jidList = result.GroupBy(x => x.Jid);

            return jidList.ToDictionary(
                x => x.Key.NormalizeJid(), x => x.Select(x2 => new PublicKeyEntity
            {
                PublicKey = x2.PublicKey,
                PublicKeyUuid = x2.PublicKeyUuid,
                DeviceId = x2.DeviceId
            }).ToList());
        }

        /// <summary>
        /// Row shape for the batch query. Dapper maps it by column name, and its fields are then
        /// copied into PublicKeyEntity.
        /// </summary>
        private class GetPublicKeysQueryResult
        {
            public string Jid { get; set; }
            public string PublicKey { get; set; }
            public string PublicKeyUuid { get; set; }
            public string DeviceId { get; set; }
        }

        /// <summary>
        /// Finds the UUID of the newest stored key for the normalized JID whose PublicKey matches
        /// item.PublicKey under LIKE. LIMIT(1) leaves at most one row, and an empty or missing
        /// result becomes null.
        /// </summary>
        public string GetPublicKeyUuid(PublicKeyItem item)
        {

            using (var con = GetConnection())
            {
                var result = con.Query<string>(
                    @"SELECT "
                    + @"  ""PublicKeyUuid"" FROM public.""PublicKeyStorage"" "
                    + @" WHERE ""Jid"" = :jid "
                    + @" AND ""PublicKey"" LIKE :PublicKey ORDER BY ""DateTime"" DESC LIMIT(1)", new { jid = item.Jid.NormalizeJid(), item.PublicKey }).SingleOrDefault();

                return string.IsNullOrEmpty(result) ? null : result;
            }
        }

        /// <summary>
        /// Appends a row rather than updating one, so later reads pick the newest DateTime per
        /// device. The caller supplies the UUID and timestamp.
        /// </summary>
        public void AddPublicKey(PublicKeyItem item)
        {
            using (var con = GetConnection())
            {
                con.Execute(@"INSERT INTO public.""PublicKeyStorage"" (""Jid"", ""DeviceId"", ""PublicKey"", ""PublicKeyUuid"", ""DateTime"")"
                    + @"VALUES (:Jid, :DeviceId, :PublicKey, :PublicKeyUuid, :DateTime)", new { Jid = item.Jid.NormalizeJid(), item.DeviceId, item.PublicKey, item.PublicKeyUuid, item.DateTime });

            }
        }

        /// <summary>
        /// Both arguments must be non-blank. SingleOrDefault returns null for no match and throws
        /// if the JID and UUID pair occurs in more than one row.
        /// </summary>
        public PublicKeyItem GetPublicKey(string jid, string publicKeyUuid)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(jid, "Jid");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(publicKeyUuid, nameof(publicKeyUuid));

            using var con = GetConnection();

            return con.Query<PublicKeyItem>(
                @"select t.""Jid"",t.""DeviceId"",t.""PublicKey"", t.""PublicKeyUuid"",t.""DateTime""" +
                @"     FROM public.""PublicKeyStorage"" AS t" +
                @"  where ""Jid"" = :jid and ""PublicKeyUuid"" = :publicKeyUuid",
                new
                {
                    jid = jid.NormalizeJid(),
                    publicKeyUuid
                }).SingleOrDefault();
        }

        public SessionKeyItem AddSymKey(SessionKeyItem item)
        {
            var dateTime = item.DateTime;

            // An unset DateTime, which is DateTime.MinValue, is replaced by the current UTC time.
            if (dateTime == default(DateTime))
                dateTime = DateTime.UtcNow;
            // Drops fractional seconds and marks the value as UTC without converting it. For
            // example, 14:05:09.837 becomes 14:05:09, and a Local time keeps its clock value.
            dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, DateTimeKind.Utc);

            var query = "insert into public.\"SessionKeyStorage\" (\"Jid\", \"PublicKeyUUID\", \"SymKeyUUID\", \"SymKeyValue\", \"DateTime\") ";
            query += @"values (:Jid, :PublicKeyUuid, :SymKeyUuid, :SymKeyValue, :datetime)";

            using (var con = GetConnection())
            {
                con.Execute(query, new
                {
                    Jid = item.Jid.NormalizeJid(),
                    PublicKeyUuid = item.PublicKeyUuid,
                    SymKeyUuid = item.SymKeyUuid,
                    SymKeyValue = item.SymKeyValue,
                    DateTime = dateTime
                });

                // Returns a new item holding the normalized JID and the truncated time, matching
                // what was written rather than the input.
                return new SessionKeyItem()
                {
                    Jid = item.Jid.NormalizeJid(),
                    PublicKeyUuid = item.PublicKeyUuid,
                    SymKeyValue = item.SymKeyValue,
                    DateTime = dateTime,
                    SymKeyUuid = item.SymKeyUuid
                };
            }
        }
    }
}
