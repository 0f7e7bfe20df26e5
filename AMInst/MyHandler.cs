/*
 * Holds the completion state of an asynchronous WMI call in static fields. Done is wired to
 * ObjectReady and sets the flag that StartService polls.
 */
using System.Management; //References System.Management.dll  

namespace AMInst
{
	public class MyHandler
	{
		/// <summary>
		/// Never reset to false, so it reflects the first completion for the whole process.
		/// </summary>
		private static bool isComplete = false;
		private static ManagementBaseObject returnObject;

		public static void Done(object sender, ObjectReadyEventArgs e)
		{
			isComplete = true;
			returnObject = e.NewObject;
		}

		public static bool IsComplete
		{
			get
			{
				return isComplete;
			}
		}

		public static ManagementBaseObject ReturnObject
		{
			get
			{
				return returnObject;
			}
		}
	}
}
