/*
 * Stores and reads chat encryption keys: per-device public keys in PublicKeyStorage and symmetric
 * session keys in SessionKeyStorage, each tied to a jid and a public key uuid. Each method runs
 * its own Dapper query on a new connection from RepositoryBase and disposes it on return. Most
 * reads and writes pass jids through NormalizeJid, so stored and queried forms line up. Public key
 * reads take the newest row per device and keep only devices whose Devices row has Status 1.
 * Session keys are written either one at a time with a caller-given uuid or as a batch sharing one
 * generated uuid and timestamp.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Common.Validation;
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Encryption;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
	public class ChatEncryptionRepository : RepositoryBase, IChatEncryptionRepository
	{
		public ChatEncryptionRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		/// <summary>
		/// Returns null when no row matches; SingleOrDefault throws if more than one row matches
		/// the pair.
		/// </summary>
		public SessionKeyItem GetSymKey(string symKeyUuid, string publicKeyUuid)
		{
			const string query = @"SELECT [Jid], [PublicKeyUUID], [SymKeyUUID], [SymKeyValue], [DateTime] 
                  FROM [dbo].[SessionKeyStorage] with(nolock)
                  WHERE  [SymKeyUUID] = @SymKeyUUID AND [PublicKeyUUID] = @PublicKeyUUID ";
			using (var db = GetConnection())
			{
				return db.Query<SessionKeyItem>(query, new { SymKeyUUID = symKeyUuid, PublicKeyUUID = publicKeyUuid }).SingleOrDefault();
			}
		}

		/// <summary>
		/// Considers only rows newer than seven days before now (UTC); e.g. called at 12:00 on day
		/// 10, only rows after 12:00 on day 3 count. TOP 1 with DESC order gives the newest one, or
		/// null. The jid is used as given, so it must already match the stored form.
		/// </summary>
		public SessionKeyItem GetActiveSymKey(string jid, string publicKeyUuid)
		{
			const string query = @"SELECT TOP 1 [Jid], [PublicKeyUUID], [SymKeyUUID], [SymKeyValue], [DateTime]
                  FROM [dbo].[SessionKeyStorage]
                  WHERE  [Jid] = @Jid AND [PublicKeyUUID] = @PublicKeyUUID AND [DateTime] > @ExpirationDate
				  ORDER BY [DateTime] DESC";
			using (var db = GetConnection())
			{
				return db.Query<SessionKeyItem>(query, new { Jid = jid, PublicKeyUUID = publicKeyUuid, ExpirationDate = DateTime.UtcNow.AddDays(-7) }).SingleOrDefault();
			}
		}


		/// <summary>
		/// Works in two steps on one connection: first the newest key row per device for the jid,
		/// then a filter against active devices. If two rows of one device share the newest
		/// DateTime, the join returns both.
		/// </summary>
		public List<PublicKeyItem> GetPublicKeys(string jid)
		{
			ArgumentValidation.ThrowIfNullOrWhiteSpace(jid, "Jid");
			var expirationDays = 30;
			var sql = @"SELECT  t.[Jid],
                                    t.[DeviceId]
                                  ,t.[PublicKey]
                                    , t.[PublicKeyUuid]
                                    ,t.[DateTime]                                  
                            FROM(
                                  SELECT [DeviceId], MAX([DateTime]) as MaxTime
                                 FROM [dbo].[PublicKeyStorage]
                                    where [Jid] = @Jid
                                  GROUP BY[DeviceId]
                            ) r
                            INNER JOIN [dbo].[PublicKeyStorage] t
                            ON t.[DeviceId] = r.[DeviceId] AND t.[DateTime] = r.MaxTime";

			using (var db = GetConnection())
			{
				var publicKeys = db.Query<PublicKeyItem>(sql, new
				{
					Jid = jid.NormalizeJid()
				}, commandType: CommandType.Text).ToList();

				// A jid with no keys returns an empty list and skips the device query.
				if (!publicKeys.Any()) return new List<PublicKeyItem>();

				sql = "Select [DeviceUid] FROM [dbo].[Devices] where [Status] = 1 and [DeviceUid] in @DeviceIds";
				var udids = db.Query<string>(sql, new
				{
					Jid = jid.NormalizeJid(),
					ExpirationDate = expirationDays,
					DeviceIds = publicKeys.Select(pk => pk.DeviceId).ToList()
				}, commandType: CommandType.Text).ToList();

				// Keeps a key only if its DeviceId came back from the Status 1 query, compared as
				// exact strings.
				return publicKeys.Where(pk => udids.Contains(pk.DeviceId)).ToList();
			}
		}


		/// <summary>
		/// Every item becomes one row with the same new SymKeyUUID and UTC DateTime, which are
		/// returned; e.g. three items for three recipient public keys yield three rows sharing one
		/// SymKeyUUID. Items go through ToDataTable into table type EntitySessionKeyStorage, so
		/// their columns must match it.
		/// </summary>
		public UuidEntity RegisterSymKeys(List<SymKeyEntity> items)
		{
			var result = new UuidEntity
			{
				KeyUuid = Guid.NewGuid().ToString(),
				RegisterDate = DateTime.UtcNow
			};

			var idsTableParam = items.ToDataTable().AsTableValuedParameter("[dbo].[EntitySessionKeyStorage]");

			const string sql = @"INSERT INTO [dbo].[SessionKeyStorage]([Jid],[PublicKeyUUID],[SymKeyUUID],[SymKeyValue],[DateTime])
                         SELECT Jid, PublicKeyUuid, @SymKeyUUID, SymKeyValue, @DateTime 
                         FROM @EntitySessionKeyStorage ";

			using (var db = GetConnection())
			{
				db.Query(sql, new
				{
					EntitySessionKeyStorage = idsTableParam,
					SymKeyUUID = result.KeyUuid,
					DateTime = result.RegisterDate
				}, commandType: CommandType.Text);
				return result;
			}
		}


		/// <summary>
		/// Batch form: for each requested jid, the newest key per active device, grouped by jid. A
		/// jid with no such keys is absent from the dictionary rather than mapped to an empty list.
		/// </summary>
		public Dictionary<string, List<PublicKeyEntity>> GetPublicKeys(string[] jids)
		{
			var sql = @"SELECT ps.[Jid], ps.[PublicKey], ps.[PublicKeyUuid], ps.[DeviceId]
							FROM [dbo].[PublicKeyStorage] AS ps
							INNER JOIN @jidsTable j on j.id = ps.Jid and ps.[DateTime]=
									(SELECT MAX(s.[DateTime]) FROM [dbo].[PublicKeyStorage] s with(nolock) where s.Jid= ps.Jid AND s.[DeviceId] = ps.[DeviceId] )  
							WHERE EXISTS(SELECT TOP 1 1
										FROM [dbo].[Devices]  AS d WITH(nolock)
										WHERE d.[Status] = 1
										AND d.[DeviceUid] = ps.[DeviceId])
                                order by ps.[Jid] ";

			// Null and empty jids are dropped, and Distinct runs after normalizing, so two
			// spellings that normalize alike give one row, since anonymous types compare by value.
			var jidsTableParam = jids
				.Where(x => !String.IsNullOrEmpty(x))
				.Select(x => new {Id = x.NormalizeJid()})
				.Distinct()
				.ToDataTable().AsTableValuedParameter("[dbo].[ListOfStrings]");

			using (var db = GetConnection())
			{
				var items = db.Query<GetPublicKeysQueryResult>(sql, new {jidsTable = jidsTableParam}, commandType: CommandType.Text);

				return items
					.GroupBy(x => x.Jid)
					.ToDictionary(x => x.Key.NormalizeJid(), x => x.Select(x2 => new PublicKeyEntity
					{
						PublicKey = x2.PublicKey,
						PublicKeyUuid = x2.PublicKeyUuid,
						DeviceId = x2.DeviceId
					}).ToList()); ;
			}
		}


		/// <summary>
		/// Takes the most recent matching row; an empty or missing uuid comes back as null.
		/// </summary>
		public string GetPublicKeyUuid(PublicKeyItem item)
		{
			var query = @"SELECT TOP 1 [PublicKeyUUID] 
                          FROM [dbo].[PublicKeyStorage] WITH(nolock)
                          WHERE [Jid] = @jid  AND [PublicKey] LIKE @PublicKey 
                          ORDER BY [DateTime] DESC";

			using (var db = GetConnection())
			{
				var pk = db.Query<string>(query, new { Jid = item.Jid.NormalizeJid(), item.PublicKey }).SingleOrDefault();
				return String.IsNullOrEmpty(pk) ? null : pk;
			}
		}

		/// <summary>
		/// DateTime and PublicKeyUuid come from the caller and are stored as given; nothing is
		/// generated here.
		/// </summary>
		public void AddPublicKey(PublicKeyItem item)
		{
			const string sql = @"INSERT INTO [dbo].[PublicKeyStorage] ([Jid], [DeviceId], [PublicKey], [PublicKeyUUID], [DateTime])
                         VALUES (@Jid, @DeviceId, @PublicKey, @PublicKeyUuid, @DateTime)";

			using (var db = GetConnection())
			{
				db.Query(sql, new
				{
					Jid = item.Jid.NormalizeJid(),
					item.DeviceId,
					item.PublicKey,
					item.PublicKeyUuid,
					item.DateTime
				});
			}
		}

		/// <summary>
		/// Both arguments are checked before a connection is opened; returns null when the pair has
		/// no row.
		/// </summary>
		public PublicKeyItem GetPublicKey(string jid, string publicKeyUuid)
		{
			ArgumentValidation.ThrowIfNullOrWhiteSpace(jid, "Jid");
			ArgumentValidation.ThrowIfNullOrWhiteSpace(publicKeyUuid, "publicKeyUuid");

			const string sql = @"select t.[Jid],t.[DeviceId],t.[PublicKey], t.[PublicKeyUuid],t.[DateTime]     FROM [dbo].[PublicKeyStorage] t with(nolock) where [Jid] = @jid and [PublicKeyUUID] = @publicKeyUuid";

			using (var db = GetConnection())
			{
				return db.Query<PublicKeyItem>(sql,
					new {jid = jid.NormalizeJid(), publicKeyUuid = publicKeyUuid},
					commandType: CommandType.Text).SingleOrDefault();
			}
		}

		/// <summary>
		/// A default DateTime is replaced with UtcNow, then cut to whole seconds and labelled UTC
		/// without conversion; e.g. 10:15:30.750 is stored as 10:15:30. The returned item carries
		/// this cut time and the normalized jid, so it matches the stored row.
		/// </summary>
		public SessionKeyItem AddSymKey(SessionKeyItem item)
		{
			var datetime = item.DateTime;
			if (datetime == default(DateTime)) datetime = DateTime.UtcNow;
			datetime = new DateTime(datetime.Year, datetime.Month, datetime.Day, datetime.Hour, datetime.Minute, datetime.Second, DateTimeKind.Utc);

			var sql = @"insert into [dbo].[SessionKeyStorage] ([Jid], [PublicKeyUUID], [SymKeyUUID], [SymKeyValue], [DateTime]) ";
			sql += @"values (@Jid, @PublicKeyUuid, @SymKeyUuid, @SymKeyValue, @datetime)";

			using (var db = GetConnection())
			{
				db.Execute(sql, new
				{
					Jid = item.Jid.NormalizeJid(),
					PublicKeyUuid = item.PublicKeyUuid,
					SymKeyUuid = item.SymKeyUuid,
					SymKeyValue = item.SymKeyValue,
					datetime
				}, commandType: CommandType.Text);

			}
			return new SessionKeyItem()
			{				
				Jid = item.Jid.NormalizeJid(),
				PublicKeyUuid = item.PublicKeyUuid,
				SymKeyValue = item.SymKeyValue,
				DateTime = datetime,
				SymKeyUuid = item.SymKeyUuid,
			};
		}

		/// <summary>
		/// Row shape for the batch query; Jid is kept only to group rows before they become
		/// PublicKeyEntity values.
		/// </summary>
		private class GetPublicKeysQueryResult
		{
			public string Jid { get; set; }
			public string PublicKey { get; set; }
			public string PublicKeyUuid { get; set; }
			public string DeviceId { get; set; }
		}

	}
}
