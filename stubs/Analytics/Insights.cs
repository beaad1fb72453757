// Stands in for Xamarin.Insights (analytics and crash reporting): it records and sends nothing.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;

namespace Xamarin
{
	public static partial class Insights
	{
#pragma warning disable 67
		public static event EventHandler<bool> HasPendingCrashReport;
#pragma warning restore 67

		public static void Initialize (string apiKey, Context appContext, bool blockOnStartupCrashes)
		{
		}

		public static void Identify (string uid, IDictionary<string, string> table)
		{
		}

		public static Task PurgePendingCrashReports ()
		{
			return Task.CompletedTask;
		}
	}
}
