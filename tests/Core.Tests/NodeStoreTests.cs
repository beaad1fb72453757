/*
 * Unit tests for NodeStore, the in-memory node graph. Each test builds nodes from JSON through N
 * and adds them to a fresh store. The tests check four things: how Add merges nodes by ID, how
 * parent links drive Children, Descendants and Tickets, which nodes the two delete calls keep, and
 * whether a store saved with serialize: true is read back by Start in a new instance.
 */
using System;
using System.Linq;
using Xunit;

namespace Core.Tests
{
	// The app's node graph. In the app's collection, since the saved cache lives in the app's data folder.
	[Collection ("app")]
	public class NodeStoreTests
	{
		/// <summary>
		/// Builds one node from a flat JSON object and returns its single node. The name defaults
		/// to the ID, so N ("a", "root") has the name "a". The values are joined into the JSON
		/// unescaped, so they must hold no quote characters.
		/// </summary>
		static INode N (string id, string parent, string type = "Node", string name = null)
		{
			return NodeFactory.FromJson ("{\"ID\":\"" + id + "\",\"ParentID\":\"" + parent + "\",\"Type\":\"" + type + "\",\"Name\":\"" + (name ?? id) + "\"}").Single ();
		}

		[Fact]
		public void AddReplacesANodeWithTheSameIdUnlessOverwriteIsOff ()
		{
			var store = new NodeStore ();
			store.Add (new [] { N ("a", "root", name: "first") });
			store.Add (new [] { N ("a", "root", name: "second") });
			Assert.Equal ("second", store.NodeWithID ("a").Name);
			// With allowOverwrite off, an existing ID keeps its node: the name stays "second" and
			// the store still holds one node.
			store.Add (new [] { N ("a", "root", name: "third") }, allowOverwrite: false);
			Assert.Equal ("second", store.NodeWithID ("a").Name);
			Assert.Equal (1, store.Count ());
			// A reply's primary, without a parent, keeps its place; its new children replace the old, tickets aside.
			store.Add (new [] { N ("old", "a"), N ("v", "a", "Node.Voucher") });
			store.Add (new [] { N ("a", "", name: "fourth"), N ("new", "a") });
			Assert.Equal ("root", store.NodeWithID ("a").ParentID);
			// Sorting by ID makes the check independent of the order Children returns. "old" is
			// gone, while the voucher "v" survives.
			Assert.Equal (new [] { "new", "v" }, store.Children ("a").Select (n => n.ID).OrderBy (s => s));
		}

		[Fact]
		public void ChildrenDescendantsAndTicketsFollowTheParentLinks ()
		{
			var store = new NodeStore ();
			// The tree has two branches: root → a → b (a link) → c, and root → v (a voucher) → vb
			// (a barcode).
			store.Add (new [] { N ("a", "root"), N ("b", "a", "Node.Link"), N ("c", "b"), N ("v", "root", "Node.Voucher"), N ("vb", "v", "Node.Voucher.BarCode") });
			Assert.Equal (new [] { "a", "v" }, store.Children ("root").Select (n => n.ID).OrderBy (s => s));
			Assert.Equal (new [] { "b" }, store.Children ("a", "Node.Link").Select (n => n.ID));
			Assert.Equal (new [] { "a", "b", "c", "v", "vb" }, store.Descendants ("root").Select (n => n.ID).OrderBy (s => s));
			Assert.False (store.HasChildren ("c"));
			// Only "v" is listed, although the type name of "vb" also starts with Node.Voucher.
			Assert.Equal (new [] { "v" }, store.Tickets ().Select (n => n.ID));

			// DeleteAllNodes (false) keeps the voucher branch, both v and vb. DeleteAllTickets
			// then removes the rest, leaving a count of 0.
			store.DeleteAllNodes (false);
			Assert.Equal (new [] { "v", "vb" }, store.Descendants ("root").Select (n => n.ID).OrderBy (s => s));
			store.DeleteAllTickets ();
			Assert.Equal (0, store.Count ());
		}

		[Fact]
		public void ForceExpiryPutsTheCacheExpiryInThePast ()
		{
			var store = new NodeStore ();
			store.Add (new [] { N ("a", "root") });
			store.ForceExpiry ("a");
			Assert.True (store.NodeWithID ("a").CacheExpires < DateTime.UtcNow);
		}

		[Fact]
		public void SavedCacheIsReadBackAtStart ()
		{
			var saved = new NodeStore ();
			// Wait blocks until the save finishes, so the second store finds the file.
			saved.Add (new [] { N ("cached", "root", "Node.Link", "Kept") }, serialize: true).Wait ();
			var started = new NodeStore ();
			started.Start (null, nodes => { }, int.MaxValue);
			Assert.Equal ("Kept", started.NodeWithID ("cached").Name);
			// The node comes back as a Node.Link, so its type survives the round trip through the
			// saved cache.
			Assert.IsType<Node.Link> (started.NodeWithID ("cached"));
			Assert.True (started.NodeStoreByteLength > 0);
		}
	}
}
