/*
 * End-to-end tests of the ticket wallet and voucher pages. The tests drive the shared Phone and
 * check both the screen dump and the backend's ticket records. Link opens an app link and waits
 * out the splash. NewTicket has the backend grant a ticket from a template, then opens the wallet
 * once so the app holds it before the test opens it by ID. Activation is checked through the
 * backend's Activated field as well as on screen. Expiry cases are set up by changing the app's
 * node store, its last-displayed table or the backend user directly.
 */
using System;
using System.Linq;
using Launcher;
using StandIn;
using Xunit;

namespace Core.Tests
{
	// The ticket wallet, the voucher pages and the scripts behind them. Tests that change a ticket use one
	// the backend gives the test user first, so the user's own tickets stay as other tests expect them.
	[Collection ("app")]
	public class TicketJobTests
	{
		/// <summary>
		/// The backend user that tickets are given to and looked up under; it is the user the app
		/// is logged in as.
		/// </summary>
		const string TestUser = "u1001";

		readonly AppFixture app;
		readonly Phone phone;

		public TicketJobTests (AppFixture app)
		{
			this.app = app;
			phone = app.Phone;
		}

		// Opens a link; the splash screen it goes through may take a moment to hand on.
		string Link (string uri)
		{
			string screen = phone.Run ("link " + uri);
			// Polls up to 10 times at 1 s each before returning whatever screen is showing.
			for (int i = 0; i < 10 && screen.StartsWith ("== SplashActivity"); i++)
				screen = phone.Run ("wait 1000");
			return screen;
		}

		// A new ticket from the backend, downloaded by opening the wallet once.
		string NewTicket (string template)
		{
			string id = phone.Backend.GiveTicket (TestUser, template);
			app.AtRoot ();
			// Opening the wallet downloads the new ticket. AtRoot before and after leaves the test
			// on the home page.
			phone.Run ("tap My tickets");
			app.AtRoot ();
			return id;
		}

		[Fact]
		public void WalletTabsListTicketsByStatusAndResetDownloadsAndAutoActivatesThem ()
		{
			string id = phone.Backend.GiveTicket (TestUser, "event_auto");
			app.AtRoot ();
			phone.Run ("tap My tickets");
			// The tab label carries the expired count, so the label is built from
			// ListExpiredVouchers to match it exactly.
			string screen = phone.Run ("tap Expired (" + ((CoreApplication) Host.Application).ListExpiredVouchers.Count + ")");
			Assert.Contains ("text #textView_caption \"Expired ", screen);
			// Reset tickets drops the wallet's tickets and downloads them again. The event_auto
			// ticket given above is then activated automatically, which is checked on the backend.
			phone.Run ("menu Reset tickets");
			screen = phone.Run ("dialog OK");
			Assert.StartsWith ("== TicketWalletActivity", screen);
			Assert.DoesNotContain ("-- dialog:", screen);
			Assert.Contains ("\"Day rider\"", screen);
			Assert.Contains ("\"Expires in ", screen);
			// Downloaded again, a ticket that starts by itself is activated.
			Assert.Contains ("-- toast: Your Event day ticket ticket has been activated automatically.", screen);
			Assert.NotNull (phone.Backend.Tickets.Single (t => t.ID == id).Activated);
			// Reloaded (as the 30 s timer does), the lists keep their order.
			string order = string.Join ("|", System.Text.RegularExpressions.Regex.Matches (screen, "listItemName \"[^\"]*\"").Select (m => m.Value));
			phone.Run ("menu Reset tickets");
			screen = phone.Run ("dialog OK");
			Assert.Equal (order, string.Join ("|", System.Text.RegularExpressions.Regex.Matches (screen, "listItemName \"[^\"]*\"").Select (m => m.Value)));
		}

		[Fact]
		public void ActivatingABarcodeTicketAsksFirstThenShowsItsCode ()
		{
			string id = NewTicket ("single_barcode");
			string screen = Link ("c3gne://tickets/" + id);
			Assert.Contains ("button #btnActivateTicket \"Activate now\"", screen);
			Assert.DoesNotContain ("#imgVoucherCode", screen);
			screen = phone.Run ("tap btnActivateTicket");
			// Activating asks for confirmation first. The code image appears only after OK.
			Assert.Contains ("-- dialog: Are you sure? | If you activate this ticket now it will be valid until", screen);
			screen = phone.Run ("dialog OK");
			Assert.DoesNotContain ("#btnActivateTicket", screen);
			Assert.Contains ("image #imgVoucherCode bitmap", screen);
			Assert.NotNull (phone.Backend.Tickets.Single (t => t.ID == id).Activated);
			// A day rider while another is active: the similar-ticket check (ComparisonHash) refuses it.
			string day = NewTicket ("day_countdown");
			Link ("c3gne://tickets/" + day);
			screen = phone.Run ("tap btnActivateTicket");
			Assert.Contains ("-- dialog: Sorry | You already have a similar active ticket.", screen);
			phone.Run ("dialog OK");
			// Since activation was refused, the backend still shows this day rider as not
			// activated.
			Assert.Null (phone.Backend.Tickets.Single (t => t.ID == day).Activated);
		}

		[Fact]
		public void CountdownShowsTheTimeLeftOnAnActiveDayRider ()
		{
			app.AtRoot ();
			phone.Run ("tap My tickets");
			string screen = phone.Run ("tap Day rider");
			Assert.Contains ("\"Day rider\"", screen);
			Assert.Contains ("text #tvCountdownHoursLabel \"Hours\"", screen);
			Assert.Contains ("text #tvCountdownHours \"2", screen);
			Assert.Contains ("text #countdownInfo1 \"Activated on ", screen);
		}

		[Fact]
		public void TicketsExpireFromTheServerOrWhenTheClockIsTurnedBackAndMoveToThisPhone ()
		{
			string remote = NewTicket ("single_barcode");
			string tampered = NewTicket ("single_barcode");
			// Expired on the backend, the ticket is pulled in as expired when the wallet opens,
			// and its voucher is marked ForceExpired.
			phone.Backend.ExpireTicket (remote);
			string screen = phone.Run ("tap My tickets");
			Assert.Contains ("Expired due to Remote expiry\"", screen);
			var core = (CoreApplication) Host.Application;
			Assert.Contains (core.ListExpiredVouchers, v => v.ID == remote && v.ForceExpired);

			// The ticket was last shown "later" than now: the clock has been turned back.
			var shown = DateTime.UtcNow.AddHours (1);
			((Node.Voucher) core.NodeStore.NodeWithID (tampered)).LastDisplayed = shown;
			// Both the node's LastDisplayed and the app's TicketsLastDisplayed entry are set an
			// hour ahead, in the "u" universal sortable format.
			core.TicketsLastDisplayed [tampered] = shown.ToString ("u");
			screen = Link ("c3gne://tickets/" + tampered);
			Assert.Contains ("-- dialog: Sorry | This ticket cannot be shown because the device clock was changed.", screen);
			// The tampered ticket is shown as expired, with no activate button.
			Assert.Contains ("text #txtExpiredText \"EXPIRED\"", screen);
			Assert.DoesNotContain ("#btnActivateTicket", screen);
			phone.Run ("dialog OK");

			// The tickets are held on another phone: the wallet offers to move them here.
			app.AtRoot ();
			// Setting the user's ticket device on the backend to another phone makes the wallet
			// offer the unlock button.
			phone.Backend.FindUser (TestUser).TicketDevice = "another-phone";
			screen = Link ("c3gne://tickets");
			Assert.Contains ("button #button_action_ticket_unlock \"Move tickets to this device\"", screen);
			screen = phone.Run ("tap button_action_ticket_unlock");
			Assert.Contains ("-- dialog: Information | Your tickets have been moved to this device.", screen);
			Assert.DoesNotContain ("#button_action_ticket_unlock", screen);
			phone.Run ("dialog OK");
		}

		[Fact]
		public void LinksOpenATicketAndTheActiveTicket ()
		{
			app.AtRoot ();
			phone.Run ("tap My tickets");
			app.AtRoot ();
			var core = (CoreApplication) Host.Application;
			// Active means the expiry is still in the future. With exactly one active ticket the
			// link opens that ticket's page; otherwise it opens the wallet.
			var active = core.NodeStore.Tickets ().Cast<Node.Voucher> ().Where (v => v.Expiry > DateTime.UtcNow).ToList ();
			string screen = Link ("c3gne://activetickets");
			if (active.Count == 1) {
				Assert.StartsWith ("== ABS_Browser_Activity", screen);
				Assert.Contains ("\"" + active [0].Name + "\"", screen);
			} else {
				Assert.StartsWith ("== TicketWalletActivity", screen);
			}
			app.AtRoot ();
			var weekly = core.NodeStore.Tickets ().First (v => v.Name == "Weekly flash pass");
			// A link with a ticket ID opens that ticket's page in the browser activity.
			screen = Link ("c3gne://tickets/" + weekly.ID);
			Assert.StartsWith ("== ABS_Browser_Activity", screen);
			Assert.Contains ("\"Weekly flash pass\"", screen);
		}

		[Fact]
		public void ActivationScriptConfirmsActivatesAndRefreshesToTheFlashPass ()
		{
			string id = NewTicket ("week_flashpass");
			Link ("c3gne://tickets/" + id);
			string screen = phone.Run ("tap btnActivateTicket");
			Assert.Contains ("-- dialog: Are you sure?", screen);
			screen = phone.Run ("dialog OK");
			Assert.DoesNotContain ("toast: Error", screen);
			Assert.DoesNotContain ("#btnActivateTicket", screen);
			// Once activated, the flash pass shows the animated ticket image and the code
			// background instead of the button.
			Assert.Contains ("image #imgAnimatedBrowserTicket @drawable/anim_ticket_twotone_", screen);
			Assert.Contains ("LinearLayout #ticketCodeBackground", screen);
			Assert.NotNull (phone.Backend.Tickets.Single (t => t.ID == id).Activated);
		}

		[Fact]
		public void ContentScriptsUseStateTagsAndTheByteProcessorSignature ()
		{
			app.AtRoot ();
			string screen = phone.Run ("tap Information");
			Assert.Contains ("text #node__title \"Viewed ", screen);
			Assert.Contains (" time(s), contacts parent\"", screen);
			Assert.Contains ("text #node__title \"Ticket signature verified\"", screen);
			// A route ticket: byteProcessor over its data, then an activation script that scans, alerts, confirms,
			// sets and reads a tag, saves a node and toasts.
			string id = NewTicket ("route_scan");
			screen = Link ("c3gne://tickets/" + id);
			Assert.Contains ("text #node__title \"Ticket data ", screen);
			Assert.Contains (" signed, a wrong signature is refused\"", screen);
			// Backing out of the scanner without a code ends the script with a message, and the
			// ticket is not started.
			phone.Run ("tap btnActivateTicket");
			screen = phone.Run ("back");
			Assert.Contains ("No code was read, so your ticket has not started.", screen);
			phone.Run ("dialog Close");
			phone.Run ("tap btnActivateTicket");
			// Scanning 73 makes the script ask to confirm route 73. After OK it saves the route,
			// which the backend records on the ticket.
			screen = phone.Run ("scan 73");
			Assert.Contains ("Start your ticket on route 73?", screen);
			screen = phone.Run ("dialog OK");
			Assert.Contains ("toast: Your ticket is valid on route 73", screen);
			Assert.Contains ("\"Route: 73\"", screen);
			Assert.Equal ("73", phone.Backend.Tickets.Single (t => t.ID == id).Route);
		}
	}
}
