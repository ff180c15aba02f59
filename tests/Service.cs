using System;
using System.IO;
using System.Text;
using System.Threading;
using ERA.Core;
using RabbitMQ.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ERA.Tests
{
	/// <summary>
	/// What EraService.OnStart makes behind the licence check, made the same way from the era.config
	/// beside the tests, with a RabbitMQ channel of the test's own to publish and read.
	/// </summary>
	class Service : IDisposable
	{
		public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
		public ConfigManager cm;
		public RabbitManager rbMQ;
		public DatabaseManager dbm;
		public EmailRulesAutomation era;
		readonly IConnection connection;
		readonly IModel channel;

		static Service()
		{
			// As the installer makes them beside ERA.exe.
			Directory.CreateDirectory(Path.Combine(Dir, "logs"));
			Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
		}

		public Service(string engine = null, string connectionString = null)
		{
			cm = new ConfigManager();
			if (engine != null)
			{
				cm.DB_SQL_ENGINE = engine;
				cm.DB_CONNECTION_STRING = connectionString;
			}
			rbMQ = new RabbitManager(cm);
			dbm = new DatabaseManager(cm);
			era = new EmailRulesAutomation(cm, rbMQ, new LogPuller(cm, rbMQ));

			connection = new ConnectionFactory { HostName = cm.MQ_HOSTNAME, Port = int.Parse(cm.MQ_PORT), UserName = cm.MQ_USERNAME, Password = cm.MQ_PASSWORD }.CreateConnection();
			channel = connection.CreateModel();
			channel.QueuePurge(cm.MQ_MESSAGING_QUEUE_NAME);
			channel.QueuePurge(cm.MQ_LOGPULLER_MESSAGING_QUEUE_NAME);
			channel.QueuePurge(cm.MQ_LOGPULLER_QUEUE_NAME);
		}

		public static string Log()
		{
			string file = Path.Combine(Dir, "logs", "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
			if (!File.Exists(file))
			{
				return "";
			}
			using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// The log written since mark, once it holds text or ten seconds have passed.
		/// </summary>
		public static string LogSince(int mark, string text)
		{
			string log = Log().Substring(mark);
			for (int i = 0; i < 100 && !log.Contains(text); i++)
			{
				Thread.Sleep(100);
				log = Log().Substring(mark);
			}
			return log;
		}

		public void Publish(string routingKey, string message)
		{
			channel.BasicPublish(cm.MQ_EXCHANGE_NAME, routingKey, null, Encoding.UTF8.GetBytes(message));
		}

		/// <summary>
		/// The next message on the queue, or null when none comes within ten seconds.
		/// </summary>
		public string Receive(string queue, int tries = 100)
		{
			for (int i = 0; i < tries; i++)
			{
				BasicGetResult result = channel.BasicGet(queue, true);
				if (result != null)
				{
					return Encoding.UTF8.GetString(result.Body.ToArray());
				}
				Thread.Sleep(100);
			}
			return null;
		}

		public void Execute(string sql)
		{
			var connection = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING);
			dbm.ExecuteNonQuery(connection, sql);
			dbm.CloseConnection(connection);
		}

		public string Scalar(string sql)
		{
			var connection = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING);
			var reader = dbm.ExecuteQuery(connection, sql);
			reader.Read();
			string value = reader.GetString(0);
			reader.Close();
			dbm.CloseConnection(connection);
			return value;
		}

		public void Dispose()
		{
			connection.Close();
			rbMQ.CloseRabbitConnection();
		}
	}
}
