// Stand-in for WorkflowConfig.exe, the CRM server's workflow set-up tool, which AMUninst starts
// from the install folder on a CRM server. It does none of that tool's work: it appends the
// arguments it was given, as one line, to WorkflowConfig.log in its own folder and exits with 0.
using System;
using System.IO;

namespace WorkflowConfig
{
	/// <summary>
	/// Logs its arguments and exits
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
			File.AppendAllText(Path.Combine(dir, "WorkflowConfig.log"), string.Join(" ", args) + Environment.NewLine);
			return 0;
		}
	}
}
