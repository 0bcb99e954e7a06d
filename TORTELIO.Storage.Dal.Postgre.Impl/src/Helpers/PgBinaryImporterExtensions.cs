/*
 * Adds a helper for Npgsql binary COPY imports that writes a sequence as one delimited text value.
 */
using Npgsql;
using TORTELIO.Storage.Server.Contracts.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Helpers
{
    public
    static class PgBinaryImporterExtensions
    {
        public
        static void WriteEnumerable<T>(this NpgsqlBinaryImporter writer, char separator, IEnumerable<T> items)
        {
            // Items are joined through their ToString, e.g. [1,2,3] with ',' gives "1,2,3"; an
            // empty sequence writes a database NULL rather than an empty string.
            if (items.FastAny<T>())
                writer.Write(string.Join(separator, items));
            else
                writer.WriteNull();
        }

    }
}
