using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Dal.Addresses.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl
{
	/// <summary>
	/// Builds IN lists and the table-valued parameters the T-SQL repositories send.
	/// </summary>
	public static class DataTableExtensions
	{
		/// <summary>
		/// The items as a comma-separated list for an IN (...) clause, e.g. [1,2] gives "1,2".
		/// </summary>
		public static string ToInJoin<T>(this IEnumerable<T> items, Func<T, string> selector)
		{
			return string.Join(",", items.Select(selector));
		}

		/// <summary>
		/// One column per public property of T (one column named name for a simple T), one row per
		/// item.
		/// </summary>
		public static DataTable ToDataTable<T>(this IEnumerable<T> items, string name = null)
		{
			var table = new DataTable();
			var type = typeof(T);
			var simple = type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || Nullable.GetUnderlyingType(type) != null;
			if (simple)
			{
				table.Columns.Add(name ?? "Id", Nullable.GetUnderlyingType(type) ?? type);
				foreach (var item in items)
					table.Rows.Add((object)item ?? DBNull.Value);
				return table;
			}
			var properties = type.GetProperties().Where(x => x.CanRead && x.GetIndexParameters().Length == 0).ToArray();
			foreach (var property in properties)
			{
				var columnType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
				table.Columns.Add(property.Name, columnType.IsEnum ? Enum.GetUnderlyingType(columnType) : columnType);
			}
			foreach (var item in items)
				table.Rows.Add(properties.Select(x => x.GetValue(item) ?? DBNull.Value).ToArray());
			return table;
		}

		public static SqlMapper.ICustomQueryParameter ToLongIds(this IEnumerable<long> ids, Func<long, long> selector)
		{
			return ids.Select(x => new { Id = selector(x) }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
		}

		public static SqlMapper.ICustomQueryParameter ToRelationType(this List<AddressRelation> items)
		{
			return items.Select(x => new { x.ObjectId, x.ParentId, ObjectType = (int)x.ObjectType }).ToDataTable().AsTableValuedParameter("[dbo].[AddressRelationType]");
		}

		public static SqlMapper.ICustomQueryParameter ToAddressElementType(this List<AddressElement> items)
		{
			return items.Select(x => new { x.ObjectId, ObjectGuid = x.ObjectGUID, x.Name, x.TypeId, x.Level, x.PostIndex, x.IsActual, x.IsActive })
				.ToDataTable().AsTableValuedParameter("[dbo].[AddressElementType]");
		}

		public static SqlMapper.ICustomQueryParameter ToTypesType(this List<AddressType> items)
		{
			return items.Select(x => new { x.Id, x.Name, x.ShortName }).ToDataTable().AsTableValuedParameter("[dbo].[AddressTypesType]");
		}

		/// <summary>
		/// "WHERE a AND b" for the given conditions, or an empty string for none.
		/// </summary>
		public static string GetWhere(this List<string> conditions, string separator)
		{
			return SqlHelper.GetWhere(conditions, separator);
		}
	}
}
