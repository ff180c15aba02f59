/*
 * Checks Logger's level filter by writing one line of each type into an empty folder, and
 * deleteOlder by backdating two files on either side of the set number of days.
 */
using System;
using System.IO;
using System.Linq;
using ERA.Core;
using Xunit;

namespace ERA.Tests
{
	public class LoggerTests
	{
		static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			// The trailing slash lets names be joined by plain concatenation, as folder + days
			// does below.
			return folder + "/";
		}

		/// <summary>
		/// Each level lets through itself and the more severe types; OFF writes nothing.
		/// </summary>
		[Theory]
		[InlineData("ERROR", "ERROR")]
		[InlineData("INFO", "INFO ERROR")]
		[InlineData("DEBUG", "DEBUG INFO ERROR")]
		[InlineData("OFF", "")]
		public void OnlyLinesTheLevelLetsThroughAreWritten(string level, string written)
		{
			string folder = NewFolder();
			var logger = new Logger(folder, "30", "1.0", level);

			foreach (string type in new[] { "DEBUG", "INFO", "ERROR" })
			{
				logger.log(type, type.ToLower() + " line");
			}

			string text = string.Join("\n", Directory.GetFiles(folder).Select(File.ReadAllText));
			foreach (string type in new[] { "DEBUG", "INFO", "ERROR" })
			{
				Assert.Equal(written.Split(' ').Contains(type), text.Contains("[" + type + "]: " + type.ToLower() + " line"));
			}
		}

		[Fact]
		public void DeleteOlderRemovesOnlyFilesOlderThanTheSetDays()
		{
			string folder = NewFolder();
			foreach (int days in new[] { 10, 3 })
			{
				File.WriteAllText(folder + days, "");
				// Mono takes a file's creation time from the earliest of its times on disk.
				File.SetLastWriteTime(folder + days, DateTime.Now.AddDays(-days));
			}

			new Logger(folder, "5", "1.0", "OFF").deleteOlder();

			// With five days set, the file ten days old goes and the one three days old stays.
			Assert.Equal(new[] { "3" }, Directory.GetFiles(folder).Select(Path.GetFileName));
		}
	}
}
