// Stands in for Google Play services (Xamarin.GooglePlayServices.Basement/Base): Android.Gms.Common and
// Android.Gms.Common.Apis — services always available, a client that connects at once, results that succeed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;

namespace Android.Gms.Common
{
	public partial class ConnectionResult : Java.Lang.Object
	{
		public const int Success = 0;
		public const int ServiceMissing = 1;

		public ConnectionResult (int statusCode)
		{
			ErrorCode = statusCode;
		}

		public int ErrorCode { get; }

		public bool IsSuccess {
			get { return ErrorCode == Success; }
		}
	}

	public static partial class GooglePlayServicesUtil
	{
		public static int IsGooglePlayServicesAvailable (Context context)
		{
			return ConnectionResult.Success;
		}

		public static bool IsUserRecoverableError (int errorCode)
		{
			// Here every non-zero code counts as recoverable. Play services treats only a few
			// codes that way, such as a missing or outdated service.
			return errorCode != ConnectionResult.Success;
		}

		public static string GetErrorString (int errorCode)
		{
			return errorCode == ConnectionResult.Success ? "SUCCESS" : "UNKNOWN_ERROR_CODE(" + errorCode + ")";
		}

		public static Android.App.Dialog GetErrorDialog (int errorCode, Android.App.Activity activity, int requestCode)
		{
			// This always builds a plain message dialog, even for Success, and it has no button
			// that resolves the error. Play services returns null when no dialog applies.
			return new Android.App.AlertDialog.Builder (activity).SetMessage (GetErrorString (errorCode)).Create ();
		}
	}
}

namespace Android.Gms.Common.Apis
{
	public partial class Api : Java.Lang.Object
	{
		internal Api (string name)
		{
			Name = name;
		}

		internal string Name { get; }
	}

	public partial class Statuses : Java.Lang.Object
	{
		public Statuses (int statusCode)
		{
			StatusCode = statusCode;
		}

		public int StatusCode { get; }

		public bool IsSuccess {
			get { return StatusCode == 0; }
		}
	}

	public partial class BooleanResult : Java.Lang.Object
	{
		public BooleanResult (Statuses status, bool value)
		{
			Status = status;
			Value = value;
		}

		public Statuses Status { get; }

		public bool Value { get; }
	}

	public partial interface IResultCallback
	{
		void OnResult (Java.Lang.Object result);
	}

	// A result that is ready at once: callbacks get it on the UI thread, and it can be awaited.
	public partial class PendingResult : Java.Lang.Object
	{
		readonly Java.Lang.Object result;

		internal PendingResult (Java.Lang.Object result)
		{
			this.result = result;
		}

		public void SetResultCallback (IResultCallback callback)
		{
			Looper.MainLooper.Post (() => callback.OnResult (result));
		}

		public TaskAwaiter<Java.Lang.Object> GetAwaiter ()
		{
			return Task.FromResult (result).GetAwaiter ();
		}
	}

	public partial class GoogleApiClient : Java.Lang.Object
	{
		readonly List<IConnectionCallbacks> callbacks;

		GoogleApiClient (List<IConnectionCallbacks> callbacks)
		{
			this.callbacks = callbacks;
		}

		public bool IsConnected { get; private set; }

		internal event Action Disconnected;

		public void Connect ()
		{
			Looper.MainLooper.Post (() => {
				if (IsConnected)
					return;
				IsConnected = true;
				foreach (var c in callbacks)
					c.OnConnected (null);
			});
		}

		public void Disconnect ()
		{
			IsConnected = false;
			Disconnected?.Invoke ();
		}

		public partial interface IConnectionCallbacks
		{
			void OnConnected (Bundle connectionHint);

			void OnConnectionSuspended (int cause);
		}

		public partial interface IOnConnectionFailedListener
		{
			void OnConnectionFailed (ConnectionResult result);
		}

		public partial class Builder : Java.Lang.Object
		{
			readonly List<IConnectionCallbacks> callbacks = new List<IConnectionCallbacks> ();

			public Builder (Context context)
			{
			}

			public Builder AddApi (Api api)
			{
				return this;
			}

			public Builder AddApi (Api api, Java.Lang.Object options)
			{
				return this;
			}

			public Builder AddConnectionCallbacks (IConnectionCallbacks listener)
			{
				callbacks.Add (listener);
				return this;
			}

			public Builder AddOnConnectionFailedListener (IOnConnectionFailedListener listener)
			{
				// The listener is dropped, so a failed connection is never reported to the app.
				return this;
			}

			public GoogleApiClient Build ()
			{
				return new GoogleApiClient (callbacks);
			}
		}
	}
}
