/*
 * Plain row shape carrying a chat title and a chat type stored as short.
 */
using Dapper;
using Npgsql;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Dialogs.Service.Data
{
	public sealed class SearchRow
	{
		public string? ChatTitle { get; set; }
		public short ChatType { get; set; }
	}
}
