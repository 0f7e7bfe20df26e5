/*
 * Runs InstallClass.Install through RunAnswering, which answers each dialog in turn. Each test
 * checks what a fresh install, a cancelled or refused login, or one of the two upgrade paths
 * leaves in the registry key, the data folder, the AutoMerge event log and the install folder,
 * starting from the clean state that SetupTestBase's constructor sets up.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AMInst;
using Microsoft.Win32;
using Xunit;

namespace Setup.Tests
{
	[Collection("Setup")]
	public class InstallTests : SetupTestBase
	{
		/// <summary>
		/// Only this start of the message is compared, with StartsWith.
		/// </summary>
		private const string NoPermission = "This user has no read/write permission to ";

		/// <summary>
		/// Answers are used one per dialog, in the order the dialogs appear, and a dialog beyond
		/// the last answer fails the test.
		/// </summary>
		private string Install(string majorUpgrade, List<string> shown, params System.Action<System.Windows.Forms.Form>[] answers)
		{
			return RunAnswering(() => new InstallClass().Install(InstallDir, majorUpgrade, RegRoot, RegBackupRoot), shown, answers);
		}

		[Fact]
		public void FreshInstallWritesRegistryEventLogAndSettings()
		{
			List<string> shown = new List<string>();

			// A single answer, so the login must be the only dialog, and success comes back as the
			// string "true".
			Assert.Equal("true", Install("", shown, Login("root", "Pass word", "LOCAL")));

			Assert.Equal(new[] { "LoginForm" }, shown);
			RegistryKey key = Registry.LocalMachine.OpenSubKey(RegRoot);
			Assert.Equal(InstallDir, key.GetValue("path"));
			Assert.Equal("false", key.GetValue("debug"));
			string[] settings = File.ReadAllLines(DataFolder + "settings.dat");
			// settings.dat holds three lines: user, encrypted password and domain; the expected
			// line is built by the same Encrypt call.
			Assert.Equal(new[] { "root", new Crypting().Encrypt("Pass word", "ENCRYPTION_PASSWORD_PLACEHOLDER"), "LOCAL" }, settings);
			EventLog log = new EventLog("AutoMerge");
			Assert.Contains(log.Entries.Cast<EventLogEntry>(), entry => entry.Message == "Installing AutoMerge for MS CRM 3");
			Assert.True(File.Exists(InstallDir + "install.log"));
		}

		[Fact]
		public void CancelInLoginWarnsAndWritesNoSettings()
		{
			List<string> shown = new List<string>();

			// Cancel closes the login and Ok dismisses the warning that follows, yet Install still
			// returns "true" and writes the path.
			Assert.Equal("true", Install("", shown, Cancel, Ok));

			Assert.Equal("LoginForm", shown[0]);
			Assert.StartsWith("AutoMerge will not work if you don't enter your login data", shown[1]);
			Assert.False(File.Exists(DataFolder + "settings.dat"));
			Assert.Equal(InstallDir, Registry.LocalMachine.OpenSubKey(RegRoot).GetValue("path"));
		}

		[Fact]
		public void UnknownUserIsToldToTryAgain()
		{
			List<string> shown = new List<string>();

			// Ok dismisses the error, Cancel closes the second login and Ok the warning after it.
			Install("", shown, Login("no-such-account", "x", ""), Ok, Cancel, Ok);

			Assert.Equal(new[] { "LoginForm", "Could not login. Try again.", "LoginForm" }, shown.Take(3));
			Assert.False(File.Exists(DataFolder + "settings.dat"));
		}

		[Fact]
		public void UserWithoutWriteAccessIsRefused()
		{
			List<string> shown = new List<string>();

			Install("", shown, Login("nobody", "x", ""), Ok, Cancel, Ok);

			Assert.Equal("LoginForm", shown[0]);
			Assert.StartsWith(NoPermission, shown[1]);
			Assert.Equal("LoginForm", shown[2]);
			Assert.False(File.Exists(DataFolder + "settings.dat"));
		}

		[Fact]
		public void UserWithoutRegistryAccessIsRefused()
		{
			// Both folders are made writable for everyone, so the failure comes from the registry
			// instead of the file checks.
			Directory.CreateDirectory(DataFolder);
			Process.Start("chmod", "777 " + DataFolder + " " + InstallDir).WaitForExit();
			List<string> shown = new List<string>();

			Install("", shown, Login("nobody", "x", ""), Ok, Cancel, Ok);

			// Mono's registry refuses the write when the key is closed, as an UnauthorizedAccessException
			Assert.Equal("LoginForm", shown[0]);
			Assert.StartsWith("An unexpected error occured. Access to the path", shown[1]);
			Assert.Equal("LoginForm", shown[2]);
			Assert.False(File.Exists(DataFolder + "settings.dat"));
		}

		[Fact]
		public void UpgradeTakesThePathOfTheBackupKeyWithoutLogin()
		{
			// The backup key's path is taken with a backslash appended, and no login is asked.
			Registry.LocalMachine.CreateSubKey(RegBackupRoot).SetValue("path", "/opt/automerge-old");
			List<string> shown = new List<string>();

			Assert.Equal("true", Install("", shown));

			Assert.Empty(shown);
			Assert.Equal("/opt/automerge-old\\", Registry.LocalMachine.OpenSubKey(RegRoot).GetValue("path"));
		}

		[Fact]
		public void MajorUpgradeTakesThePathOfTheInstalledKeyWithoutLogin()
		{
			// With majorUpgrade "Yes" the path already under RegRoot is kept, again with a
			// backslash appended.
			Registry.LocalMachine.CreateSubKey(RegRoot).SetValue("path", "/opt/automerge-installed");
			List<string> shown = new List<string>();

			Assert.Equal("true", Install("Yes", shown));

			Assert.Empty(shown);
			Assert.Equal("/opt/automerge-installed\\", Registry.LocalMachine.OpenSubKey(RegRoot).GetValue("path"));
		}
	}
}
