using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

using Braintree.DropIn;

namespace Core
{
	/// <summary>
	/// Runs the Braintree drop-in with the picker's client token; a paid result puts the nonce in
	/// the form under the picker's ID and opens the page behind the picker's TargetUri, anything
	/// else closes the picker.
	/// </summary>
	[Activity]
	public class VZeroPickerActivity : Base_ActionBarActivity
	{
		const int RequestDropIn = 1;

		CoreApplication app;
		Node.FormControls.VZeroPicker nodeVZeroPicker;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			app = (CoreApplication)Application;
			nodeVZeroPicker = (Node.FormControls.VZeroPicker)app.NodeStore.NodeWithID (Intent.GetStringExtra ("NodeVZeroPickerID"));
			if (savedInstanceState == null)
				StartActivityForResult (new DropInRequest ().ClientToken (nodeVZeroPicker.ClientToken).GetIntent (this), RequestDropIn);
		}

		protected override void OnActivityResult (int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult (requestCode, resultCode, data);
			if (requestCode != RequestDropIn)
				return;
			var result = data?.GetParcelableExtra (DropInResult.ExtraDropInResult) as DropInResult;
			if (resultCode != Result.Ok || result == null) {
				Finish ();
				return;
			}

			app.FormValues [nodeVZeroPicker.ID] = result.PaymentMethodNonce.Nonce;
			NodeFactory.FetchNodesWithPartUri (this, nodeVZeroPicker.TargetUri, async nodes => {
				await app.NodeStore.Add (nodes, true, false, false, true);
				RunOnUiThread (() => {
					var intent = new Intent (this, typeof(ABS_Browser_Activity));
					intent.PutExtra ("NodeID", nodes.First ().ID);
					StartActivity (intent);
					Finish ();
				});
			}, ex => RunOnUiThread (() => {
				Toast.MakeText (this, app.Localisation.GetStringWithKey ("UnableToContactServer"), ToastLength.Long).Show ();
				Finish ();
			}));
		}
	}
}
