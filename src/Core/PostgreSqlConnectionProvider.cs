using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;

namespace ERA.Core
{
	/// <summary>
	/// DB_SQL_ENGINE = POSTGRESQL, through Npgsql; built like MySqlConnectionProvider.
	/// </summary>
	class PostgreSqlConnectionProvider : IDatabaseConnection
	{
		private Logger logger;

		public PostgreSqlConnectionProvider(Logger logger)
		{
			this.logger = logger;
		}

		IDbConnection IDatabaseConnection.CreateConnection(string connectionString)
		{
			try
			{
				NpgsqlConnection connection = new NpgsqlConnection(connectionString);
				connection.Open();
				logger.log("DEBUG", "PostgreSqlConnectionProvider Connection to PostgreSQL open");

				return connection;
			}
			catch (Exception e)
			{
				logger.log("ERROR", "PostgreSqlConnectionProvider-Exception  Can not open connection:" + e.ToString());
				throw new Exception();
			}
		}

		void IDatabaseConnection.CloseConnection(IDbConnection connection)
		{
			try
			{
				connection.Close();
				logger.log("DEBUG", "PostgreSqlConnectionProvider to PostgreSQL close");
			}
			catch (Exception e)
			{
				logger.log("ERROR", "PostgreSqlConnectionProvider-Exception  Can not close connection:" + e.ToString());
				throw new Exception();
			}
		}

		void IDatabaseConnection.ExecuteNonQuery(string query, IDbConnection connection)
		{
			NpgsqlCommand command = new NpgsqlCommand(query, connection as NpgsqlConnection);

			try
			{
				command.ExecuteNonQuery();
				command.Dispose();
				logger.log("DEBUG", "PostgreSqlConnectionProvider Database update successful");
			}
			catch (Exception e)
			{
				logger.log("ERROR", "PostgreSqlConnectionProvider-Exception  Can not update the database :" + e.ToString());
				logger.log("ERROR", "Query is:" + query);

				throw new Exception();
			}
		}

		IDataReader IDatabaseConnection.ExecuteQuery(string query, IDbConnection connection)
		{
			NpgsqlCommand command = new NpgsqlCommand(query, connection as NpgsqlConnection);
			command.CommandTimeout = 60;

			try
			{
				NpgsqlDataReader reader = command.ExecuteReader();
				logger.log("DEBUG", "PostgreSqlConnectionProvider Query database successful");

				return reader;
			}
			catch (Exception e)
			{
				logger.log("ERROR", "PostgreSqlConnectionProvider-Exception Can not execute the query :" + e.ToString());
				logger.log("ERROR", "Query is:" + query);

				throw new Exception();
			}
		}

		void IDatabaseConnection.ExecuteNonQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
		{
			try
			{
				NpgsqlCommand command = new NpgsqlCommand(query, connection as NpgsqlConnection);
				foreach (var param in parameters)
				{
					command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
				}
				command.ExecuteNonQuery();
				command.Dispose();
			}
			catch (Exception e)
			{
				logger.log("ERROR", "PostgreSqlConnectionProvider-Exception  Can not ExecuteNonQueryWithParams in the database :" + e.ToString());
				logger.log("ERROR", "Query is:" + query);
				throw new Exception();
			}
		}

		IDataReader IDatabaseConnection.ExecuteQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
		{
			try
			{
				NpgsqlCommand command = new NpgsqlCommand(query, connection as NpgsqlConnection);
				command.CommandTimeout = 60;
				foreach (var param in parameters)
				{
					command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
				}
				IDataReader reader = command.ExecuteReader();
				logger.log("DEBUG", "PostgreSqlConnectionProvider Query with parameters successful");

				return reader;
			}
			catch (Exception e)
			{
				logger.log("ERROR", "PostgreSqlConnectionProvider-Exception Can not execute the parameterized query: " + e.ToString());
				logger.log("ERROR", "Query is: " + query);
				throw new Exception();
			}
		}
	}
}
