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
	}
}
