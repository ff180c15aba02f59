/*
 * Runs MainEmailRulesAutomation against rules written straight into t_object and
 * t_objectproperties, then reads the messaging queue, the customer table and each rule's
 * last-execution stamp to see what it did. Service supplies the config, database and RabbitMQ
 * pieces and the helpers that execute SQL, read one value and receive messages. MySQL and
 * PostgreSQL are run for real; SQL Server and Oracle are only checked for their connection error.
 */
using System;
using System.Globalization;
using ERA.model;
using Newtonsoft.Json;
using Xunit;

namespace ERA.Tests
{
	public class EmailRulesTests
	{
		const string MySql = "Server=localhost;Port=3306;Database=era;Uid=era;Pwd=era;SslMode=None";
		const string PostgreSql = "Host=localhost;Port=5432;Database=era;Username=era;Password=era";
		const string LongAgo = "01/01/2020 00:00:00";

		/// <summary>
		/// A table of two customers and an active "Email Rule" element with every property set.
		/// </summary>
		static string Repository(params string[] rules)
		{
			// Clears every element and property and rebuilds era_customers; O'Neil carries a quote
			// into names, addresses and the update placeholders.
			return "DELETE FROM t_object; DELETE FROM t_objectproperties; DROP TABLE IF EXISTS era_customers;"
				+ "CREATE TABLE era_customers (id INT, name VARCHAR(50), email VARCHAR(100), cc VARCHAR(100), sent VARCHAR(10));"
				+ "INSERT INTO era_customers VALUES (1, 'Ann', 'ann@example.com', 'cc1@example.com', 'no'), (2, 'O''Neil', 'o''neil@example.com', 'cc2@example.com', 'no');"
				+ string.Join("", rules);
		}

		static string Rule(int id, string name, string lastExecution, bool withQuery = true)
		{
			// The doubled braces yield a value like {rule-1}. Leaving out the SQL query row is how
			// the no-query rule is made; #id# and #name# are placeholders the run fills from each
			// row.
			return $"INSERT INTO t_object VALUES ({id}, 'Class', '{name}', 'Email Rule', '{{rule-{id}}}');"
				+ $"INSERT INTO t_objectproperties VALUES ({id}, 'Is active', 'True', NULL), ({id}, 'Last execution at', '{lastExecution}', NULL), ({id}, 'Frequency check in minutes', '60', NULL),"
				+ (withQuery ? $"({id}, 'SQL query', NULL, 'SELECT id, 0.5 AS share, name, email, cc FROM era_customers ORDER BY id')," : "")
				+ $"({id}, 'SQL update', NULL, 'UPDATE era_customers SET sent = ''yes'' WHERE id = #id# AND name = ''#name#'''),"
				+ $"({id}, 'Email subject', 'Hello #name#', NULL), ({id}, 'Email HTML body', NULL, '<p>#name#, you are number #id#</p>'),"
				+ $"({id}, 'Default TO', 'team@example.com', NULL), ({id}, 'Column containing TO', 'email', NULL),"
				+ $"({id}, 'Default CC', 'boss@example.com', NULL), ({id}, 'Column containing CC', 'cc', NULL), ({id}, 'Default BCC', 'audit@example.com', NULL);";
		}

		static string LastExecution(Service s, int id)
		{
			return s.Scalar($"SELECT Value FROM t_objectproperties WHERE Object_ID = {id} AND Property = 'Last execution at'");
		}

		[Theory]
		[InlineData("MYSQL", MySql)]
		[InlineData("POSTGRESQL", PostgreSql)]
		public void ADueRuleSendsOneEmailARowAndRunsItsUpdate(string engine, string connectionString)
		{
			using (var s = new Service(engine, connectionString))
			{
				s.Execute(Repository(Rule(1, "Customers", LongAgo)));
				// One second back, so a stamp stored without fractions of a second still falls at
				// or after start.
				DateTime start = DateTime.Now.AddSeconds(-1);
				// Set by hand so the run passes the licence check without a key file.
				s.cm.LICENSED = true;

				s.era.MainEmailRulesAutomation(s.dbm);

				string[] names = { "Ann", "O'Neil" };
				// Messages are expected in the query's ORDER BY id: Ann with number 1, then O'Neil
				// with 2.
				for (int i = 0; i < 2; i++)
				{
					var email = JsonConvert.DeserializeObject<EmailMessage>(s.Receive(s.cm.MQ_MESSAGING_QUEUE_NAME));
					string name = names[i];
					Assert.Equal("Hello " + name, email.Subject);
					Assert.Equal($"<p>{name}, you are number {i + 1}</p>", email.HtmlMsg);
					// The default address comes first, then the row's value from the column named
					// in 'Column containing TO'.
					Assert.Equal(new[] { "team@example.com", name.ToLower() + "@example.com" }, email.ToList);
					Assert.Equal(new[] { "boss@example.com", $"cc{i + 1}@example.com" }, email.CcList);
					Assert.Equal(new[] { "audit@example.com" }, email.BccList);
				}
				// Five tries, about half a second, to show no third message follows.
				Assert.Null(s.Receive(s.cm.MQ_MESSAGING_QUEUE_NAME, 5));
				// MIN is yes only if the update ran for both rows, the quoted O'Neil included.
				Assert.Equal("yes", s.Scalar("SELECT MIN(sent) FROM era_customers"));
				DateTime lastExecution = DateTime.ParseExact(LastExecution(s, 1), s.cm.DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
				Assert.InRange(lastExecution, start, DateTime.Now);
			}
		}

		[Fact]
		public void ARuleWithoutQueryOrNotYetDueSendsNothing()
		{
			// Unpooled, so a connection the run leaves open stays on the server's process list.
			using (var s = new Service("MYSQL", MySql + ";Pooling=false"))
			{
				string now = DateTime.Now.ToString(s.cm.DEFAULT_TIMESTAMP_FORMAT);
				s.Execute(Repository(Rule(2, "No query", LongAgo, false), Rule(3, "Not due", now)));
				// Counts connections the era user holds; equal counts before and after show the
				// run closed what it opened.
				string connections = "SELECT CAST(COUNT(*) AS CHAR) FROM information_schema.PROCESSLIST WHERE USER = 'era'";
				string connectionsBefore = s.Scalar(connections);
				int mark = Service.Log().Length;
				s.cm.LICENSED = true;

				s.era.MainEmailRulesAutomation(s.dbm);

				Assert.Equal(connectionsBefore, s.Scalar(connections));
				Assert.Null(s.Receive(s.cm.MQ_MESSAGING_QUEUE_NAME, 5));
				string log = Service.Log().Substring(mark);
				Assert.Contains("Parameter 'SQL query' can not be empty for EmailConfig element: No query", log);
				Assert.Contains("'Last execution' in element:Not due is greater than the current date", log);
				// A rule not yet due keeps its stamp unchanged.
				Assert.Equal(now, LastExecution(s, 3));
				Assert.Equal("no", s.Scalar("SELECT MAX(sent) FROM era_customers"));
			}
		}

		[Fact]
		public void AnUnlicensedRunTouchesNothing()
		{
			// Engine from era.config and LICENSED left as ConfigManager set it, so the run meets
			// the licence check.
			using (var s = new Service())
			{
				s.Execute(Repository(Rule(1, "Customers", LongAgo)));
				int mark = Service.Log().Length;

				s.era.MainEmailRulesAutomation(s.dbm);

				Assert.Null(s.Receive(s.cm.MQ_MESSAGING_QUEUE_NAME, 5));
				Assert.Contains("This computer is not licensed", Service.Log().Substring(mark));
				Assert.Equal(LongAgo, LastExecution(s, 1));
				Assert.Equal("no", s.Scalar("SELECT MAX(sent) FROM era_customers"));
			}
		}

		/// <summary>
		/// Port 1 has no server, and SQL Server's Connect Timeout=3 keeps the wait short; each
		/// error text carries the provider's class name.
		/// </summary>
		[Theory]
		[InlineData("SQLSERVER", "Server=localhost,1;Connect Timeout=3;User ID=era;Password=era", "SqlConnectionProvider-Exception  Can not open connection")]
		[InlineData("ORACLE", "Data Source=localhost:1/era;User ID=era;Password=era", "OracleConnectionProvider-Exception  Can not open connection")]
		public void EnginesWithoutAServerHereLogTheirConnectError(string engine, string connectionString, string error)
		{
			using (var s = new Service(engine, connectionString))
			{
				int mark = Service.Log().Length;

				// The provider rethrows a bare Exception, so any exception type is accepted.
				Assert.ThrowsAny<Exception>(() => s.dbm.GetDatabaseConnection(connectionString));

				Assert.Contains(error, Service.Log().Substring(mark));
			}
		}
	}
}
