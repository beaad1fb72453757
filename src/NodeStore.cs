/*
 * Keeps the nodes the app knows in memory, keyed by ID, with ParentID links forming a tree, and
 * mirrors the whole set to a JSON file in the app data folder. Start reloads that file and arms a
 * timer that re-queries expired nodes which still have children. Add merges replies: it drops
 * stale siblings under a parent that came back and keeps a returning primary's old parent. Each
 * access locks the dictionary, and SaveToCache also holds cacheLock so file writes do not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace Core
{
	public class NodeStore
	{
		const string cstrCacheFile = "NodeStore.json";

		readonly Dictionary<string, INode> nodes = new Dictionary<string, INode> ();
		readonly object cacheLock = new object ();
		Timer refreshTimer;

		public long NodeStoreByteLength { get; private set; }

		static string CacheFilePath {
			get { return Path.Combine (System.Environment.GetFolderPath (System.Environment.SpecialFolder.ApplicationData), cstrCacheFile); }
		}

		public void Start (CoreApplication app, Action<IEnumerable<INode>> onRefresh, int periodMs)
		{
			// Loaded nodes go through Add with its defaults, so nothing is written back. A missing
			// file leaves the store empty.
			if (File.Exists (CacheFilePath)) {
				string json = File.ReadAllText (CacheFilePath);
				NodeStoreByteLength = Encoding.UTF8.GetByteCount (json);
				Add (NodeFactory.FromJson (json));
			}
			// The timer fires once and is rearmed in finally after each pass, so passes never
			// overlap and a failing pass still schedules the next one periodMs after it ends.
			refreshTimer = new Timer (_ => {
				try {
					RefreshExpiredNodes (onRefresh);
				} finally {
					refreshTimer.Change (periodMs, Timeout.Infinite);
				}
			}, null, periodMs, Timeout.Infinite);
		}

		void RefreshExpiredNodes (Action<IEnumerable<INode>> onRefresh)
		{
			List<INode> expired;
			lock (nodes) {
				// A node is refreshed only if it is not a voucher, has a CacheExpires tag, is past
				// due and has children in the store.
				expired = nodes.Values.Where (n => !(n is Node.Voucher) && !string.IsNullOrEmpty (n ["CacheExpires"]) && n.CacheExpires < DateTime.UtcNow && HasChildren (n.ID)).ToList ();
			}
			foreach (INode node in expired) {
				// Asked by type and ID, so the reply's primary comes without a parent, as OnRefreshNode expects
				var query = NodeFactory.GetNode (new Newtonsoft.Json.Linq.JObject { ["Type"] = node.Type, ["ID"] = node.ID });
				var results = Communications.QueryWithNode (this, query).ToList ();
				// An empty or error reply skips the node, which stays due and is tried again on
				// the next pass.
				if (results.Count == 0 || results [0] is Node.Internal.Error)
					continue;
				Add (results);
				onRefresh (results);
			}
		}

		/// <summary>
		/// Nulls and nodes without an ID are dropped. serialize or cacheimmediately returns the
		/// cache-save task; otherwise an already completed task is returned.
		/// </summary>
		public Task Add (IEnumerable<INode> nodes, bool serialize = false, bool available = false, bool cache = false, bool cacheimmediately = false, bool allowOverwrite = true)
		{
			lock (this.nodes) {
				var list = nodes.Where (n => n != null && !string.IsNullOrEmpty (n.ID)).ToList ();
				var ids = new HashSet<string> (list.Select (n => n.ID));
				// A parent that comes back with children drops its old ones; tickets come only when new, so they stay
				var parents = new HashSet<string> (list.Where (n => n.ParentID != null && ids.Contains (n.ParentID)).Select (n => n.ParentID));
				// Only parents present in this same batch count. If a batch holds P with children
				// A and B while the store held A and C under P, C is dropped and A is replaced.
				// Children of a parent absent from the batch are left alone.
				if (allowOverwrite)
					foreach (INode old in this.nodes.Values.Where (n => n.ParentID != null && parents.Contains (n.ParentID) && !ids.Contains (n.ID) && !(n is Node.Voucher)).ToList ())
						this.nodes.Remove (old.ID);
				foreach (INode node in list) {
					INode stored;
					// With allowOverwrite false, an ID already stored is skipped, so the stored
					// node stays.
					if (!allowOverwrite && this.nodes.ContainsKey (node.ID))
						continue;
					// A reply's primary comes without its parent: it keeps the place it was stored in
					if (string.IsNullOrEmpty (node.ParentID) && this.nodes.TryGetValue (node.ID, out stored) && !string.IsNullOrEmpty (stored.ParentID)) {
						// A copy is stored, so the caller's node keeps its empty ParentID while
						// the stored copy takes the old parent.
						INode kept = node.JSONCopy ();
						kept.ParentID = stored.ParentID;
						this.nodes [node.ID] = kept;
					} else
						this.nodes [node.ID] = node;
				}
			}
			return (serialize || cacheimmediately) ? SaveToCache () : Task.CompletedTask;
		}

		public Task Add (INode node, bool serialize, bool available)
		{
			return Add (new [] { node }, serialize, available);
		}

		/// <summary>
		/// Replaces by ID without Add's sibling pruning or parent keeping, and does not write the
		/// file.
		/// </summary>
		public void Update (INode node)
		{
			lock (nodes) {
				nodes [node.ID] = node;
			}
		}

		public void Remove (string id)
		{
			lock (nodes) {
				nodes.Remove (id);
			}
		}

		/// <summary>
		/// A null ID gives null instead of reaching the dictionary.
		/// </summary>
		public INode NodeWithID (string id)
		{
			INode node = null;
			if (id != null) {
				lock (nodes) {
					nodes.TryGetValue (id, out node);
				}
			}
			return node;
		}

		public int Count ()
		{
			lock (nodes) {
				return nodes.Count;
			}
		}

		public bool HasChildren (string parentID)
		{
			lock (nodes) {
				return nodes.Values.Any (n => n.ParentID == parentID);
			}
		}

		public IEnumerable<INode> Children (string parentID)
		{
			lock (nodes) {
				// A snapshot list is returned, so callers can iterate it while other threads
				// change the store.
				return nodes.Values.Where (n => n.ParentID == parentID).ToList ();
			}
		}

		public IEnumerable<INode> Children (string parentID, string type)
		{
			return Children (parentID).Where (n => n.Type == type).ToList ();
		}

		/// <summary>
		/// Walks breadth-first over a parent-to-children lookup built once under the lock: first
		/// the children of id, then their children, and so on. The node itself is not included, and
		/// an unknown id gives an empty list.
		/// </summary>
		public IEnumerable<INode> Descendants (string id)
		{
			var found = new List<INode> ();
			lock (nodes) {
				var lookup = nodes.Values.ToLookup (n => n.ParentID);
				var pending = new Queue<string> (new [] { id });
				while (pending.Count > 0) {
					foreach (INode child in lookup [pending.Dequeue ()]) {
						found.Add (child);
						pending.Enqueue (child.ID);
					}
				}
			}
			return found;
		}

		public IEnumerable<INode> Descendants (string id, string type)
		{
			return Descendants (id).Where (n => n.Type == type).ToList ();
		}

		public IEnumerable<INode> Tickets ()
		{
			lock (nodes) {
				// This is an exact type match, so subclasses of Node.Voucher are not returned
				// here, although the is checks in RefreshExpiredNodes and Add do include them.
				return nodes.Values.Where (n => n.GetType () == typeof(Node.Voucher)).ToList ();
			}
		}

		public void ForceExpiry (string id)
		{
			INode node = NodeWithID (id);
			if (node != null)
				node.CacheExpires = DateTime.UtcNow.AddSeconds (-1);
		}

		public void ExpireActivatedTickets (CoreApplication app)
		{
			// Iterates a copy because successful replies remove entries from ActivatedTickets on
			// the queue thread. Each pending activation is sent again, and only an OK first node
			// removes it and saves the rest. First always finds a node, because PostTicketEvent
			// calls back only with a non-empty list.
			foreach (var pending in app.ActivatedTickets.ToList ()) {
				NodeFactory.ActivateServerTicket (app, pending.Value, results => {
					if (results.First ().Name == "OK") {
						app.ActivatedTickets.Remove (pending.Key);
						Settings.SerializeActivatedTickets (app, app.ActivatedTickets);
					}
				});
			}
		}

		public void DeleteVouchersAndChildren (List<Node.Voucher> vouchers)
		{
			// Each voucher goes together with its whole subtree.
			var doomed = vouchers.SelectMany (v => Descendants (v.ID)).Concat (vouchers).ToList ();
			lock (nodes) {
				doomed.ForEach (n => nodes.Remove (n.ID));
			}
		}

		public void DeleteAllTickets ()
		{
			DeleteVouchersAndChildren (Tickets ().Cast<Node.Voucher> ().ToList ());
		}

		public void DeleteAllNodes (bool includeTickets)
		{
			// Without includeTickets, tickets and their subtrees are gathered first and put back
			// after the clear, so only non-ticket nodes go.
			var tickets = includeTickets ? new List<INode> () : Tickets ().SelectMany (t => Descendants (t.ID)).Concat (Tickets ()).ToList ();
			// Tickets gone: the next download asks for all of them, as the app does where it deletes them itself
			if (includeTickets)
				((CoreApplication) Android.App.Application.Context).ClientActions.LastTicketDownloadTimeStamp = new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			lock (nodes) {
				nodes.Clear ();
				tickets.ForEach (n => nodes [n.ID] = n);
			}
		}

		public void ClearCache ()
		{
			// Keeps tickets. Like DeleteAllNodes, it leaves the cache file as it is until the next
			// save.
			DeleteAllNodes (false);
		}

		public Task SaveToCache ()
		{
			return Task.Run (() => {
				lock (cacheLock) {
					try {
						string json;
						lock (nodes) {
							// The file holds one JSON array of node objects, the shape that Start
							// reads back through FromJson.
							json = "[" + string.Join (",", nodes.Values.Select (n => n.ToJsonObject ().ToString (Formatting.None))) + "]";
						}
						File.WriteAllText (CacheFilePath, json);
						// The byte length changes only after a successful write. Failures are
						// logged, never thrown, so the returned task completes normally.
						NodeStoreByteLength = Encoding.UTF8.GetByteCount (json);
					} catch (Exception ex) {
						Utilities.ConsoleLog ("NodeStore: SaveToCache failed " + ex.Message);
					}
				}
			});
		}
	}
}
