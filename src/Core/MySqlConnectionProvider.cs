/*
 * Implements IDatabaseConnection for MySQL: opening and closing connections and running plain or
 * parameterized queries and updates. Every method logs a failure with the exception and, where
 * relevant, the query text. It then throws a new Exception with no message or inner exception, so
 * callers learn only that the call failed and the detail stays in the log.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace ERA.Core
{
    class MySqlConnectionProvider : IDatabaseConnection
    {
        private Logger logger;

        public MySqlConnectionProvider(Logger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Returns the connection already open, and the caller must pass it to CloseConnection.
        /// </summary>
        IDbConnection IDatabaseConnection.CreateConnection(string connectionString)
        {
            try
            {
                MySqlConnection connection = new MySqlConnection(connectionString);
                connection.Open();
                logger.log("DEBUG", "MySqlConnectionProvider Connection to EA - SQL Server open");

                return connection;
            }
            catch (Exception e)
            {
                logger.log("ERROR", "MySqlConnectionProvider-Exception  Can not open connection:" + e.ToString());
                throw new Exception();
            }
        }

        void IDatabaseConnection.CloseConnection(IDbConnection connection)
        {
            try
            {
                connection.Close();
                logger.log("DEBUG", "MySqlConnectionProvider to SQL Server close");
            }
            catch (Exception e)
            {
                logger.log("ERROR", "MySqlConnectionProvider-Exception  Can not close connection:" + e.ToString());
                throw new Exception();
            }
        }

        /// <summary>
        /// The as cast yields null for a connection of another provider type. The command is
        /// disposed on both the success and failure paths.
        /// </summary>
        void IDatabaseConnection.ExecuteNonQuery(string query, IDbConnection connection)
        {
            MySqlConnection conn  = connection as MySqlConnection;
            MySqlCommand command = new MySqlCommand(query, conn);

            try
            {
                command.ExecuteNonQuery();
                command.Dispose();
                logger.log("DEBUG", "MySqlConnectionProvider Database update successful");
            }
            catch (Exception e)
            {
                command.Dispose();
                logger.log("ERROR", "MySqlConnectionProvider-Exception  Can not update the database :" + e.ToString());
                logger.log("ERROR", "Query is:" + query);

                throw new Exception();
            }
        }

    

        /// <summary>
        /// Commands time out after 60 seconds. The reader is returned open, and the caller must
        /// close it.
        /// </summary>
        IDataReader IDatabaseConnection.ExecuteQuery(string query, IDbConnection connection)
        {
            MySqlConnection conn = connection as MySqlConnection;
            MySqlCommand command = new MySqlCommand(query, conn);
            command.CommandTimeout = 60;

            try
            {
                MySqlDataReader reader = command.ExecuteReader();
                logger.log("DEBUG", "MySqlConnectionProvider Query database successful");

                return reader;
            }
            catch (Exception e)
            {
                logger.log("ERROR", "MySqlConnectionProvider-Exception Can not execute the query :" + e.ToString());
                logger.log("ERROR", "Query is:" + query);

                throw new Exception();
            }
        }

        void IDatabaseConnection.ExecuteNonQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
        {
            try
            {
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;

                    foreach (var param in parameters)
                    {
                        IDbDataParameter p = command.CreateParameter();
                        p.ParameterName = param.Key;
                        p.Value = param.Value;
                        command.Parameters.Add(p);
                    }

                    command.ExecuteNonQuery();
                }

            }
            catch (Exception e)
            {
                logger.log("ERROR", "SqlConnectionProvider-Exception  Can not ExecuteNonQueryWithParans in the database :" + e.ToString());

                // A query longer than 3000 characters is logged as its first 3000 characters only.
                if (query.Length > 3000)
                {
                    logger.log("ERROR", "Query was truncated in 3000 characteres:" + query.Substring(0,3000));
                }
                else {
                    logger.log("ERROR", "Query is:" + query);
                }
                
                throw new Exception();
            }
        }

         /// <summary>
         /// Works like ExecuteNonQueryWithParams, but null values are sent as DBNull.Value and a
         /// 60-second timeout applies. The open reader is returned to the caller, who must close
         /// it.
         /// </summary>
         IDataReader IDatabaseConnection.ExecuteQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
        {            
            try
            {
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.CommandTimeout = 60;

                    foreach (var param in parameters)
                    {
                        IDbDataParameter p = command.CreateParameter();
                        p.ParameterName = param.Key;
                        p.Value = param.Value ?? DBNull.Value;
                        command.Parameters.Add(p);
                    }

                    IDataReader reader = command.ExecuteReader();
                    logger.log("DEBUG", "MySqlConnectionProvider Query with parameters successful");

                    return reader;
                }
            }
            catch (Exception e)
            {
                logger.log("ERROR", "MySqlConnectionProvider-Exception Can not execute the parameterized query: " + e.ToString());

                if (query.Length > 3000)
                {
                    logger.log("ERROR", "Query was truncated at 3000 characters: " + query.Substring(0, 3000));
                }
                else
                {
                    logger.log("ERROR", "Query is: " + query);
                }

                throw new Exception();
            }
        }
    }
}
