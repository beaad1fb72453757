// Stands in for the app's backend: loads data/, keeps the state, routes each request and writes node JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
	public partial class Backend
	{
		readonly object sync = new object ();
		readonly string dataDir;
		readonly JObject settings;
		readonly JObject languages;
		readonly Dictionary<string, JObject> strings = new Dictionary<string, JObject> (StringComparer.OrdinalIgnoreCase);
		readonly JObject ticketTemplates;
		readonly JArray regions;
		readonly Dictionary<string, Func<Request, List<JObject>>> routes;
		readonly Dictionary<string, Func<Request, string>> rawRoutes;
		readonly List<KeyValuePair<string, Func<Request, string, List<JObject>>>> partRoutes;
		int counter = 1000;

		public Graph Graph { get; }
		public string BaseUrl { get; internal set; }
		public List<User> Users { get; } = new List<User> ();
		public List<Ticket> Tickets { get; } = new List<Ticket> ();
		public List<Order> Orders { get; } = new List<Order> ();
		public Dictionary<string, DeviceRecord> Devices { get; } = new Dictionary<string, DeviceRecord> ();
		public List<RegionEvent> RegionEvents { get; } = new List<RegionEvent> ();
		public List<string> Bookmarks { get; } = new List<string> ();
		// Messages sent as app-link replies, by ID: the app opens such a reply as a page and fetches its node again.
		public Dictionary<string, JObject> Messages { get; } = new Dictionary<string, JObject> ();

		// When set, brand content needs a logged-in user (the app's server-login-at-launch variant).
		public bool RequireServerLogin { get; set; }

		public Backend (string dataDir)
		{
			this.dataDir = dataDir;
			settings = JObject.Parse (File.ReadAllText (Path.Combine (dataDir, "settings.json")));
			languages = JObject.Parse (File.ReadAllText (Path.Combine (dataDir, "languages.json")));
			ticketTemplates = JObject.Parse (File.ReadAllText (Path.Combine (dataDir, "tickets.json")));
			regions = JArray.Parse (File.ReadAllText (Path.Combine (dataDir, "regions.json")));
			Graph = new Graph (JArray.Parse (File.ReadAllText (Path.Combine (dataDir, "nodes.json"))));
			string stringsDir = Path.Combine (dataDir, "strings");
			if (Directory.Exists (stringsDir))
				foreach (string file in Directory.GetFiles (stringsDir, "*.json"))
					strings [Path.GetFileNameWithoutExtension (file)] = JObject.Parse (File.ReadAllText (file));
			LoadUsers (JArray.Parse (File.ReadAllText (Path.Combine (dataDir, "users.json"))));
			RequireServerLogin = (bool?)settings ["RequireServerLogin"] == true;

			routes = new Dictionary<string, Func<Request, List<JObject>>> {
				{ "galnora/authentication/authenticateuser", Login },
				{ "ep/galnora/register-user", Register },
				{ "galnora/authentication/sanitisephonenumber", SanitisePhoneNumber },
				{ "ping", r => One (Response ("OK")) },
				{ "galnora/clientsupport/checkin", CheckIn },
				{ "galnora/clientsupport/storedeviceidfa", StoreAdvertisingID },
				{ "galnora/clientsupport/updatepushtoken", UpdatePushToken },
				{ "galnora/clientsupport/getregionsformonitoring", RegionsForMonitoring },
				{ "galnora/clientsupport/registerregionevent", RegisterRegionEvent },
				{ "galnora/clientsupport/getbrandcontent", BrandContent },
				{ "galnora/clientsupport/getauthenticationform", r => Page (r, "auth_form", false) },
				{ "galnora/clientsupport/getnodeswithnode", NodesWithNode },
				{ "galnora/clientsupport/handlescannedbarcode", ScannedCode },
				{ "galnora/clientsupport/getwidgetcontent", r => Page (r, "widget_root", false) },
				{ "galnora/clientsupport/requestvoucherunlock", RequestVoucherUnlock },
				{ "galnora/clientsupport/gettickets", GetTickets },
				{ "galnora/clientsupport/activateticket", ActivateTicket },
				{ "galnora/clientsupport/flagticketopened", FlagTicketOpened },
				{ "galnora/clientsupport/settickettimeout", SetTicketTimeout },
				{ "galnora/accounts/getaccounteditor", AccountEditor },
				{ "ep/galnora/help", r => Page (r, "help", false) },
				{ "ep/galnora/search-for-services", r => Search (r, r.Param ("k")) },
				{ "ep/galnora/get-wallet-addition-form", WalletAdditionForm },
				{ "ep/galnora/add-service-bookmark", r => Bookmark (r, true) },
				{ "ep/galnora/remove-service-bookmark", r => Bookmark (r, false) },
				{ "workflows/handleeventwithnode", HandleEventWithNode },
				{ "workflows/handleevent", HandleEvent },
			};
			rawRoutes = new Dictionary<string, Func<Request, string>> {
				{ "galnora/clientsupport/getavailablelanguages", r => languages.ToString (Formatting.None) },
				{ "galnora/clientsupport/getlocalisedresources", LocalisedResources },
			};
			// part://a.b.c arrives as a/b/c (NodeFactory.FetchNodesWithPartUri, Communications.GetRegionChangedGeoTags).
			partRoutes = new List<KeyValuePair<string, Func<Request, string, List<JObject>>>> {
				Part ("content/", (r, id) => Graph.Contains (id) ? Page (r, id, false) : One (Error ("Sorry, this page is not available."))),
				Part ("geo/nearby/", RegionChangedGeoTags),
				Part ("share/", Share),
				Part ("search/", (r, scope) => Search (r, SearchText (r))),
				Part ("cyclehire/root", (r, rest) => CycleHireRoot (r)),
				Part ("cyclehire/search", (r, rest) => CycleHireSearch (r)),
				Part ("cyclehire/pick/", CycleHirePick),
				Part ("auth/signup", (r, rest) => Page (r, "auth_signup", false)),
				Part ("auth/social", (r, rest) => SocialLogin (r)),
				Part ("promo/redeem", (r, rest) => RedeemPromo (r)),
				Part ("checkout/pay", (r, rest) => PayWithPicker (r)),
				Part ("scan/result", (r, rest) => ResolveCode (r, r.Control ("scan_picker"))),
				Part ("wallet/card", (r, rest) => AddCard (r, "card_picker")),
				Part ("actions/", ActionsPart),
			};
		}

		static KeyValuePair<string, Func<Request, string, List<JObject>>> Part (string prefix, Func<Request, string, List<JObject>> handler)
		{
			return new KeyValuePair<string, Func<Request, string, List<JObject>>> (prefix, handler);
		}

		public async Task Handle (HttpContext context)
		{
			string path = Request.NormalisePath (context.Request.Path.Value);
			if (HttpMethods.IsGet (context.Request.Method) && (path.StartsWith ("media/", StringComparison.OrdinalIgnoreCase) || path.StartsWith ("web/", StringComparison.OrdinalIgnoreCase))) {
				await ServeFile (context, path);
				return;
			}
			var r = await Request.Read (context);
			string reply;
			int status = 200;
			lock (sync) {
				r.User = Authenticate (r.AuthHeader);
				Device (r);
				try {
					reply = Dispatch (r, ref status);
				} catch (Exception ex) {
					reply = new JArray (Error ("The server could not handle " + r.Path + ": " + ex.Message)).ToString (Formatting.None);
				}
			}
			// A slow workflow answers late (the button's Server.DelaySeconds), without holding up other requests.
			if (r.DelaySeconds > 0)
				await Task.Delay (r.DelaySeconds * 1000);
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json; charset=utf-8";
			await context.Response.WriteAsync (reply);
		}

		string Dispatch (Request r, ref int status)
		{
			Func<Request, string> raw;
			if (rawRoutes.TryGetValue (r.Path, out raw))
				return raw (r);
			List<JObject> nodes = null;
			Func<Request, List<JObject>> route;
			if (routes.TryGetValue (r.Path, out route))
				nodes = route (r);
			else {
				foreach (var part in partRoutes) {
					if (r.Path == part.Key.TrimEnd ('/') || r.Path.StartsWith (part.Key)) {
						string rest = r.CasedPath.Length > part.Key.Length ? r.CasedPath.Substring (part.Key.Length) : string.Empty;
						nodes = part.Value (r, rest);
						break;
					}
				}
			}
			if (nodes == null) {
				if (r.Raw) {
					status = 404;
					return "{}";
				}
				nodes = One (Error ("Unknown request: " + r.Path));
			}
			return new JArray (nodes).ToString (Formatting.None);
		}

		async Task ServeFile (HttpContext context, string path)
		{
			string file = Path.GetFullPath (Path.Combine (dataDir, path));
			if (!file.StartsWith (Path.GetFullPath (dataDir)) || !File.Exists (file)) {
				context.Response.StatusCode = 404;
				return;
			}
			context.Response.ContentType = file.EndsWith (".png") ? "image/png" : file.EndsWith (".html") ? "text/html; charset=utf-8" : "application/octet-stream";
			await context.Response.SendFileAsync (file);
		}

		#region Users and tokens

		void LoadUsers (JArray data)
		{
			DateTime now = DateTime.UtcNow;
			foreach (JObject u in data) {
				var user = new User {
					ID = (string)u ["ID"], Name = (string)u ["Name"], Phone = (string)u ["Phone"],
					PIN = (string)u ["PIN"], Email = (string)u ["Email"] ?? string.Empty
				};
				foreach (JObject s in (u ["Social"] as JArray) ?? new JArray ())
					user.Social.Add (new SocialLink { Provider = (string)s ["Provider"], UserID = (string)s ["UserID"] });
				Users.Add (user);
				foreach (JObject t in (u ["Tickets"] as JArray) ?? new JArray ()) {
					var ticket = NewTicket (user, (string)t ["Template"], (string)t ["Product"], ParseMoney ((string)t ["Price"]), (string)t ["Zones"], now.AddDays (-1));
					if (t ["ActivatedMinutesAgo"] != null) {
						ticket.Activated = now.AddMinutes (-(int)t ["ActivatedMinutesAgo"]);
						ticket.Expiry = ticket.Activated.Value.AddMinutes (TemplateLifetime (ticket.Template));
					}
				}
			}
		}

		public User FindUser (string id)
		{
			return Users.FirstOrDefault (u => u.ID == id);
		}

		public string TokenFor (User user)
		{
			using (var hmac = new HMACSHA256 (Encoding.UTF8.GetBytes ((string)settings ["TokenSecret"] ?? "stand-in")))
				return Hex (hmac.ComputeHash (Encoding.UTF8.GetBytes (user.ID + ":" + user.TokenVersion))).Substring (0, 32).ToLowerInvariant ();
		}

		// The header the app sends: SHA1(ID + AuthToken) in upper-case hex, "|", ID (Utilities.Security.GenerateAuthHeader).
		public string AuthHeaderFor (User user)
		{
			using (var sha1 = SHA1.Create ())
				return Hex (sha1.ComputeHash (Encoding.ASCII.GetBytes (user.ID + TokenFor (user)))) + "|" + user.ID;
		}

		User Authenticate (string header)
		{
			if (string.IsNullOrEmpty (header))
				return null;
			int bar = header.LastIndexOf ('|');
			if (bar < 0)
				return null;
			var user = FindUser (header.Substring (bar + 1));
			return user != null && string.Equals (AuthHeaderFor (user), header, StringComparison.OrdinalIgnoreCase) ? user : null;
		}

		static string Hex (byte[] bytes)
		{
			return string.Concat (bytes.Select (b => b.ToString ("X2")));
		}

		DeviceRecord Device (Request r)
		{
			if (string.IsNullOrEmpty (r.DeviceID))
				return null;
			DeviceRecord device;
			if (!Devices.TryGetValue (r.DeviceID, out device))
				Devices [r.DeviceID] = device = new DeviceRecord { DeviceID = r.DeviceID };
			if (r.User != null)
				device.UserID = r.User.ID;
			if (!string.IsNullOrEmpty (r.Language))
				device.Language = r.Language;
			if (!string.IsNullOrEmpty (r.InRegions))
				device.InRegions = r.InRegions;
			if (r.Latitude != null && r.Longitude != null) {
				device.Latitude = r.Latitude;
				device.Longitude = r.Longitude;
			}
			if (r.ClientTime != null)
				device.ClockSkewSeconds = (r.ClientTime.Value - DateTime.UtcNow).TotalSeconds;
			return device;
		}

		#endregion

		#region Nodes

		string NextID (string prefix)
		{
			return prefix + "_" + (++counter).ToString (CultureInfo.InvariantCulture);
		}

		static List<JObject> One (JObject node)
		{
			return new List<JObject> { node };
		}

		static JObject Node (string type, string id, string name)
		{
			return new JObject { ["ID"] = id, ["Type"] = type, ["Name"] = name ?? string.Empty, ["SortOrder"] = "0", ["Tags"] = new JObject () };
		}

		static JObject Child (JObject node, JObject parent, int sortOrder)
		{
			node ["ParentID"] = (string)parent ["ID"];
			var ancestors = new JArray ((parent ["AncestorIDArray"] as JArray ?? new JArray ()).Select (a => (string)a)) { (string)parent ["ID"] };
			node ["AncestorIDArray"] = ancestors;
			node ["SortOrder"] = (sortOrder * 10).ToString (CultureInfo.InvariantCulture);
			return node;
		}

		static JObject Tag (JObject node, string key, string value)
		{
			((JObject)node ["Tags"]) [key] = value;
			return node;
		}

		JObject Error (string message)
		{
			var node = Node ("Node.Internal.Error", NextID ("error"), message);
			node ["Category"] = "Server";
			node ["ServerID"] = "stand-in";
			return node;
		}

		JObject Response (string message)
		{
			return Node ("Node.Internal.SimpleResponse", NextID ("response"), message);
		}

		JObject AuthenticationRequired ()
		{
			return Node ("Node.Internal.AuthenticationRequiredError", NextID ("authrequired"), "Please log in to continue.");
		}

		JObject UserNode (User user)
		{
			var node = Node ("Node.Internal.User", user.ID, user.Name);
			node ["Email"] = user.Email ?? string.Empty;
			node ["AuthToken"] = TokenFor (user);
			node ["ContentRoot"] = (string)settings ["BrandRoot"];
			node ["Approved"] = "1";
			node ["Blocked"] = "0";
			string reached = SpendLimitReached (user);
			if (reached != null)
				Tag (node, "ClientConfig.DisableBucketActions", reached);
			return Tag (node, "ClientConfig.AllowScreengrabs", "1");
		}

		// A content node as the app reads it: data fields without "Children"/"Server", {base} set to this server.
		JObject Emit (Request r, string id, string parent)
		{
			var node = (JObject)Graph.Data (id).DeepClone ();
			node.Remove ("Server");
			if (node ["Tags"] == null)
				node ["Tags"] = new JObject ();
			int ttl = node ["TTL"] != null ? (int)node ["TTL"] : 3600;
			node ["TTL"] = ttl.ToString (CultureInfo.InvariantCulture);
			node ["TimeStamp"] = DateTime.UtcNow.ToString ("u");
			if (Graph.Children (id).Count > 0)
				node ["CacheExpires"] = DateTime.UtcNow.AddSeconds (ttl).ToString ("u");
			if (parent != null) {
				node ["ParentID"] = parent;
				node ["AncestorIDArray"] = new JArray (Graph.Ancestors (id).ToArray ());
			}
			LiveDeparture (node, id);
			SetBase (node, r.BaseUrl);
			return node;
		}

		static void SetBase (JContainer token, string baseUrl)
		{
			foreach (var value in token.DescendantsAndSelf ().OfType<JValue> ().Where (v => v.Type == JTokenType.String).ToList ())
				if (((string)value.Value).Contains ("{base}"))
					value.Value = ((string)value.Value).Replace ("{base}", baseUrl);
		}

		// A node and what the app draws with it: its children, and the children of those that are not pages themselves.
		List<JObject> Page (Request r, string id, bool withParent)
		{
			var list = One (Emit (r, id, withParent ? Graph.Parent (id) : null));
			AddDescendants (r, list, id, 0);
			return list;
		}

		void AddDescendants (Request r, List<JObject> list, string id, int depth)
		{
			foreach (string kid in Graph.Children (id)) {
				list.Add (Emit (r, kid, id));
				if (!Graph.IsPage (kid) && depth < 8)
					AddDescendants (r, list, kid, depth + 1);
			}
		}

		// The node with its children, under a new primary node made by the caller.
		List<JObject> Reparent (Request r, JObject primary, IEnumerable<string> ids)
		{
			var list = One (primary);
			int i = 1;
			foreach (string id in ids) {
				var node = Child (Emit (r, id, null), primary, i++);
				list.Add (node);
			}
			return list;
		}

		#endregion

		static decimal ParseMoney (string text)
		{
			decimal value;
			return decimal.TryParse (text ?? string.Empty, NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : 0m;
		}

		string Money (decimal amount)
		{
			return ((string)settings ["Currency"] ?? "£") + amount.ToString ("0.00", CultureInfo.InvariantCulture);
		}
	}
}
