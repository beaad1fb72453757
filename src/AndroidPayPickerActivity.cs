using Android.App;
using Android.OS;

namespace Core
{
	/// <summary>
	/// Android Pay can only pay where the wallet said it was ready to pay (the "androidpay"
	/// capability that Base_ActionBarActivity adds); the wallet stand-in never is, and it offers
	/// no payment sheet, so the picker closes with the payment unpaid.
	/// </summary>
	[Activity]
	public class AndroidPayPickerActivity : Base_ActionBarActivity
	{
		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			Finish ();
		}
	}
}
