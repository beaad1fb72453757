/*
 * Builds INode objects from JSON and runs the app's server calls off the UI thread, handing
 * results to callbacks. GetNode picks a concrete class from the Type string and caches that choice
 * per type name, and FromJson turns reply text into nodes. The Fetch methods query Communications
 * and report through Deliver, which treats an empty reply as a connection failure. Ticket download
 * and ticket event calls share one single-worker queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;

using Newtonsoft.Json.Linq;

namespace Core
{
	public static class NodeFactory
	{
		const string cstrGetTickets = "Galnora/ClientSupport/GetTickets";
		const string cstrActivateTicket = "Galnora/ClientSupport/ActivateTicket";
		const string cstrFlagTicketOpened = "Galnora/ClientSupport/FlagTicketOpened";
		const string cstrSetTicketTimeout = "Galnora/ClientSupport/SetTicketTimeout";

		static readonly ConcurrentDictionary<string, Type> nodeTypes = new ConcurrentDictionary<string, Type> ();

		// Ticket calls run one at a time and in order, so a pending activation reaches the server
		// before the download that follows it.
		static readonly TaskFactory ticketQueue = new TaskFactory (new LimitedConcurrencyLevelTaskScheduler (1));

		public static INode GetNode (JObject obj)
		{
			// A missing Type is cached under the empty string, which NodeTypeFor maps to the base
			// Node class.
			var type = nodeTypes.GetOrAdd ((string)obj ["Type"] ?? string.Empty, NodeTypeFor);
			// Tags is filled in on the caller's JObject itself, so Initialize always finds a Tags
			// object.
			if (obj ["Tags"] == null)
				obj ["Tags"] = new JObject ();
			var node = (INode)Activator.CreateInstance (type);
			node.Initialize (obj);
			return node;
		}

		/// <summary>
		/// For "X.A.B" this tries Node's nested type A, then A's nested type B, ignoring the first
		/// part. The walk stops at the first part that is not a nested type deriving from Node and
		/// returns the last type found, which is Node itself when nothing matches.
		/// </summary>
		static Type NodeTypeFor (string typeName)
		{
			Type type = typeof(Node);
			foreach (string part in typeName.Split ('.').Skip (1)) {
				Type nested = type.GetNestedType (part);
				if (nested == null || !typeof(Node).IsAssignableFrom (nested))
					break;
				type = nested;
			}
			return type;
		}

		public static IEnumerable<INode> FromJson (string json)
		{
			var nodes = new List<INode> ();
			if (string.IsNullOrWhiteSpace (json))
				return nodes;
			try {
				JToken token = JToken.Parse (json);
				// An array gives one node per element and a single object gives one node. A scalar
				// such as a bare string fails the cast, and that error and any other is logged
				// rather than thrown, so callers may get an empty list.
				IEnumerable<JObject> objects = token is JArray ? token.Children<JObject> () : new [] { (JObject)token };
				nodes.AddRange (objects.Select (GetNode));
			} catch (Exception ex) {
				Utilities.ConsoleLog ("FromJson: " + ex.Message);
			}
			return nodes;
		}

		public static void FetchWithNode (ICoreActivity caller, INode node, Action<IEnumerable<INode>> OnSuccess, Action<Exception> OnFailure)
		{
			// The query and both callbacks run on a pool thread, so OnSuccess and OnFailure must
			// switch to the UI thread before touching views.
			Task.Run (() => Deliver (Communications.QueryWithNode (caller, node), OnSuccess, OnFailure));
		}

		/// <summary>
		/// Only the query runs on the pool. OnSuccess is awaited after control returns to the
		/// awaiting context, and an empty reply goes to OnFailure instead of throwing.
		/// </summary>
		public static async Task FetchWithNodeTask (ICoreActivity caller, INode node, Func<IEnumerable<INode>, Task> OnSuccess, Action<Exception> OnFailure)
		{
			var nodes = await Task.Run (() => Communications.QueryWithNode (caller, node).ToList ());
			if (nodes.Count > 0)
				await OnSuccess (nodes);
			else
				OnFailure (new Exception ("Unable to connect to server"));
		}

		public static void FetchWithQuery (Activity caller, string query, Action<IEnumerable<INode>> OnSuccess, Action<Exception> OnFailure)
		{
			// Strips an //@ID='…' wrapper and every apostrophe, so "//@ID='123'" asks for ID 123
			// as a plain Node.
			var node = GetNode (new JObject { ["Type"] = "Node", ["ID"] = query.Replace ("//@ID=", "").Replace ("'", "") });
			Task.Run (() => Deliver (Communications.QueryWithNode (caller, node), OnSuccess, OnFailure));
		}

		public static void FetchNodesWithPartUri (Activity caller, string partUri, Action<IEnumerable<INode>> OnSuccess, Action<Exception> OnFailure)
		{
			string uri = partUri.StartsWith ("part://") ? partUri.Substring (7) : partUri;
			int query = uri.IndexOf ('?');
			uri = query < 0 ? uri.Replace ('.', '/') : uri.Substring (0, query).Replace ('.', '/') + uri.Substring (query);
			Task.Run (() => Deliver (NodeFactory.FromJson (Communications.PerformRequest (caller, uri, null)), OnSuccess, OnFailure));
		}

		/// <summary>
		/// The sequence is enumerated once into a list, so a lazy query runs a single time before
		/// the count is checked.
		/// </summary>
		static void Deliver (IEnumerable<INode> nodes, Action<IEnumerable<INode>> OnSuccess, Action<Exception> OnFailure)
		{
			var list = nodes.ToList ();
			if (list.Count > 0)
				OnSuccess (list);
			else
				OnFailure (new Exception ("Unable to connect to server"));
		}

		public static void FetchAndStoreVouchers (Activity caller, NodeStore store, Action OnComplete, bool force, Action<Exception> OnFailure = null)
		{
			var app = (CoreApplication)caller.Application;
			ticketQueue.StartNew (() => {
				// The time is taken before the request, so tickets that change while the download
				// runs are asked for again next time rather than missed.
				DateTime requested = DateTime.UtcNow;
				// force asks for everything since the Unix epoch; otherwise only changes since the
				// last successful download are asked for.
				DateTime since = force ? new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) : app.ClientActions.LastTicketDownloadTimeStamp;
				var parameters = new Dictionary<string, string> { { "since", since.ToString ("u") } };
				var nodes = FromJson (Communications.PerformRequest (caller, cstrGetTickets, parameters)).ToList ();
				// An empty reply or a leading Error node stops here without storing anything or
				// moving the timestamp, so the next call asks from the same point.
				if (nodes.Count == 0 || nodes [0] is Node.Internal.Error) {
					OnFailure?.Invoke (new Exception (nodes.Count == 0 ? "Unable to connect to server" : nodes [0].Name));
					return;
				}
				// This waits inside the queued task, so the timestamp moves only after the tickets
				// are saved and the next queued ticket call starts after both. OnComplete and
				// OnFailure run on the queue's worker thread.
				StoreVouchers (app, caller, nodes, null, store).Wait ();
				app.ClientActions.LastTicketDownloadTimeStamp = requested;
				OnComplete ();
			});
		}

		public static async Task StoreVouchers (CoreApplication app, Activity activity, List<INode> nodes, Action OnComplete, NodeStore store)
		{
			// serialize: true also writes the whole store to the cache file. ConfigureAwait(false)
			// avoids resuming on a captured context, which matters when a caller blocks on the
			// returned task.
			await store.Add (nodes, serialize: true).ConfigureAwait (false);
			OnComplete?.Invoke ();
		}

		public static void ActivateServerTicket (Context context, Dictionary<string, string> parameters, Action<IEnumerable<INode>> OnResult)
		{
			PostTicketEvent (context, cstrActivateTicket, parameters, OnResult, null);
		}

		public static void FlagVoucherOpened (Context context, Dictionary<string, string> parameters, Action<IEnumerable<INode>> OnResult, Action<string> OnFailure)
		{
			PostTicketEvent (context, cstrFlagTicketOpened, parameters, OnResult, OnFailure);
		}

		public static void FlagSetTicketTimeout (Context context, Dictionary<string, string> parameters, Action<IEnumerable<INode>> OnResult)
		{
			PostTicketEvent (context, cstrSetTicketTimeout, parameters, OnResult, null);
		}

		/// <summary>
		/// The post waits behind any earlier ticket call. Any non-empty reply, error nodes
		/// included, goes to OnResult; only an empty reply reaches OnFailure, which may be null.
		/// </summary>
		static void PostTicketEvent (Context context, string url, Dictionary<string, string> parameters, Action<IEnumerable<INode>> OnResult, Action<string> OnFailure)
		{
			ticketQueue.StartNew (() => {
				var nodes = FromJson (Communications.PerformRequest (context, url, new Dictionary<string, string> (parameters))).ToList ();
				if (nodes.Count > 0)
					OnResult (nodes);
				else
					OnFailure?.Invoke ("Unable to connect to server");
			});
		}
	}
}
