// Plays the Windows Installer's part: calls the setup actions with the installer's properties
// and prints the string that they return.
using System;

namespace Setup
{
	/// <summary>
	/// Setup.exe install &lt;installDir&gt; &lt;majorUpgrade&gt; &lt;regRoot&gt; &lt;regBackupRoot&gt;
	/// Setup.exe uninstall &lt;regRoot&gt; &lt;regBackupRoot&gt;
	/// </summary>
	public class Program
	{
		[STAThread]
		public static int Main(string[] args)
		{
			if (args.Length == 5 && args[0] == "install")
			{
				Console.WriteLine(new AMInst.InstallClass().Install(args[1], args[2], args[3], args[4]));
				return 0;
			}
			if (args.Length == 3 && args[0] == "uninstall")
			{
				Console.WriteLine(new AMUninst.InstallClass().UnInstall(args[1], args[2]));
				return 0;
			}
			Console.Error.WriteLine("usage: Setup.exe install <installDir> <majorUpgrade> <regRoot> <regBackupRoot>");
			Console.Error.WriteLine("       Setup.exe uninstall <regRoot> <regBackupRoot>");
			return 2;
		}
	}
}
