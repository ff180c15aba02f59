/*
 * Starts the log-request consumer with ReaderSyncConfiguration, publishes on the log-puller
 * messaging key, and reads answers from the log-puller queue or errors from today's log. The first
 * test expects the logs folder zipped and hex-encoded in the answer, after one request fails for
 * lack of tmp; the second expects a malformed sync message to be logged while consumption goes on.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ERA.model;
using Newtonsoft.Json;
using Xunit;

namespace ERA.Tests
{
	public class QueueTests
	{
		[Fact]
		public void ALogRequestIsAnsweredWithTheZippedLogs()
		{
			using (var s = new Service())
			{
				int mark = Service.Log().Length;
				s.era.ReaderSyncConfiguration();

				// Without tmp/ the zip fails: that request is logged and not answered.
				Directory.Delete(Path.Combine(Service.Dir, "tmp"), true);
				s.Publish(s.cm.MQ_LOGPULLER_MESSAGING_ROUTING_KEY, "{\"MessageType\":2,\"ProductName\":\"ERA\",\"ObjectID\":6,\"Stereotype\":\"Log Puller\"}");
				// Waits for the zip error before recreating tmp, so the first request is handled
				// without it.
				Service.LogSince(mark, "Exception-ZipPreparationDB");
				Directory.CreateDirectory(Path.Combine(Service.Dir, "tmp"));
				s.Publish(s.cm.MQ_LOGPULLER_MESSAGING_ROUTING_KEY, "{\"MessageType\":2,\"ProductName\":\"ERA\",\"ObjectID\":7,\"Stereotype\":\"Log Puller\"}");

				var answer = JsonConvert.DeserializeObject<LogPullerModel>(s.Receive(s.cm.MQ_LOGPULLER_QUEUE_NAME));
				string log = Service.Log().Substring(mark);
				Assert.Contains("Exception-ZipPreparationDB", log);
				Assert.DoesNotContain("ReaderSyncConfiguration-Exception", log);
				// Only request 7 is answered; request 6 failed.
				Assert.Equal(7, answer.ElementObjID);
				Assert.Equal("ERA", answer.ModuleName);
				// BinContent is hex, two characters a byte, decoded back into the zip.
				byte[] zip = Enumerable.Range(0, answer.BinContent.Length / 2).Select(i => Convert.ToByte(answer.BinContent.Substring(i * 2, 2), 16)).ToArray();
				using (var archive = new ZipArchive(new MemoryStream(zip)))
				{
					// Entries match the log file names in the same order.
					Assert.Equal(Directory.GetFiles(Path.Combine(Service.Dir, "logs")).Select(Path.GetFileName), archive.Entries.Select(e => e.FullName));
				}
				Assert.True(File.Exists(Path.Combine(Service.Dir, "tmp", "ERALogs.zip")));
			}
		}

		[Fact]
		public void ASyncConfigurationIsLoggedAndAWrongShapeDoesNotStopConsuming()
		{
			using (var s = new Service())
			{
				int mark = Service.Log().Length;
				s.era.ReaderSyncConfiguration();

				s.Publish(s.cm.MQ_LOGPULLER_MESSAGING_ROUTING_KEY, "{\"MessageType\":1,\"TagValues\":[1,2]}");
				s.Publish(s.cm.MQ_LOGPULLER_MESSAGING_ROUTING_KEY, "{\"MessageType\":1,\"Guid\":\"{sync-1}\",\"Stereotype\":\"Block\"}");

				// Waits for the second message's line, which proves the first did not stop the
				// consumer.
				string log = Service.LogSince(mark, "Stereotype: Block and guid: {sync-1}");
				Assert.Contains("[ERROR]: ReaderSyncConfiguration: Incorrect Object Type", log);
				Assert.Contains("ReaderSyncConfiguration - Stereotype: Block and guid: {sync-1}", log);
			}
		}
	}
}
