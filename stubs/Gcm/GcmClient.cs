// Stands in for Gcm.Client (the GCM client component): registration hands a random token, kept in the app's shared
// preferences, to the app's GcmServiceBase; messages come from the host (StandIn.Host.Push).
using System;
using System.Linq;
using Android.App;
using Android.Content;

namespace Gcm.Client
{
	public static partial class GcmClient
	{
		internal const string Preferences = "com.google.android.gcm";
		internal const string ActionRegistration = "com.google.android.c2dm.intent.REGISTRATION";
		internal const string ActionReceive = "com.google.android.c2dm.intent.RECEIVE";

		public static string GetRegistrationId (Context context)
		{
			return StandIn.SdkStore.Get (Preferences, "regId") ?? string.Empty;
		}

		public static void Register (Context context, params string[] senderIds)
		{
			// The senderIds are ignored and no request goes to Google's servers. The token comes
			// from SdkStore under "regId" instead.
			var token = StandIn.SdkStore.InstallId (Preferences, "regId", () => "gcm-" + Guid.NewGuid ().ToString ("N"));
			var intent = new Intent (ActionRegistration);
			intent.PutExtra ("registration_id", token);
			Deliver (context, intent);
		}

		public static void UnRegister (Context context)
		{
			var token = GetRegistrationId (context);
			StandIn.SdkStore.Put (Preferences, "regId", null);
			var intent = new Intent (ActionRegistration);
			intent.PutExtra ("unregistered", token);
			Deliver (context, intent);
		}

		// Hands the intent, on the UI thread, to the app's receiver: the subclass of GcmBroadcastReceiverBase<T> in Core.
		internal static void Deliver (Context context, Intent intent)
		{
			var receiver = StandIn.Host.CoreAssembly.GetTypes ().FirstOrDefault (t => !t.IsAbstract && IsReceiver (t));
			if (receiver == null)
				throw new InvalidOperationException ("No GcmBroadcastReceiverBase<T> subclass is loaded.");
			var app = context.ApplicationContext ?? context;
			Android.OS.Looper.MainLooper.Post (() => ((BroadcastReceiver) Activator.CreateInstance (receiver)).OnReceive (app, intent));
		}

		static bool IsReceiver (Type t)
		{
			for (var b = t.BaseType; b != null; b = b.BaseType)
				if (b.IsGenericType && b.GetGenericTypeDefinition () == typeof (GcmBroadcastReceiverBase<>))
					return true;
			return false;
		}
	}

	public abstract partial class GcmBroadcastReceiverBase<TService> : BroadcastReceiver where TService : GcmServiceBase
	{
		public override void OnReceive (Context context, Intent intent)
		{
			intent.SetClass (context, typeof (TService));
			context.StartService (intent);
		}
	}

	public abstract partial class GcmServiceBase : IntentService
	{
		protected GcmServiceBase (params string[] senderIds) : base ("GCMIntentService")
		{
			SenderIds = senderIds;
		}

		public string[] SenderIds { get; }

		protected override void OnHandleIntent (Intent intent)
		{
			if (intent.Action == GcmClient.ActionReceive) {
				OnMessage (this, intent);
				return;
			}
			if (intent.Action != GcmClient.ActionRegistration)
				return;
			// No "error" extra is read here, so this stub never calls OnError or
			// OnRecoverableError. Gcm.Client passes registration errors to those methods.
			var unregistered = intent.GetStringExtra ("unregistered");
			if (unregistered != null)
				OnUnRegistered (this, unregistered);
			else
				OnRegistered (this, intent.GetStringExtra ("registration_id"));
		}

		protected abstract void OnRegistered (Context context, string registrationId);

		protected abstract void OnUnRegistered (Context context, string registrationId);

		protected abstract void OnMessage (Context context, Intent intent);

		protected abstract void OnError (Context context, string errorId);

		protected virtual bool OnRecoverableError (Context context, string errorId)
		{
			return true;
		}
	}
}
