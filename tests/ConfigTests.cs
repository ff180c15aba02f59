/*
 * Checks that ConfigManager reads era.config beside the tests when constructed, and that CopyData
 * pours the old file's values into the new file's layout.
 */
using System;
using System.IO;
using ERA.Core;
using Xunit;

namespace ERA.Tests
{
	public class ConfigTests
	{
		[Fact]
		public void ANewConfigManagerReadsTheChangedConfig()
		{
			string path = Path.Combine(Service.Dir, "era.config");
			string original = File.ReadAllText(path);
			try
			{
				// Two values change on disk; MQ_HOSTNAME is left as is and must still read
				// localhost.
				File.WriteAllText(path, original.Replace("DB_SQL_ENGINE = MYSQL", "DB_SQL_ENGINE = POSTGRESQL").Replace("LOGGER_LEVEL = INFO", "LOGGER_LEVEL = DEBUG"));

				var cm = new ConfigManager();

				Assert.Equal("POSTGRESQL", cm.DB_SQL_ENGINE);
				Assert.Equal("DEBUG", cm.LOGGER_LEVEL);
				Assert.Equal("localhost", cm.MQ_HOSTNAME);
			}
			finally
			{
				// Restored even when an assertion fails, since later tests construct ConfigManager
				// from the same file.
				File.WriteAllText(path, original);
			}
		}

		[Fact]
		public void CopyDataKeepsTheNewLayoutAndTheOldValues()
		{
			string oldFile = Path.GetTempFileName();
			string newFile = Path.GetTempFileName();
			File.WriteAllLines(oldFile, new[] { "# old", "  # indented", "   ", "MQ_HOSTNAME = saved-host", "LOGGER_LEVEL=DEBUG", "GONE = 1" });
			File.WriteAllLines(newFile, new[] { "  # new layout", "MQ_HOSTNAME = localhost", "", "LOGGER_LEVEL = INFO", "MQ_PORT = 5672" });

			ConfigManager.CopyData(oldFile, newFile);

			// Expected: comment indentation trimmed, the old value kept but written with spaces
			// around =, blank lines and new-only keys kept, the old-only GONE dropped.
			Assert.Equal(new[] { "# new layout", "MQ_HOSTNAME = saved-host", "", "LOGGER_LEVEL = DEBUG", "MQ_PORT = 5672" }, File.ReadAllLines(newFile));
		}
	}
}
