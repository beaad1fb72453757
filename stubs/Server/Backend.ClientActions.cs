// Stands in for the app's backend: replies that carry the session, navigation, wallet, expiry, form and message
// client actions (CoreApplication.HandleClientActions and siblings), status and share pages, and live departures.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
	public partial class Backend
	{
		// Buttons whose Server.Workflow is "clientaction"; Server.Action says which.
		List<JObject> ClientAction (Request r, string id)
		{
			string action = Graph.ServerValue (id, "Action");
			if (action == "replaceroot")
				return ReplaceRoot (r, Graph.ServerValue (id, "Root"));
			if (action == "backto")
				return BackToPage (id);
			if (action == "popback")
				return PopHelpPages (id);
			if (action == "expirenodes")
				return ExpirePages (id);
			if (action == "setvalue")
				return FindZone (r, id);
			if (action == "smsremove")
				return RemoveSmsTrigger (id);
			if (r.User == null)
				return One (AuthenticationRequired ());
			var mine = Tickets.Where (t => t.UserID == r.User.ID).ToList ();
			switch (action) {
			case "sessionreset":
				// Old auth headers stop working; the app shows the reply's name on the login screen.
				r.User.TokenVersion++;
				return One (Tag (Response ("Your session was ended on every device, " + r.User.Name + ". Please log in again."), "ClientAction.Session.Reset", "1"));
			case "resettickets":
				return One (Tag (Response ("We reloaded your " + mine.Count + " ticket" + (mine.Count == 1 ? "" : "s") + " from the server."), "ClientAction.Session.ResetVouchers", "1"));
			case "expiretickets":
				var active = mine.Where (t => t.Activated != null && !t.ForceExpired && t.Expiry > DateTime.UtcNow).ToList ();
				if (active.Count == 0)
					return One (Error ("You have no active tickets."));
				foreach (var t in active) {
					t.Expiry = DateTime.UtcNow;
					t.ForceExpired = true;
					t.ExpiryReason = "Ended by the user";
					t.Modified = DateTime.UtcNow;
				}
				return One (Tag (Response ("We ended " + active.Count + " active ticket" + (active.Count == 1 ? "" : "s") + "."), "ClientAction.Tickets.ForceExpiry", string.Join ("|", active.Select (t => t.ID))));
			case "alert":
				return One (Tag (Response ("Checked at " + DateTime.UtcNow.ToString ("HH:mm", CultureInfo.InvariantCulture) + " UTC."), "ClientAction.ShowMessage.Alert", TicketCount (r.User)));
			case "walletremove":
				return RemoveCard (r, id);
			}
			return One (Error ("This action is not available."));
		}

		// Pages the button sits on, nearest first (the button's own page, its parent page...).
		List<string> PagesAbove (string id)
		{
			var pages = Graph.Ancestors (id).Where (Graph.IsPage).ToList ();
			pages.Reverse ();
			return pages;
		}

		List<JObject> ReplaceRoot (Request r, string root)
		{
			if (!Graph.Contains (root))
				return One (Error ("This home page is not available."));
			var list = Page (r, root, false);
			Tag (list [0], "IsRootContent", "1");
			Tag (list [0], "ClientAction.Navigate.ReplaceRoot", "1");
			if (r.User != null && root != (string)settings ["BrandRoot"])
				list [0] ["Name"] = Graph.Field (root, "Name") + " for " + r.User.Name;
			return list;
		}

		// Back past the pages between the button and the page Server.PagesUp above it.
		List<JObject> BackToPage (string id)
		{
			var pages = PagesAbove (id);
			int up = (int?)Graph.Server (id) ["PagesUp"] ?? 1;
			if (up >= pages.Count)
				return One (Error ("There is no page to go back to."));
			var response = Tag (Response ("Glad we could help. Back to " + Graph.Field (pages [up], "Name") + "."), "ClientAction.Navigate.Back.ToID", pages [up]);
			return One (response);
		}

		// Closes every page from the button's page up to (not including) the root.
		List<JObject> PopHelpPages (string id)
		{
			int count = PagesAbove (id).Count (p => p != (string)settings ["BrandRoot"]);
			return One (Tag (Response ("Closed " + count + " help pages."), "ClientAction.Navigate.PopBackStack", count.ToString (CultureInfo.InvariantCulture)));
		}

		List<JObject> ExpirePages (string id)
		{
			var pages = PagesAbove (id);
			return One (Tag (Response ("These pages will be fetched again: " + string.Join (", ", pages.Select (p => Graph.Field (p, "Name"))) + "."), "ClientAction.Nodes.ForceExpiry", string.Join ("|", pages)));
		}

		// The wallet picker sends the chosen item's JSON; the app deletes rows whose JSON holds the value sent.
		List<JObject> RemoveCard (Request r, string button)
		{
			JObject item = null;
			try {
				item = JObject.Parse (r.Control (Graph.ServerValue (button, "Picker")));
			} catch (JsonException) {
			}
			string key = (string)item? ["token"] ?? (string)item? ["value"];
			if (string.IsNullOrEmpty (key))
				return One (Error ("Please choose a card to remove."));
			return One (Tag (Response ((string)item ["desc"] + " has been removed from your wallet."), "ClientAction.Wallet.Remove", key));
		}

		// Fare zone from the postcode district number (N1 → zone 1, SE16 → zone 2...); the app fills the zone box.
		List<JObject> FindZone (Request r, string button)
		{
			string postcode = r.Control (Graph.ServerValue (button, "From")).Trim ().ToUpperInvariant ();
			var match = Regex.Match (postcode, @"^([A-Z]{1,2})(\d{1,2})");
			if (!match.Success)
				return One (Error ("Please enter a postcode such as N1 9GU."));
			int zone = Math.Min (6, 1 + int.Parse (match.Groups [2].Value, CultureInfo.InvariantCulture) / 8);
			var page = Node ("Node", NextID ("zone_result"), "Your fare zone");
			Tag (page, "ClientAction.Forms.SetValue." + Graph.ServerValue (button, "To"), zone.ToString (CultureInfo.InvariantCulture));
			Tag (page, "ClientAction.View.Refresh", "1");
			var label = Child (Node ("Node.FormControls.Label", page ["ID"] + "_label", match.Value + " is in zone " + zone + ". We have filled in your zone."), page, 1);
			var back = Child (Node ("Node.Link", page ["ID"] + "_back", "Done"), page, 2);
			back ["Uri"] = "galnora://back";
			return new List<JObject> { page, label, back };
		}

		// The trigger ID is the one the Server.Trigger button adds (its ClientAction.SMSTrigger.Add).
		List<JObject> RemoveSmsTrigger (string button)
		{
			string added = (string)Graph.Server (Graph.ServerValue (button, "Trigger")) ["Actions"]? ["ClientAction.SMSTrigger.Add"];
			if (added == null)
				return One (Error ("There is no text trigger to stop."));
			var trigger = JObject.Parse (added);
			return One (Tag (Response ("We will no longer act on texts with " + (string)trigger ["Filter"] + "."), "ClientAction.SMSTrigger.Remove", (string)trigger ["ID"]));
		}

		// part://actions.status: a SimpleResponse opened as a page; part://actions.share.<id>: a shareable page.
		List<JObject> ActionsPart (Request r, string rest)
		{
			if (rest.StartsWith ("share/"))
				return SharePage (r, rest.Substring (6));
			if (rest != "status")
				return One (Error ("Sorry, this page is not available."));
			if (r.User == null)
				return One (AuthenticationRequired ());
			return One (Response ("You are logged in as " + r.User.Name + " (" + r.User.Phone + "). " + TicketCount (r.User)));
		}

		string TicketCount (User user)
		{
			var mine = Tickets.Where (t => t.UserID == user.ID).ToList ();
			int active = mine.Count (t => t.Activated != null && !t.ForceExpired && t.Expiry > DateTime.UtcNow);
			return "You have " + mine.Count + " tickets, " + active + " active now.";
		}

		// A page the app hands straight to the share chooser: ContentShareable with one link child.
		List<JObject> SharePage (Request r, string id)
		{
			if (!Graph.Contains (id))
				return One (Error ("Nothing to share."));
			var page = Tag (Node ("Node", "sharepage_" + id, "Share " + Graph.Field (id, "Name")), "ContentShareable", "1");
			var link = Child (Node ("Node.Link", "sharepage_" + id + "_link", Graph.Field (id, "Name")), page, 1);
			link ["Uri"] = (string)settings ["ShareUri"] + id;
			return new List<JObject> { page, link };
		}

		// Server.EveryMinutes: the next departure worked out from the clock at each fetch.
		void LiveDeparture (JObject node, string id)
		{
			int every = (int?)Graph.Server (id) ["EveryMinutes"] ?? 0;
			if (every <= 0)
				return;
			DateTime now = DateTime.UtcNow;
			int wait = every - (int)now.TimeOfDay.TotalMinutes % every;
			node ["Name"] = Graph.Field (id, "Name") + ": next in " + wait + " min (checked " + now.ToString ("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC)";
		}
	}
}
