/*
 * Checks that an unusable key file makes ValidateLicense throw and leaves LICENSED false, and that
 * GetSHA256 returns lowercase hex.
 */
using System;
using System.IO;
using System.Linq;
using ERA.Core;
using Xunit;

namespace ERA.Tests
{
	public class LicensingTests
	{
		[Fact]
		public void AKeyFileThatIsNotAKeyLeavesTheServiceUnlicensed()
		{
			string key = Path.Combine(Service.Dir, "ERA.key");
			// Base64 of bytes 0 to 95: valid Base64 but not a key; deleted afterwards so other
			// tests see no key file.
			File.WriteAllText(key, Convert.ToBase64String(Enumerable.Range(0, 96).Select(i => (byte)i).ToArray()));
			try
			{
				var cm = new ConfigManager();
				var licensing = new Licensing.Licensing(ref cm);

				Assert.ThrowsAny<Exception>(() => licensing.ValidateLicense());
				Assert.False(cm.LICENSED);
			}
			finally
			{
				File.Delete(key);
			}
		}

		[Fact]
		public void GetSHA256GivesTheStandardHex()
		{
			var cm = new ConfigManager();

			Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", new Licensing.Licensing(ref cm).GetSHA256("abc"));
		}
	}
}
