/*
 * End-to-end tests that drive the running app through the Phone shared by AppFixture. Each test
 * sends text commands such as tap, menu, dialog, link, scan and wait, then asserts on the text
 * dump of the screen that each command returns. In that dump an activity line starts with "==", a
 * dialog appears as "-- dialog: title | message" and toasts as "toast:". Every test begins with
 * app.AtRoot, because all tests in the collection share one app with its session, language and
 * node store. Host gives the app's side: the external intents sent, the open activities, unhandled
 * exceptions, and UI-thread access through RunOnUi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Launcher;
using StandIn;
using Xunit;

namespace Core.Tests
{
	[Collection ("app")]
	public class SessionJobTests
	{
		readonly AppFixture app;
		/// <summary>
		/// Taken once from the fixture; every test in the collection talks to the same phone.
		/// </summary>
		readonly Phone phone;

		public SessionJobTests (AppFixture app)
		{
			this.app = app;
			phone = app.Phone;
		}

		/// <summary>
		/// Locks the list itself, so the count is consistent with any code that locks the same list
		/// while adding to it. Tests compare the count before and after an action to prove exactly
		/// one external launch happened.
		/// </summary>
		static int ExternalCount ()
		{
			lock (Host.ExternalIntents)
				return Host.ExternalIntents.Count;
		}

		/// <summary>
		/// Returns the newest external launch's intent. Last throws on an empty list, so callers
		/// use it only after an action that sends an intent.
		/// </summary>
		static Android.Content.Intent LastExternal ()
		{
			lock (Host.ExternalIntents)
				return Host.ExternalIntents.Last ().Intent;
		}

		// The screen once the splash has handed on (it pings, checks in and reads the languages first).
		string AfterSplash (string screen)
		{
			// Polls up to 20 times at 500 ms each, about 10 s in all. It then returns whatever
			// screen is showing, whether or not the splash has handed on.
			for (int i = 0; i < 20 && screen.StartsWith ("== SplashActivity"); i++)
				screen = phone.Run ("wait 500");
			return screen;
		}

		[Fact]
		public void DeepLinksOpenHomeAndServerResolvedAppLinks ()
		{
			app.AtRoot ();
			// An app link always passes through the splash screen, so each link command is
			// followed by AfterSplash.
			string screen = AfterSplash (phone.Run ("link c3gne://home"));
			Assert.StartsWith ("== ABS_Browser_Activity", screen);
			Assert.Contains ("\"Galnora Travel\"", screen);
			Assert.Contains ("\"Buy tickets\"", screen);
			screen = AfterSplash (phone.Run ("link c3gne://shop"));
			Assert.Contains ("\"Choose a ticket, add it to your basket, then check out.\"", screen);
			Assert.Contains ("\"Single journey\"", screen);
			screen = AfterSplash (phone.Run ("link c3gne://home"));
			Assert.Contains ("\"Buy tickets\"", screen);
			// An unknown link path gives an Information dialog. Dismissing it with OK leaves the
			// home page showing.
			screen = AfterSplash (phone.Run ("link c3gne://nowhere/xyz"));
			Assert.Contains ("-- dialog: Information | We don't recognise this code.", screen);
			Assert.Contains ("\"Buy tickets\"", phone.Run ("dialog OK"));
		}

		[Fact]
		public void LoginScreenSignsUpANewUserAndSendsForgotPasswordToTheBrowser ()
		{
			app.AtRoot ();
			// Offline the choice is refused at once, with no progress dialog left on screen.
			phone.Run ("offline");
			phone.Run ("menu Select language");
			string screen = phone.Run ("dialog Français");
			// The phone goes back online before the assertions, so a failing assertion does not
			// leave the shared phone offline.
			phone.Run ("online");
			Assert.Contains ("toast: No network connection.", screen);
			Assert.DoesNotContain ("Switching language", screen);
			// In French the login screen reads the server's French strings.
			phone.Run ("menu Select language");
			phone.Run ("dialog Français");
			// The menu and dialog labels are now French, so logout and its confirmation are
			// matched by their French text.
			phone.Run ("menu Déconnexion");
			screen = phone.Run ("dialog Oui");
			Assert.Contains ("#buttonForgotPassword \"Mot de passe oublié\"", screen);
			Assert.Contains ("text \"Inscription\"", screen);
			// Logging in again and switching back to English returns the app to the state the
			// other tests assume.
			app.LogIn ();
			phone.Run ("menu Select language");
			phone.Run ("dialog English");
			phone.Run ("menu Logout");
			screen = phone.Run ("dialog Yes");
			Assert.StartsWith ("== ABS_Login_Activity", screen);
			int before = ExternalCount ();
			// Forgot password leaves the app and opens the browser. It is checked by the count of
			// external intents and by the data string of the last one.
			phone.Run ("tap buttonForgotPassword");
			Assert.Equal (before + 1, ExternalCount ());
			Assert.StartsWith ("https://password-reset.example/reset", LastExternal ().DataString);
			phone.Run ("tap Sign up");
			// Confirming the empty form raises a validation dialog about the phone number.
			screen = phone.Run ("tap buttonSignupConfirm");
			Assert.Contains ("A valid phone number", screen);
			phone.Run ("dialog OK");
			phone.Run ("type textSignupPhone 07700900777");
			phone.Run ("type textSignupPIN 4321");
			phone.Run ("type textSignupName Sam Signup");
			phone.Run ("type textSignupEmail sam@example.com");
			screen = phone.Run ("tap buttonSignupConfirm");
			Assert.StartsWith ("== ABS_Browser_Activity", screen);
			Assert.Contains ("toast: Welcome Sam Signup!", screen);
			// An address whose top-level domain is longer than four letters is valid too.
			phone.Run ("menu Logout");
			phone.Run ("dialog Yes");
			phone.Run ("tap Sign up");
			phone.Run ("type textSignupPhone 07700900778");
			phone.Run ("type textSignupPIN 4321");
			phone.Run ("type textSignupName Ann Signup");
			phone.Run ("type textSignupEmail ann@example.travel");
			Assert.Contains ("toast: Welcome Ann Signup!", phone.Run ("tap buttonSignupConfirm"));
			// back to the test user
			phone.Run ("menu Logout");
			phone.Run ("dialog Yes");
			app.AtRoot ();
		}

		[Fact]
		public void SocialLoginPostsTheTwitterAccountToTheServer ()
		{
			app.AtRoot ();
			phone.Run ("tap Account and session");
			// The account is supplied before each social-login tap; the second login at the auth
			// form needs it supplied again.
			Host.SupplySocialAccount ("galnora_rider", new Dictionary<string, string> {
				{ "user_id", "tw1001" }, { "oauth_token", "token-1" }, { "oauth_token_secret", "secret-1" }
			});
			string screen = phone.Run ("tap Link your Twitter account");
			Assert.Contains ("toast: You have been logged in", screen);
			// After the login, no SocialLoginActivity remains among the host's activities.
			Assert.DoesNotContain ("SocialLoginActivity", string.Join (",", Host.Activities.Select (a => a.GetType ().Name)));
			// The server-login page (as the splash opens it) signs in with Twitter too, then opens the root.
			var core = (CoreApplication) Host.Application;
			// Sets the server-launch login flags on the UI thread, as the splash would, before the
			// auth form is shown.
			Host.RunOnUi (() => { core.ServerLaunchLoginActivityTracker = new List<ICoreActivity> (); core.ServerLaunchLogin = true; });
			var form = new System.Threading.Tasks.TaskCompletionSource<IEnumerable<INode>> ();
			// Fetches the auth_form nodes and adds them to the store, so the browser can open
			// NodeID=auth_form. Result and Wait block until each step completes.
			NodeFactory.FetchWithQuery (Host.TopActivity, "auth_form", form.SetResult, form.SetException);
			core.NodeStore.Add (form.Task.Result, true).Wait ();
			phone.Run ("start ABS_Browser_Activity NodeID=auth_form");
			Host.SupplySocialAccount ("galnora_rider", new Dictionary<string, string> {
				{ "user_id", "tw1001" }, { "oauth_token", "token-1" }, { "oauth_token_secret", "secret-1" }
			});
			screen = phone.Run ("tap Log in with Twitter");
			Assert.Contains ("toast: You have been logged in", screen);
			Assert.Contains ("\"Buy tickets\"", screen);
		}

		[Fact]
		public void LogoutFromTheMenuReturnsToTheLoginScreen ()
		{
			app.AtRoot ();
			string screen = phone.Run ("menu");
			Assert.Contains ("[Logout]", screen);
			screen = phone.Run ("menu Logout");
			// Logout asks for confirmation first; only "dialog Yes" ends the session.
			Assert.Contains ("dialog: Logout | Do you want to log out?", screen);
			screen = phone.Run ("dialog Yes");
			Assert.StartsWith ("== ABS_Login_Activity", screen);
			Assert.Contains ("toast: You have been logged out.", screen);
			Assert.Contains ("#buttonLogin", screen);
			screen = app.AtRoot ();
			Assert.StartsWith ("== ABS_Browser_Activity", screen);
			phone.Run ("tap Account and session");
			// Sign out everywhere ends the session on the server. The app lands on the login
			// screen with a Sorry dialog that names the user.
			phone.Run ("tap Sign out everywhere");
			screen = phone.Run ("dialog OK");
			Assert.StartsWith ("== ABS_Login_Activity", screen);
			Assert.Contains ("-- dialog: Sorry | Your session was ended on every device, Test User.", screen);
			phone.Run ("back");
			Assert.StartsWith ("== ABS_Browser_Activity", app.AtRoot ());
		}

		[Fact]
		public void BackFromTheBackgroundChecksIn ()
		{
			app.AtRoot ();
			phone.Run ("wait 2500");
			phone.Run ("tap Buy tickets");
			app.AtRoot ();
			AfterSplash (phone.Run ("link c3gne://home"));
			phone.Run ("wait 2500");
			// Coming back through a link while the app is in front leaves WasInBackground false.
			Assert.False (((CoreApplication) Host.Application).WasInBackground);
			app.AtRoot ();
			Host.PressHome ();
			// PressHome sends the app to the background, and the wait lets it stay there before
			// Reopen brings it back.
			phone.Run ("wait 2500");
			// the app writes each request's address to the console
			var console = Console.Out;
			var requests = new System.IO.StringWriter ();
			// A synchronized writer guards the capture against concurrent writes. The finally
			// block restores the console even if Reopen or the screen read throws.
			Console.SetOut (System.IO.TextWriter.Synchronized (requests));
			string screen;
			try {
				Host.Reopen ();
				screen = phone.Run ("screen");
			} finally {
				Console.SetOut (console);
			}
			// Returning from the background must send a CheckIn request.
			Assert.Contains ("Galnora/ClientSupport/CheckIn", requests.ToString ());
			Assert.StartsWith ("== ABS_Browser_Activity", screen);
			Assert.Contains ("\"Buy tickets\"", screen);
		}

		[Fact]
		public void NavigationKindsLinkAliasWebBackAndHome ()
		{
			app.AtRoot ();
			string screen = phone.Run ("tap Information");
			Assert.Contains ("\"Information\"", screen);
			int before = ExternalCount ();
			phone.Run ("tap Our website");
			// Our website is a web link, so it goes out as an external intent carrying the site's
			// address.
			Assert.Equal ("https://galnora.example/", LastExternal ().DataString);
			Assert.Equal (before + 1, ExternalCount ());
			screen = phone.Run ("tap Old timetable (withdrawn)");
			// A withdrawn entry opens nothing and shows an error dialog that carries its ID.
			Assert.Contains ("dialog: Sorry | Please reinstall the app. Err ID: withdrawn_timetable", screen);
			phone.Run ("dialog OK");
			phone.Run ("back");
			app.AtRoot ();
			screen = phone.Run ("tap Help and offers");
			Assert.Contains ("\"Go back\"", screen);
			screen = phone.Run ("tap Go back");
			Assert.Contains ("\"Galnora Travel\"", screen);
			// Exactly one activity remains, so Go back returned to the home page instead of
			// stacking a new one. Back to the start is checked the same way.
			Assert.Single (Host.Activities);
			phone.Run ("tap Help and offers");
			screen = phone.Run ("tap Back to the start");
			Assert.Contains ("\"Galnora Travel\"", screen);
			Assert.Single (Host.Activities);
		}

		[Fact]
		public void ScrollingToTheEndPagesInTheNextNodesAndTheAliasOpensItsPage ()
		{
			app.AtRoot ();
			phone.Run ("tap Buy tickets");
			string screen = phone.Run ("back");
			// IndexOf gives -1 for whichever active-ticket text is absent, so Max picks the one
			// shown. For example, Max (-1, 120) is 120. InRange from 0 then proves the text was
			// found and that it lies above the TRAVEL heading.
			int cell = Math.Max (screen.IndexOf ("\"Active until "), screen.IndexOf ("\"You have no active tickets.\""));
			Assert.InRange (cell, 0, screen.IndexOf ("\"TRAVEL\""));
			screen = phone.Run ("tap Information");
			// The row container must come after Contact us and before Quick links in the dump.
			Assert.InRange (screen.IndexOf ("#browser_row_container_linearlayout"), screen.IndexOf ("\"Contact us\""), screen.IndexOf ("\"Quick links\""));
			Assert.DoesNotContain ("\"Fares (shortcut)\"", screen);
			var scroll = (Android.Widget.ScrollView) Host.RunOnUi (() => Host.FindByIdName (Host.TopActivity.Window.DecorView, "scrollView"));
			// The large offset scrolls to the bottom of the page. The view is found and scrolled
			// on the UI thread through RunOnUi. Reaching the end pages in the next nodes, among
			// them the shortcut that was not shown before.
			Host.RunOnUi (() => scroll.ScrollTo (0, 100000));
			screen = phone.Run ("screen");
			Assert.Contains ("\"Fares (shortcut)\"", screen);
			// The shortcut is an alias: tapping it opens the Timetable tab page.
			screen = phone.Run ("tap Fares (shortcut)");
			Assert.Contains ("#textview_custom_tab \"Timetable\"", screen);
			app.AtRoot ();
			screen = phone.Run ("tap Information");
			// Phone appears only after Contact us is opened, so that page's content is not shown
			// inline on Information.
			Assert.DoesNotContain ("\"Phone\"", screen);
			screen = phone.Run ("tap Contact us");
			Assert.Contains ("\"Phone\"", screen);
			app.AtRoot ();
			screen = phone.Run ("tap Help and offers");
			// The exact text, indentation included, checks that the footer label sits in
			// layoutNoWidthContent directly under layoutFooter.
			Assert.Contains ("#layoutFooter\n          LinearLayout #layoutNoWidthContent\n            text #txtBrowserLabel \"Call us on 0300 000 0000, 8am to 8pm.\"", screen);
		}

		[Fact]
		public void DrawerOpensFromTheUpButtonAndTabsShowTheirPages ()
		{
			app.AtRoot ();
			// "menu up" presses the up button, which opens the drawer; the second press closes it
			// again.
			string screen = phone.Run ("menu up");
			Assert.Contains ("#drawer_linear", screen);
			Assert.Contains ("\"Active ticket\"", screen);
			Assert.Contains ("\"About us\"", screen);
			phone.Run ("menu up");
			screen = phone.Run ("tap Timetable and fares");
			Assert.Contains ("#textview_custom_tab \"Timetable\"", screen);
			Assert.Contains ("#textview_custom_tab \"Fares\"", screen);
			Assert.Contains ("\"First bus\"", screen);
			Assert.Contains ("\"£2.50\"", screen);
			// The exact nesting checks that First bus and its time share one RelativeLayout row,
			// with Last bus in the next row.
			Assert.Contains ("#layoutRow\n                RelativeLayout\n                  text \"First bus\"\n                  text \"05:30\"\n                RelativeLayout\n                  text \"Last bus\"", screen);
			phone.Run ("tap Fares");
			screen = phone.Run ("tap Buy tickets");
			Assert.Contains ("\"Single journey\"", screen);
			app.AtRoot ();
			phone.Run ("tap Information");
			app.AtRoot ();
			phone.Run ("tap Account and session");
			screen = phone.Run ("tap Use the simple home page");
			Assert.Contains ("\"Galnora Travel (simple) for Test User\"", screen);
			// Unhandled exceptions are counted before the switch back. Any crash while switching
			// pages or opening the drawer then fails the equality check.
			int errors = Host.UnhandledExceptions.Count;
			phone.Run ("tap Back to the full home page");
			screen = phone.Run ("menu up");
			Assert.Equal (errors, Host.UnhandledExceptions.Count);
			Assert.Contains ("\"About us\"", screen);
			Assert.DoesNotContain ("\"Take the tour\"", screen);
			phone.Run ("menu up");
			screen = phone.Run ("tap My tickets");
			Assert.DoesNotContain ("\"Expired (0)\"", screen);
		}

		[Fact]
		public void PullToRefreshAndMenuRefreshFetchThePageAgain ()
		{
			app.AtRoot ();
			phone.Run ("tap Account and session");
			var before = Server.ServerHost.LastRequestEnd;
			// PullToRefresh reports whether a pull was made. A later LastRequestEnd shows the page
			// was fetched from the server again.
			Assert.True (Host.PullToRefresh (Host.TopActivity.Window.DecorView));
			string screen = phone.Run ("screen");
			Assert.True (Server.ServerHost.LastRequestEnd > before);
			Assert.Contains ("\"Log out\"", screen);
			Assert.DoesNotContain ("-- dialog", screen);
			app.AtRoot ();
			phone.Run ("tap Help and offers");
			screen = phone.Run ("tap Live departures");
			Assert.Contains ("\"Bus 10 to the station: next in", screen);
			// Each timed UI refresh works its clock line out afresh.
			string shown = screen.Split ('\n').First (l => l.Contains ("\"Board shown at "));
			// Six seconds on, the first clock line must no longer be on screen.
			Assert.DoesNotContain (shown, phone.Run ("wait 6000"));
			before = Server.ServerHost.LastRequestEnd;
			phone.Run ("wait 16000");
			// After a further 16 s, the live page has been fetched from the server again.
			Assert.True (Server.ServerHost.LastRequestEnd > before);
			// Its 10 s time to live would have every later page redrawn by the periodic refresh.
			((CoreApplication) Host.Application).NodeStore.Remove ("help_departures");
			app.AtRoot ();
			before = Server.ServerHost.LastRequestEnd;
			phone.Run ("menu");
			screen = phone.Run ("menu Refresh");
			Assert.True (Server.ServerHost.LastRequestEnd > before);
			Assert.Contains ("\"Buy tickets\"", screen);
			Assert.DoesNotContain ("-- dialog", screen);
			// Scrolled down the page can't be pulled; back at the top it can.
			phone.Run ("tap Information");
			var decor = Host.TopActivity.Window.DecorView;
			var scroll = (Android.Widget.ScrollView) Host.RunOnUi (() => Host.FindByIdName (decor, "scrollView"));
			var swipe = Host.RunOnUi (() => Host.FindByIdName (decor, "swipe_container"));
			Host.RunOnUi (() => scroll.ScrollTo (0, 100000));
			Assert.False (swipe.Enabled);
			Host.RunOnUi (() => scroll.ScrollTo (0, 0));
			Assert.True (swipe.Enabled);
			// The periodic refresh redraws an expired page from the server, without the cells it no longer has.
			app.AtRoot ();
			var store = ((CoreApplication) Host.Application).NodeStore;
			// Adds a local child to the shop node that the server's reply lacks. It shows until
			// the page is rebuilt from the server.
			store.Add (NodeFactory.FromJson ("{\"ID\":\"stale_cell\",\"Type\":\"Node\",\"Name\":\"Stale cell\",\"ParentID\":\"shop\"}"));
			Assert.Contains ("\"Stale cell\"", phone.Run ("tap Buy tickets"));
			// Putting shop's cache expiry in the past lets the periodic refresh during the 6 s
			// wait fetch and redraw it.
			store.ForceExpiry ("shop");
			screen = phone.Run ("wait 6000");
			Assert.DoesNotContain ("\"Stale cell\"", screen);
			Assert.Contains ("\"Single journey\"", screen);
			// One pinned intro and one basket bar, however often the list is rebuilt.
			Assert.Equal (2, screen.Split ("\"Choose a ticket").Length);
			Assert.Equal (2, screen.Split ("#layoutBasketHolder").Length);
			Assert.Contains ("\"Buy tickets\"", app.AtRoot ());
		}

		[Fact]
		public void MenusShareTheRootOpenConfigItemsAndTheDeveloperMenu ()
		{
			app.AtRoot ();
			int before = ExternalCount ();
			// Share sends a chooser intent rather than opening a dialog.
			string screen = phone.Run ("menu Share");
			Assert.Equal (before + 1, ExternalCount ());
			Assert.Equal (Android.Content.Intent.ActionChooser, LastExternal ().Action);
			Assert.DoesNotContain ("-- dialog", screen);
			screen = phone.Run ("menu Help");
			Assert.Contains ("\"Help and offers\"", screen);
			Assert.Contains ("\"Call us\"", screen);
			app.AtRoot ();
			screen = phone.Run ("menu My account");
			Assert.Contains ("\"My account\"", screen);
			app.AtRoot ();
			screen = phone.Run ("menu Tickets");
			Assert.Contains ("== TicketWalletActivity", screen);
			app.AtRoot ();
			phone.Run ("tap Account and session");
			screen = phone.Run ("menu Development");
			Assert.Contains ("item \"1. Row based Fragments\"", screen);
			// "dialog 0" picks the first item of the development list, the row-based fragments
			// view.
			screen = phone.Run ("dialog 0");
			Assert.StartsWith ("== ActivityRowFragments", screen);
			screen = phone.Run ("tap Send me a message");
			Assert.Contains ("toast: Hello from Galnora Travel", screen);
			// Diagnostics: the app's files go to the mail app without being left in shared storage.
			app.AtRoot ();
			phone.Run ("menu Development");
			phone.Run ("dialog 3");
			// Diagnostics go out through a chooser intent as well.
			Assert.Equal (Android.Content.Intent.ActionChooser, LastExternal ().Action);
			Assert.False (System.IO.File.Exists (System.IO.Path.Combine (Host.ExternalStoragePath, "NodeStore.json")));
			// The developer menu on the checkout page: a basket row's delete removes it.
			Host.RunOnUi (() => ((CoreApplication) Android.App.Application.Context).Buckets.Clear ());
			app.AtRoot ();
			phone.Run ("tap Buy tickets");
			phone.Run ("tap Single journey");
			phone.Run ("tap btnAddToBucket");
			phone.Run ("back");
			phone.Run ("tap Day rider");
			phone.Run ("tap btnAddToBucket");
			phone.Run ("tap btnComplete");
			phone.Run ("menu Development");
			phone.Run ("dialog 0");
			// Finds the first visible delete icon by its drawable resource and taps it on the UI
			// thread. The assertions expect that icon to be in the Single journey row, the first
			// one added.
			Host.RunOnUi (() => Host.Tap (Host.VisibleViews (Host.TopActivity.Window.DecorView).OfType<Android.Widget.ImageView> ().First (v => v.ImageResourceId == Resource.Drawable.icon_BucketDelete)));
			screen = phone.Run ("dialog OK");
			Assert.DoesNotContain ("\"Single journey\"", screen);
			Assert.Contains ("\"Day rider\"", screen);
			Host.RunOnUi (() => ((CoreApplication) Android.App.Application.Context).Buckets.Clear ());
		}

		[Fact]
		public void ScanACodeOpensTheScannerAndItsResultPage ()
		{
			app.AtRoot ();
			phone.Run ("tap Scan a code");
			// The first tap opens the Scan a code page; the second taps its own scanner button.
			string screen = phone.Run ("tap Scan a code");
			Assert.StartsWith ("== BarcodeScanActivity", screen);
			screen = phone.Run ("scan STATION-KGX");
			Assert.Contains ("\"King's Cross\"", screen);
			Assert.Contains ("\"12 bikes available\"", screen);
			phone.Run ("back");
			phone.Run ("tap Scan a code");
			screen = phone.Run ("scan NOPE-123");
			// An unknown code from this scanner gives a Sorry dialog, where the menu's scanner
			// below gives an Information one.
			Assert.Contains ("-- dialog: Sorry | We don't recognise this code.", screen);
			phone.Run ("dialog OK");
			// The menu's scanner sends the code as an app link, whose reply opens as a page: a message.
			phone.Run ("menu Scan barcode");
			Assert.Contains ("-- dialog: Information | We don't recognise this code.", phone.Run ("scan NOPE-123"));
			phone.Run ("dialog OK");
		}

		[Fact]
		public void HostStartedNodeViewsShowTheNodesChildren ()
		{
			app.AtRoot ();
			// The host starts each view activity directly with a NodeID extra, not by navigating
			// to it.
			string screen = phone.Run ("start ActivityFragmentView NodeID=brand_root");
			Assert.StartsWith ("== ActivityFragmentView", screen);
			Assert.Contains ("#title \"Travel with Galnora\"", screen);
			app.AtRoot ();
			screen = phone.Run ("start ActivityNodeView NodeID=brand_root");
			Assert.StartsWith ("== ActivityNodeView", screen);
			Assert.Contains ("#cellText \"Travel with Galnora\"", screen);
			app.AtRoot ();
			screen = phone.Run ("start ActivityFragment_DynamicLayout NodeID=brand_root");
			Assert.StartsWith ("== ActivityFragment_DynamicLayout", screen);
			// The dynamic layout toasts how many nodes it drew: 45 for brand_root.
			Assert.Contains ("toast: 45 nodes rendered", screen);
			app.AtRoot ();
			phone.Run ("tap Account and session");
			phone.Run ("start ActivityFragment_DynamicLayout NodeID=session");
			// Started on session, the dynamic layout's rows still navigate: My account details
			// opens My account.
			screen = phone.Run ("tap My account details");
			Assert.Contains ("\"My account\"", screen);
			app.AtRoot ();
			phone.Run ("tap Timetable and fares");
			screen = phone.Run ("start ActivityRowFragments NodeID=tab_fares");
			Assert.Contains ("text \"Single\"", screen);
			Assert.Contains ("text \"Buy tickets\"", screen);
		}

		[Fact]
		public void WebPageRunsItsRulesAndItsInternalLinkOpensTheShop ()
		{
			app.AtRoot ();
			phone.Run ("tap Information");
			string screen = phone.Run ("tap About us (in the app)");
			Assert.StartsWith ("== WebViewActivity", screen);
			Assert.Contains ("/web/about.html", screen);
			// ExecutedScripts records the JavaScript the page ran. The title script shows the
			// page's rules were applied.
			var web = (Android.Webkit.WebView) Host.RunOnUi (() => Host.FindByIdName (Host.TopActivity.Window.DecorView, "webview_activity_webview"));
			Assert.Contains ("document.title = 'About Galnora';", web.ExecutedScripts);
			Host.RunOnUi (() => web.NavigateFromPage ("internal://part/content.shop"));
			screen = phone.Run ("screen");
			Assert.Contains ("\"Single journey\"", screen);
		}
	}
}
