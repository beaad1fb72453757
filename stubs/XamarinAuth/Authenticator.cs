// Stands in for Xamarin.Auth: OAuth sign-in. The sign-in screen completes only with the account the host supplied
// (StandIn.Host.SupplySocialAccount), else as not authenticated.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.Auth
{
	public partial class Account
	{
		public Account (string username, IDictionary<string, string> properties)
		{
			Username = username;
			Properties = new Dictionary<string, string> (properties ?? new Dictionary<string, string> ());
		}

		public string Username { get; set; }

		public Dictionary<string, string> Properties { get; }
	}

	public partial class AuthenticatorCompletedEventArgs : EventArgs
	{
		public AuthenticatorCompletedEventArgs (Account account)
		{
			Account = account;
		}

		public bool IsAuthenticated {
			get { return Account != null; }
		}

		public Account Account { get; }
	}

	public abstract partial class Authenticator
	{
		static readonly Dictionary<string, Authenticator> shown = new Dictionary<string, Authenticator> ();

		public event EventHandler<AuthenticatorCompletedEventArgs> Completed;

		public bool AllowCancel { get; set; } = true;

		public Intent GetUI (Context context)
		{
			var key = Guid.NewGuid ().ToString ("N");
			lock (shown)
				shown [key] = this;
			var intent = new Intent (context, typeof (WebAuthenticatorActivity));
			intent.PutExtra (WebAuthenticatorActivity.ExtraKey, key);
			return intent;
		}

		internal static Authenticator Take (string key)
		{
			lock (shown) {
				shown.TryGetValue (key ?? "", out var auth);
				shown.Remove (key ?? "");
				return auth;
			}
		}

		internal void Complete (Account account)
		{
			Completed?.Invoke (this, new AuthenticatorCompletedEventArgs (account));
		}
	}

	public partial class OAuth1Authenticator : Authenticator
	{
		/// <summary>
		/// Ignores every argument, unlike Xamarin.Auth, which builds its OAuth 1.0 requests from
		/// them.
		/// </summary>
		public OAuth1Authenticator (string consumerKey, string consumerSecret, Uri requestTokenUrl, Uri authorizeUrl, Uri accessTokenUrl, Uri callbackUrl)
		{
		}
	}

	public partial class OAuth2Authenticator : Authenticator
	{
		/// <summary>
		/// Ignores its arguments too, unlike Xamarin.Auth's OAuth 2.0 authenticator, which builds
		/// its authorize request from them.
		/// </summary>
		public OAuth2Authenticator (string clientId, string scope, Uri authorizeUrl, Uri redirectUrl)
		{
		}

		public OAuth2Authenticator (string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl)
		{
		}
	}

	// The sign-in screen GetUI opens: it closes at once and completes its authenticator.
	[Activity]
	public partial class WebAuthenticatorActivity : Activity
	{
		internal const string ExtraKey = "StateKey";

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			var auth = Authenticator.Take (Intent.GetStringExtra (ExtraKey));
			var account = StandIn.Host.TakeSuppliedSocialAccount ();
			Looper.MainLooper.Post (() => {
				Finish ();
				auth?.Complete (account);
			});
		}
	}
}
