/*
 * Removes an installed application's traces, using the registry key named by inRegRoot under
 * HKEY_LOCAL_MACHINE to find the install folder, where it writes an uninstall.log. In order, it
 * deletes the "AutoMerge" event log, runs WorkflowConfig.exe with "uninstall" when an MSCRM key
 * exists and waits for that process to exit, then deletes the registry key tree and the AutoMerge
 * folder under common application data. A failed key deletion is logged and cleanup goes on; other
 * errors show a message box and are logged. UnInstall returns "true" on every path.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Text;
namespace AMUninst
{
/// <summary>
/// Summary description for InstallClass.
/// </summary>
public class InstallClass
{
	/// <summary>
	/// Set by p_Exited when the process exits, and polled by UnInstall every 200 ms; being static,
	/// it is shared by all instances.
	/// </summary>
	private static bool uninstallReady = false;
	/// <summary>
	/// Relative file name until UnInstall prefixes it with the registry "path" value.
	/// </summary>
	private string is_debugfile = "uninstall.log";
	private void  f_debug (string as_text)
	{
		f_debug(as_text, false);
	}
	/// <summary>
	/// Each call opens the file, writes one line (CRLF, timestamp, tab, text) and closes it;
	/// ab_create true starts a new file. I/O errors are swallowed so logging never stops the
	/// uninstall.
	/// </summary>
	private void  f_debug (string as_text, bool ab_create)
	{
		try 
		{
			System.IO.FileStream			lfs_1 = null;
			if (ab_create) 
			{
				System.IO.File.Delete(is_debugfile);
				lfs_1 = new System.IO.FileStream(is_debugfile, System.IO.FileMode.Create);
			}

			else {
				lfs_1 = new System.IO.FileStream(is_debugfile, System.IO.FileMode.Append);
			}

			System.Byte[] lb_array;
			DateTime ldt_time = DateTime.Now;
			lb_array = (new System.Text.UTF8Encoding(true)).GetBytes("\r\n" + ldt_time.ToString() + "\t" + as_text);
			lfs_1.Write(lb_array, 0, lb_array.Length);
			lfs_1.Close();
		}

		catch {
		}
	
	}
	private void  p_Exited(object sender, System.EventArgs e)
    { 
		this.f_debug("Installer p_Exited");
		uninstallReady =  true;
    }
		public string UnInstall(string inRegRoot, string inRegBackupRoot)
		{
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(inRegRoot);
			// Without the key, as after an earlier uninstall, the install folder is unknown: nothing is removed
			if (null == rk)
			{
				return "true";
			}
			// The value is joined without a separator, so the log lands inside the folder only
			// when it ends with one.
			this.is_debugfile = rk.GetValue("path") + "uninstall.log";

			try
			{
				bool crmServer = false;
				this.f_debug("Check for CRM Server");
				RegistryKey rkCRMServer = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\MSCRM");
				if (null == rkCRMServer) 
				{
					crmServer = false;
				}
				else 
				{
					crmServer = true;
				}
				string sourceDirectory = (string)rk.GetValue("path");
				// Replace is case-sensitive, so only the all-lowercase "\automerge.exe" is
				// stripped.
				sourceDirectory = sourceDirectory.Replace("\\AutoMerge.exe".ToLower(),"");
				this.f_debug("Installer Uninstall started from directory: " + sourceDirectory);
                //remove event log
				if (System.Diagnostics.EventLog.Exists("AutoMerge"))
				{
					this.f_debug("Installer Uninstall delete eventlog");
                    System.Diagnostics.EventLog.Delete("AutoMerge");
				}
				if (crmServer) 
				{
					System.Diagnostics.Process p = new System.Diagnostics.Process();
					// Exited fires only with this set; without it the wait loop below would not
					// end.
					p.EnableRaisingEvents = true;
					p.StartInfo.FileName = sourceDirectory + "\\WorkflowConfig.exe";
					p.StartInfo.Arguments="uninstall";
					p.Exited+=new EventHandler(p_Exited);
					this.f_debug("Installer Uninstall start process: " + p.StartInfo.FileName + " " + p.StartInfo.Arguments);
					p.Start();
					this.f_debug("Installer Uninstall wait for workflowconfig");    
                    while (!uninstallReady) 
					{
						System.Threading.Thread.Sleep(200);
					}
					p.Close();
					this.f_debug("Installer Uninstall workflowconfig is ready");   
				}

				// Inner try so a failed key deletion is logged and folder removal still runs.
				try 
				{
					this.f_debug("Installer Uninstall delete regkey");
					Registry.LocalMachine.DeleteSubKeyTree(inRegRoot);
				}
				catch  (Exception ex)
				{
					this.f_debug("Installer Uninstall ERR: " + ex.Message + ex.StackTrace);  
					if (null != ex.InnerException) 
					{
						this.f_debug("Installer Uninstall ERR Inner Ex: " + ex.InnerException.Message + ex.InnerException.StackTrace);
					}
				}

				string strFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
				strFolder += @"\AutoMerge\"; 
				this.f_debug("Installer Uninstaller commonAppDataPath: " + strFolder );
				if( System.IO.Directory.Exists(strFolder ))
				{
					this.f_debug("Installer Uninstall delete path: " + strFolder);
					System.IO.Directory.Delete(strFolder, true);
				}
			}
			catch (Exception ex)
			{
				// Errors reaching here skip the remaining steps, yet the method still returns
				// "true".
				System.Windows.Forms.MessageBox.Show(ex.Message);
				this.f_debug("Installer Uninstall ERR: " + ex.Message + ex.StackTrace);  
				if (null != ex.InnerException) 
				{
					this.f_debug("Installer Uninstall ERR Inner Ex: " + ex.InnerException.Message + ex.InnerException.StackTrace);
				}
			}
			return "true";
		}
	}
}
