// Stands in for Mono.Android: Android.Content.Context's receiver registration (receivers registered at run time get matching broadcasts).
namespace Android.Content
{
	public partial class Context
	{
		public virtual Intent RegisterReceiver (BroadcastReceiver receiver, IntentFilter filter)
		{
			StandIn.Host.RegisterReceiver (receiver, filter);
			return null;
		}

		public virtual void UnregisterReceiver (BroadcastReceiver receiver)
		{
			StandIn.Host.UnregisterReceiver (receiver);
		}
	}
}
