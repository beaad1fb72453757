// Stands in for the app's backend: the content graph read from data/nodes.json (nested trees, flattened by ID).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
	public class Graph
	{
		static readonly HashSet<string> pageTypes = new HashSet<string> {
			"Node", "Node.Link", "Node.Voucher", "Node.Container.MapListingNavigator", "Node.Orderable.Purchaseable"
		};

		readonly Dictionary<string, JObject> nodes = new Dictionary<string, JObject> ();
		readonly Dictionary<string, string> parents = new Dictionary<string, string> ();
		readonly Dictionary<string, List<string>> children = new Dictionary<string, List<string>> ();

		public Graph (JArray roots)
		{
			foreach (JObject root in roots)
				Add (root, null, 1);
		}

		void Add (JObject data, string parent, int sortOrder)
		{
			string id = (string)data ["ID"];
			if (nodes.ContainsKey (id))
				throw new InvalidOperationException ("Duplicate node ID in nodes.json: " + id);
			var node = (JObject)data.DeepClone ();
			node.Remove ("Children");
			if (node ["SortOrder"] == null)
				node ["SortOrder"] = (sortOrder * 10).ToString ();
			nodes [id] = node;
			children [id] = new List<string> ();
			if (parent != null) {
				parents [id] = parent;
				children [parent].Add (id);
			}
			var kids = data ["Children"] as JArray;
			if (kids != null)
				for (int i = 0; i < kids.Count; i++)
					Add ((JObject)kids [i], id, i + 1);
		}

		public bool Contains (string id)
		{
			return id != null && nodes.ContainsKey (id);
		}

		public JObject Data (string id)
		{
			JObject node;
			return id != null && nodes.TryGetValue (id, out node) ? node : null;
		}

		public IEnumerable<string> All {
			get { return nodes.Keys; }
		}

		public string Type (string id)
		{
			return (string)Data (id)? ["Type"] ?? string.Empty;
		}

		public string Field (string id, string name)
		{
			return (string)Data (id)? [name] ?? string.Empty;
		}

		// The server-only settings of a node ("Server" in nodes.json; never sent to the app).
		public JObject Server (string id)
		{
			return Data (id)? ["Server"] as JObject ?? new JObject ();
		}

		public string ServerValue (string id, string name)
		{
			return (string)Server (id) [name] ?? string.Empty;
		}

		public string Parent (string id)
		{
			string parent;
			return parents.TryGetValue (id, out parent) ? parent : null;
		}

		public List<string> Children (string id)
		{
			List<string> kids;
			return children.TryGetValue (id, out kids) ? kids : new List<string> ();
		}

		public IEnumerable<string> Descendants (string id)
		{
			foreach (string kid in Children (id)) {
				yield return kid;
				foreach (string grandChild in Descendants (kid))
					yield return grandChild;
			}
		}

		// Root first, excluding the node itself.
		public List<string> Ancestors (string id)
		{
			var list = new List<string> ();
			for (string p = Parent (id); p != null; p = Parent (p))
				list.Insert (0, p);
			return list;
		}

		// A page is a node the app opens on its own screen; its children come with it, not with its parent.
		public bool IsPage (string id)
		{
			var tags = Data (id)? ["Tags"] as JObject;
			if (tags != null && tags ["Style.Page.Drawer"] != null)
				return false;
			return pageTypes.Contains (Type (id));
		}

		public IEnumerable<string> FindByCode (string code)
		{
			return nodes.Where (n => (n.Value ["Server"]? ["Codes"] as JArray)?.Any (c => string.Equals ((string)c, code, StringComparison.OrdinalIgnoreCase)) == true)
				.Select (n => n.Key);
		}
	}
}
