// Stands in for the social network's sign-in page: the account the next Xamarin.Auth sign-in completes with.
using System.Collections.Generic;
using Xamarin.Auth;

namespace StandIn
{
	public static partial class Host
	{
		static Account suppliedSocialAccount;

		// The next sign-in completes (once) with this account, e.g. properties user_id, oauth_token and oauth_token_secret
		// (Twitter) or access_token and expires_in (Facebook, Google); with none supplied it completes as not authenticated.
		public static void SupplySocialAccount (string username, IDictionary<string, string> properties)
		{
			suppliedSocialAccount = new Account (username, properties);
		}

		internal static Account TakeSuppliedSocialAccount ()
		{
			var account = suppliedSocialAccount;
			suppliedSocialAccount = null;
			return account;
		}
	}
}
