/*
 * Drives the service installer's install and uninstall handlers by reflection in a temporary
 * folder. Files saved one level above the application folder must be merged back on install and
 * saved there again on uninstall; assemblyPath pointing at the fake ERA.exe is how the handlers
 * find both folders.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Xunit;

namespace ERA.Tests
{
	public class InstallerTests
	{
		/// <summary>
		/// Raises an event of the service installer as installutil does on Windows.
		/// </summary>
		static void Raise(Installer installer, string method)
		{
			// The handlers are protected on Installer, so they are found by reflection and given
			// an empty Hashtable as the saved state.
			typeof(Installer).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, new object[] { new Hashtable() });
		}

		[Fact]
		public void InstallRestoresTheSavedFilesAndUninstallLeavesOnlyTheExe()
		{
			// A fresh GUID folder keeps runs apart; root stands for the parent of the application
			// folder inst.
			string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "root");
			string app = Path.Combine(root, "inst");
			Directory.CreateDirectory(Path.Combine(app, "old"));
			File.WriteAllText(Path.Combine(app, "ERA.exe"), "exe");
			File.WriteAllLines(Path.Combine(app, "era.config"), new[] { "# new", "MQ_HOSTNAME = localhost", "MQ_PORT = 5672" });
			File.WriteAllText(Path.Combine(root, "era.config"), "MQ_HOSTNAME = saved-host");
			File.WriteAllText(Path.Combine(root, "ERA.key"), "saved key");
			var installer = new ProjectInstaller { Context = new InstallContext() };
			installer.Context.Parameters["assemblyPath"] = root + "\\inst\\ERA.exe";
			var service = installer.Installers.OfType<ServiceInstaller>().Single();

			Raise(service, "OnAfterInstall");

			Assert.True(Directory.Exists(Path.Combine(app, "tmp")) && Directory.Exists(Path.Combine(app, "logs")));
			// The saved MQ_HOSTNAME replaces the new default while the new file's comment and
			// MQ_PORT stay.
			Assert.Equal(new[] { "# new", "MQ_HOSTNAME = saved-host", "MQ_PORT = 5672" }, File.ReadAllLines(Path.Combine(app, "era.config")));
			Assert.Equal("saved key", File.ReadAllText(Path.Combine(app, "ERA.key")));
			// Install consumes the saved copies from root.
			Assert.False(File.Exists(Path.Combine(root, "era.config")) || File.Exists(Path.Combine(root, "ERA.key")));

			Raise(service, "OnBeforeUninstall");

			Assert.Equal(File.ReadAllText(Path.Combine(app, "era.config")), File.ReadAllText(Path.Combine(root, "era.config")));
			Assert.Equal("saved key", File.ReadAllText(Path.Combine(root, "ERA.key")));

			Raise(service, "OnAfterUninstall");

			// Uninstall leaves only ERA.exe in the application folder, tmp and logs included.
			Assert.Equal(new[] { "ERA.exe" }, Directory.GetFileSystemEntries(app).Select(Path.GetFileName));
		}
	}
}
