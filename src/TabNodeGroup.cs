/*
 * Plain data holder for one tab group: an ID, a name, a sort order, an alias URI, the group's own
 * node and its member nodes.
 */
using System;
using System.Collections.Generic;

namespace Core
{
	public class TabNodeGroup
	{
		public TabNodeGroup ()
		{
		}

		public TabNodeGroup (String _ID, String _Name, Int32 _SortOrder, String _AliasUri, INode _Node, List<INode> _Nodes)
		{
			this.ID = _ID;
			this.Name = _Name;
			this.SortOrder = _SortOrder;
			this.AliasUri = _AliasUri;
			this.Node = _Node;
			this.Nodes = _Nodes;
		}

		public String ID { get ; set ; }
		public String Name { get ; set ; }
		public Int32 SortOrder { get ; set ; }
		public String AliasUri { get ; set ; }
		/// <summary>
		/// TabListFragment_v2 reads this node's tags for the indicator colour and looks up its
		/// ParentID for group-level styles.
		/// </summary>
		public INode Node { get; set; }
		public List<INode> Nodes { get; set; }
	}
}
