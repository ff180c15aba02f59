/*
 * Wraps one engine-specific IDatabaseConnection, chosen once from the config's DB_SQL_ENGINE at
 * construction, and forwards each call to it, moving the connection argument to the position the
 * provider expects. Callers open a connection with a connection string, run queries or
 * parameterized statements on it, and close it through the same manager.
 */
using System.Collections.Generic;
using System.Data;

namespace ERA.Core
{
	class DatabaseManager
	{
		private IDatabaseConnection connImpl;

		public DatabaseManager(ConfigManager cm)
		{
			this.connImpl = DatabaseConnectionFactory.CreateDatabaseImplementation(cm.DB_SQL_ENGINE, cm.logger);
		}
		
		public IDbConnection GetDatabaseConnection(string connectionString)
		{
			return this.connImpl.CreateConnection(connectionString);
		}
		
		public void CloseConnection(IDbConnection connection)
		{
			this.connImpl.CloseConnection(connection);
		}

		public IDataReader ExecuteQuery(IDbConnection connection, string sql)
		{
			return this.connImpl.ExecuteQuery(sql, connection);
		}
		
		public void ExecuteNonQuery(IDbConnection connection, string sql)
		{
			this.connImpl.ExecuteNonQuery(sql, connection);
		}

		public void ExecuteNonQueryWithParams(IDbConnection connection, string sql, Dictionary<string, object> parameters)
		{
			this.connImpl.ExecuteNonQueryWithParams(sql, parameters, connection);
		}
	}
}
