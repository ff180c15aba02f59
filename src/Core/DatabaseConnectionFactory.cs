namespace ERA.Core
{
	/// <summary>
	/// Maps an engine name to a provider; names are case-sensitive.
	/// </summary>
	class DatabaseConnectionFactory
	{
		public static IDatabaseConnection CreateDatabaseImplementation(string SqlEngine, Logger logger)
		{
			if (SqlEngine == "SQLSERVER")
			{
				return new SqlConnectionProvider(logger);
			}
			
			if (SqlEngine == "MYSQL")
			{
				return new MySqlConnectionProvider(logger);
			}

			if (SqlEngine == "POSTGRESQL")
			{
				return new PostgreSqlConnectionProvider(logger);
			}

			if (SqlEngine == "ORACLE")
			{
				return new OracleConnectionProvider(logger);
			}

			// Unknown or missing engines give null, so later DatabaseManager calls throw.
			return null;
		}
	}
}
