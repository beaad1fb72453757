// Stands in for the AppsFlyer SDK (Com.Appsflyer): attribution tracking that sends nothing; the AppsFlyer id is made
// once per install and kept in the app's shared preferences.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace Com.Appsflyer
{
	public partial interface IAppsFlyerConversionListener
	{
		void OnAppOpenAttribution (IDictionary<string, string> attributionData);

		void OnAttributionFailure (string error);

		void OnInstallConversionDataLoaded (IDictionary<string, string> conversionData);

		void OnInstallConversionFailure (string error);
	}

	public partial class AppsFlyerLib : Java.Lang.Object
	{
		public static AppsFlyerLib Instance { get; } = new AppsFlyerLib ();

		public void StartTracking (Application application, string key)
		{
		}

		public void RegisterConversionListener (Context context, IAppsFlyerConversionListener listener)
		{
		}

		public string GetAppsFlyerUID (Context context)
		{
			return StandIn.SdkStore.InstallId ("appsflyer-data", "AF_INSTALLATION", () =>
				DateTimeOffset.UtcNow.ToUnixTimeMilliseconds () + "-" + Random.Shared.NextInt64 ());
		}
	}
}
