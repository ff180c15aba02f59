using System.Data.OracleClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace ERA.Core
{
	/// <summary>
	/// DB_SQL_ENGINE = ORACLE, through System.Data.OracleClient; built like MySqlConnectionProvider.
	/// </summary>
	class OracleConnectionProvider : IDatabaseConnection
	{
		private Logger logger;

		public OracleConnectionProvider(Logger logger)
		{
			this.logger = logger;
		}

		IDbConnection IDatabaseConnection.CreateConnection(string connectionString)
		{
			try
			{
				OracleConnection connection = new OracleConnection(connectionString);
				connection.Open();
				logger.log("DEBUG", "OracleConnectionProvider Connection to Oracle open");

				return connection;
			}
			catch (Exception e)
			{
				logger.log("ERROR", "OracleConnectionProvider-Exception  Can not open connection:" + e.ToString());
				throw new Exception();
			}
		}

		void IDatabaseConnection.CloseConnection(IDbConnection connection)
		{
			try
			{
				connection.Close();
				logger.log("DEBUG", "OracleConnectionProvider to Oracle close");
			}
			catch (Exception e)
			{
				logger.log("ERROR", "OracleConnectionProvider-Exception  Can not close connection:" + e.ToString());
				throw new Exception();
			}
		}

		void IDatabaseConnection.ExecuteNonQuery(string query, IDbConnection connection)
		{
			OracleCommand command = new OracleCommand(query, connection as OracleConnection);

			try
			{
				command.ExecuteNonQuery();
				command.Dispose();
				logger.log("DEBUG", "OracleConnectionProvider Database update successful");
			}
			catch (Exception e)
			{
				logger.log("ERROR", "OracleConnectionProvider-Exception  Can not update the database :" + e.ToString());
				logger.log("ERROR", "Query is:" + query);

				throw new Exception();
			}
		}

		IDataReader IDatabaseConnection.ExecuteQuery(string query, IDbConnection connection)
		{
			OracleCommand command = new OracleCommand(query, connection as OracleConnection);
			command.CommandTimeout = 60;

			try
			{
				OracleDataReader reader = command.ExecuteReader();
				logger.log("DEBUG", "OracleConnectionProvider Query database successful");

				return reader;
			}
			catch (Exception e)
			{
				logger.log("ERROR", "OracleConnectionProvider-Exception Can not execute the query :" + e.ToString());
				logger.log("ERROR", "Query is:" + query);

				throw new Exception();
			}
		}

		void IDatabaseConnection.ExecuteNonQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
		{
			try
			{
				OracleCommand command = new OracleCommand(query, connection as OracleConnection);
				foreach (var param in parameters)
				{
					command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
				}
				command.ExecuteNonQuery();
				command.Dispose();
			}
			catch (Exception e)
			{
				logger.log("ERROR", "OracleConnectionProvider-Exception  Can not ExecuteNonQueryWithParams in the database :" + e.ToString());
				logger.log("ERROR", "Query is:" + query);
				throw new Exception();
			}
		}

		IDataReader IDatabaseConnection.ExecuteQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
		{
			try
			{
				OracleCommand command = new OracleCommand(query, connection as OracleConnection);
				command.CommandTimeout = 60;
				foreach (var param in parameters)
				{
					command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
				}
				IDataReader reader = command.ExecuteReader();
				logger.log("DEBUG", "OracleConnectionProvider Query with parameters successful");

				return reader;
			}
			catch (Exception e)
			{
				logger.log("ERROR", "OracleConnectionProvider-Exception Can not execute the parameterized query: " + e.ToString());
				logger.log("ERROR", "Query is: " + query);
				throw new Exception();
			}
		}
	}
}
