/*
 * Installer that registers the program as a Windows service running as LocalSystem and moves its
 * config and key files during install and uninstall. Paths come from the assemblyPath parameter:
 * the installation folder is the executable's folder, and the root is that folder's parent. After
 * install, it creates the tmp and logs folders, merges any config file left in the root into the
 * one shipped with the app, and moves the key file in. Before uninstall, it copies both files back
 * to the root; after uninstall, it deletes everything in the installation folder except the
 * executable. This round trip keeps settings and the key across a reinstall.
 */
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using ERA.Core;

namespace ERA
{
	[System.ComponentModel.RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private System.ComponentModel.IContainer components;
		private ServiceProcessInstaller EmailRulesAutomationProcessInstaller1;
		private ServiceInstaller EmailRulesAutomationInstaller1;
		private readonly string configName = "\\era.config";
		private readonly string keyName = "\\ERA.key";
		private readonly string exeName = "ERA.exe";

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		private void EmailRulesAutomationInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{
			CreateFolder("tmp");
			CreateFolder("logs");
			CopyConfigFilesFromRootToApp();
		}

		private void EmailRulesAutomationInstaller1_AfterUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{
			DeleteFilesUninstall();
		}

		private void EmailRulesAutomationInstaller1_BeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{
			CopyConfigFilesFromAppToRoot();
		}

		private void CopyConfigFilesFromRootToApp()
		{
			// The root config is merged rather than copied, so the new file's names, comments and
			// order survive while old values replace matching entries. The root copy is then
			// deleted so a later install does not merge it again.
			var installerKeyFilePath = InstallationRootPath() + this.keyName;
			var installerConfigFilePath = InstallationRootPath() + this.configName;
			if (File.Exists(installerConfigFilePath))
			{
				string newConfigFilePath = InstallationPath() + this.configName;
				// CopyData reads and rewrites newConfigFilePath, so the shipped config must
				// already exist there.
				ConfigManager.CopyData(installerConfigFilePath, newConfigFilePath);

				// Delete old file
				File.Delete(installerConfigFilePath);
			}
			if (File.Exists(installerKeyFilePath))
			{
				// The key file is overwritten, not merged.
				string keyFilePath = InstallationPath() + this.keyName;

				// Copy key file from installationFiles to confApp
				File.Copy(installerKeyFilePath, keyFilePath, true);

				// Delete old file
				File.Delete(installerKeyFilePath);
			}
		}

		/// <summary>
		/// Copies rather than moves, so the app folder is left for DeleteFilesUninstall. Files
		/// already in the root are overwritten.
		/// </summary>
		private void CopyConfigFilesFromAppToRoot()
		{
			var installerKeyFilePath = InstallationRootPath() + this.keyName;
			var appFolderKeyFilePath = InstallationPath() + this.keyName;
			var installerConfigFilePath = InstallationRootPath() + this.configName;
			var appFolderConfigFilePath = InstallationPath() + this.configName;

			if (File.Exists(appFolderConfigFilePath))
			{
				File.Copy(appFolderConfigFilePath, installerConfigFilePath, true);
			}

			if (File.Exists(appFolderKeyFilePath))
			{
				File.Copy(appFolderKeyFilePath, installerKeyFilePath, true);
			}
		}

		/// <summary>
		/// Deletes every file except the one whose name equals exeName, compared case-sensitively,
		/// and every subfolder with its contents, including logs and tmp.
		/// </summary>
		private void DeleteFilesUninstall()
		{
			var directoryInfo = new DirectoryInfo(InstallationPath());

			foreach (FileInfo file in directoryInfo.EnumerateFiles())
			{
				if (file.Name != this.exeName)
				{
					file.Delete();
				}
			}

			foreach (DirectoryInfo subDirectory in directoryInfo.EnumerateDirectories())
			{
				subDirectory.Delete(true);
			}
		}
		/// <summary>
		/// Example: assemblyPath "C:\Apps\Svc\bin\svc.exe" gives "C:\Apps\Svc\bin", and
		/// InstallationRootPath then gives "C:\Apps\Svc".
		/// </summary>
		private string InstallationPath()
		{
			var assemblyPath = Context.Parameters["assemblyPath"];
			return assemblyPath.Substring(0, assemblyPath.LastIndexOf('\\'));
		}

		private string InstallationRootPath()
		{
			var installationPath = InstallationPath();
			return installationPath.Substring(0, installationPath.LastIndexOf('\\'));
		}

		private void CreateFolder(string folderName)
		{
			var folderPath = InstallationPath() + "\\" + folderName;
			if (!Directory.Exists(folderPath))
			{
				Directory.CreateDirectory(folderPath);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			EmailRulesAutomationProcessInstaller1 = new ServiceProcessInstaller();
			EmailRulesAutomationInstaller1 = new ServiceInstaller();
			EmailRulesAutomationProcessInstaller1.Account = ServiceAccount.LocalSystem;
			EmailRulesAutomationProcessInstaller1.Password = null;
			EmailRulesAutomationProcessInstaller1.Username = null;
			EmailRulesAutomationInstaller1.Description = "Email Rules Automation Module for PrileVan";
			EmailRulesAutomationInstaller1.DisplayName = "PrileVan Email Rules Automation";
			EmailRulesAutomationInstaller1.ServiceName = "PrileVan Email Rules Automation";
			EmailRulesAutomationInstaller1.AfterInstall += EmailRulesAutomationInstaller1_AfterInstall;
			EmailRulesAutomationInstaller1.AfterUninstall += EmailRulesAutomationInstaller1_AfterUninstall;
			EmailRulesAutomationInstaller1.BeforeUninstall += EmailRulesAutomationInstaller1_BeforeUninstall;
			Installers.AddRange(new Installer[] { EmailRulesAutomationProcessInstaller1, EmailRulesAutomationInstaller1 });
		}
	}
}
