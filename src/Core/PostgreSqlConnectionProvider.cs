/*
 * Opens an Npgsql connection for PostgreSQL; SqlConnectionProvider opens it and runs every
 * command, logging under this class's name.
 */
using Npgsql;
using System.Data;

namespace ERA.Core
{
	/// <summary>
	/// DB_SQL_ENGINE = POSTGRESQL, through Npgsql.
	/// </summary>
	class PostgreSqlConnectionProvider : SqlConnectionProvider
	{
		public PostgreSqlConnectionProvider(Logger logger) : base(logger)
		{
		}

		protected override IDbConnection NewConnection(string connectionString)
		{
			return new NpgsqlConnection(connectionString);
		}
	}
}
