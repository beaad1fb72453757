/*
 * Holds map marker data. BaseGeoPoint carries position, text, the drawn marker, normal and
 * selected icons, selection state and click settings. GeoPoint adds a sort order, and
 * GeoPointCluster adds the list of nodes it groups. GeoPointV2 stands apart with a smaller set of
 * fields and no selection or click data. All of these are plain property holders with no
 * behaviour.
 */
using Android.Gms.Maps.Model;

namespace Core
{
	public class BaseGeoPoint
	{
		public BaseGeoPoint ()
		{
		}

		public string nodeID { get; set;}

		public string title { get; set;}

		public string snippet { get; set;}

		public LatLng position { get; set;}

		public Marker marker { get; set;}

		public BitmapDescriptor icon { get; set;}

		public BitmapDescriptor iconSelected { get; set;}

		public bool isSelected { get; set;}

		public string clickAction { get; set;}

		public string clickLinkUri { get; set;}

		public string clickFormValueKeyValue { get; set;}
	}

	public class GeoPoint : BaseGeoPoint
	{
		/// <summary>
		/// Optional click fields default to empty strings rather than null; iconSelected defaults
		/// to null and isSelected to false.
		/// </summary>
		public GeoPoint (string _nodeID, string _title, string _snippet, int _sortOrder, LatLng _position, Marker _marker, BitmapDescriptor _icon, 
			BitmapDescriptor _iconSelected = null, bool _isSelected = false, string _clickAction = "", string _clickLinkUri = "", string _clickFormValueKeyValue = "")
		{
			nodeID = _nodeID;
			title = _title;
			snippet = _snippet;
			sortOrder = _sortOrder;
			position = _position;
			marker = _marker;
			icon = _icon;
			iconSelected = _iconSelected;
			isSelected = _isSelected;
			clickAction = _clickAction;
			clickLinkUri = _clickLinkUri;
			clickFormValueKeyValue = _clickFormValueKeyValue;
		}

		public int sortOrder { get; set;}
	}

	public class GeoPointCluster : BaseGeoPoint
	{
		/// <summary>
		/// Selection and click fields are left unset here, so they stay null or false.
		/// </summary>
		public GeoPointCluster (string _nodeID, string _title, string _snippet, LatLng _position, Marker _marker, BitmapDescriptor _icon, System.Collections.Generic.List<INode> _listGeoTags)
		{
			nodeID = _nodeID;
			title = _title;
			snippet = _snippet;
			position = _position;
			marker = _marker;
			icon = _icon;
			listGeoTags = _listGeoTags;
		}

		/// <summary>
		/// The caller's list reference is stored as given, so later changes to that list show up
		/// here.
		/// </summary>
		public System.Collections.Generic.List<INode> listGeoTags { get; set;}
	}

	/// <summary>
	/// Does not derive from BaseGeoPoint, so it cannot be passed where a BaseGeoPoint is expected.
	/// </summary>
	public class GeoPointV2 
	{
		public GeoPointV2(string _nodeID, string _title, string _snippet, int _sortOrder, LatLng _position, Marker _marker, BitmapDescriptor _icon)
		{
			nodeID = _nodeID;
			title = _title;
			snippet = _snippet;
			sortOrder = _sortOrder;
			position = _position;
			marker = _marker;
			icon = _icon;
		}

		public string nodeID { get; set;}

		public string title { get; set;}

		public string snippet { get; set;}
	
		public int sortOrder { get; set;}

		public LatLng position { get; set;}

		public Marker marker { get; set;}

		public BitmapDescriptor icon { get; set;}
	}
}
