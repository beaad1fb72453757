// Stands in for Google Play services (Xamarin.GooglePlayServices.Wallet): Android.Gms.Wallet — Android Pay is never
// ready to pay, so billing through it stays unpaid.
using Android.Gms.Common.Apis;

namespace Android.Gms.Wallet
{
	public static partial class WalletConstants
	{
		public const int EnvironmentProduction = 1;
		public const int ThemeHoloLight = 1;
	}

	public static partial class WalletClass
	{
		public static readonly Api API = new Api ("Wallet.API");

		public static readonly IPayments Payments = new NotReady ();

		public partial class WalletOptions : Java.Lang.Object
		{
			public partial class Builder : Java.Lang.Object
			{
				/// <summary>
				/// This builder ignores the environment and theme it is given, unlike Google Play
				/// services, whose options keep them.
				/// </summary>
				public Builder SetEnvironment (int environment)
				{
					return this;
				}

				public Builder SetTheme (int theme)
				{
					return this;
				}

				public WalletOptions Build ()
				{
					return new WalletOptions ();
				}
			}
		}

		sealed class NotReady : IPayments
		{
			public PendingResult IsReadyToPay (GoogleApiClient client)
			{
				return new PendingResult (new BooleanResult (new Statuses (0), false));
			}
		}
	}

	public partial interface IPayments
	{
		PendingResult IsReadyToPay (GoogleApiClient client);
	}
}
