// Stands in for card.io (Xamarin card.io component, Java package io.card.payment): the card scanner activity. Started
// by intent, it returns the card the host supplied (StandIn.Host.SupplyCard) in ExtraScanResult, else Canceled.
using Android.App;
using Android.Content;
using Android.OS;

namespace Card.IO
{
	[Activity]
	public partial class CardIOActivity : Activity
	{
		public const string ExtraScanResult = "io.card.payment.scanResult";
		public const string ExtraRequireExpiry = "io.card.payment.requireExpiry";
		public const string ExtraRequireCvv = "io.card.payment.requireCVV";
		public const string ExtraRequirePostalCode = "io.card.payment.requirePostalCode";
		public const string ExtraHideCardioLogo = "io.card.payment.hideLogo";
		public const int ResultCardInfo = 13274384;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			// The ExtraRequire and ExtraHideCardioLogo flags in the intent are never read. card.io
			// would open its camera scanner and ask for the fields those flags require. Here the
			// activity finishes at once with the supplied card, which carries no CVV or postal
			// code.
			var card = StandIn.Host.TakeSuppliedCard ();
			Looper.MainLooper.Post (() => {
				if (card != null) {
					var data = new Intent ();
					data.PutExtra (ExtraScanResult, card);
					SetResult ((Result) ResultCardInfo, data);
				} else
					SetResult (Result.Canceled);
				Finish ();
			});
		}
	}

	public partial class CreditCard : Java.Lang.Object, Android.OS.IParcelable
	{
		public CreditCard (string number, int expiryMonth, int expiryYear)
		{
			CardNumber = number;
			ExpiryMonth = expiryMonth;
			ExpiryYear = expiryYear;
		}

		public string CardNumber { get; }

		public int ExpiryMonth { get; }

		public int ExpiryYear { get; }

		public CardType CardType {
			get { return CardType.FromCardNumber (CardNumber); }
		}
	}

	public partial class CardType : Java.Lang.Object
	{
		public static readonly CardType Amex = new CardType ("AMEX");
		public static readonly CardType Discover = new CardType ("DISCOVER");
		public static readonly CardType Jcb = new CardType ("JCB");
		public static readonly CardType Mastercard = new CardType ("MASTERCARD");
		public static readonly CardType Visa = new CardType ("VISA");
		public static readonly CardType Unknown = new CardType ("UNKNOWN");

		readonly string name;

		CardType (string name)
		{
			this.name = name;
		}

		public static CardType FromCardNumber (string number)
		{
			var n = number ?? "";
			if (n.StartsWith ("34") || n.StartsWith ("37"))
				return Amex;
			if (n.StartsWith ("6011") || n.StartsWith ("65") || n.StartsWith ("64"))
				return Discover;
			if (n.StartsWith ("35"))
				return Jcb;
			if (n.Length >= 2 && n [0] == '5' && n [1] >= '1' && n [1] <= '5')
				return Mastercard;
			if (n.StartsWith ("4"))
				return Visa;
			return Unknown;
		}

		public override string ToString ()
		{
			return name;
		}
	}
}
