/*
 * Installs the plugin and registers its settings. Install points the log at the given assembly
 * folder and hands off to Install2, so the caller gets "true" whatever happens. Install2 picks the
 * install directory from a backup registry key, from the upgrade registry key or from the
 * argument. It stores that directory under HKLM regRoot and writes an event log entry. Unless the
 * upgrade flag is "yes", it shows LoginForm until the credentials pass HasUserAccess, then writes
 * them to settings.dat. f_debug appends each step to the file named in is_debugfile, and
 * StartService waits on MyHandler's static flag.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Management;

using System.Security.Principal;

namespace AMInst
{
	/// <summary>
	/// Installer Class for installing the plugin
	/// </summary>
	public class InstallClass
	{
		/// <summary>
		/// Relative path, so until Install replaces it the log lands in the process's current
		/// directory.
		/// </summary>
		private string is_debugfile = "install.log";
		private void f_debug(string as_text)
		{
			f_debug( as_text, false);
		}
		/// <summary>
		/// With ab_create the old log is deleted and a new one started; otherwise the entry is
		/// appended. Every exception is swallowed so that logging can never abort the install.
		/// </summary>
		private void f_debug(string as_text, bool ab_create)
		{
			try
			{
				FileStream stream = null;
				if (ab_create)
				{
					File.Delete(is_debugfile);
					stream = new FileStream(is_debugfile, FileMode.Create);
				}
				else
				{
					stream = new FileStream(is_debugfile,FileMode.Append);
				}
				byte[] buf;
				DateTime now = System.DateTime.Now;
				// Each entry begins with CRLF, then the timestamp, a tab and the text, so the file
				// starts with a blank line and has no trailing newline.
				buf = new System.Text.UTF8Encoding(true).GetBytes("\r\n" + now.ToString() + "\t" + as_text);
				stream.Write(buf, 0, buf.Length);
				stream.Close();
			}
			catch {}
		}

		/// <summary>
		/// Return the value of the CRM Install path
		/// </summary>
		internal string CRMInstallDir
		{
			// Yields CRM_Server_InstallDir with a trailing backslash, or an empty string when the
			// key or value is missing or on any exception. A non-string value fails the cast and
			// also ends up as empty.
			get
			{
				try
				{
					string strRet = string.Empty;

					f_debug("WFConfig CRMInstallDir open regkey: LocalMachine\\Software\\Microsoft\\MSCRM");
					RegistryKey mscrmKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\MSCRM");

					if(mscrmKey != null)
					{
						f_debug("WFConfig CRMInstallDir regkey found");
						strRet = (string)mscrmKey.GetValue("CRM_Server_InstallDir", "NOTFOUND");
						f_debug("WFConfig CRMInstallDir crm installdir: " + strRet);

						// "NOTFOUND" is the sentinel default, so a stored value with exactly that
						// text is treated as missing.
						if(strRet != "NOTFOUND")
						{
							return strRet + "\\";
						}
						else
						{
							return string.Empty;
						}
					}
					else
					{
						f_debug("WFConfig CRMInstallDir regkey not found");
						return string.Empty;
					}
				}
				catch(Exception ex)
				{
					f_debug("Error getting CRMInstalldir" + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace);
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// Return the value of the assembly path
		/// </summary>
		internal string AssemblyPath
		{
			get
			{
				// Example: CRMInstallDir "C:\CRM\" gives "C:\CRM\Server\bin\assembly\". The getter
				// reads CRMInstallDir twice, so the registry is queried and logged twice.
				string assemblyPath = @"Server\bin\assembly\";
				if(CRMInstallDir != string.Empty)
				{
					return CRMInstallDir + assemblyPath;
				}
				else
				{
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// Logs on as the given user, then probes write access under that identity in three places:
		/// the AutoMerge folder in common application data, installPath and the HKLM key
		/// regKeyPath. Each probe writes a test file or value and deletes it again. The first
		/// failure shows a message, undoes the impersonation and returns false.
		/// </summary>
		private bool HasUserAccess(string user, string pwd, string domain,  string installPath, string regKeyPath)
		{
			WindowsImpersonationContext impersonatedUser = NetworkSecurity.ImpersonateUser(domain,
				user,pwd,LogonType.LOGON32_LOGON_INTERACTIVE, 
				LogonProvider.LOGON32_PROVIDER_DEFAULT);

			// ImpersonateUser returns null when LogonUser or DuplicateToken fails.
			if (impersonatedUser==null)
			{
				MessageBox.Show("Could not login. Try again.");
				return false;
			}

			String commonAppDataPath = Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData);
			commonAppDataPath += "\\AutoMerge\\";

			StreamWriter sw = null;
			try
			{
				sw = File.CreateText(commonAppDataPath + "installtest");
				sw.WriteLine("user has access");
				sw.Close();
				File.Delete(commonAppDataPath + "installtest");
			}
			catch (UnauthorizedAccessException)
			{
				MessageBox.Show("This user has no read/write permission to " + commonAppDataPath);
				impersonatedUser.Undo();
				return false;
			}
			catch (Exception ex)
			{
				MessageBox.Show("An unexpected error occured. " + ex.Message);
				impersonatedUser.Undo();
				return false;
			}
			finally
			{
				if (sw!=null) sw.Close();
			}

			try
			{
				// installPath is joined to the file name without a separator, so it needs a
				// trailing backslash for the probe file to land inside the folder.
				sw = File.CreateText(installPath + "installtest");
				sw.WriteLine("user has access");
				sw.Close();
				File.Delete(installPath + "installtest");
			}
			catch (UnauthorizedAccessException)
			{
				MessageBox.Show("This user has no read/write permission to " + installPath);
				impersonatedUser.Undo();
				return false;
			}
			catch (Exception ex)
			{
				MessageBox.Show("An unexpected error occured. " + ex.Message);
				impersonatedUser.Undo();
				return false;
			}
			finally
			{
				if (sw!=null) sw.Close();
			}

			RegistryKey regkey;
			try
			{
				// A missing key is turned into a SecurityException, so it is reported the same way
				// as a denied permission.
				regkey = Registry.LocalMachine.OpenSubKey(regKeyPath,true);
				if (regkey==null) throw new System.Security.SecurityException();
				regkey.SetValue("test","user has access");
				regkey.DeleteValue("test");
				regkey.Close();
			}
			catch (System.Security.SecurityException)
			{
				MessageBox.Show("This user has no read/write permission to the registry");
				impersonatedUser.Undo();
				return false;
			}
			catch (Exception ex)
			{
				MessageBox.Show("An unexpected error occured. " + ex.Message);
				impersonatedUser.Undo();
				return false;
			}
			// On success the impersonation is also undone before returning, so the caller always
			// runs under its own identity again.
			impersonatedUser.Undo();
			return true;
		}

		#region "service"
		/// <summary>
		/// Looks up AMWFService through WMI. If the first match is not running, it starts it
		/// asynchronously, with the ObjectReady event routed to MyHandler.Done. If the first match
		/// is already running, it returns true at once. Every failure is logged, shown in a message
		/// box and returns false.
		/// </summary>
		internal bool StartService()
		{
			
			this.f_debug("WFConfig StartService start");
			try
			{
				this.f_debug("WFConfig StartService search workflow service");
				string query = "Select * from Win32_Service Where Name = 'AMWFService'";
				ManagementObjectSearcher interrogator = new ManagementObjectSearcher(query);
				ManagementOperationObserver observer = new ManagementOperationObserver();
				observer.ObjectReady += new ObjectReadyEventHandler(MyHandler.Done);	

				// Get() runs the query, and the foreach runs it a second time.
				if (interrogator.Get().Count == 0)
				{
					this.f_debug("WFConfig StartService AMWFService not found");
					throw new Exception("AMWFService not found!");
				}

				foreach(ManagementObject service in interrogator.Get())
				{
					if(((string)service["state"]).ToLower() != "running")
					{
						this.f_debug("WFConfig StartService starting service");
						service.InvokeMethod(observer, "StartService", null);
					}
					else
					{
						this.f_debug("WFConfig StartService service allready started");
						return true;
					}
				}

				// Polls every 500 ms. The check throws once the counter reaches 11, so the wait
				// lasts about 5.5 seconds. MyHandler's flag is static and stays true once set, so
				// later calls in the same process do not wait.
				int timeOutService = 0;
				while(!MyHandler.IsComplete)
				{
					if(timeOutService > 10)
					{
						f_debug("WFConfig StartService timed out");
						throw new Exception("Timed out");
					}
					System.Threading.Thread.Sleep(500);
					timeOutService += 1;
				}
				this.f_debug("WFConfig StartService service started");           
				return true;
			}
			catch(Exception ex)
			{
				this.f_debug("WFConfig StartService ERR: " + ex.Message + ex.StackTrace);
				if(ex.InnerException != null)
				{
					this.f_debug("WFConfig StartService ERR Inner Ex: " + ex.InnerException.Message + ex.InnerException.StackTrace);
				}
				System.Windows.Forms.MessageBox.Show(ex.Message);
				return false;
			}
		}
		#endregion
		/// <summary>
		/// Initializing the Install stuff
		/// </summary>
		/// <param name="strAssemblyPath"></param>
		/// <param name="inMajorUpgrade"></param>
		/// <returns></returns>
		public string Install(string strAssemblyPath, string inMajorUpgrade, string inRegRoot, string inRegBackupRoot)
		{	
			// Set before anything is logged, so every entry of this run goes to
			// strAssemblyPath\install.log.
			is_debugfile = strAssemblyPath + "\\" + "install.log";
			try
			{
				return this.Install2(strAssemblyPath, inMajorUpgrade, inRegRoot, inRegBackupRoot);
			}
			catch(Exception ex)
			{
				f_debug(ex.Message);
			}
			// Exceptions from Install2 are only logged; the caller receives "true" in every case.
			return "true";
		}	

		/// <summary>
		/// Install the plugin
		/// </summary>
		/// <param name="strAssemblyPath"></param>
		/// <param name="isMajorUpgrade"></param>
		/// <returns></returns>
		public string Install2(string strAssemblyPath, string isMajorUpgrade, string inRegRoot, string inRegBackupRoot)
		{
			
			bool isBackupCopy = false;
			string regBackupRoot = inRegBackupRoot;
			string regRoot = inRegRoot;

			f_debug("Init install");

			// Use a common value saved in registry keys
			if (ALVORIA.ConfigurationManagement.RegistryController.ReadRegistryKeyLM("path", regBackupRoot) != null) 
			{
				// The backup root has a "path" value, so that path plus a backslash replaces
				// strAssemblyPath. The forced "Yes" makes the later check skip the login step.
				f_debug("Upgrade detected"); 
				strAssemblyPath = ALVORIA.ConfigurationManagement.RegistryController.ReadRegistryKeyLM("path", regBackupRoot) + "\\";
				f_debug("Upgrade install BackupCopy assemblyPath" + strAssemblyPath);
				isMajorUpgrade = "Yes";
				isBackupCopy = true;
			}
			
			if (isMajorUpgrade != null && !isBackupCopy)
			{
				// Runs only without a backup copy. "true" or "yes" in any case reads the path from
				// regRoot, because regBackupRoot is pointed at regRoot just below. If regRoot does
				// not exist, the flag becomes "false" so the login step runs.
				if (isMajorUpgrade.ToLower() == "true" || isMajorUpgrade.ToLower() == "yes")
				{
					regBackupRoot = regRoot;
					RegistryKey regRootKey;
					
					regRootKey = Registry.LocalMachine.OpenSubKey(regRoot);
					if(regRootKey != null)
					{
						f_debug("Upgrade install");
						regRootKey.Close();
						strAssemblyPath = ALVORIA.ConfigurationManagement.RegistryController.ReadRegistryKeyLM("path", regBackupRoot) + "\\";							
						f_debug("Upgrade install assemblyPath" + strAssemblyPath);
					}
					else
					{
						isMajorUpgrade = "false";
					}
				}
			}

			// Setup Registry			
			f_debug("Setup Registry");
			RegistryKey regALVORIA = Registry.LocalMachine.OpenSubKey(@"software\alvoria edv-systeme\crmmailmerge"); 
			RegistryKey mscrmKeyTMP =  Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\MSCRM");
			if (regALVORIA!=null) regALVORIA.Close();
			if (mscrmKeyTMP!=null) mscrmKeyTMP.Close();
			// Set only by the login loop; stays false for upgrades, which skip it.
			bool isLoginOk = false;

			// Setup EventLog
			f_debug("Setup Eventlog");
			try
			{			  
				// Writes to the "AutoMerge" event log under the source "Installer".
				EventLog log = new EventLog("AutoMerge");
				log.Source = "Installer";
				log.WriteEntry("Installing AutoMerge for MS CRM 3", EventLogEntryType.Information);
				log.Close();

				// The literal is lower-cased and Replace is case-sensitive, so only a lowercase
				// "\automerge.exe" is stripped. Example: "C:\AM\automerge.exe" gives "C:\AM".
				string installDir = strAssemblyPath.Replace(@"\AutoMerge.exe".ToLower(),"");
				f_debug("Installer Install started to directory: " + installDir);
				// Write the path to the registry
				try
				{					
					RegistryKey regRootKey;
					// Creates regRoot or opens it if it exists. The path is written only for a
					// non-empty directory, and "debug" gets "false" only when absent, so an
					// existing setting is kept. A failure here is reported but the install
					// continues.
					regRootKey = Registry.LocalMachine.CreateSubKey(regRoot);							
					f_debug("Installer Install create regkey: " + regRoot);
					if(installDir.Length > 0)
					{
						regRootKey.SetValue("path", installDir);
						string debug = (string)regRootKey.GetValue("debug", "NOTFOUND");
						if(debug == "NOTFOUND")
						{
							regRootKey.SetValue("debug", "false");
						}
						f_debug("Install regKey created");
					}
					regRootKey.Close();
				}
				catch (Exception ex1)
				{
					MessageBox.Show("An unexpected error occured. " + ex1.Message);
					f_debug("Installer Install ERR: " + ex1.Message + ex1.StackTrace);
					if(ex1.InnerException != null)
					{
						f_debug("Installer Install ERR Inner Ex: " + ex1.InnerException.Message + ex1.InnerException.StackTrace);
					}
				}
								
				// if its no upgrade (upgrade = update setup !!)
				f_debug("Setup login " + isMajorUpgrade);
				// Null becomes empty so ToLower cannot throw. Only "yes" in any case skips the
				// login, so "true" with an existing regRoot still shows the dialog.
				if (isMajorUpgrade == null)
				{
					isMajorUpgrade = "";
				}
				if(isMajorUpgrade.ToLower() != "yes")
				{
					// Create login form
					f_debug("Create login form");
					LoginForm loginform = new LoginForm();	
					
					string strUserPath = Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData);
					strUserPath = strUserPath + "\\AutoMerge\\";
					f_debug("Installer Install commonAppDataPath: " + strUserPath);
					// The folder must exist before HasUserAccess probes it and settings.dat is
					// written there.
					if(!Directory.Exists(strUserPath))
					{
						Directory.CreateDirectory(strUserPath);
						f_debug("Installer Install path created: " + strUserPath);
					}
					else
					{
						f_debug("Installer Install path already exist: " + strUserPath);
					}

					// Cancel leaves the loop before the condition runs, so HasUserAccess is not
					// called. OK evaluates HasUserAccess, and a false result shows the same form
					// again. Hide keeps the form alive, so earlier entries stay filled in.
					do
					{
						f_debug("Installer Install show loginbox");
						DialogResult result = loginform.ShowDialog();

						if (result == DialogResult.Cancel)
						{
							MessageBox.Show("AutoMerge will not work if you don't enter your login data. You must do this after installation","Warning",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
							isLoginOk=false;
							break;
						}
						else
						{
							isLoginOk=true;
						}
					}
					while(!HasUserAccess(loginform.tbUser.Text,loginform.tbPassword.Text, loginform.tbDomain.Text, installDir, regRoot));

					// Also logged after Cancel.
					f_debug("user access established");
					if(isLoginOk == true)
					{
						// Create Settings-File for User
						StreamWriter sw  = File.CreateText( strUserPath + "settings.dat");							
						f_debug("Installer Install create settingsfile: " + strUserPath + "settings.dat");
						f_debug("Installer Install credentials: " + loginform.tbDomain.Text + "\\" + loginform.tbUser.Text);
						f_debug("Installer Install login " + loginform.tbUser.Text);
						
						Crypting crypt = new Crypting();
						
						sw.WriteLine(loginform.tbUser.Text);
						sw.WriteLine(crypt.Encrypt(loginform.tbPassword.Text, "ENCRYPTION_PASSWORD_PLACEHOLDER"));
						sw.WriteLine(loginform.tbDomain.Text);						
						sw.Close();
						f_debug("Installer Install stream closed");
						f_debug("Installer Install end");
					}
				}
			}
			catch(Exception ex)
			{
				// Any other failure in the setup steps is shown and logged, and the method still
				// returns "true".
				MessageBox.Show(ex.Message);
				f_debug("Installer Install ERR: " + ex.Message + ex.StackTrace);
				if(ex.InnerException != null)
				{
					f_debug("Installer Install ERR Inner Ex: " + ex.InnerException.Message + ex.InnerException.StackTrace);
				}
				f_debug("Installer Install end");
			}
			return "true";
		}
	}
}
