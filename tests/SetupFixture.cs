using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Setup.Tests
{
	/// <summary>
	/// The registry, /usr/share/AutoMerge and the event log are shared: these tests run one at a time
	/// </summary>
	[CollectionDefinition("Setup")]
	public class SetupCollection : ICollectionFixture<SetupFixture>
	{
	}

	/// <summary>
	/// Points Mono's registry at a folder of the tests' own
	/// </summary>
	public class SetupFixture
	{
		public SetupFixture()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "amsetup-registry"));
		}
	}

	/// <summary>
	/// What the tests of the install and uninstall jobs share
	/// </summary>
	public abstract class SetupTestBase : IDisposable
	{
		protected const string RegRoot = @"Software\AMSetupTest\AutoMerge";
		protected const string RegBackupRoot = @"Software\AMSetupTest\AutoMergeBackup";
		protected const string CrmKey = @"Software\Microsoft\MSCRM";
		protected static readonly string DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/AutoMerge/";
		protected readonly string InstallDir;

		protected SetupTestBase()
		{
			Registry.LocalMachine.DeleteSubKeyTree(@"Software\AMSetupTest", false);
			if (Directory.Exists(DataFolder))
			{
				Directory.Delete(DataFolder, true);
			}
			if (EventLog.Exists("AutoMerge"))
			{
				EventLog.Delete("AutoMerge");
			}
			InstallDir = Path.Combine(Path.GetTempPath(), "amsetup-" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(InstallDir);
		}

		public void Dispose()
		{
			Directory.Delete(InstallDir, true);
		}

		/// <summary>
		/// The answer that logs in as a user
		/// </summary>
		protected static Action<Form> Login(string user, string password, string domain)
		{
			return form =>
			{
				AMInst.LoginForm login = Assert.IsType<AMInst.LoginForm>(form);
				login.tbUser.Text = user;
				login.tbPassword.Text = password;
				login.tbDomain.Text = domain;
				login.DialogResult = DialogResult.OK;
			};
		}

		/// <summary>
		/// The answer that closes a dialog with its Cancel or OK
		/// </summary>
		protected static readonly Action<Form> Cancel = form => form.DialogResult = DialogResult.Cancel;
		protected static readonly Action<Form> Ok = form => form.DialogResult = DialogResult.OK;

		/// <summary>
		/// Runs a setup action as the installer does, on a thread of its own, and answers the dialogs
		/// that it shows, in order; each dialog shown is added to shown as "LoginForm" or its message
		/// </summary>
		protected static string RunAnswering(Func<string> action, List<string> shown, params Action<Form>[] answers)
		{
			string result = null;
			Exception error = null;
			Thread thread = new Thread(() =>
			{
				try
				{
					result = action();
				}
				catch (Exception ex)
				{
					error = ex;
				}
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();

			Stopwatch watch = Stopwatch.StartNew();
			Form answered = null;
			while (thread.IsAlive && watch.Elapsed < TimeSpan.FromSeconds(60))
			{
				Thread.Sleep(200);
				Form form = OpenDialog();
				if (form == null || form == answered)
				{
					answered = form;
					continue;
				}
				FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				shown.Add(message == null ? form.GetType().Name : (string)message.GetValue(form));
				Assert.True(shown.Count <= answers.Length, "dialog without an answer: " + shown[shown.Count - 1]);
				Action<Form> answer = answers[shown.Count - 1];
				form.Invoke((MethodInvoker)(() => answer(form)));
				answered = form;
			}
			Assert.False(thread.IsAlive, "a dialog stayed open: " + string.Join(" | ", shown));
			if (error != null)
			{
				throw new Exception("the setup action threw", error);
			}
			return result;
		}

		private static Form OpenDialog()
		{
			try
			{
				foreach (Form form in Application.OpenForms)
				{
					if (form.Visible)
					{
						return form;
					}
				}
			}
			catch (InvalidOperationException)
			{
				// the list changed while it was read: look again
			}
			return null;
		}
	}
}
