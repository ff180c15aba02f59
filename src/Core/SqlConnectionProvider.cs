using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace ERA.Core
{
	/// <summary>
	/// DB_SQL_ENGINE = SQLSERVER, through System.Data.SqlClient; built like MySqlConnectionProvider.
	/// </summary>
	class SqlConnectionProvider : IDatabaseConnection
	{
		private Logger logger;

		public SqlConnectionProvider(Logger logger)
		{
			this.logger = logger;
		}

		IDbConnection IDatabaseConnection.CreateConnection(string connectionString)
		{
			try
			{
				SqlConnection connection = new SqlConnection(connectionString);
				connection.Open();
				logger.log("DEBUG", "SqlConnectionProvider Connection to SQL Server open");

				return connection;
			}
			catch (Exception e)
			{
				logger.log("ERROR", "SqlConnectionProvider-Exception  Can not open connection:" + e.ToString());
				throw new Exception();
			}
		}

		void IDatabaseConnection.CloseConnection(IDbConnection connection)
		{
			try
			{
				connection.Close();
				logger.log("DEBUG", "SqlConnectionProvider to SQL Server close");
			}
			catch (Exception e)
			{
				logger.log("ERROR", "SqlConnectionProvider-Exception  Can not close connection:" + e.ToString());
				throw new Exception();
			}
		}

		void IDatabaseConnection.ExecuteNonQuery(string query, IDbConnection connection)
		{
			SqlCommand command = new SqlCommand(query, connection as SqlConnection);

			try
			{
				command.ExecuteNonQuery();
				command.Dispose();
				logger.log("DEBUG", "SqlConnectionProvider Database update successful");
			}
			catch (Exception e)
			{
				logger.log("ERROR", "SqlConnectionProvider-Exception  Can not update the database :" + e.ToString());
				logger.log("ERROR", "Query is:" + query);

				throw new Exception();
			}
		}

		IDataReader IDatabaseConnection.ExecuteQuery(string query, IDbConnection connection)
		{
			SqlCommand command = new SqlCommand(query, connection as SqlConnection);
			command.CommandTimeout = 60;

			try
			{
				SqlDataReader reader = command.ExecuteReader();
				logger.log("DEBUG", "SqlConnectionProvider Query database successful");

				return reader;
			}
			catch (Exception e)
			{
				logger.log("ERROR", "SqlConnectionProvider-Exception Can not execute the query :" + e.ToString());
				logger.log("ERROR", "Query is:" + query);

				throw new Exception();
			}
		}

		void IDatabaseConnection.ExecuteNonQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
		{
			try
			{
				SqlCommand command = new SqlCommand(query, connection as SqlConnection);
				foreach (var param in parameters)
				{
					command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
				}
				command.ExecuteNonQuery();
				command.Dispose();
			}
			catch (Exception e)
			{
				logger.log("ERROR", "SqlConnectionProvider-Exception  Can not ExecuteNonQueryWithParams in the database :" + e.ToString());
				logger.log("ERROR", "Query is:" + query);
				throw new Exception();
			}
		}

		IDataReader IDatabaseConnection.ExecuteQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
		{
			try
			{
				SqlCommand command = new SqlCommand(query, connection as SqlConnection);
				command.CommandTimeout = 60;
				foreach (var param in parameters)
				{
					command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
				}
				IDataReader reader = command.ExecuteReader();
				logger.log("DEBUG", "SqlConnectionProvider Query with parameters successful");

				return reader;
			}
			catch (Exception e)
			{
				logger.log("ERROR", "SqlConnectionProvider-Exception Can not execute the parameterized query: " + e.ToString());
				logger.log("ERROR", "Query is: " + query);
				throw new Exception();
			}
		}
	}
}
