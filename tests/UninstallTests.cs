/*
 * Checks that AMUninst's UnInstall, run after an install for root, removes the registry key, the
 * data folder and the AutoMerge event log. It must also return "true" with no dialog when nothing
 * is installed, and start WorkflowConfig.exe from the install folder when the CRM key exists.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Setup.Tests
{
	[Collection("Setup")]
	public class UninstallTests : SetupTestBase
	{
		/// <summary>
		/// Installs for root, as the installer does, then uninstalls
		/// </summary>
		private string InstallThenUninstall()
		{
			List<string> shown = new List<string>();
			RunAnswering(() => new AMInst.InstallClass().Install(InstallDir, "", RegRoot, RegBackupRoot), shown, Login("root", "pw", ""));
			Assert.True(File.Exists(DataFolder + "settings.dat"));
			shown.Clear();
			// No answers are given, so any dialog during uninstall fails RunAnswering's assertion.
			string result = RunAnswering(() => new AMUninst.InstallClass().UnInstall(RegRoot, RegBackupRoot), shown);
			Assert.Empty(shown);
			return result;
		}

		[Fact]
		public void UninstallRemovesKeyDataFolderAndEventLog()
		{
			Assert.Equal("true", InstallThenUninstall());

			Assert.Null(Registry.LocalMachine.OpenSubKey(RegRoot));
			Assert.False(Directory.Exists(DataFolder));
			Assert.False(EventLog.Exists("AutoMerge"));
			Assert.True(File.Exists(InstallDir + "uninstall.log"));
		}

		[Fact]
		public void UninstallWithoutTheKeyReturns()
		{
			List<string> shown = new List<string>();

			Assert.Equal("true", RunAnswering(() => new AMUninst.InstallClass().UnInstall(RegRoot, RegBackupRoot), shown));

			Assert.Empty(shown);
		}

		[Fact]
		public void UninstallOnCrmServerRunsWorkflowConfigFirst()
		{
			// The finally deletes this key because SetupTestBase's cleanup only clears
			// Software\AMSetupTest.
			Registry.LocalMachine.CreateSubKey(CrmKey).Close();
			try
			{
				// The copied program appends its arguments to WorkflowConfig.log, so one line
				// "uninstall" shows it ran once with that argument.
				File.Copy(typeof(WorkflowConfig.Program).Assembly.Location, InstallDir + "WorkflowConfig.exe");

				Assert.Equal("true", InstallThenUninstall());

				Assert.Equal(new[] { "uninstall" }, File.ReadAllLines(InstallDir + "WorkflowConfig.log"));
				Assert.Null(Registry.LocalMachine.OpenSubKey(RegRoot));
				Assert.False(Directory.Exists(DataFolder));
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree(CrmKey, false);
			}
		}
	}
}
