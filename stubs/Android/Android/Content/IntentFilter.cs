// Stands in for Mono.Android: Android.Content.IntentFilter (actions and categories of a registered receiver).
using System.Collections.Generic;

namespace Android.Content
{
	public partial class IntentFilter : Java.Lang.Object
	{
		internal readonly List<string> Actions = new List<string> ();
		internal readonly List<string> Categories = new List<string> ();

		public IntentFilter ()
		{
		}

		public IntentFilter (string action)
		{
			Actions.Add (action);
		}
	}
}
