// Stands in for the app's backend: the user's tickets (download, activation, opening, timeouts, remote expiry, device unlock).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
	public partial class Backend
	{
		// One ticket, or a carnet of "Instances" tickets used in order (the first is the parent).
		List<Ticket> IssueTickets (User user, string template, string product, decimal price, string zones, DateTime purchased)
		{
			int instances = (int?)ticketTemplates [template] ["Instances"] ?? 1;
			var issued = new List<Ticket> ();
			for (int i = 1; i <= instances; i++) {
				var ticket = NewTicket (user, template, product, i == 1 ? price : 0m, zones, purchased);
				if (instances > 1) {
					ticket.Instance = i;
					ticket.Instances = instances;
					ticket.InstanceParent = i == 1 ? null : issued [0].ID;
				}
				issued.Add (ticket);
			}
			return issued;
		}

		Ticket NewTicket (User user, string template, string product, decimal price, string zones, DateTime purchased)
		{
			var ticket = new Ticket {
				ID = NextID ("tkt"), UserID = user.ID, Template = template, Product = product, Price = price, Zones = zones ?? "1",
				Purchased = purchased, Modified = DateTime.UtcNow
			};
			ticket.Ref = "GT" + ticket.ID.Substring (4).PadLeft (6, '0');
			using (var sha1 = System.Security.Cryptography.SHA1.Create ())
				ticket.Seed = Hex (sha1.ComputeHash (System.Text.Encoding.UTF8.GetBytes (ticket.ID))).Substring (0, 8) + ticket.Ref;
			Tickets.Add (ticket);
			return ticket;
		}

		int TemplateLifetime (string template)
		{
			return int.Parse ((string)ticketTemplates [template] ["Lifetime"], CultureInfo.InvariantCulture);
		}

		// The ticket as node JSON: the Node.Voucher from its template, then its children, under the given query result.
		List<JObject> TicketNodes (Request r, Ticket ticket, JObject result)
		{
			var template = (JObject)ticketTemplates [ticket.Template];
			var values = new Dictionary<string, string> {
				{ "{id}", ticket.ID }, { "{ref}", ticket.Ref }, { "{seed}", ticket.Seed }, { "{price}", Money (ticket.Price) },
				{ "{purchased}", ticket.Purchased.ToString ("u") }, { "{zones}", ticket.Zones },
				{ "{route}", ticket.Route ?? "not scanned yet" }, { "{instance}", ticket.Instance.ToString (CultureInfo.InvariantCulture) }, { "{instances}", ticket.Instances.ToString (CultureInfo.InvariantCulture) }
			};
			var voucher = Fill ((JObject)template.DeepClone (), values);
			voucher.Remove ("Children");
			voucher.Remove ("Instances");
			voucher.Remove ("TimeoutAfterParentDays");
			voucher ["ID"] = ticket.ID;
			voucher ["SortOrder"] = "0";
			voucher ["IsTicket"] = "true";
			voucher ["TimeStamp"] = ticket.Purchased.ToString ("u");
			if (voucher ["Tags"] == null)
				voucher ["Tags"] = new JObject ();
			if (ticket.Activated != null)
				voucher ["Activated"] = ticket.Activated.Value.ToString ("u");
			if (ticket.Expiry != null)
				voucher ["Expiry"] = ticket.Expiry.Value.ToString ("u");
			if (ticket.ForceExpired)
				voucher ["ForceExpired"] = "true";
			if (ticket.ExpiryReason != null)
				Tag (voucher, "Ticket.ExpiryReason", ticket.ExpiryReason);
			if (ticket.Timeout != null)
				Tag (voucher, "Ticket.Timeout", ticket.Timeout);
			if (ticket.Instance > 0)
				Tag (voucher, "Ticket.Instance", ticket.Instance.ToString (CultureInfo.InvariantCulture));
			if (ticket.InstanceParent != null) {
				Tag (voucher, "Ticket.InstanceParent", ticket.InstanceParent);
				Tag (voucher, "Ticket.Instance.TimeoutAfterParent", (string)template ["TimeoutAfterParentDays"] ?? "7");
			}
			if (result != null)
				Child (voucher, result, 1);
			var list = One (voucher);
			AddTicketChildren (list, voucher, template ["Children"] as JArray, values);
			return list;
		}

		void AddTicketChildren (List<JObject> list, JObject parent, JArray children, Dictionary<string, string> values)
		{
			if (children == null)
				return;
			int i = 1;
			foreach (JObject data in children) {
				var node = Fill ((JObject)data.DeepClone (), values);
				node.Remove ("Children");
				node ["ID"] = parent ["ID"] + "_" + ((string)node ["Key"] ?? i.ToString (CultureInfo.InvariantCulture));
				node.Remove ("Key");
				if (node ["Tags"] == null)
					node ["Tags"] = new JObject ();
				list.Add (Child (node, parent, i++));
				AddTicketChildren (list, node, data ["Children"] as JArray, values);
			}
		}

		static JObject Fill (JObject node, Dictionary<string, string> values)
		{
			foreach (var value in node.DescendantsAndSelf ().OfType<JValue> ().Where (v => v.Type == JTokenType.String).ToList ())
				foreach (var pair in values)
					if (((string)value.Value).Contains (pair.Key))
						value.Value = ((string)value.Value).Replace (pair.Key, pair.Value);
			return node;
		}

		// NodeFactory.FetchAndStoreVouchers: after a Node.QueryResult, the tickets changed since "since" or not yet sent to this device.
		// Tickets stay on the device that first downloaded them until RequestVoucherUnlock moves them.
		List<JObject> GetTickets (Request r)
		{
			var result = Node ("Node.QueryResult", "tickets_" + (r.User?.ID ?? "guest"), "My tickets");
			result ["CommonChildType"] = "Node.Voucher";
			var list = One (result);
			// Without a login there is nothing to download; an error leaves the app's download time as it was.
			if (r.User == null)
				return One (Error ("Please log in to download your tickets."));
			if (r.User.TicketDevice == null && !string.IsNullOrEmpty (r.DeviceID))
				r.User.TicketDevice = r.DeviceID;
			if (r.User.TicketDevice != null && r.DeviceID != null && r.User.TicketDevice != r.DeviceID) {
				Tag (result, "ClientAction.ShowTicketUnlockRequest", "1");
				return list;
			}
			DateTime since = Request.ParseTime (r.Param ("since")) ?? DateTime.MinValue;
			since = since > DateTime.MinValue.AddDays (1) ? since.AddSeconds (-5) : DateTime.MinValue;
			string device = r.DeviceID ?? string.Empty;
			foreach (var ticket in Tickets.Where (t => t.UserID == r.User.ID && (t.Modified >= since || !t.ServedTo.Contains (device))).OrderBy (t => t.Purchased)) {
				ticket.ServedTo.Add (device);
				list.AddRange (TicketNodes (r, ticket, result));
			}
			return list;
		}

		Ticket TicketFor (Request r, out JObject problem)
		{
			problem = null;
			var ticket = Tickets.FirstOrDefault (t => t.ID == r.Param ("ticketid"));
			if (ticket == null)
				problem = Error ("Unknown ticket.");
			else if (r.User != null && ticket.UserID != r.User.ID)
				problem = Error ("This ticket belongs to another account.");
			return problem == null ? ticket : null;
		}

		List<JObject> ActivateTicket (Request r)
		{
			JObject problem;
			var ticket = TicketFor (r, out problem);
			if (ticket == null)
				return One (problem);
			if (!ticket.ForceExpired) {
				ticket.Activated = Request.ParseTime (r.Param ("activateddt")) ?? DateTime.UtcNow;
				ticket.Expiry = Request.ParseTime (r.Param ("todt")) ?? ticket.Activated.Value.AddMinutes (TemplateLifetime (ticket.Template));
				if (r.Param ("Ticket_ExpiryReason") != string.Empty)
					ticket.ExpiryReason = r.Param ("Ticket_ExpiryReason");
				// The route scanned by the ticket's activation script (route_scan in tickets.json).
				if (r.Param ("route") != string.Empty)
					ticket.Route = r.Param ("route");
				ticket.Modified = DateTime.UtcNow;
			}
			return One (Response ("OK"));
		}

		List<JObject> FlagTicketOpened (Request r)
		{
			JObject problem;
			var ticket = TicketFor (r, out problem);
			if (ticket == null)
				return One (problem);
			ticket.Opened.Add (r.Param ("atdt") + " " + r.Param ("currentvoucherstatus"));
			return One (Response ("OK"));
		}

		List<JObject> SetTicketTimeout (Request r)
		{
			JObject problem;
			var ticket = TicketFor (r, out problem);
			if (ticket == null)
				return One (problem);
			var timeout = Request.ParseTime (r.Param ("todt"));
			if (timeout == null)
				return One (Error ("No timeout was sent."));
			ticket.Timeout = timeout.Value.ToString ("u");
			ticket.Modified = DateTime.UtcNow;
			return One (Response ("OK"));
		}

		List<JObject> RequestVoucherUnlock (Request r)
		{
			if (r.User == null)
				return One (AuthenticationRequired ());
			if (string.IsNullOrEmpty (r.DeviceID))
				return One (Error ("This device could not be identified."));
			r.User.TicketDevice = r.DeviceID;
			foreach (var ticket in Tickets.Where (t => t.UserID == r.User.ID))
				ticket.Modified = DateTime.UtcNow;
			return One (Tag (Response ("Your tickets have been moved to this device."), "ClientAction.ShowTicketUnlockRequest", "0"));
		}

		// Expires a ticket from the server side; the owner's next check-in carries ClientAction.Session.ExpireVouchers.
		public bool ExpireTicket (string ticketID, string reason = "Remote expiry")
		{
			lock (sync) {
				var ticket = Tickets.FirstOrDefault (t => t.ID == ticketID);
				if (ticket == null)
					return false;
				ticket.Expiry = DateTime.UtcNow;
				ticket.ForceExpired = true;
				ticket.ExpiryReason = reason;
				ticket.Modified = DateTime.UtcNow;
				var user = FindUser (ticket.UserID);
				if (user != null && !user.PendingRemoteExpiry.Contains (ticket.ID))
					user.PendingRemoteExpiry.Add (ticket.ID);
				return true;
			}
		}

		// Adds a ticket for a user from a template in tickets.json (for tests and the launcher).
		public string GiveTicket (string userID, string template)
		{
			lock (sync) {
				var user = FindUser (userID);
				if (user == null || ticketTemplates [template] == null)
					return null;
				return IssueTickets (user, template, null, 0m, "1", DateTime.UtcNow) [0].ID;
			}
		}
	}
}
