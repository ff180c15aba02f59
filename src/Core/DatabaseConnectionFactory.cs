/*
 * Maps the DB_SQL_ENGINE string to a connection provider that shares the given logger. The match
 * is exact and case-sensitive; any other value, including null, returns null.
 */
namespace ERA.Core
{
	class DatabaseConnectionFactory
	{
		public static IDatabaseConnection CreateDatabaseImplementation(string sqlEngine, Logger logger)
		{
			if (sqlEngine == "SQLSERVER")
			{
				return new SqlConnectionProvider(logger);
			}
			
			if (sqlEngine == "MYSQL")
			{
				return new MySqlConnectionProvider(logger);
			}

			if (sqlEngine == "POSTGRESQL")
			{
				return new PostgreSqlConnectionProvider(logger);
			}

			if (sqlEngine == "ORACLE")
			{
				return new OracleConnectionProvider(logger);
			}

			return null;
		}
	}
}
