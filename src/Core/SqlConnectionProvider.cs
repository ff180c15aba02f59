/*
 * Implements every IDatabaseConnection call on the ADO.NET interfaces, so a subclass changes the
 * engine by overriding NewConnection alone. The four query methods funnel into one private
 * ExecuteNonQuery or ExecuteQuery, passing null parameters for the plain forms, and both build
 * their command through NewCommand. Each failure is logged under the concrete class's name and
 * rethrown as a bare Exception, so callers learn only that something failed while the cause stays
 * in the log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ERA.Core
{
	/// <summary>
	/// DB_SQL_ENGINE = SQLSERVER, through System.Data.SqlClient; built like MySqlConnectionProvider
	/// on the ADO.NET interfaces alone, so the PostgreSQL and Oracle providers only open their own
	/// connection.
	/// </summary>
	class SqlConnectionProvider : IDatabaseConnection
	{
		private Logger logger;
		private string name;

		public SqlConnectionProvider(Logger logger)
		{
			this.logger = logger;
			// GetType gives the runtime class, so an OracleConnectionProvider logs as
			// OracleConnectionProvider, which the connect-error test looks for.
			this.name = GetType().Name;
		}

		protected virtual IDbConnection NewConnection(string connectionString)
		{
			return new SqlConnection(connectionString);
		}

		IDbConnection IDatabaseConnection.CreateConnection(string connectionString)
		{
			try
			{
				IDbConnection connection = NewConnection(connectionString);
				// Opened here so a returned connection is already open; a failure to create or
				// open it lands in the catch.
				connection.Open();
				logger.log("DEBUG", name + " Connection open");

				return connection;
			}
			catch (Exception e)
			{
				logger.log("ERROR", name + "-Exception  Can not open connection:" + e.ToString());
				throw new Exception();
			}
		}

		void IDatabaseConnection.CloseConnection(IDbConnection connection)
		{
			try
			{
				connection.Close();
				logger.log("DEBUG", name + " Connection close");
			}
			catch (Exception e)
			{
				logger.log("ERROR", name + "-Exception  Can not close connection:" + e.ToString());
				throw new Exception();
			}
		}

		void IDatabaseConnection.ExecuteNonQuery(string query, IDbConnection connection)
		{
			ExecuteNonQuery(query, null, connection);
		}

		void IDatabaseConnection.ExecuteNonQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
		{
			ExecuteNonQuery(query, parameters, connection);
		}

		IDataReader IDatabaseConnection.ExecuteQuery(string query, IDbConnection connection)
		{
			return ExecuteQuery(query, null, connection);
		}

		IDataReader IDatabaseConnection.ExecuteQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
		{
			return ExecuteQuery(query, parameters, connection);
		}

		private IDbCommand NewCommand(string query, Dictionary<string, object> parameters, IDbConnection connection)
		{
			IDbCommand command = connection.CreateCommand();
			command.CommandText = query;
			// Seconds; a command running longer fails and is logged as an update or query error.
			command.CommandTimeout = 60;

			// A null dictionary, as the plain ExecuteNonQuery and ExecuteQuery pass, adds no
			// parameters.
			foreach (var param in parameters ?? new Dictionary<string, object>())
			{
				IDbDataParameter p = command.CreateParameter();
				p.ParameterName = param.Key;
				// ADO.NET sends SQL NULL only for DBNull.Value, so a null dictionary value becomes
				// DBNull.
				p.Value = param.Value ?? DBNull.Value;
				command.Parameters.Add(p);
			}

			return command;
		}

		private void ExecuteNonQuery(string query, Dictionary<string, object> parameters, IDbConnection connection)
		{
			try
			{
				using (IDbCommand command = NewCommand(query, parameters, connection))
				{
					command.ExecuteNonQuery();
				}
				logger.log("DEBUG", name + " Database update successful");
			}
			catch (Exception e)
			{
				logger.log("ERROR", name + "-Exception  Can not update the database :" + e.ToString());
				logger.log("ERROR", "Query is:" + query);

				throw new Exception();
			}
		}

		private IDataReader ExecuteQuery(string query, Dictionary<string, object> parameters, IDbConnection connection)
		{
			try
			{
				// The command is not disposed and the reader is returned open; the caller reads
				// and closes it, as Service.Scalar does before closing the connection.
				IDataReader reader = NewCommand(query, parameters, connection).ExecuteReader();
				logger.log("DEBUG", name + " Query database successful");

				return reader;
			}
			catch (Exception e)
			{
				logger.log("ERROR", name + "-Exception Can not execute the query :" + e.ToString());
				logger.log("ERROR", "Query is:" + query);

				throw new Exception();
			}
		}
	}
}
