/*
 * Pairs a node with a fragment tag name; both are set at construction and can be changed later.
 */
namespace Core
{
	internal class FragmentViewTag
	{
		public FragmentViewTag (INode _node, string _fragmentTagName)
		{
			node = _node;
			fragmentTagName = _fragmentTagName;
		}

		public INode node { get; set;}
		public string fragmentTagName { get; set;}
	}
}
