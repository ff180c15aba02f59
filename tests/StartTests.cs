/*
 * Checks EraService's start-up and timer handling, reading and setting its private fields by
 * reflection. Without a key OnDebug fails in the licence check before RabbitManager is made; a
 * main run that throws still leaves its timer running.
 */
using System;
using System.IO;
using System.Reflection;
using ERA.Core;
using Xunit;

namespace ERA.Tests
{
	public class StartTests
	{
		[Fact]
		public void OnDebugStopsInTheLicenceCheckWithoutAKey()
		{
			// No key file, so the licence check is reached and fails.
			File.Delete(Path.Combine(Service.Dir, "ERA.key"));
			int mark = Service.Log().Length;
			var service = new EraService();

			Assert.ThrowsAny<Exception>(() => service.OnDebug());

			var cm = (ConfigManager)typeof(EraService).GetField("cm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
			Assert.False(cm.LICENSED);
			string log = Service.Log().Substring(mark);
			Assert.Contains("ConfigManager initialized successfully", log);
			Assert.Contains("Licensing Singleton created", log);
			Assert.Contains("ERA.key", log);
			Assert.DoesNotContain("RabbitManager Singleton created", log);
		}

		[Fact]
		public void AMainRunThatThrowsRestartsItsTimer()
		{
			// Port 1 has no server, so the run's database work throws.
			using (var s = new Service("MYSQL", "Server=localhost;Port=1;Uid=era;Pwd=era"))
			{
				var service = new EraService();
				var timer = new System.Timers.Timer(60000);
				foreach (var field in new (string, object)[] { ("cm", s.cm), ("dbm", s.dbm), ("era", s.era), ("timerMain", timer) })
				{
					typeof(EraService).GetField(field.Item1, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, field.Item2);
				}
				s.cm.LICENSED = true;

				// Invoke wraps the thrown exception in a TargetInvocationException, so only that
				// something was thrown is checked.
				Assert.NotNull(Record.Exception(() => typeof(EraService).GetMethod("TimerMain", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { null, null })));

				Assert.True(timer.Enabled);
				// Stopped so the one-minute timer does not fire after the test.
				timer.Stop();
			}
		}
	}
}
