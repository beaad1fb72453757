/*
 * Runs end-to-end checks on one shared app, driving it by text commands to a Phone and asserting
 * on the screen text each command returns. Test parallelisation is turned off for the assembly, so
 * tests that share the app and the static Host run one after another. AppFixture starts the app
 * and logs in once. AppCollection gives that fixture to every class in the "app" collection. Each
 * test calls AtRoot first, so it starts from the root page however the previous test left the app.
 */
using System;
using System.IO;
using System.Linq;
using Launcher;
using StandIn;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace Core.Tests
{
	// One app per process (as on a phone): started once, with the login job run at the start so each
	// job below begins logged in, whatever order the tests run in.
	public sealed class AppFixture : IDisposable
	{
		public readonly Phone Phone = new Phone ();
		/// <summary>
		/// Filled once by the constructor, so the start test can check the login steps whatever
		/// order the tests run in.
		/// </summary>
		public readonly string StartScreen, EmptyFieldsScreen, WrongPinScreen, RootScreen;

		/// <summary>
		/// The steps run in this order: an empty login tap, then a wrong PIN, then the right one
		/// through LogIn. Each captured screen belongs to its own step.
		/// </summary>
		public AppFixture ()
		{
			StartScreen = Phone.Screen ();
			EmptyFieldsScreen = Phone.Run ("tap buttonLogin");
			Phone.Run ("type textLoginPhone 07700900123");
			Phone.Run ("type textLoginPIN 9999");
			WrongPinScreen = Phone.Run ("tap buttonLogin");
			RootScreen = LogIn ();
		}

		public string LogIn ()
		{
			Phone.Run ("type textLoginPhone 07700900123");
			Phone.Run ("type textLoginPIN 1234");
			return Phone.Run ("tap buttonLogin");
		}

		// Back to the root page, logging in again when the app asks for it.
		public string AtRoot ()
		{
			// Backs out until one activity is left; the login check below runs only after Settle,
			// on the activity that remains.
			while (Host.Activities.Count > 1)
				Phone.Run ("back");
			Phone.Settle ();
			if (Host.TopActivity?.GetType ().Name == "ABS_Login_Activity")
				LogIn ();
			return Phone.Run ("screen");
		}

		public void Dispose ()
		{
			Phone.Dispose ();
		}
	}

	/// <summary>
	/// Ties the name "app" to AppFixture, so xUnit builds one fixture for all classes in this
	/// collection.
	/// </summary>
	[CollectionDefinition ("app")]
	public class AppCollection : ICollectionFixture<AppFixture>
	{
	}

	[Collection ("app")]
	public class AppJobTests
	{
		readonly AppFixture app;
		readonly Phone phone;

		public AppJobTests (AppFixture app)
		{
			this.app = app;
			phone = app.Phone;
		}

		[Fact]
		public void StartOpensTheLoginScreenThatValidatesThenOpensTheRootPage ()
		{
			Assert.StartsWith ("== ABS_Login_Activity", app.StartScreen);
			Assert.Contains ("field #textLoginPhone", app.StartScreen);
			Assert.Contains ("toast: Please enter your phone number and password.", app.EmptyFieldsScreen);
			Assert.StartsWith ("== ABS_Login_Activity", app.WrongPinScreen);
			Assert.StartsWith ("== ABS_Browser_Activity", app.RootScreen);
			Assert.Contains ("\"Buy tickets\"", app.RootScreen);
			Assert.Contains ("#node__subtitle_1 \"Singles, day and weekly tickets\"", app.RootScreen);
		}

		// An unreadable activated-tickets file, which the app reads as it starts, is no reason to crash.
		[Fact]
		public void StartGetsPastAnUnreadableActivatedTicketsFile ()
		{
			// The file is overwritten here and restored or deleted in finally, so later tests see
			// what was there before.
			string path = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), "activated_tickets.xml");
			byte[] kept = File.Exists (path) ? File.ReadAllBytes (path) : null;
			try {
				File.WriteAllText (path, "not a ticket list");
				Assert.NotNull (Settings.DeSerializeActivatedTickets (Android.App.Application.Context));
			} finally {
				if (kept != null)
					File.WriteAllBytes (path, kept);
				else
					File.Delete (path);
			}
		}

		[Fact]
		public void TicketWalletListsTheUsersTicketsByStatus ()
		{
			app.AtRoot ();
			string screen = phone.Run ("tap My tickets");
			Assert.StartsWith ("== TicketWalletActivity", screen);
			Assert.Contains ("\"Active (", screen);
			Assert.Contains ("\"Available (", screen);
			Assert.Contains ("\"Weekly\"", screen);
		}

		[Fact]
		public void DeepLinkOpensTheTicketList ()
		{
			app.AtRoot ();
			string screen = phone.Run ("link c3gne://tickets");
			Assert.StartsWith ("== TicketWalletActivity", screen);
		}

		[Fact]
		public void OrderableGoesIntoTheBasketAndChecksOut ()
		{
			app.AtRoot ();
			phone.Run ("tap Buy tickets");
			phone.Run ("tap Single journey");
			phone.Run ("tap btnQuantityUp");
			string screen = phone.Run ("tap btnAddToBucket");
			// One tap up from the default gives two items; at £2.50 each, the Zone 1 price the
			// checkout test shows, the basket is £5.00.
			Assert.Contains ("\"2 item(s)\"", screen);
			Assert.Contains ("\"£5.00\"", screen);
			screen = phone.Run ("tap btnComplete");
			Assert.Contains ("Single journey", screen);
		}

		[Fact]
		public void PushBecomesANotificationThatOpensItsPage ()
		{
			app.AtRoot ();
			string screen = phone.Run ("push part://content.shop Tickets on sale");
			Assert.Contains ("notification:", screen);
			Assert.Contains ("Tickets on sale", screen);
			screen = phone.Run ("notification");
			Assert.Contains ("\"Single journey\"", screen);
		}
	}
}
