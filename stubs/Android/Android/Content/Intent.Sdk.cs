// Stands in for Mono.Android: Intent.PutExtras, which PendingIntent.Send uses to fill in the extras an outside SDK adds.
using Android.OS;

namespace Android.Content
{
	public partial class Intent
	{
		public Intent PutExtras (Bundle extras)
		{
			if (extras != null)
				foreach (var kv in extras.Map)
					Bag.Map [kv.Key] = kv.Value;
			return this;
		}
	}
}
