// Stands in for the app's backend: the records the server keeps in memory (users, tickets, orders, devices, events).
using System;
using System.Collections.Generic;

namespace Server
{
	public class User
	{
		public string ID;
		public string Name;
		public string Phone;
		public string PIN;
		public string Email;
		public int TokenVersion = 1;
		public List<SocialLink> Social = new List<SocialLink> ();
		public string TicketDevice;
		public HashSet<string> UsedPromos = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
		public List<string> PendingRemoteExpiry = new List<string> ();
		public decimal? SpendLimit;
	}

	public class SocialLink
	{
		public string Provider;
		public string UserID;
	}

	public class Ticket
	{
		public string ID;
		public string UserID;
		public string Template;
		public string Product;
		public string Ref;
		public string Seed;
		public decimal Price;
		public string Zones;
		public int Instance;
		public int Instances;
		public string InstanceParent;
		public DateTime Purchased;
		public DateTime Modified;
		public DateTime? Activated;
		public DateTime? Expiry;
		public string ExpiryReason;
		public string Route;
		public string Timeout;
		public bool ForceExpired;
		public List<string> Opened = new List<string> ();
		public HashSet<string> ServedTo = new HashSet<string> ();
	}

	public class Order
	{
		public string ID;
		public string UserID;
		public List<string> Lines = new List<string> ();
		public decimal Total;
		public string PaidWith;
		public DateTime Created;
		public List<string> TicketIDs = new List<string> ();
	}

	public class DeviceRecord
	{
		public string DeviceID;
		public string UserID;
		public DateTime? LastCheckIn;
		public string PushToken;
		public string PushPlatform;
		public string PushPackage;
		public string AdvertisingID;
		public string AppsFlyerID;
		public string Language;
		public string InRegions;
		public double? Latitude;
		public double? Longitude;
		public double? ClockSkewSeconds;
		public string Reminder;
	}

	public class RegionEvent
	{
		public string EventType;
		public DateTime? At;
		public DateTime Received;
		public string RegionID;
		public string Uuid;
		public string Major;
		public string Minor;
		public string Type;
		public string DeviceID;
		public string UserID;
		public bool Notified;
	}
}
