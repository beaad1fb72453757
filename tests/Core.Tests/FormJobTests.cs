/*
 * Checks the app's forms, pickers, server replies and basket against the shared app fixture, each
 * test driving the phone by commands and reading the returned screen text. Helpers reach into the
 * app on the UI thread through Host.RunOnUi. ListChild finds a fragment inside the list fragment,
 * AtRootWithEmptyBasket clears the basket before going to the root, and PayForTheBasket pays
 * whatever is left so the next job starts empty. Tests that change the backend user or app
 * settings put them back in finally, since every later test runs on the same app and server.
 */
using System;
using System.Linq;
using Android.App;
using Android.Widget;
using Launcher;
using StandIn;
using Xunit;

namespace Core.Tests
{
	[Collection ("app")]
	public class FormJobTests
	{
		readonly AppFixture app;
		readonly Phone phone;

		public FormJobTests (AppFixture app)
		{
			this.app = app;
			phone = app.Phone;
		}

		/// <summary>
		/// Reads the fragment tagged "list" in the top activity, then that fragment's child with
		/// the given tag; the first cast throws when the top activity is not a support
		/// FragmentActivity.
		/// </summary>
		static T ListChild<T> (string tag) where T : Android.Support.V4.App.Fragment
		{
			return Host.RunOnUi (() => {
				var list = ((Android.Support.V4.App.FragmentActivity) Host.TopActivity).SupportFragmentManager.FindFragmentByTag ("list");
				return (T) list.ChildFragmentManager.FindFragmentByTag (tag);
			});
		}

		// Basket jobs start from an empty basket, whatever other jobs left in it.
		void AtRootWithEmptyBasket ()
		{
			// Clearing runs on the UI thread before AtRoot, so the root page and later basket
			// screens start from no items.
			Host.RunOnUi (() => ((CoreApplication) Application.Context).Buckets.Clear ());
			app.AtRoot ();
		}

		// Pays for whatever is in the basket, so the next basket job starts empty.
		void PayForTheBasket ()
		{
			phone.Run ("tap btnComplete");
			// The pay button's text carries the total (for example "Pay £6.00"), so it is found by
			// prefix among the visible buttons; First throws when no such button shows.
			string pay = Host.RunOnUi (() => Host.VisibleViews (Host.TopActivity.Window.DecorView).OfType<Button> ().Select (b => b.Text).First (t => t.StartsWith ("Pay £")));
			phone.Run ("tap " + pay);
			// Confirms the "Pay for your basket now?" question that the checkout test shows after
			// the pay tap.
			phone.Run ("dialog OK");
		}

		[Fact]
		public void TextEntryIsValidatedAndSentAsControlValues ()
		{
			app.AtRoot ();
			phone.Run ("tap Forms and controls");
			string screen = phone.Run ("tap Send (cell style)");
			// The first send, with no name, is refused by a dialog naming the empty required
			// field.
			Assert.Contains ("-- dialog: Sorry | Please fill in: Your name", screen);
			phone.Run ("dialog OK");
			phone.Run ("type Your name Ann");
			phone.Run ("type Email not-an-address");
			screen = phone.Run ("tap Send (cell style)");
			Assert.Contains ("\"Thanks Ann, we have your answers.\"", screen);
			// The reply does not show the invalid address.
			Assert.DoesNotContain ("not-an-address", screen);
			screen = phone.Run ("back");
			// Going back shows the form without the typed name, because the reply cleared it; the
			// name is typed again below.
			Assert.DoesNotContain ("field \"Ann\"", screen);
			phone.Run ("type Your name Ann");
			phone.Run ("type Email ann@example.org");
			screen = phone.Run ("tap Send (cell style)");
			// A valid address is echoed in the reply as the value sent for the Email field.
			Assert.Contains ("\"Email\"\n              text #txtViewValueString \"ann@example.org\"", screen);
		}

		[Fact]
		public void TogglesStartFromTheirStateAndSendTheirValues ()
		{
			app.AtRoot ();
			string screen = phone.Run ("tap Forms and controls");
			// The toggle starts unchecked and one tap checks it; the reply shows it as "yes" and
			// the tapped option as "needed".
			Assert.Contains ("check #btn_toggle_button [ ]", screen);
			phone.Run ("type Your name Ann");
			screen = phone.Run ("tap btn_toggle_button");
			Assert.Contains ("check #btn_toggle_button [x]", screen);
			phone.Run ("tap Step-free access");
			screen = phone.Run ("tap Send");
			Assert.Contains ("\"Send me news\"\n              text #txtViewValueString \"yes\"", screen);
			Assert.Contains ("\"Step-free access\"\n              text #txtViewValueString \"needed\"", screen);
		}

		[Fact]
		public void DateAndTimePickersFillTheirFieldsAndSendTheChoice ()
		{
			app.AtRoot ();
			phone.Run ("tap Forms and controls");
			string screen = phone.Run ("tap editTextDateDialog");
			Assert.Contains ("buttons: [Cancel], [Set]", screen);
			// A date past the node's latest is refused and not left in the field.
			phone.Run ("date 2040-01-01");
			screen = phone.Run ("dialog Set");
			Assert.Contains ("toast: Please choose a value no later than", screen);
			Assert.Contains ("field #editTextDateDialog (hint", screen);
			phone.Run ("tap editTextDateDialog");
			// Android's DatePicker counts months from zero, so month 5 is June and the field reads
			// 14/06/2030.
			Host.RunOnUi (() => ((DatePicker) Host.Dialogs.Last ().View).UpdateDate (2030, 5, 14));
			screen = phone.Run ("dialog Set");
			Assert.Contains ("field #editTextDateDialog \"14/06/2030\"", screen);
			phone.Run ("tap editTextDialog");
			Host.RunOnUi (() => {
				var picker = (TimePicker) Host.Dialogs.Last ().View;
				picker.Hour = 9;
				picker.Minute = 15;
			});
			screen = phone.Run ("dialog OK");
			// Hour 9 and minute 15 fill the field as "09:15", with no toast.
			Assert.Contains ("field #editTextDialog \"09:15\"", screen);
			Assert.DoesNotContain ("toast:", screen);
			phone.Run ("type Your name Ann");
			screen = phone.Run ("tap Send");
			// The reply shows the date at 00:00 and the time with its own date part, Mon 1 Jan.
			Assert.Contains ("\"Travel date\"\n              text #txtViewValueString \"Fri 14 Jun at 00:00\"", screen);
			Assert.Contains ("\"Travel time\"\n              text #txtViewValueString \"Mon 1 Jan at 09:15\"", screen);
		}

		[Fact]
		public void ListBoxAndOptionPickerSendTheChosenOption ()
		{
			app.AtRoot ();
			phone.Run ("tap Forms and controls");
			string screen = phone.Run ("tap Bike");
			Assert.Contains ("spinner #fragment_formlistbox_select = \"Bike\"", screen);
			// The rating picker is found by its fragment tag. Its three images are the choices,
			// and tapping index 1, the second image, is sent as "choice 2".
			var picker = ListChild<Browser_FormOptionPicker_Fragment> ("Browser_FormOptionPicker_Fragment-form_rating");
			Assert.Equal (3, picker.listChildImageViews.Count);
			Host.RunOnUi (() => Host.Tap (picker.listChildImageViews [1]));
			phone.Run ("type Your name Ann");
			screen = phone.Run ("tap Send");
			Assert.Contains ("\"How do you travel?\"\n              text #txtViewValueString \"Bike\"", screen);
			Assert.Contains ("\"Rate your journey\"\n              text #txtViewValueString \"choice 2\"", screen);
			// The reply cleared the form: the list box starts again from its first option.
			Assert.DoesNotContain ("= \"Bike\"", phone.Run ("back"));
		}

		[Fact]
		public void SecureWalletPickerAddsAScannedCardAndSendsIt ()
		{
			app.AtRoot ();
			phone.Run ("tap Forms and controls");
			// The card is given before "Add new" is tapped; its 12/39 expiry is in the future,
			// while the payment test's 01/20 card is refused as expired.
			phone.Run ("card 4111111111111111 12/39");
			string screen = phone.Run ("tap Add new");
			Assert.Contains ("\"Added to your wallet\"", screen);
			// The wallet names the card by its brand and the last four digits of its number.
			Assert.Contains ("\"VISA ending 1111 has been added to your wallet.\"", screen);
			screen = phone.Run ("tap Done");
			Assert.Contains ("text #android:Text1 \"VISA ending 1111\"", screen);
			phone.Run ("tap VISA ending 1111");
			phone.Run ("type Your name Ann");
			screen = phone.Run ("tap Send");
			Assert.Contains ("\"Saved card\"\n              text #txtViewValueString \"VISA ending 1111\"", screen);
			// An item that is not a card is added through the backend's wallet addition form.
			app.AtRoot ();
			phone.Run ("tap Travelcards and extras");
			screen = phone.Run ("tap Add new");
			Assert.Contains ("text \"Add to your wallet: Travelcard\"", screen);
			phone.Run ("type Description Work travelcard");
			phone.Run ("type Number 0012345678");
			phone.Run ("tap Add");
			screen = phone.Run ("tap Done");
			Assert.Contains ("text \"Travelcards and extras\"", screen);
			Assert.Contains ("text #android:Text1 \"Work travelcard\"", screen);
			// Each added item is stored once, so the chosen one is what the form holds.
			phone.Run ("tap Add new");
			phone.Run ("type Description Home travelcard");
			phone.Run ("type Number 0087654321");
			phone.Run ("tap Add");
			phone.Run ("tap Done");
			phone.Run ("tap Home travelcard");
			// Two travelcards are stored; picking the second must put its own number into the form
			// values under the node's key.
			Assert.Contains ("0087654321", ((CoreApplication) Host.Application).FormValues ["extras_travelcard"]);
		}

		/// <summary>
		/// Locks ExternalIntents as the other readers here do; Last throws when no external start
		/// has been recorded.
		/// </summary>
		static ExternalStart LastExternal ()
		{
			lock (Host.ExternalIntents)
				return Host.ExternalIntents.Last ();
		}

		[Fact]
		public void ContactAndImagePickersFillTheFormFromTheirResults ()
		{
			app.AtRoot ();
			// The fake contacts provider answers the contact lookup (any URI not ending in /data)
			// with one row, ID 7, and a data query for phone numbers with one phone row. Other
			// queries get an empty cursor with the requested columns.
			Host.RegisterContentProvider ("com.android.contacts", (uri, projection, selection, args, sort) => {
				var cursor = new Android.Database.MatrixCursor (projection);
				if (!uri.ToString ().EndsWith ("/data"))
					cursor.AddRow (new object [] { 7L, "Bea Rider" });
				else if (selection != null && selection.Contains ("phone_v2"))
					cursor.AddRow (new object [] { 11L, "07700900456", 2L, null });
				return cursor;
			});
			phone.Run ("tap Forms and controls");
			phone.Run ("tap Travelling with");
			var pick = LastExternal ();
			Assert.Equal (Android.Content.Intent.ActionPick, pick.Intent.Action);
			// The picked contact URI ends in 7, the ID of the fake's contact row.
			pick.Reply (Result.Ok, new Android.Content.Intent ().SetData (Android.Net.Uri.Parse ("content://com.android.contacts/contacts/7")));
			string screen = phone.Run ("screen");
			Assert.Contains ("\"07700900456\"", screen);
			screen = phone.Run ("tap 07700900456");
			Assert.Contains ("text \"Forms and controls\"", screen);
			Assert.Contains ("07700900456", screen);
			phone.Run ("tap Photo for your pass");
			var shot = LastExternal ();
			Assert.Equal (Android.Provider.MediaStore.ActionImageCapture, shot.Intent.Action);
			var photo = new Android.Content.Intent ();
			// A 1280x960 photo shows on screen as 640x480, half each side.
			photo.PutExtra ("data", Android.Graphics.Bitmap.CreateBitmap (1280, 960, Android.Graphics.Bitmap.Config.Argb8888));
			shot.Reply (Result.Ok, photo);
			screen = phone.Run ("screen");
			Assert.Contains ("bitmap 640x480", screen);
			phone.Run ("type Your name Ann");
			screen = phone.Run ("tap Send");
			Assert.Contains ("\"Travelling with\"", screen);
			Assert.Contains ("07700900456", screen);
			Assert.Contains ("\"Photo for your pass\"\n              text #txtViewValueString \"photo received (", screen);
		}

		[Fact]
		public void ButtonSubmitOpensTheResultPageWithoutLeavingTheSlowMessage ()
		{
			app.AtRoot ();
			phone.Run ("tap Forms and controls");
			// A refusal re-enables the disabled button when its page shows again.
			Assert.Contains ("-- dialog: Sorry | Please fill in: Your name", phone.Run ("tap Send"));
			phone.Run ("dialog OK");
			// Leaving for Tickets and coming back is what makes the form page show again here.
			phone.Run ("menu Tickets");
			phone.Run ("back");
			phone.Run ("type Your name Ann");
			string screen = phone.Run ("tap Send");
			Assert.Contains ("text \"Thank you\"", screen);
			// Waiting 3.5 seconds past the reply checks that no slow-request message appears
			// afterwards.
			screen = phone.Run ("wait 3500");
			Assert.DoesNotContain ("Still sending", screen);
			screen = phone.Run ("tap Back to home");
			Assert.Contains ("text \"Galnora Travel\"", screen);
			Assert.DoesNotContain ("Still sending", screen);
			// A slow reply shows the slow-request message; its ReEnableControl lets the disabled button send again.
			Host.RunOnUi (() => ((CoreApplication) Application.Context).SecureWalletItemRepository.AddWalletItem ("Test travelcard", "Travelcard", "{\"desc\":\"Test travelcard\",\"type\":\"Travelcard\",\"value\":\"0087654321\"}"));
			phone.Run ("tap Travelcards and extras");
			phone.Run ("tap Test travelcard");
			// The second pass proves the button sends again after the first slow reply.
			for (int i = 0; i < 2; i++) {
				screen = phone.Run ("tap Check my travelcard balance");
				Assert.Contains ("Still asking the card office, please wait", screen);
				screen = phone.Run ("wait 3000");
				Assert.Contains ("\"Your balance is £0.80.\"", screen);
				phone.Run ("tap Done");
			}
			// A reply that is a link opens its page.
			phone.Run ("type Station name russell");
			screen = phone.Run ("tap Find the station");
			Assert.Contains ("text \"Russell Square\"", screen);
			screen = phone.Run ("back");
			Assert.Contains ("\"Last station you looked for: russell\"", screen);
			app.AtRoot ();
			// Re-enabled by ClientAction.Controls.ReEnableControl, the button still sends once and stops its slow message.
			phone.Run ("tap Forms and controls");
			phone.Run ("type Your name Bob");
			phone.Run ("tap Send");
			// Marks the submit control "form_submit" as one the app re-enables by client action,
			// before backing out to the form.
			Host.RunOnUi (() => ((CoreApplication) Application.Context).ControlsToReEnableByClientAction.Add ("form_submit"));
			phone.Run ("back");
			phone.Run ("type Your name Ann");
			phone.Run ("tap Send");
			phone.Run ("back");
			screen = phone.Run ("wait 3500");
			Assert.DoesNotContain ("Still sending", screen);
			// Disabled again, a tap neither sends nor shows the slow message.
			phone.Run ("tap Send");
			Assert.DoesNotContain ("Still sending", phone.Run ("wait 3500"));
		}

		[Fact]
		public void SimpleRequestDialogSendsItsTextBoxThroughItsLink ()
		{
			app.AtRoot ();
			phone.Run ("tap Help and offers");
			string screen = phone.Run ("tap Redeem a promo code");
			Assert.Contains ("-- dialog: Redeem a promo code | Enter the code from your leaflet.", screen);
			// The dialog opens without a loading screen, and cancelling it leaves none either.
			Assert.DoesNotContain ("Loading content", screen);
			screen = phone.Run ("dialog Cancel");
			Assert.DoesNotContain ("-- dialog:", screen);
			Assert.DoesNotContain ("Loading content", screen);
			phone.Run ("tap Redeem a promo code");
			phone.Run ("type Promo code NOPE99");
			// An unknown code gives an information dialog, and OK returns to the help page.
			Assert.Contains ("-- dialog: Information | This code is not valid.", phone.Run ("dialog Redeem"));
			Assert.Contains ("text \"Help and offers\"", phone.Run ("dialog OK"));
			phone.Run ("tap Redeem a promo code");
			phone.Run ("type Promo code DAYOUT");
			screen = phone.Run ("dialog Redeem");
			Assert.Contains ("\"Code accepted\"", screen);
			// A known code is accepted and named in the reply.
			Assert.Contains ("Code DAYOUT gave you a", screen);
		}

		[Fact]
		public void AutocompleteSearchPostsTheTextAndRefreshesTheList ()
		{
			app.AtRoot ();
			phone.Run ("tap Cycle hire");
			string screen = phone.Run ("menu search");
			Assert.Contains ("field (hint \"Search stations\")", screen);
			Assert.Contains ("\"Euston Square\"", screen);
			phone.Run ("type Search stations russell");
			// The 2 second wait gives the typed text time to be posted and the list time to
			// refresh.
			screen = phone.Run ("wait 2000");
			Assert.Contains ("\"Russell Square\"", screen);
			Assert.DoesNotContain ("\"Euston Square\"", screen);
		}

		[Fact]
		public void PaymentCardPickerSendsTheScannedCardAndPayPalComesBackUnpaid ()
		{
			app.AtRoot ();
			phone.Run ("tap Forms and controls");
			phone.Run ("card 4111111111111111 01/20");
			string screen = phone.Run ("tap Add new");
			// An expiry of 01/20 is past, so adding the card is refused.
			Assert.Contains ("-- dialog: Sorry | This card has expired.", screen);
			phone.Run ("dialog OK");
			AtRootWithEmptyBasket ();
			phone.Run ("tap Buy tickets");
			phone.Run ("tap Day rider");
			phone.Run ("tap btnAddToBucket");
			screen = phone.Run ("tap btnComplete");
			Assert.Contains ("\"Pay with PayPal\"", screen);
			screen = phone.Run ("tap Pay with PayPal");
			Assert.Contains ("text \"Checkout\"", screen);
			// One Day rider costs £6.00. Backing out of PayPal unpaid leaves it in the basket,
			// which PayForTheBasket then pays.
			Assert.Contains ("\"Total to pay: £6.00\"", screen);
			phone.Run ("back");
			PayForTheBasket ();
		}

		[Fact]
		public void BarcodePickerScansACodeAndOpensItsPage ()
		{
			app.AtRoot ();
			phone.Run ("tap Scan a code");
			string screen = phone.Run ("tap Scan a code");
			Assert.StartsWith ("== BarcodeScanActivity", screen);
			// The scanned text is a link into the app, so the scan opens the Information page.
			screen = phone.Run ("scan galnora://node/info");
			Assert.Contains ("text \"Information\"", screen);
			Assert.Contains ("\"OPENING HOURS\"", screen);
		}

		[Fact]
		public void OrderableOptionIsPricedIntoTheBasket ()
		{
			AtRootWithEmptyBasket ();
			phone.Run ("tap Buy tickets");
			string screen = phone.Run ("tap Single journey");
			// Before a zone is chosen, the option shows with no value and the add button counts
			// one item.
			Assert.Contains ("\"Zones -  (only one option)\"", screen);
			Assert.Contains ("button #btnAddToBucket \"Add 1 to basket\"", screen);
			phone.Run ("tap Zones 1-3");
			screen = phone.Run ("tap btnAddToBucket");
			Assert.Contains ("toast: Your item has been added to your basket.", screen);
			// Choosing Zones 1-3 prices the single at £4.00 instead of the Zone 1 price of £2.50.
			Assert.Contains ("\"£4.00\"", screen);
			PayForTheBasket ();
		}

		[Fact]
		public void ServerFilledBasketHoldsTheBundleOnce ()
		{
			AtRootWithEmptyBasket ();
			phone.Run ("tap Buy tickets");
			string screen = phone.Run ("tap Add a family bundle");
			// The server fills the basket once: 2 × £6.00 + £2.50 = £14.50 for three items.
			Assert.Contains ("\"We added 3 items to your basket: Day rider, Day rider, Single journey.\"", screen);
			screen = phone.Run ("tap Back to the shop");
			Assert.Contains ("\"3 item(s)\"", screen);
			Assert.Contains ("\"£14.50\"", screen);
			// An image and a node cell under an orderable add it too.
			app.AtRoot ();
			phone.Run ("tap Travelcards and extras");
			phone.Run ("tap Bus route single");
			screen = phone.Run ("tap imgView");
			Assert.Contains ("\"4 item(s)\"", screen);
			screen = phone.Run ("tap Add a route single to the basket");
			Assert.Contains ("\"5 item(s)\"", screen);
			// The two route items add £3.60, taking five items from £14.50 to £18.10.
			Assert.Contains ("\"£18.10\"", screen);
			PayForTheBasket ();
		}

		[Fact]
		public void CheckoutRemovesAnItemAndPaysForTheRest ()
		{
			AtRootWithEmptyBasket ();
			phone.Run ("tap Buy tickets");
			phone.Run ("tap Single journey");
			phone.Run ("tap btnAddToBucket");
			phone.Run ("back");
			phone.Run ("tap Day rider");
			phone.Run ("tap btnAddToBucket");
			string screen = phone.Run ("tap btnComplete");
			// £2.50 for the single and £6.00 for the Day rider make £8.50; removing the single
			// through its right icon leaves £6.00.
			Assert.Contains ("\"Total to pay: £8.50\"", screen);
			Assert.Contains ("#node__subtitle_1 \"Zone 1, £2.50\"", screen);
			screen = phone.Run ("tap node__icon_right");
			Assert.Contains ("Remove this item from your basket?", screen);
			screen = phone.Run ("dialog OK");
			Assert.Contains ("\"Total to pay: £6.00\"", screen);
			screen = phone.Run ("tap Pay £6.00");
			Assert.Contains ("-- dialog: Are you sure? | Pay for your basket now?", screen);
			screen = phone.Run ("dialog OK");
			Assert.Contains ("\"You paid £6.00 with your account. Your ticket is in My tickets.\"", screen);
		}

		[Fact]
		public void DisabledBasketShowsWhyInsteadOfCheckingOut ()
		{
			AtRootWithEmptyBasket ();
			var core = (CoreApplication) Application.Context;
			// The finally resets the backend user's spending limit and the app's disabled-basket
			// message, or every later basket job would stay blocked.
			try {
				// A spending limit already reached: the reply carries ClientConfig.DisableBucketActions.
				phone.Run ("tap Travelcards and extras");
				// A limit of 0 is reached at once, so the reply disables the basket.
				phone.Run ("type Daily spending limit in pounds (empty for none) 0");
				string screen = phone.Run ("tap Set my spending limit");
				Assert.Contains ("-- dialog: Information | Your daily spending limit is £0.00.", screen);
				phone.Run ("dialog OK");
				phone.Run ("back");
				screen = phone.Run ("tap Buy tickets");
				Assert.Contains ("text #bucketDisabledTextView", screen);
				screen = phone.Run ("tap bucketDisabledBtn");
				Assert.Contains ("-- dialog: Information | You have reached your daily spending limit of £0.00.", screen);
				phone.Run ("dialog OK");
				phone.Run ("tap Day rider");
				screen = phone.Run ("tap btnAddToBucket");
				// With the basket disabled, adding a Day rider gives no added toast.
				Assert.DoesNotContain ("added to your basket", screen);
			} finally {
				phone.Backend.FindUser ("u1001").SpendLimit = null;
				core.DisableBucketSubmission = string.Empty;
			}
		}

		[Fact]
		public void ErrorSimpleResponseAndShareableNodesShowAsDialogsOrAChooser ()
		{
			app.AtRoot ();
			phone.Run ("tap Information");
			string screen = phone.Run ("tap Old timetable (withdrawn)");
			// A withdrawn page answers with an error that the app shows as a dialog, with its ID.
			Assert.Contains ("-- dialog: Sorry | Please reinstall the app. Err ID: withdrawn_timetable: Sorry, this page is not available.", screen);
			app.AtRoot ();
			phone.Run ("tap Account and session");
			screen = phone.Run ("tap Remind me in a minute");
			Assert.Contains ("-- dialog: Information | We will remind you at", screen);
			phone.Run ("dialog OK");
			phone.Run ("tap Cancel my reminder");
			phone.Run ("dialog OK");
			app.AtRoot ();
			// The intent count is taken first, so each share, from the menu and from the help
			// node, can be checked to add exactly one chooser intent.
			int before;
			lock (Host.ExternalIntents)
				before = Host.ExternalIntents.Count;
			phone.Run ("menu Share");
			lock (Host.ExternalIntents) {
				Assert.Equal (before + 1, Host.ExternalIntents.Count);
				Assert.Equal (Android.Content.Intent.ActionChooser, Host.ExternalIntents.Last ().Intent.Action);
			}
			phone.Run ("tap Help and offers");
			screen = phone.Run ("tap Check my account");
			Assert.Contains ("-- dialog: Information | You are logged in as Test User", screen);
			phone.Run ("dialog OK");
			phone.Run ("tap Share this help page");
			lock (Host.ExternalIntents) {
				Assert.Equal (before + 2, Host.ExternalIntents.Count);
				Assert.Equal (Android.Content.Intent.ActionChooser, Host.ExternalIntents.Last ().Intent.Action);
			}
		}

		[Fact]
		public void ServerRepliesCarryToastsAlertsAndBasketActions ()
		{
			app.AtRoot ();
			phone.Run ("tap Account and session");
			string screen = phone.Run ("tap Send me a message");
			Assert.Contains ("-- dialog: Information | Message sent.", screen);
			Assert.Contains ("toast: Hello from Galnora Travel", screen);
			phone.Run ("dialog OK");
			// Setting the reminder must schedule one more alarm than before.
			int alarms = Host.Alarms.Count;
			phone.Run ("tap Remind me in a minute");
			phone.Run ("dialog OK");
			Assert.Equal (alarms + 1, Host.Alarms.Count);
			screen = phone.Run ("tap Cancel my reminder");
			Assert.Contains ("Your reminder has been cancelled.", screen);
			phone.Run ("dialog OK");
			phone.Run ("tap Server actions");
			phone.Run ("type Your postcode N1 9GU");
			phone.Run ("tap Find my zone");
			screen = phone.Run ("tap Done");
			// The server's reply fills the zone field with 1 for the typed postcode.
			Assert.Contains ("text \"Your fare zone\"\n            field \"1\"", screen);
			screen = phone.Run ("tap Count my tickets");
			Assert.Contains ("-- dialog: Information | You have ", screen);
			app.AtRoot ();
			phone.Run ("tap Help and offers");
			phone.Run ("tap Help topics");
			phone.Run ("tap Refunds");
			// "That answers my question" returns to Help and offers; "Close help" leaves only one
			// activity.
			screen = phone.Run ("tap That answers my question");
			Assert.Contains ("\"Help and offers\"", screen);
			phone.Run ("tap Help topics");
			phone.Run ("tap Refunds");
			phone.Run ("tap Close help");
			Assert.Single (Host.Activities);
		}
	}
}
