// Stands in for Mono.Android: Android.OS.Process; KillProcess marks the app killed in the host instead of ending the test process.
namespace Android.OS
{
	public partial class Process : Java.Lang.Object
	{
		public static int MyPid ()
		{
			return System.Environment.ProcessId;
		}

		public static void KillProcess (int pid)
		{
			StandIn.Host.Kill ();
		}
	}
}
