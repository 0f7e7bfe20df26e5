using System;
using Microsoft.Win32;

namespace ALVORIA.ConfigurationManagement
{
	/// <summary>
	/// Reads the settings that the setup keeps in the registry
	/// </summary>
	public class RegistryController
	{
		/// <summary>
		/// Reads a string value of a key under HKEY_LOCAL_MACHINE
		/// </summary>
		/// <param name="valueName"></param>
		/// <param name="keyPath"></param>
		/// <returns>the value, or null where the key or the value does not exist</returns>
		public static string ReadRegistryKeyLM(string valueName, string keyPath)
		{
			RegistryKey regkey = Registry.LocalMachine.OpenSubKey(keyPath);
			if (regkey == null)
			{
				return null;
			}
			string strRet = (string)regkey.GetValue(valueName);
			regkey.Close();
			return strRet;
		}
	}
}
