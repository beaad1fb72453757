// Stands in for the Braintree (V.Zero) drop-in UI: the payment sheet answers unpaid (cancelled, no nonce). Only a test
// may make it pay, by setting DropInActivity.PaidNonce.
using Android.App;
using Android.Content;
using Android.OS;

namespace Braintree.DropIn
{
	public partial class DropInRequest : Java.Lang.Object
	{
		string clientToken;

		public DropInRequest ClientToken (string token)
		{
			clientToken = token;
			return this;
		}

		public Intent GetIntent (Context context)
		{
			var intent = new Intent (context, typeof (DropInActivity));
			intent.PutExtra (DropInActivity.ExtraClientToken, clientToken);
			return intent;
		}
	}

	[Activity]
	public partial class DropInActivity : Activity
	{
		internal const string ExtraClientToken = "com.braintreepayments.api.EXTRA_CLIENT_TOKEN";

		// Null: every payment is cancelled. A test sets a nonce to have the sheet pay with it.
		public static string PaidNonce;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			var nonce = PaidNonce;
			Looper.MainLooper.Post (() => {
				if (nonce != null) {
					var data = new Intent ();
					data.PutExtra (DropInResult.ExtraDropInResult, new DropInResult (new Braintree.Api.PaymentMethodNonce (nonce)));
					SetResult (Result.Ok, data);
				} else
					SetResult (Result.Canceled);
				Finish ();
			});
		}
	}

	public partial class DropInResult : Java.Lang.Object, IParcelable
	{
		public const string ExtraDropInResult = "com.braintreepayments.api.dropin.EXTRA_DROP_IN_RESULT";

		public DropInResult (Braintree.Api.PaymentMethodNonce nonce)
		{
			PaymentMethodNonce = nonce;
		}

		public Braintree.Api.PaymentMethodNonce PaymentMethodNonce { get; }
	}
}

namespace Braintree.Api
{
	public partial class PaymentMethodNonce : Java.Lang.Object, Android.OS.IParcelable
	{
		public PaymentMethodNonce (string nonce)
		{
			Nonce = nonce;
		}

		public string Nonce { get; }
	}
}
