/*
 * Plain holder pairing a view with its node ID, row number, sort order and parent node ID.
 */
using Android.Views;

namespace Core
{
	public class RowAdjacentView
	{
		public RowAdjacentView (string nodeID, View view, int rowNumber, int sortOrder, string parentNodeID)
		{
			NodeID = nodeID;
			View = view;
			RowNumber = rowNumber;
			SortOrder = sortOrder;
			ParentNodeID = parentNodeID;
		}

		public string NodeID { get; set; }
		public View View { get; set; }
		public int RowNumber { get; set; }
		public int SortOrder { get; set; }
		public string ParentNodeID { get; set; }
	}
}
