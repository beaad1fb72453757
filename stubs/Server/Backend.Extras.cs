// Stands in for the app's backend: travelcard balances, finding a station by name, and the user's daily spending limit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
	public partial class Backend
	{
		// The travelcard chosen in the wallet picker, looked up in the button's Balances. The reply re-enables the
		// button (it is disabled on click), so the user can check again after leaving the result page.
		List<JObject> TravelcardBalance (Request r, string button)
		{
			string number = string.Empty;
			try {
				string item = r.Control (Graph.ServerValue (button, "Card"));
				if (item != string.Empty)
					number = ((string)JObject.Parse (item) ["value"] ?? string.Empty).Replace (" ", "");
			} catch (JsonException) {
			}
			List<JObject> reply;
			if (number == string.Empty)
				reply = One (Error ("Please choose a saved travelcard first."));
			else {
				// Asking the card office takes a while.
				r.DelaySeconds = (int?)Graph.Server (button) ["DelaySeconds"] ?? 0;
				string balance = (string)(Graph.Server (button) ["Balances"] as JObject)? [number];
				var page = Node ("Node", NextID ("travelcard"), "Travelcard " + number);
				var label = Child (Node ("Node.FormControls.Label", page ["ID"] + "_balance", balance != null ? "Your balance is " + Money (ParseMoney (balance)) + "." : "We don't know this travelcard."), page, 1);
				var done = Child (Node ("Node.Link", page ["ID"] + "_done", "Done"), page, 2);
				done ["Uri"] = "galnora://back";
				reply = new List<JObject> { page, label, done };
			}
			Tag (reply [0], "ClientAction.Controls.ReEnableControl", button);
			return reply;
		}

		// A link to the first page under "Among" whose name holds the text typed.
		List<JObject> FindStation (Request r, string button)
		{
			string text = r.Control (Graph.ServerValue (button, "Name")).Trim ();
			if (text == string.Empty)
				return One (Error ("Please type a station name."));
			string found = Graph.Children (Graph.ServerValue (button, "Among")).FirstOrDefault (s => Graph.Field (s, "Name").IndexOf (text, StringComparison.OrdinalIgnoreCase) >= 0);
			if (found == null)
				return One (Error ("No station is called \"" + text + "\"."));
			var link = Node ("Node.Link", NextID ("found_" + found), Graph.Field (found, "Name"));
			link ["Uri"] = "galnora://node/" + found;
			return One (link);
		}

		List<JObject> SpendLimit (Request r, string button)
		{
			if (r.User == null)
				return One (AuthenticationRequired ());
			string text = r.Control (Graph.ServerValue (button, "Limit")).Trim ().TrimStart ('£');
			decimal limit;
			if (text == string.Empty) {
				r.User.SpendLimit = null;
				return One (Response ("You have no daily spending limit now."));
			}
			if (!decimal.TryParse (text, NumberStyles.Number, CultureInfo.InvariantCulture, out limit) || limit < 0)
				return One (Error ("Please enter an amount in pounds."));
			r.User.SpendLimit = limit;
			var response = Response ("Your daily spending limit is " + Money (limit) + ". You have spent " + Money (SpentToday (r.User)) + " today.");
			string reached = SpendLimitReached (r.User);
			if (reached != null)
				Tag (response, "ClientConfig.DisableBucketActions", reached);
			return One (response);
		}

		decimal SpentToday (User user)
		{
			return Orders.Where (o => o.UserID == user.ID && o.Created.Date == DateTime.UtcNow.Date).Sum (o => o.Total);
		}

		// The disabled-basket message while the user's spending today has reached the limit, else null.
		string SpendLimitReached (User user)
		{
			if (user.SpendLimit == null || SpentToday (user) < user.SpendLimit.Value)
				return null;
			return "You have reached your daily spending limit of " + Money (user.SpendLimit.Value) + ". You can buy again tomorrow.";
		}
	}
}
