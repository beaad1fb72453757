// Stands in for the app's backend: accounts, phone numbers, check-in, languages, devices and regions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
	public partial class Backend
	{
		#region Accounts

		// UK rules: 07700 900123, 447700900123, +44 (0)7700 900123 and 00447700900123 all give +447700900123.
		public string NormalisePhone (string number, string country = "United Kingdom")
		{
			if (string.IsNullOrWhiteSpace (number))
				return null;
			string digits = Regex.Replace (number.Trim (), @"[\s\-\.\(\)]", "");
			string code = (string)settings ["CountryCode"] ?? "44";
			if (digits.StartsWith ("00"))
				digits = "+" + digits.Substring (2);
			if (!Regex.IsMatch (digits, @"^\+?\d+$"))
				return null;
			if (digits.StartsWith ("+" + code))
				digits = digits.Substring (code.Length + 1);
			else if (digits.StartsWith ("+"))
				return digits.Length >= 9 && digits.Length <= 16 ? digits : null;
			else if (digits.StartsWith (code) && digits.Length == code.Length + 10)
				digits = digits.Substring (code.Length);
			if (digits.StartsWith ("0"))
				digits = digits.Substring (1);
			return digits.Length == 10 ? "+" + code + digits : null;
		}

		List<JObject> SanitisePhoneNumber (Request r)
		{
			string phone = NormalisePhone (r.Param ("Number"), r.Param ("Country"));
			return One (phone == null ? Error ("Please enter a valid phone number.") : Response (phone));
		}

		User CheckLogin (string phone, string pin)
		{
			string normalised = NormalisePhone (phone);
			return Users.FirstOrDefault (u => normalised != null && u.Phone == normalised && !string.IsNullOrEmpty (u.PIN) && u.PIN == (pin ?? string.Empty).Trim ());
		}

		List<JObject> Login (Request r)
		{
			var user = CheckLogin (r.Param ("Username"), r.Param ("Password"));
			if (user == null)
				return One (Error ("Your phone number or PIN is not correct."));
			r.User = user;
			Device (r);
			return One (UserNode (user));
		}

		string CreateUser (string phone, string pin, string name, string email, out User user)
		{
			user = null;
			string normalised = NormalisePhone (phone);
			if (normalised == null)
				return "Please enter a valid phone number.";
			if (!Regex.IsMatch (pin ?? string.Empty, @"^\d{4,8}$"))
				return "Your PIN must be 4 to 8 digits.";
			if (string.IsNullOrWhiteSpace (name))
				return "Please enter your name.";
			if (!string.IsNullOrWhiteSpace (email) && !Regex.IsMatch (email.Trim (), @"^[^@\s]+@[^@\s]+$"))
				return "Please enter a valid email address.";
			if (Users.Any (u => u.Phone == normalised))
				return "An account with this phone number already exists.";
			user = new User { ID = NextID ("u"), Name = name.Trim (), Phone = normalised, PIN = pin, Email = (email ?? string.Empty).Trim () };
			Users.Add (user);
			return null;
		}

		List<JObject> Register (Request r)
		{
			User user;
			string problem = CreateUser (r.Param ("phonenumber"), r.Param ("pin"), r.Param ("name"), r.Param ("email"), out user);
			return One (problem != null ? Error (problem) : Response ("User created OK"));
		}

		List<JObject> SocialLogin (Request r)
		{
			JObject creds = null;
			string pickerID = r.Controls.Keys.FirstOrDefault (k => Graph.Type (k) == "Node.FormControls.SocialLoginPicker") ?? "auth_social";
			try {
				creds = JObject.Parse (r.Control (pickerID));
			} catch (JsonException) {
			}
			string provider = Graph.Field (pickerID, "Provider");
			string socialID = creds == null ? null : (string)(creds ["userid"] ?? creds ["user_id"] ?? creds ["id"] ?? creds ["email"]);
			if (string.IsNullOrEmpty (socialID))
				return One (Error ("We could not read your " + (provider == string.Empty ? "social" : provider) + " account."));
			var user = Users.FirstOrDefault (u => u.Social.Any (s => s.Provider == provider && s.UserID == socialID));
			if (user == null) {
				string name = (string)(creds ["name"] ?? creds ["screen_name"]) ?? provider + " user";
				user = new User { ID = NextID ("u"), Name = name, Phone = string.Empty, PIN = string.Empty, Email = (string)creds ["email"] ?? string.Empty };
				user.Social.Add (new SocialLink { Provider = provider, UserID = socialID });
				Users.Add (user);
			}
			r.User = user;
			Device (r);
			return One (UserNode (user));
		}

		#endregion

		#region Device and session

		List<JObject> CheckIn (Request r)
		{
			var device = Device (r);
			if (device != null)
				device.LastCheckIn = DateTime.UtcNow;
			var node = Response ("OK");
			if (r.User == null && !string.IsNullOrEmpty (r.AuthHeader))
				Tag (node, "ClientAction.Session.Logout", "1");
			if (r.User != null) {
				bool elsewhere = r.User.TicketDevice != null && r.DeviceID != null && r.User.TicketDevice != r.DeviceID;
				Tag (node, "ClientAction.ShowTicketUnlockRequest", elsewhere ? "1" : "0");
				if (r.User.PendingRemoteExpiry.Count > 0) {
					node ["Name"] = r.User.PendingRemoteExpiry.Count == 1 ? "One of your tickets has been expired." : r.User.PendingRemoteExpiry.Count + " of your tickets have been expired.";
					Tag (node, "ClientAction.Session.ExpireVouchers", string.Join ("|", r.User.PendingRemoteExpiry));
					r.User.PendingRemoteExpiry.Clear ();
				}
			}
			return One (node);
		}

		List<JObject> StoreAdvertisingID (Request r)
		{
			string idfa = r.Form.ContainsKey ("IDFA") ? r.Form ["IDFA"] : string.Empty;
			string appsFlyer = r.Param ("AppsFlyerDeviceID");
			var device = Device (r);
			if (device == null || (idfa == string.Empty && appsFlyer == string.Empty))
				return One (Error ("No advertising ID was sent."));
			if (idfa != string.Empty)
				device.AdvertisingID = idfa;
			if (appsFlyer != string.Empty)
				device.AppsFlyerID = appsFlyer;
			return One (Response ("OK"));
		}

		List<JObject> UpdatePushToken (Request r)
		{
			var device = Device (r);
			string token = r.Param ("Token");
			if (device == null || token == string.Empty)
				return One (Error ("No push token was sent."));
			device.PushToken = token;
			device.PushPlatform = r.Param ("Platform");
			device.PushPackage = r.Param ("Package");
			return One (Response ("OK"));
		}

		#endregion

		#region Languages

		string LocalisedResources (Request r)
		{
			string iso = (r.Language ?? string.Empty).Trim ().ToLowerInvariant ();
			if (iso.Length > 2)
				iso = iso.Substring (0, 2);
			JObject english;
			try {
				english = JObject.Parse (r.Param ("languageFile"));
			} catch (JsonException) {
				english = new JObject ();
			}
			JObject translated;
			if (!strings.TryGetValue (iso, out translated))
				return english.ToString (Formatting.None);
			var result = new JObject ();
			foreach (var item in english.Properties ())
				result [item.Name] = translated [item.Name] ?? item.Value;
			foreach (var item in translated.Properties ())
				if (result [item.Name] == null)
					result [item.Name] = item.Value;
			return result.ToString (Formatting.None);
		}

		#endregion

		#region Regions

		List<JObject> RegionsForMonitoring (Request r)
		{
			var payload = new JArray (regions.Select (region => {
				var copy = (JObject)region.DeepClone ();
				copy.Remove ("Notification");
				return copy;
			}));
			return One (Response (payload.ToString (Formatting.None)));
		}

		JObject FindRegion (string id, string uuid, string major, string minor)
		{
			return regions.OfType<JObject> ().FirstOrDefault (x => (string)x ["id"] == id)
				?? regions.OfType<JObject> ().FirstOrDefault (x => uuid != string.Empty && string.Equals ((string)x ["uuid"], uuid, StringComparison.OrdinalIgnoreCase)
					&& (string)x ["major"] == major && (string)x ["minor"] == minor);
		}

		// An entry event, fresh and for a region with a linked notification, is answered with the notification's Link
		// and its action Links; anything else (exits, stale cached events, unknown regions) with "OK".
		List<JObject> RegisterRegionEvent (Request r)
		{
			var device = Device (r);
			var e = new RegionEvent {
				EventType = r.Param ("eventtype"), At = Request.ParseTime (r.Param ("at")), Received = DateTime.UtcNow,
				RegionID = r.Param ("id"), Uuid = r.Param ("uuid"), Major = r.Param ("major"), Minor = r.Param ("minor"),
				Type = r.Param ("type"), DeviceID = r.DeviceID, UserID = r.User?.ID
			};
			RegionEvents.Add (e);
			var region = FindRegion (e.RegionID, e.Uuid, e.Major, e.Minor);
			string notification = (string)region? ["Notification"];
			int freshMinutes = settings ["FreshRegionEventMinutes"] != null ? (int)settings ["FreshRegionEventMinutes"] : 10;
			bool fresh = e.At == null || e.At.Value > DateTime.UtcNow.AddMinutes (-freshMinutes);
			if (e.EventType != "enter" || !fresh || !Graph.Contains (notification))
				return One (Response ("OK"));
			e.Notified = true;
			return Page (r, notification, false);
		}

		List<JObject> RegionChangedGeoTags (Request r, string id)
		{
			if (!Graph.Contains (id))
				return One (Error ("Unknown map."));
			double? lat = Request.ParseNumber (r.Param ("c3-mapregion-latitude"));
			double? lon = Request.ParseNumber (r.Param ("c3-mapregion-longitude"));
			double? radius = Request.ParseNumber (r.Param ("c3-mapregion-radius"));
			if (lat == null || lon == null || radius == null)
				return One (Error ("The map region is missing."));
			var list = One (Emit (r, id, Graph.Parent (id)));
			foreach (string kid in Graph.Children (id).Where (k => Graph.Type (k) == "Node.GeoTag"))
				if (Distance (lat.Value, lon.Value, Coordinate (kid, "Lat"), Coordinate (kid, "Long")) <= radius.Value)
					list.Add (Emit (r, kid, id));
			return list;
		}

		double Coordinate (string id, string field)
		{
			return Request.ParseNumber (Graph.Field (id, field)) ?? 0;
		}

		// Metres between two points (haversine).
		public static double Distance (double lat1, double lon1, double lat2, double lon2)
		{
			double dLat = (lat2 - lat1) * Math.PI / 180, dLon = (lon2 - lon1) * Math.PI / 180;
			double a = Math.Sin (dLat / 2) * Math.Sin (dLat / 2) + Math.Cos (lat1 * Math.PI / 180) * Math.Cos (lat2 * Math.PI / 180) * Math.Sin (dLon / 2) * Math.Sin (dLon / 2);
			return 6371000 * 2 * Math.Atan2 (Math.Sqrt (a), Math.Sqrt (1 - a));
		}

		#endregion
	}
}
