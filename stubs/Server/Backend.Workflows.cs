// Stands in for the app's backend: the workflows behind buttons and pickers, baskets, checkout and payment.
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
		static readonly string[] formControlTypes = {
			"Node.FormControls.TextBox", "Node.FormControls.Toggle", "Node.FormControls.ImageToggle", "Node.FormControls.DateTimePicker",
			"Node.FormControls.ListBox", "Node.FormControls.OptionPicker", "Node.FormControls.OrderGroup", "Node.FormControls.ContactPicker",
			"Node.FormControls.ImagePicker", "Node.FormControls.SecureWalletPicker"
		};

		// Button clicks and picker results (Communications.HandleControlClickEvent, SubmitBarcodePickerResult, SubmitPaymentCardPickerResult).
		List<JObject> HandleEventWithNode (Request r)
		{
			var xml = r.NodeParam ("Node");
			if (xml == null)
				return One (Error ("No control was sent."));
			string id = ((string)xml.Attribute ("ID") ?? string.Empty).Split ('|') [0];
			if (Graph.ServerValue (id, "Workflow") != string.Empty)
				return RunWorkflow (r, id, xml);
			string target = (string)xml.Element ("TargetUri") ?? string.Empty;
			if (target.StartsWith ("part://"))
				return ResolveUri (r, target);
			return One (Error ("This action is not available."));
		}

		// Basket checkout (Communications.SubmitBucket): ControlNodeID is the basket ID.
		List<JObject> HandleEvent (Request r)
		{
			string control = r.Param ("ControlNodeID");
			if (r.Param ("Event") == "Checkout")
				return Checkout (r, control);
			if (Graph.ServerValue (control, "Workflow") != string.Empty)
				return RunWorkflow (r, control, null);
			return One (Error ("This action is not available."));
		}

		List<JObject> RunWorkflow (Request r, string id, XElement xml)
		{
			switch (Graph.ServerValue (id, "Workflow")) {
			case "login":
				var user = CheckLogin (r.Control (Graph.ServerValue (id, "Phone")), r.Control (Graph.ServerValue (id, "Pin")));
				if (user == null)
					return One (Error ("Your phone number or PIN is not correct."));
				r.User = user;
				Device (r);
				return One (UserNode (user));
			case "register":
				User created;
				string problem = CreateUser (r.Control (Graph.ServerValue (id, "Phone")), r.Control (Graph.ServerValue (id, "Pin")),
					r.Control (Graph.ServerValue (id, "Name")), r.Control (Graph.ServerValue (id, "Email")), out created);
				if (problem != null)
					return One (Error (problem));
				r.User = created;
				Device (r);
				return One (UserNode (created));
			case "submitform":
				return SubmitForm (r, id);
			case "barcodepicker":
			case "vzero":
			case "androidpay":
			case "sociallogin":
				return Picker (r, id);
			case "scancode":
				return ResolveCode (r, r.Control (id));
			case "addcard":
				return AddCard (r, id);
			case "walletadd":
				return AddWalletItem (r, id, (string)xml?.Element ("Tags")?.Elements ("Tag").FirstOrDefault (t => (string)t.Attribute ("key") == "Wallet.ItemType") ?? "Other");
			case "promo":
				return new [] { "promo_request", "promo_code", "promo_redeem", "promo_cancel" }.Select (p => Emit (r, p, null)).ToList ();
			case "fillbasket":
				return FillBasket (r, id);
			case "travelcardbalance":
				return TravelcardBalance (r, id);
			case "findstation":
				return FindStation (r, id);
			case "spendlimit":
				return SpendLimit (r, id);
			case "account":
				return AccountEditor (r);
			case "saveaccount":
				return SaveAccount (r, id);
			case "logout":
				return Logout (r);
			case "returntoroot":
				var root = BrandRoot (r);
				Tag (root [0], "ClientAction.Navigate.ReturnToRootAndRefresh", "1");
				return root;
			case "pay":
				return Pay (r, r.Control (Graph.ServerValue (id, "Card")));
			case "reminder":
				return Reminder (r, id);
			case "cancelreminder":
				return CancelReminder (r);
			case "clientaction":
				return ClientAction (r, id);
			case "actions":
				var response = Response (Graph.ServerValue (id, "Message"));
				foreach (var action in (Graph.Server (id) ["Actions"] as JObject ?? new JObject ()).Properties ())
					Tag (response, action.Name, (string)action.Value);
				return One (response);
			}
			return One (Error ("This action is not available."));
		}

		#region Forms

		// Checks the form the button sits on and answers with a page listing what was sent.
		List<JObject> SubmitForm (Request r, string button)
		{
			string form = Graph.Parent (button);
			var controls = Graph.Descendants (form).Where (c => formControlTypes.Contains (Graph.Type (c))).ToList ();
			foreach (string c in controls) {
				string value = r.Control (c);
				// A refusal re-enables the button (it may be disabled on click), so the user can send again.
				if (Graph.ServerValue (c, "Required") == "1" && value.Trim () == string.Empty)
					return One (Tag (Error ("Please fill in: " + Graph.Field (c, "Name")), "ClientAction.Controls.ReEnableControl", button));
				string regex = Graph.Field (c, "ValidationRegex");
				if (value != string.Empty && regex != string.Empty && !Regex.IsMatch (value, regex))
					return One (Tag (Error ("Please check: " + Graph.Field (c, "Name")), "ClientAction.Controls.ReEnableControl", button));
			}
			var page = Tag (Node ("Node", NextID ("form_result"), "Thank you"), "ClientAction.Forms.ClearCache", "1");
			string name = controls.Where (c => Graph.Type (c) == "Node.FormControls.TextBox").Select (r.Control).FirstOrDefault (v => v != string.Empty);
			var list = One (page);
			list.Add (Child (Node ("Node.FormControls.Label", page ["ID"] + "_thanks", name != null ? "Thanks " + name + ", we have your answers." : "We have your answers."), page, 1));
			var answers = Child (Node ("Node.Data.Dictionary", page ["ID"] + "_answers", "Your answers"), page, 2);
			list.Add (answers);
			int i = 1;
			foreach (string c in controls) {
				string value = DisplayValue (r, c);
				if (value == string.Empty)
					continue;
				var pair = Node ("Node.Data.Dictionary.KeyValuePair", answers ["ID"] + "_" + c, Graph.Field (c, "Name"));
				pair ["Value"] = value;
				list.Add (Child (pair, answers, i++));
			}
			var home = Node ("Node.Link", page ["ID"] + "_home", "Back to home");
			home ["Uri"] = "galnora://home";
			list.Add (Child (home, page, 3));
			return list;
		}

		string DisplayValue (Request r, string control)
		{
			string value = r.Control (control);
			switch (Graph.Type (control)) {
			case "Node.FormControls.ListBox":
				string option = Graph.Children (control).FirstOrDefault (o => Graph.Field (o, "Value") == value);
				return option != null ? Graph.Field (option, "Name") : value;
			case "Node.FormControls.OptionPicker":
				int position;
				return int.TryParse (r.Control (control + "ActivePosition"), out position) ? "choice " + (position + 1) : value;
			case "Node.FormControls.OrderGroup":
				string[] halves = value.Split ('^');
				if (halves.Length != 2)
					return value;
				string[] names = halves [0].Split ('|'), states = halves [1].Split ('|');
				return string.Join (", ", names.Where ((n, i) => n != string.Empty && i < states.Length && states [i] == "1"));
			case "Node.FormControls.SecureWalletPicker":
				try {
					return (string)JObject.Parse (value) ["desc"] ?? value;
				} catch (JsonException) {
					return value;
				}
			case "Node.FormControls.ImagePicker":
				return value == string.Empty ? value : "photo received (" + value.Length + " characters)";
			}
			return value;
		}

		#endregion

		#region Pickers and wallet

		List<JObject> Picker (Request r, string button)
		{
			string picker = Graph.ServerValue (button, "Picker");
			string workflow = Graph.ServerValue (button, "Workflow");
			if (workflow == "androidpay" && !(r.Capabilities ?? string.Empty).ToLowerInvariant ().Contains ("androidpay"))
				return One (Error ("Android Pay is not available on this device."));
			var node = Emit (r, picker, null);
			if (workflow == "vzero" || workflow == "androidpay") {
				if (r.User == null)
					return One (AuthenticationRequired ());
				decimal total = BasketLines (r).Sum (l => l.Price);
				if (total == 0)
					return One (Error ("Your basket is empty."));
				node ["Total"] = total.ToString ("0.00", CultureInfo.InvariantCulture);
			}
			return One (node);
		}

		// Card details scanned into <picker>_CardNo / _CardExpiryMonth / _CardExpiryYear / _CardType.
		List<JObject> AddCard (Request r, string picker)
		{
			string number = Regex.Replace (r.Control (picker + "_CardNo"), @"\D", "");
			int month, year;
			int.TryParse (r.Control (picker + "_CardExpiryMonth"), out month);
			int.TryParse (r.Control (picker + "_CardExpiryYear"), out year);
			if (year > 0 && year < 100)
				year += 2000;
			if (number.Length < 12 || !Luhn (number))
				return One (Error ("This card number is not valid."));
			if (month < 1 || month > 12 || new DateTime (Math.Max (year, 1), month, 1).AddMonths (1) <= DateTime.UtcNow)
				return One (Error ("This card has expired."));
			string type = r.Control (picker + "_CardType");
			string desc = (type == string.Empty || type == "Unknown" ? "Card" : type) + " ending " + number.Substring (number.Length - 4);
			var item = new JObject {
				["desc"] = desc, ["type"] = "CreditDebitCard", ["last4"] = number.Substring (number.Length - 4),
				["expires"] = new DateTime (year, month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths (1).AddSeconds (-1).ToString ("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
				["token"] = NextID ("card")
			};
			return WalletResult (desc, item);
		}

		List<JObject> AddWalletItem (Request r, string button, string type)
		{
			// The app strips every backslash from the item JSON, so values must need no escapes.
			string desc = Regex.Replace (r.Control (Graph.ServerValue (button, "Desc")), "[\"\\\\]", "").Trim ();
			string value = Regex.Replace (r.Control (Graph.ServerValue (button, "Value")), "[\"\\\\]", "").Trim ();
			if (desc == string.Empty || value == string.Empty)
				return One (Error ("Please fill in both fields."));
			var result = WalletResult (desc, new JObject {
				["desc"] = desc, ["type"] = type, ["value"] = value,
				["expires"] = DateTime.UtcNow.AddYears (1).ToString ("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
			});
			// Done goes back past the addition form to the picker.
			Tag (result [0], "ClientAction.Navigate.Back", "1");
			return result;
		}

		// A page carrying ClientAction.Wallet.Add, applied when the page opens.
		List<JObject> WalletResult (string desc, JObject item)
		{
			var page = Tag (Node ("Node", NextID ("wallet_added"), "Added to your wallet"), "ClientAction.Wallet.Add", item.ToString (Formatting.None));
			var label = Child (Node ("Node.FormControls.Label", page ["ID"] + "_label", desc + " has been added to your wallet."), page, 1);
			var back = Child (Node ("Node.Link", page ["ID"] + "_back", "Done"), page, 2);
			back ["Uri"] = "galnora://back";
			return new List<JObject> { page, label, back };
		}

		static bool Luhn (string digits)
		{
			int sum = 0;
			for (int i = 0; i < digits.Length; i++) {
				int d = digits [digits.Length - 1 - i] - '0';
				if (i % 2 == 1)
					d = d * 2 > 9 ? d * 2 - 9 : d * 2;
				sum += d;
			}
			return sum % 10 == 0;
		}

		#endregion

		#region Account and session

		List<JObject> SaveAccount (Request r, string button)
		{
			if (r.User == null)
				return One (AuthenticationRequired ());
			string name = r.Control (Graph.ServerValue (button, "Name")).Trim ();
			string email = r.Control (Graph.ServerValue (button, "Email")).Trim ();
			string pin = r.Control (Graph.ServerValue (button, "Pin")).Trim ();
			if (name == string.Empty)
				return One (Error ("Please enter your name."));
			if (email != string.Empty && !Regex.IsMatch (email, @"^[^@\s]+@[^@\s]+$"))
				return One (Error ("Please enter a valid email address."));
			if (pin != string.Empty && !Regex.IsMatch (pin, @"^\d{4,8}$"))
				return One (Error ("Your PIN must be 4 to 8 digits."));
			r.User.Name = name;
			r.User.Email = email;
			if (pin != string.Empty)
				r.User.PIN = pin;
			return One (Tag (Response ("Your details have been saved."), "ClientAction.Navigate.Back", "1"));
		}

		// Ends the session on the server (old auth headers stop working) and sends the logged-out root.
		List<JObject> Logout (Request r)
		{
			if (r.User != null)
				r.User.TokenVersion++;
			var root = BrandRoot (r);
			Tag (root [0], "ClientAction.Navigate.LogoutUser", "1");
			return root;
		}

		// Notification.SetAlert: a timed alert the app schedules with the alarm manager.
		List<JObject> Reminder (Request r, string button)
		{
			var device = Device (r);
			if (device == null)
				return One (Error ("This device could not be identified."));
			int minutes = (int?)Graph.Server (button) ["Minutes"] ?? 1;
			DateTime at = DateTime.UtcNow.AddMinutes (minutes);
			int number = ++counter;
			device.Reminder = "reminder_" + number;
			var alert = new JObject {
				["stringId"] = device.Reminder, ["intId"] = number, ["type"] = "timed",
				["title"] = Graph.ServerValue (button, "Title"), ["text"] = Graph.ServerValue (button, "Text"),
				["datetime"] = at.ToString ("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
			};
			return One (Tag (Response ("We will remind you at " + at.ToString ("HH:mm", CultureInfo.InvariantCulture) + " UTC."), "Notification.SetAlert", new JArray (alert).ToString (Formatting.None)));
		}

		List<JObject> CancelReminder (Request r)
		{
			var device = Device (r);
			if (device?.Reminder == null)
				return One (Error ("You have no reminder."));
			var response = Tag (Response ("Your reminder has been cancelled."), "Notification.CancelAlert", device.Reminder);
			device.Reminder = null;
			return One (response);
		}

		#endregion

		#region Basket and checkout

		class BasketLine
		{
			public string BucketID;
			public string ItemID;
			public string Product;
			public string Name;
			public string Options;
			public decimal Price;
			public string Zones;
		}

		// Basket items priced from the orderables in the content graph (OriginalID), never from the app's copy.
		List<BasketLine> BasketLines (Request r)
		{
			var lines = new List<BasketLine> ();
			foreach (var bucket in r.Buckets) {
				foreach (var item in bucket.Items) {
					string product = (string)item.Attribute ("OriginalID") ?? (string)item.Attribute ("ID");
					if (!Graph.Contains (product) || !Graph.Type (product).StartsWith ("Node.Orderable"))
						continue;
					var line = new BasketLine { BucketID = bucket.ID, ItemID = (string)item.Attribute ("ID"), Product = product, Name = Graph.Field (product, "Name"), Price = ParseMoney (Graph.Field (product, "Price")) };
					var chosen = item.Descendants ("Node").Select (o => (string)o.Attribute ("OriginalID")).Where (o => o != null && Graph.Contains (o) && Graph.Ancestors (o).Contains (product)
						&& Graph.Type (o) == "Node.Orderable").ToList ();
					foreach (string option in chosen)
						line.Price += ParseMoney (Graph.Field (option, "Price"));
					line.Options = string.Join (", ", chosen.Select (o => Graph.Field (o, "Name")));
					line.Zones = chosen.Select (o => Graph.Field (o, "Name").Replace ("Zones ", "").Replace ("Zone ", "")).FirstOrDefault () ?? "1";
					lines.Add (line);
				}
			}
			return lines;
		}

		List<JObject> Checkout (Request r, string bucketID)
		{
			if (r.User == null)
				return One (AuthenticationRequired ());
			var lines = BasketLines (r).Where (l => l.BucketID == bucketID).ToList ();
			if (lines.Count == 0)
				return One (Error ("Your basket is empty."));
			decimal total = lines.Sum (l => l.Price);
			var page = Node ("Node", NextID ("checkout_" + bucketID), "Checkout");
			var list = One (page);
			int i = 1;
			foreach (var line in lines) {
				var item = Node ("Node", line.ItemID, line.Name);
				item ["Subtitle"] = (line.Options != string.Empty ? line.Options + ", " : string.Empty) + Money (line.Price);
				Tag (item, "Bucket.RemovableItem", "1");
				Tag (item, "Bucket.RemovableItem.BucketID", bucketID);
				Tag (item, "Bucket.RemovableItem.RefreshCheckout", "1");
				list.Add (Child (item, page, i++));
			}
			list.Add (Child (Node ("Node.FormControls.Label", page ["ID"] + "_total", "Total to pay: " + Money (total)), page, i++));
			foreach (string id in Graph.Children ("checkout_template")) {
				if (Graph.ServerValue (id, "Workflow") == "androidpay" && !(r.Capabilities ?? string.Empty).ToLowerInvariant ().Contains ("androidpay"))
					continue;
				var node = Child (Emit (r, id, null), page, i++);
				if (Graph.ServerValue (id, "Workflow") == "pay")
					node ["Name"] = "Pay " + Money (total);
				list.Add (node);
			}
			return list;
		}

		// The V.Zero and Android Pay pickers post here with their result in the picker's form value.
		List<JObject> PayWithPicker (Request r)
		{
			string result = r.Control ("vzero_picker") != string.Empty ? r.Control ("vzero_picker") : r.Control ("androidpay_picker");
			if (result == string.Empty || result.ToLowerInvariant ().Contains ("unpaid") || result.ToLowerInvariant ().Contains ("cancel"))
				return One (Error ("The payment was not completed."));
			return Pay (r, null, "online payment");
		}

		// Turns every basket sent into tickets for the user and answers with the order page (tickets inline too).
		List<JObject> Pay (Request r, string card, string paidWith = null)
		{
			if (r.User == null)
				return One (AuthenticationRequired ());
			var lines = BasketLines (r);
			if (lines.Count == 0)
				return One (Error ("Your basket is empty."));
			if (r.User.SpendLimit != null && SpentToday (r.User) + lines.Sum (l => l.Price) > r.User.SpendLimit.Value)
				return One (Error ("This would take you over your daily spending limit of " + Money (r.User.SpendLimit.Value) + "."));
			if (paidWith == null) {
				paidWith = "your account";
				try {
					if (!string.IsNullOrEmpty (card))
						paidWith = (string)JObject.Parse (card) ["desc"] ?? paidWith;
				} catch (JsonException) {
				}
			}
			var order = new Order { ID = NextID ("order"), UserID = r.User.ID, Total = lines.Sum (l => l.Price), PaidWith = paidWith, Created = DateTime.UtcNow };
			Orders.Add (order);
			var tickets = new List<Ticket> ();
			foreach (var line in lines) {
				order.Lines.Add (line.Name + (line.Options != string.Empty ? " (" + line.Options + ")" : string.Empty) + " " + Money (line.Price));
				string template = Graph.ServerValue (line.Product, "Ticket");
				if (template != string.Empty && ticketTemplates [template] != null) {
					var issued = IssueTickets (r.User, template, line.Product, line.Price, line.Zones, DateTime.UtcNow);
					order.TicketIDs.AddRange (issued.Select (t => t.ID));
					tickets.AddRange (issued);
				}
			}
			var page = Node ("Node", order.ID, "Thank you for your order");
			Tag (page, "ClientAction.Bucket.Clear", lines [0].BucketID);
			Tag (page, "ClientAction.Tickets.Update", "1");
			Tag (page, "ClientAction.Forms.ClearCache", "1");
			var list = One (page);
			list.Add (Child (Node ("Node.FormControls.Label", order.ID + "_summary", "You paid " + Money (order.Total) + " with " + paidWith + ". " + (tickets.Count == 1 ? "Your ticket is" : tickets.Count + " tickets are") + " in My tickets."), page, 1));
			var lineList = Child (Node ("Node.Data.Dictionary", order.ID + "_lines", "Order " + order.ID), page, 2);
			list.Add (lineList);
			int i = 1;
			foreach (var line in lines) {
				var pair = Child (Node ("Node.Data.Dictionary.KeyValuePair", order.ID + "_line" + i, line.Name), lineList, i);
				pair ["Value"] = Money (line.Price);
				list.Add (pair);
				i++;
			}
			var view = Child (Node ("Node.Link", order.ID + "_tickets", "View my tickets"), page, 3);
			view ["Uri"] = "galnora://tickets";
			list.Add (view);
			var home = Child (Node ("Node.Link", order.ID + "_home", "Back to home"), page, 4);
			home ["Uri"] = "galnora://home";
			list.Add (home);
			var result = Node ("Node.QueryResult", order.ID + "_new_tickets", "New tickets");
			result ["CommonChildType"] = "Node.Voucher";
			list.Add (result);
			foreach (var ticket in tickets)
				list.AddRange (TicketNodes (r, ticket, result));
			return list;
		}

		// ClientAction.Bucket.Populate.<basket> holds node JSON whose first node is skipped.
		List<JObject> FillBasket (Request r, string button)
		{
			var items = (Graph.Server (button) ["Items"] as JArray ?? new JArray ()).Select (i => (string)i).Where (Graph.Contains).ToList ();
			if (items.Count == 0)
				return One (Error ("There is nothing to add."));
			string bucketID = (string)Graph.Data (items [0]) ["Tags"]? ["Bucket.ID"] ?? "basket";
			var nodes = new JArray { Node ("Node", bucketID, (string)Graph.Data (items [0]) ["Tags"]? ["Bucket.Name"] ?? "Basket") };
			foreach (string item in items)
				nodes.Add (Emit (r, item, null));
			var page = Node ("Node", NextID ("basket_filled"), "Basket filled");
			Tag (page, "ClientAction.Bucket.Populate." + bucketID, nodes.ToString (Formatting.None));
			var label = Child (Node ("Node.FormControls.Label", page ["ID"] + "_label", "We added " + items.Count + " items to your basket: " + string.Join (", ", items.Select (i => Graph.Field (i, "Name"))) + "."), page, 1);
			var back = Child (Node ("Node.Link", page ["ID"] + "_back", "Back to the shop"), page, 2);
			back ["Uri"] = "galnora://back";
			return new List<JObject> { page, label, back };
		}

		List<JObject> RedeemPromo (Request r)
		{
			if (r.User == null)
				return One (AuthenticationRequired ());
			string code = r.Control ("promo_code").Trim ().ToUpperInvariant ();
			string template = (string)(settings ["Promos"] as JObject)? [code];
			// The app opens this reply as a page, so a refused code comes as a message (an Error page reads as a broken app).
			if (template == null)
				return One (Response ("This code is not valid."));
			if (r.User.UsedPromos.Contains (code))
				return One (Response ("You have already used this code."));
			r.User.UsedPromos.Add (code);
			IssueTickets (r.User, template, null, 0m, "1", DateTime.UtcNow);
			var page = Node ("Node", NextID ("promo_result"), "Code accepted");
			Tag (page, "ClientAction.Tickets.Update", "1");
			Tag (page, "ClientAction.Forms.ClearCache", "1");
			var label = Child (Node ("Node.FormControls.Label", page ["ID"] + "_label", "Code " + code + " gave you a " + (string)ticketTemplates [template] ["Name"] + " ticket. It is in My tickets."), page, 1);
			var view = Child (Node ("Node.Link", page ["ID"] + "_tickets", "View my tickets"), page, 2);
			view ["Uri"] = "galnora://tickets";
			return new List<JObject> { page, label, view };
		}

		#endregion
	}
}
