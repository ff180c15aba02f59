/*
 * Opens an Oracle connection through System.Data.OracleClient; opening, queries, logging and
 * errors all come from SqlConnectionProvider, logged under this class's name.
 */
using System.Data;
using System.Data.OracleClient;

namespace ERA.Core
{
	/// <summary>
	/// DB_SQL_ENGINE = ORACLE, through System.Data.OracleClient.
	/// </summary>
	class OracleConnectionProvider : SqlConnectionProvider
	{
		public OracleConnectionProvider(Logger logger) : base(logger)
		{
		}

		protected override IDbConnection NewConnection(string connectionString)
		{
			return new OracleConnection(connectionString);
		}
	}
}
