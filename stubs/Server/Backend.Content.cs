// Stands in for the app's backend: brand content, node queries, aliases, search, scanned codes and cycle hire lists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
	public partial class Backend
	{
		List<JObject> BrandContent (Request r)
		{
			if (RequireServerLogin && r.User == null)
				return One (AuthenticationRequired ());
			return BrandRoot (r);
		}

		List<JObject> BrandRoot (Request r)
		{
			var list = Page (r, (string)settings ["BrandRoot"], false);
			Tag (list [0], "IsRootContent", "1");
			return list;
		}

		// The app sends a whole stored node (NodeFactory.FetchWithNode, NodeStore refresh, alias) or a bare
		// {Type, ID} (NodeFactory.FetchWithQuery; Node.Initialize adds IsTemp). A bare query must get a primary without ParentID, since
		// NavigationProcessor picks the one parentless node; a whole node keeps its place under its parent.
		List<JObject> NodesWithNode (Request r)
		{
			var xml = r.NodeParam ("Node");
			if (xml == null)
				return One (Error ("No node was sent."));
			string id = ((string)xml.Attribute ("ID") ?? string.Empty).Split ('|') [0];
			string alias = (string)xml.Attribute ("AliasUri");
			bool whole = xml.Elements ().Any (e => e.Name != "Tags" && e.Name != "IsTemp" && e.Name != "IsTicket");
			if (!string.IsNullOrEmpty (alias))
				return ResolveUri (r, alias) ?? One (Error ("Sorry, this page is not available."));
			if (Graph.Contains (id))
				return Page (r, id, whole);
			if (id == "account_editor")
				return AccountEditor (r);
			if (Messages.ContainsKey (id))
				return One (Messages [id]);
			var ticket = Tickets.FirstOrDefault (t => t.ID == id);
			if (ticket != null)
				return TicketNodes (r, ticket, null);
			var missing = Error ("Sorry, this page is not available.");
			missing ["ID"] = id;
			return One (missing);
		}

		// //@ID='x', part://a.b, galnora://node/x or c3gne://node/x.
		List<JObject> ResolveUri (Request r, string uri)
		{
			if (uri.StartsWith ("//@ID="))
				uri = uri.Substring (6).Trim ('\'', '"');
			if (uri.StartsWith ("part://")) {
				string[] pathAndQuery = uri.Substring (7).Split (new [] { '?' }, 2);
				string path = pathAndQuery [0].Replace ('.', '/').Trim ('/');
				var part = new Request { Path = path.ToLowerInvariant (), CasedPath = path, BaseUrl = r.BaseUrl, User = r.User, DeviceID = r.DeviceID, Controls = r.Controls, Form = r.Form, Capabilities = r.Capabilities, Latitude = r.Latitude, Longitude = r.Longitude };
				if (pathAndQuery.Length > 1)
					foreach (var q in Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery (pathAndQuery [1]))
						part.Query [q.Key] = q.Value.ToString ();
				int status = 200;
				return JArray.Parse (Dispatch (part, ref status)).OfType<JObject> ().ToList ();
			}
			int scheme = uri.IndexOf ("://");
			if (scheme > 0) {
				string[] parts = uri.Substring (scheme + 3).Split ('/');
				uri = parts [0] == "node" && parts.Length > 1 ? parts [1] : parts [0];
			}
			return Graph.Contains (uri) ? Page (r, uri, true) : null;
		}

		// An app link's reply opens as a page, where an Error reads as a broken app: a code that can't be resolved comes as a
		// message, kept so that the page can fetch it again by its ID (NodesWithNode).
		List<JObject> ScannedCode (Request r)
		{
			var reply = ResolveCode (r, r.Param ("value"));
			if ((string)reply [0] ["Type"] != "Node.Internal.Error")
				return reply;
			var message = Response ((string)reply [0] ["Name"]);
			Messages [(string)message ["ID"]] = message;
			return One (message);
		}

		// A scanned or linked code: a node's Server.Codes, a c3gne://node/<id> (or galnora://) link, or a ticket reference.
		List<JObject> ResolveCode (Request r, string code)
		{
			code = (code ?? string.Empty).Trim ();
			if (code == string.Empty)
				return One (Error ("No code was read."));
			string found = Graph.FindByCode (code).FirstOrDefault ();
			if (found != null)
				return Page (r, found, false);
			if (code.Contains ("://")) {
				var page = ResolveUri (r, code);
				if (page != null) {
					page [0].Remove ("ParentID");
					return page;
				}
			}
			var ticket = Tickets.FirstOrDefault (t => string.Equals (t.Ref, code, StringComparison.OrdinalIgnoreCase));
			if (ticket != null) {
				var check = Node ("Node", NextID ("ticket_check"), "Ticket " + ticket.Ref);
				var state = Child (Node ("Node.FormControls.Label", NextID ("ticket_check_state"), TicketState (ticket)), check, 1);
				return new List<JObject> { check, state };
			}
			return One (Error ("We don't recognise this code."));
		}

		string TicketState (Ticket t)
		{
			string name = (string)ticketTemplates [t.Template]? ["Name"] ?? t.Template;
			if (t.ForceExpired || (t.Expiry != null && t.Expiry <= DateTime.UtcNow))
				return name + ": expired";
			if (t.Expiry != null)
				return name + ": valid until " + t.Expiry.Value.ToString ("u");
			return name + ": not yet activated";
		}

		string SearchText (Request r)
		{
			string k = r.Param ("k");
			return k != string.Empty ? k : r.Controls.Values.FirstOrDefault (v => !string.IsNullOrWhiteSpace (v)) ?? string.Empty;
		}

		// Pages whose name, subtitle or description hold every word, as links to them.
		List<JObject> Search (Request r, string text)
		{
			var words = (text ?? string.Empty).ToLowerInvariant ().Split (new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			var results = Node ("Node", "search_" + string.Join ("_", words), words.Length == 0 ? "Search" : "Results for \"" + text.Trim () + "\"");
			var list = One (results);
			if (words.Length == 0)
				return list;
			var hits = Graph.All.Where (id => Graph.IsPage (id) && Graph.Type (id) != "Node.Link" && !id.StartsWith ("search_")).Where (id => {
				string haystack = (Graph.Field (id, "Name") + " " + Graph.Field (id, "Subtitle") + " " + Graph.Field (id, "Desc")).ToLowerInvariant ();
				return words.All (w => haystack.Contains (w));
			}).ToList ();
			int i = 1;
			foreach (string id in hits) {
				var link = Node ("Node.Link", results ["ID"] + "_" + id, Graph.Field (id, "Name"));
				link ["Subtitle"] = Graph.Field (id, "Subtitle");
				link ["Uri"] = "galnora://node/" + id;
				list.Add (Child (link, results, i++));
			}
			if (hits.Count == 0)
				list.Add (Child (Node ("Node.FormControls.Label", results ["ID"] + "_none", "Nothing matches your search."), results, 1));
			return list;
		}

		List<JObject> Share (Request r, string id)
		{
			if (!Graph.Contains (id))
				return One (Error ("Nothing to share."));
			var link = Node ("Node.Link", "share_" + id, Graph.Field (id, "Name"));
			link ["Uri"] = (string)settings ["ShareUri"] + id;
			return One (link);
		}

		List<JObject> Bookmark (Request r, bool add)
		{
			var xml = r.NodeParam ("node");
			string id = (string)xml?.Attribute ("ID");
			if (string.IsNullOrEmpty (id))
				return One (Error ("No node was sent."));
			if (add && !Bookmarks.Contains (id))
				Bookmarks.Add (id);
			if (!add)
				Bookmarks.Remove (id);
			return One (Response (add ? "Bookmark added" : "Bookmark removed"));
		}

		#region Cycle hire

		// The cycle hire root, with its Nearby tab listing the stations by distance from the user (or the map centre).
		List<JObject> CycleHireRoot (Request r)
		{
			var list = Page (r, "lchs_root_v2", false);
			foreach (var tab in list.ToList ()) {
				string map = Graph.ServerValue ((string)tab ["ID"], "Nearby");
				if (map == string.Empty)
					continue;
				double lat = r.Latitude ?? Coordinate (map, "Lat"), lon = r.Longitude ?? Coordinate (map, "Long");
				var stations = Graph.Children (map).Where (s => Graph.Type (s) == "Node.GeoTag")
					.OrderBy (s => Distance (lat, lon, Coordinate (s, "Lat"), Coordinate (s, "Long"))).ToList ();
				int i = 1;
				foreach (string station in stations)
					list.Add (Child (StationLink (r, station, lat, lon, "near_"), tab, i++));
			}
			return list;
		}

		JObject StationLink (Request r, string station, double lat, double lon, string prefix)
		{
			double km = Distance (lat, lon, Coordinate (station, "Lat"), Coordinate (station, "Long")) / 1000;
			var link = Node ("Node.Link", prefix + station, Graph.Field (station, "Name"));
			link ["Subtitle"] = km.ToString ("0.0", CultureInfo.InvariantCulture) + " km, " + Graph.Field (station, "Subtitle");
			var tags = (JObject)Emit (r, station, null) ["Tags"];
			link ["Uri"] = (string)tags ["ClickLinkUri"] ?? string.Empty;
			Tag (link, "Style.Cell.Width", "100%");
			if (tags ["Style.Icon"] != null)
				Tag (link, "Style.Icon", (string)tags ["Style.Icon"]);
			return link;
		}

		List<JObject> CycleHireSearch (Request r)
		{
			string text = (r.Control ("lchs_search_box") != string.Empty ? r.Control ("lchs_search_box") : r.Param ("k")).Trim ().ToLowerInvariant ();
			var results = Node ("Node", "lchs_search_results", text == string.Empty ? "All stations" : "Stations matching \"" + text + "\"");
			var list = One (results);
			if (text == string.Empty)
				list.Add (Child (Emit (r, "lchs_search_box", null), results, 0));
			double lat = r.Latitude ?? Coordinate ("lchs_map", "Lat"), lon = r.Longitude ?? Coordinate ("lchs_map", "Long");
			int i = 1;
			// A result picks its station on the map behind (CycleHirePick), as the station pages show only in the map's context view.
			foreach (string station in Graph.Children ("lchs_map").Where (s => Graph.Field (s, "Name").ToLowerInvariant ().Contains (text))) {
				var link = StationLink (r, station, lat, lon, "found_");
				link ["Uri"] = "part://cyclehire.pick." + station;
				list.Add (Child (link, results, i++));
			}
			if (i == 1)
				list.Add (Child (Node ("Node.FormControls.Label", "lchs_search_none", "No stations match."), results, 1));
			return list;
		}

		// The station as a geotag that takes the app back to the map with its marker selected (NavigationProcessor, CycleHireActivity).
		List<JObject> CycleHirePick (Request r, string station)
		{
			if (!Graph.Children ("lchs_map").Contains (station))
				return One (Error ("Sorry, this station is not available."));
			var pick = Node ("Node.GeoTag", "pick_" + station, Graph.Field (station, "Name"));
			pick ["Lat"] = Graph.Field (station, "Lat");
			pick ["Long"] = Graph.Field (station, "Long");
			Tag (pick, "ClientAction.Navigate.Back", "1");
			return One (Tag (pick, "ClientAction.SelectGeoTag", station));
		}

		#endregion

		#region Wallet and account

		List<JObject> WalletAdditionForm (Request r)
		{
			string type = r.Param ("type");
			if (type == "CreditDebitCard")
				return One (Emit (r, "card_picker", null));
			var list = Page (r, "wallet_form", false);
			list [0] ["Name"] = "Add to your wallet: " + type;
			foreach (var node in list.Where (n => (string)n ["ID"] == "wallet_add"))
				Tag (node, "Wallet.ItemType", type);
			return list;
		}

		List<JObject> AccountEditor (Request r)
		{
			if (r.User == null)
				return One (AuthenticationRequired ());
			var list = Page (r, "account_editor", false);
			foreach (var node in list) {
				string field = Graph.ServerValue ((string)node ["ID"], "UserField");
				if (field != string.Empty)
					node ["Value"] = field == "Name" ? r.User.Name : field == "Email" ? r.User.Email : r.User.Phone;
			}
			return list;
		}

		#endregion
	}
}
