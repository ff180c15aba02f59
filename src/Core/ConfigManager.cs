/*
 * Loads key=value settings from a config file in the application's base directory into public
 * fields, then builds the shared Logger from three of those settings. The constructor reads the
 * file through OpenFile, which trims each line and passes it to ProcessLine. Only names matched in
 * ProcessLine's switch are stored; other names are ignored. Fields with initializers keep their
 * defaults unless the file names them. The logger is created only after the file is read, so
 * errors during reading go to a desktop text file through DefaultLog. CopyData is a static helper
 * that merges values from an older config file into a newer one.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ERA.Core
{
	public class ConfigManager
	{
		public string INSTALLATION_PATH;
		public string PRODUCT_NAME = "ERA";
		public string VERSION = "1.4.2";

		private string ConfigFile;
		public Logger logger;

		private string defaultLogFile = "Era.txt";
		public string DEFAULT_TIMESTAMP_FORMAT = "dd/MM/yyyy HH:mm:ss";

		// CONNECTIONS SETTINGS
		public bool LICENSED = false;
		/// <summary>
		/// Settings from here down stay null unless the config file names them, except where an
		/// initializer gives a default.
		/// </summary>
		public string MQ_AUTH_TYPE;
		public string MQ_USERNAME;
		public string MQ_PASSWORD;
		public string MQ_VIRTUALHOST;
		public string MQ_HOSTNAME;
		public string MQ_PORT;
		/// <summary>
		/// Queue, exchange and routing names have defaults that the file may override.
		/// </summary>
		public string MQ_EXCHANGE_NAME = "PrileVanExchange";
		public string MQ_MESSAGING_QUEUE_NAME = "PrileVan_MessagingQueue";
		public string MQ_LOGPULLER_MESSAGING_QUEUE_NAME = "PrileVan_LogPullerMessagingQueue";
		public string MQ_LOGPULLER_QUEUE_NAME = "PrileVan_LogPullerQueue";
		public string MQ_MESSAGING_ROUTING_KEY = "PrileVan_Messaging";
		public string MQ_LOGPULLER_MESSAGING_ROUTING_KEY = "PrileVan_LogPullerMessaging";
		public string MQ_LOGPULLER_ROUTING_KEY = "PrileVan_LogPuller";
		public string DB_SQL_ENGINE;
		public string DB_CONNECTION_STRING;

		public string SERVICE_CHECK_INTERVAL_IN_MIN;
		public string DELETE_OLDER_THAN_DAYS;
		public string LOGGER_LEVEL;
		public string LICENSE;

		public ConfigManager()
		{
			// This must run before OpenFile, because DefaultLog writes to this path when reading
			// fails before the logger exists.
			defaultLogFile = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\" + this.defaultLogFile;//ex: Desktop\\Era.txt
			INSTALLATION_PATH = AppDomain.CurrentDomain.BaseDirectory;
			ConfigFile = INSTALLATION_PATH + "\\era.config";
			// Passing true makes ProcessLine assign recognized names. OpenFile catches read
			// errors, so a missing file leaves every setting at its initializer or null.
			OpenFile(ConfigFile, true);
			// The logger receives the values just read. If the file was missing,
			// DELETE_OLDER_THAN_DAYS and LOGGER_LEVEL are null here.
			logger = new Logger(INSTALLATION_PATH + "\\logs\\", DELETE_OLDER_THAN_DAYS, VERSION, LOGGER_LEVEL);
			logger.log("INFO", "ConfigManager initialized successfully");
		}

		/// <summary>
		/// Reads line by line until ReadLine returns null. Any exception, including one thrown from
		/// ProcessLine, stops reading at that point, and settings already assigned are kept. The
		/// error goes to the logger if it exists, or otherwise to the desktop file.
		/// </summary>
		private void OpenFile(string file, bool select)
		{
			try
			{
				String line;

				using (StreamReader sr = new StreamReader(file))
				{
					line = sr.ReadLine();

					while (line != null)
					{
						line = line.Trim();
						ProcessLine(line, select);
						line = sr.ReadLine();
					}

					sr.Close();
				}
			}
			catch (Exception e)
			{
				// During the constructor the logger is still null, so this branch falls through to
				// DefaultLog.
				if (logger != null)
				{
					logger.log("ERROR", "When opening configuration file: " + e.Message + " | " + e.StackTrace);
				}
				else
				{
					DefaultLog("When opening configuration file: " + e.Message + " | " + e.StackTrace);
				}
			}
		}

		/// <summary>
		/// Skips blank lines and lines starting with #. The line is split on the first '=' only, so
		/// a value may itself contain '=': "DB_CONNECTION_STRING = a=b" gives the name
		/// "DB_CONNECTION_STRING" and the value "a=b". Names are compared case-sensitively, and
		/// unknown names are dropped. When select is false, nothing is assigned.
		/// </summary>
		private void ProcessLine(string line, bool select)
		{
			if (!line.Equals("") && !line.StartsWith("#"))
			{
				string name = null;
				string value = null;
				string[] words = line.Split(new[] { '=' }, 2);
				name = words[0];
				value = words[1];
				name = name.Trim();
				value = value.Trim();

				if (select)
				{
					switch (name)
					{
						case "MQ_AUTH_TYPE":
							MQ_AUTH_TYPE = value;
							break;
						case "MQ_USERNAME":
							MQ_USERNAME = value;
							break;
						case "MQ_PASSWORD":
							MQ_PASSWORD = value;
							break;
						case "MQ_VIRTUALHOST":
							MQ_VIRTUALHOST = value;
							break;
						case "MQ_HOSTNAME":
							MQ_HOSTNAME = value;
							break;
						case "MQ_PORT":
							MQ_PORT = value;
							break;
						case "MQ_EXCHANGE_NAME":
							MQ_EXCHANGE_NAME = value;
							break;
						case "MQ_MESSAGING_QUEUE_NAME":
							MQ_MESSAGING_QUEUE_NAME = value;
							break;
						case "MQ_LOGPULLER_QUEUE_NAME":
							MQ_LOGPULLER_QUEUE_NAME = value;
							break;
						case "MQ_LOGPULLER_MESSAGING_QUEUE_NAME":
							MQ_LOGPULLER_MESSAGING_QUEUE_NAME = value;
							break;
						case "MQ_MESSAGING_ROUTING_KEY":
							MQ_MESSAGING_ROUTING_KEY = value;
							break;
						case "MQ_LOGPULLER_ROUTING_KEY":
							MQ_LOGPULLER_ROUTING_KEY = value;
							break;
						case "MQ_LOGPULLER_MESSAGING_ROUTING_KEY":
							MQ_LOGPULLER_MESSAGING_ROUTING_KEY = value;
							break;
						case "DB_SQL_ENGINE":
							DB_SQL_ENGINE = value;
							break;
						case "DB_CONNECTION_STRING":
							DB_CONNECTION_STRING = value;
							break;
						case "SERVICE_CHECK_INTERVAL_IN_MIN":
							SERVICE_CHECK_INTERVAL_IN_MIN = value;
							break;
						case "DELETE_OLDER_THAN_DAYS":
							DELETE_OLDER_THAN_DAYS = value;
							break;
						case "LOGGER_LEVEL":
							LOGGER_LEVEL = value;
							break;
						case "LICENSE":
							LICENSE = value;
							break;
					}
				}
			}
		}

		/// <summary>
		/// Returns the first line of the file, or null if the file is empty, since ReadLine returns
		/// null at end of file. On any error it logs through logger and returns the empty string.
		/// </summary>
		public string OpenFileOneLine(string file)
		{
			String line = "";

			try
			{
				StreamReader sr = new StreamReader(file);
				line = sr.ReadLine();
				sr.Close();
			}
			catch (Exception e)
			{
				logger.log("ERROR", "When opening configuration file: " + e.Message + " | " + e.StackTrace);
			}

			return line;
		}

		// Use it exceptionally redirect exceptions
		private void DefaultLog(string textToLog)
		{
			using (StreamWriter writer = new StreamWriter(this.defaultLogFile, true))
			{
				writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[ERROR]: " + textToLog);
			}
		}

		/// <summary>
		/// Merges settings from an old config file into a new one, rewriting the new file in place.
		/// The old file's data lines become a name-to-value map. Each data line of the new file
		/// becomes "name = oldValue" when the old file has that name, and is otherwise kept. The
		/// new file's comments, blank lines and line order are kept, with lines trimmed, so names
		/// found only in the old file are dropped. Example: old "MQ_PORT=5673" and new "MQ_PORT =
		/// 5672" give "MQ_PORT = 5673".
		/// </summary>
		public static void CopyData(string oldConfigFilePath, string newConfigFilePath)
		{
			string[] linesOld = File.ReadAllLines(oldConfigFilePath);
			var configOld = new Dictionary<string, string>();
			foreach (string orgLine in linesOld)
			{
				if (!orgLine.Trim().Equals("") && !orgLine.Trim().StartsWith("#"))
				{
					string name = null;
					string value = null;
					string[] words = orgLine.Split(new[] { '=' }, 2);
					name = words[0];
					value = words[1];
					name = name.Trim();
					value = value.Trim();
					// Each name may appear only once in the old file. Dictionary.Add throws on a
					// repeated name, which ends the merge before the new file is written.
					configOld.Add(name, value);
				}
			}

			string[] linesNew = File.ReadAllLines(newConfigFilePath);
			var resultingNewConfig = new List<string>();

			foreach (string orgLine in linesNew)
			{
				string trimmedLine = orgLine.Trim();

				if (trimmedLine.Equals("") || trimmedLine.StartsWith("#"))
				{
					resultingNewConfig.Add(trimmedLine);
				}
				else
				{
					string name = null;
					string value = null;
					string[] words = trimmedLine.Split(new[] { '=' }, 2);
					name = words[0];
					value = words[1];
					name = name.Trim();
					if (configOld.ContainsKey(name))
					{
						resultingNewConfig.Add(name + " = " + configOld[name]);
					}
					else
					{
						resultingNewConfig.Add(trimmedLine);
					}
				}
			}

			// The new file is rewritten only after both files have been fully parsed.
			File.WriteAllLines(newConfigFilePath, resultingNewConfig);
		}
	}
}
