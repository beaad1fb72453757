/*
 * Started service that only logs its start and asks Android to restart it if killed (Sticky);
 * binding is refused by returning null.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace Core
{
	[Service]
	public class SensorService : Service
	{
		public SensorService ()
		{
		}

		public SensorService (Context context)
		{
		}

		public override StartCommandResult OnStartCommand (Intent intent, StartCommandFlags flags, int startId)
		{
			Utilities.ConsoleLog ("SensorService started");
			return StartCommandResult.Sticky;
		}

		public override IBinder OnBind (Intent intent)
		{
			return null;
		}
	}
}
