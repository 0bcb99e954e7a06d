using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TORTELIO.Storage.Server.Dal.Impl
{
	/// <summary>
	/// Base of the SQL Server repositories: the connection string of the connection name is read
	/// from ConnectionStrings:&lt;name&gt; of the host's appsettings.json (or the environment), and
	/// GetConnection hands back an open connection the caller disposes.
	/// </summary>
	public abstract class RepositoryBase
	{
		static readonly Lazy<IConfiguration> Configuration = new Lazy<IConfiguration>(() => new ConfigurationBuilder()
			.SetBasePath(AppContext.BaseDirectory)
			.AddJsonFile("appsettings.json", optional: true)
			.AddEnvironmentVariables()
			.Build());

		readonly string _connectionName;

		protected RepositoryBase(string connectionName)
		{
			_connectionName = connectionName;
		}

		protected IDbConnection GetConnection()
		{
			var connectionString = Configuration.Value.GetConnectionString(_connectionName);
			if (string.IsNullOrEmpty(connectionString))
				throw new InvalidOperationException($"Connection string ConnectionStrings:{_connectionName} is not configured.");
			var connection = new SqlConnection(connectionString);
			connection.Open();
			return connection;
		}
	}
}
