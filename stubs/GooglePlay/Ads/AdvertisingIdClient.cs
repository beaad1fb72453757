// Stands in for Google Play services (Xamarin.GooglePlayServices.Ads.Identifier): the advertising id, made once per
// install and kept in the app's shared preferences.
using System;
using Android.Content;

namespace Android.Gms.Ads.Identifier
{
	public partial class AdvertisingIdClient : Java.Lang.Object
	{
		public static Info GetAdvertisingIdInfo (Context context)
		{
			return new Info (StandIn.SdkStore.InstallId ("com.google.android.gms.ads.identifier", "adid", () => Guid.NewGuid ().ToString ()), false);
		}

		public partial class Info : Java.Lang.Object
		{
			public Info (string advertisingId, bool limitAdTrackingEnabled)
			{
				Id = advertisingId;
				IsLimitAdTrackingEnabled = limitAdTrackingEnabled;
			}

			public string Id { get; }

			public bool IsLimitAdTrackingEnabled { get; }
		}
	}
}
