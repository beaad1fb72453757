/*
 * Produces an empty vertical gap of fixed height for a node. The height and its unit are given at
 * creation. They are applied once in OnCreateView as the minimum height of the inflated parent
 * layout, and UpdateContent leaves them unchanged.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Android.Text;
using Android.Util;
using Android.Content.Res;
using Android.Graphics;

namespace Core
{
	public class Browser_VerticalSpacer_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		private LinearLayout layoutParent;
		private int verticalHeight;
		private string heightMetric;
		private float parentWidthPx;
		private LinearLayout layoutContent;
		private TextView txtBrowserLabel;
		public string text;

		public static Browser_VerticalSpacer_Fragment newInstance (INode _node,
			string _tagName,
			int _verticalHeight,
			string _heightMetric,
			float _parentWidthPx = 0)
		{
			var f = new Browser_VerticalSpacer_Fragment ();
			f.node = _node;
			f.tagName = _tagName;
			f.parentWidthPx = _parentWidthPx;
			f.verticalHeight = _verticalHeight;
			f.heightMetric = _heightMetric;

			return f;
		}

		public override void OnAttach (Android.App.Activity _activity)
		{
			base.OnAttach (_activity);
			activity = (ABS_Browser_Activity)_activity;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;
	
			fragmentView = inflater.Inflate (Resource.Layout.browser_viewgroup_vertical_spacer, container, false);

			RestoreStateFromBundle (bundle, app);
			if (node != null) {
				layoutParent = fragmentView.FindViewById (Resource.Id.browser_vertical_spacer_parent_layout) as LinearLayout;
				// A "dp" metric is multiplied by the activity's density and truncated; any other
				// metric is taken as pixels. For 10 dp at density 2.75 the result is 27 px.
				layoutParent.SetMinimumHeight (heightMetric == "dp" ? (int)(verticalHeight * activity.activityDensity) : verticalHeight);
				FragmentViewTag tag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
			}
			return fragmentView;
		}

		/// <summary>
		/// There is no content to refresh, so a new node does not change the spacer.
		/// </summary>
		public override void UpdateContent (INode _node)
		{
		}

		public override void OnActivityCreated (Android.OS.Bundle p0)
		{
			base.OnActivityCreated (p0);
		}


	}
}
