/*
 * Logs a user on through Win32 and impersonates them for the current thread. ImpersonateUser calls
 * LogonUser and duplicates the token at impersonation level. It then starts impersonation with a
 * WindowsIdentity built from the copy. The caller must Undo the returned context. Null means logon
 * or duplication failed, and any other exception is rethrown wrapped in an ApplicationException.
 */
using System;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace AMInst
{
	#region Securitly Utils for 32 bit
	class SecuUtil32
	{
		[DllImport("advapi32.dll", SetLastError=true)]
		public static extern bool LogonUser(String lpszUsername,String lpszDomain,String lpszPassword,
			int dwLogonType, int dwLogonProvider, ref IntPtr TokenHandle);
		[DllImport("kernel32.dll", CharSet=CharSet.Auto)]
		public extern static bool CloseHandle(IntPtr handle);
		[DllImport("advapi32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto, SetLastError=true)]
		public extern static bool DuplicateToken(IntPtr ExistingTokenHandle, int SECURITY_IMPERSONATION_LEVEL, 
			ref IntPtr DuplicateTokenHandle);
	}
	#endregion

	#region Enums used by the LogonUser
	/// <summary>
	/// Values are the Win32 LOGON32 constants, passed to LogonUser as int.
	/// </summary>
	public enum LogonType
	{
		LOGON32_LOGON_INTERACTIVE = 2,
		LOGON32_LOGON_NETWORK = 3,
		LOGON32_LOGON_BATCH = 4,
		LOGON32_LOGON_SERVICE = 5,
		LOGON32_LOGON_UNLOCK = 7,
		LOGON32_LOGON_NETWORK_CLEARTEXT = 8,
		LOGON32_LOGON_NEW_CREDENTIALS = 9
	}

	public enum LogonProvider
	{
		LOGON32_PROVIDER_DEFAULT = 0,
		LOGON32_PROVIDER_WINNT35 = 1,
		LOGON32_PROVIDER_WINNT40 = 2,
		LOGON32_PROVIDER_WINNT50 = 3
	}
	
	#endregion
	/// <summary>
	/// Summary description for Security.
	/// </summary>
	public class NetworkSecurity
	{
		public NetworkSecurity()
		{
		}
		/// <summary>
		/// Provides impersonification
		/// </summary>
		/// <param name="strDomain"></param>
		/// <param name="strLogin"></param>
		/// <param name="strPwd"></param>
		/// <param name="logonType"></param>
		/// <param name="logonProvider"></param>
		/// <returns></returns>
		public static WindowsImpersonationContext ImpersonateUser(
			string strDomain, string strLogin, string strPwd, LogonType logonType, 
			LogonProvider logonProvider)
		{			

			try
			{				
				IntPtr tokenHandle = IntPtr.Zero;
				IntPtr dupeTokenHandle = IntPtr.Zero;

				bool returnValue = SecuUtil32.LogonUser(strLogin, strDomain,
					strPwd, (int)logonType, (int)logonProvider,ref tokenHandle);

				int ret;
				// A false return means logon failed; the Win32 error code is read but the method
				// only returns null.
				if (false == returnValue) 
				{
					ret = Marshal.GetLastWin32Error();
					string.Format("LogonUser failed with error code : {0}", ret);
					return null;
				}

				// Level 2 is SecurityImpersonation, which lets the duplicated token act as the
				// user on this machine.
				bool ret_value = SecuUtil32.DuplicateToken(tokenHandle, 2, ref dupeTokenHandle);
				if(false == ret_value) 
				{
					// On duplication failure the logon token is closed before returning null.
					SecuUtil32.CloseHandle(tokenHandle);					
					return null;
				}

				WindowsIdentity tempWindowsIdentity = new WindowsIdentity(dupeTokenHandle);
				// The returned context switches the thread to the user until its Undo is called.
				return tempWindowsIdentity.Impersonate();
			}
			catch (Exception ex) 
			{
				throw new System.ApplicationException(ex.Message, ex);
			}
		}
	}
}
