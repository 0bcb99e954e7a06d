/*
 * Reads and writes rows of the MessageSettings table, each holding a Value for a Key and a Lang,
 * through Dapper. Each method opens its own connection and disposes it before returning. Writes
 * and deletes are keyed by the Key and Lang pair.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Messages;

using System.Linq;

using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Messages
{
    public sealed class MessageSettingsRepository : RepositoryBase, IMessageSettingsRepository
    {
        public MessageSettingsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// The query is buffered (the true argument), so every row is read before the using
        /// disposes the connection. The result holds every language variant of the key.
        /// </summary>
        public IEnumerable<MessageSettingsData> Get(string key)
        {
            using var dbConnection = GetConnection();
            return dbConnection.Query<MessageSettingsData>(
                "SELECT \"Id\",\"Key\",\"Value\",\"Lang\" FROM public.\"MessageSettings\"  where \"Key\"=:key",
                new { key }, null, true, null, CommandType.Text);
        }
        /// <summary>
        /// Takes the first row for the key whatever its Lang, so with two languages stored, row
        /// order decides which Value comes back. def is returned when no row exists or that Value
        /// is null.
        /// </summary>
        public string GetDefault(string key, string def)
        {
            return Get(key)?.FirstOrDefault()?.Value ?? def;
        }
        public List<MessageSettingsData> Get(IEnumerable<string> keys)
        {
            // The keys are copied to an array so they bind as one array parameter for = ANY. An
            // empty input matches nothing and yields an empty list.
            var keysTable = keys.ToArray();
            using var dbConnection = GetConnection();
            var query = dbConnection.Query<MessageSettingsData>(
                "SELECT m.\"Id\", m.\"Key\", m.\"Value\", m.\"Lang\" " +
                " FROM public.\"MessageSettings\" m " +
                "  WHERE  m.\"Key\" = ANY (:KeysTable)",
                new { KeysTable = keysTable }, commandType: CommandType.Text);
            return query.ToList();

        }
        public IEnumerable<MessageSettingsData> GetAll()
        {
            using var dbConnection = GetConnection();
            return dbConnection.Query<MessageSettingsData>(
                    "SELECT \"Id\",\"Key\",\"Value\",\"Lang\" FROM public.\"MessageSettings\" ",
                    null, null, true, null, CommandType.Text);

    }
        /// <summary>
        /// Two statements run in one command. The INSERT adds a row only when none has this Key and
        /// Lang. The UPDATE then writes Value and a fresh UTC Timestamp to the matching rows.
        /// </summary>
        public void Save(MessageSettingsData data)
        {
            using var dbConnection = GetConnection();
            dbConnection.Query<MessageSettingsData>(
                "INSERT INTO public.\"MessageSettings\" (\"Key\",\"Value\",\"Lang\",\"Timestamp\") " +
                " SELECT :Key, :Value, :Lang, :Timestamp " +
                " WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"MessageSettings\" " +
                " where \"Key\"=:Key AND \"Lang\"=:Lang); " +
                " UPDATE public.\"MessageSettings\" " +
                "  SET \"Value\"=@Value,\"Lang\"=@Lang,\"Timestamp\"=:Timestamp " +
                "  WHERE " +
                " \"Key\"= :Key AND " +
                " \"Lang\"=:Lang;",
                 new { data.Key, data.Value, data.Lang, Timestamp = DateTime.UtcNow }, null, true, null, CommandType.Text).ToList();
        }

        /// <summary>
        /// A null lang is sent as an empty string, so it removes the row stored with an empty Lang,
        /// not rows whose Lang is NULL.
        /// </summary>
        public void Delete(string key, string lang)
        {
            using var dbConnection = GetConnection();
            dbConnection.Query(
                "DELETE FROM public.\"MessageSettings\" " +
                "WHERE \"Key\"=:Key and \"Lang\"=:Lang",
                new { Key = key, Lang = lang ?? string.Empty }, null, true, null, CommandType.Text).ToList();
        }
    }
}
