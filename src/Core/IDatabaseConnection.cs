using System.Collections.Generic;
using System.Data;

namespace ERA.Core
{
	/// <summary>
	/// What DatabaseManager asks of the provider that DatabaseConnectionFactory picks for DB_SQL_ENGINE.
	/// </summary>
	interface IDatabaseConnection
	{
		IDbConnection CreateConnection(string connectionString);
		void CloseConnection(IDbConnection connection);
		void ExecuteNonQuery(string query, IDbConnection connection);
		IDataReader ExecuteQuery(string query, IDbConnection connection);
		void ExecuteNonQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection);
		IDataReader ExecuteQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection);
	}
}
