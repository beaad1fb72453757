/*
 * Hosts a row of child fragments, each passed in at creation, inside one LinearLayout container.
 * OnCreateView and UpdateContent both go through SetUpView. SetUpView looks up the container and
 * adds every child not yet added, all in a single child-fragment transaction.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;


namespace Core
{
	public class Browser_Row_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		private float parentWidthPx;
		private LinearLayout layoutRoot;
		/// <summary>
		/// Child fragments supplied by the creator; this fragment only places them in its
		/// container.
		/// </summary>
		private List<Browser_Base_Fragment> listChildRowNodeDataViews;
		public string nodeJSON;

		public int RowMinimumHeight = 0;

		/// <summary>
		/// Incremented once per AddRowChildren call, not once per child.
		/// </summary>
		public int ChildFragmentCount = 0;

		public static Browser_Row_Fragment newInstance (INode _node,
			string _tagName,
			List<Browser_Base_Fragment> _listChildRowNodeDataViews,
			string _nodeJSON,
			float _parentWidthPx = 0)
		{
			var f = new Browser_Row_Fragment ();
			f.node = _node;
			f.tagName = _tagName;
			f.parentWidthPx = _parentWidthPx;
			f.listChildRowNodeDataViews = _listChildRowNodeDataViews;
			f.nodeJSON = _nodeJSON;
			return f;
		}

		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			activity = (ABS_Browser_Activity)_activity;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;
			fragmentView = inflater.Inflate (Resource.Layout.browser_viewgroup_row, container, false);
			RestoreStateFromBundle (bundle, app);
			if (node != null) {
				SetUpView ();
				CheckPinning ();
				FragmentViewTag tag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
			}
			return fragmentView;
		}

		public void SetUpView ()
		{
			layoutRoot = fragmentView.FindViewById (Resource.Id.browser_row_container_linearlayout) as LinearLayout;
			AddRowChildren ();
		}

		public override void UpdateContent (INode _node)
		{
			try {
				this.node = _node;
				FragmentViewTag tag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
				// The rebuild re-runs AddRowChildren, which skips children that are already added.
				activity.RunOnUiThread (() => {
					SetUpView ();
				});
			} catch {
			}
			;
		}

		public void AddRowChildren ()
		{
			var fragmentTransaction = ChildFragmentManager.BeginTransaction ();

			ChildFragmentCount++;

			if (listChildRowNodeDataViews != null && listChildRowNodeDataViews.Count > 0) {
				listChildRowNodeDataViews.ForEach ((Browser_Base_Fragment childFragment) => {

					// Skipping children already added keeps a second SetUpView from adding the
					// same fragment twice.
					if (childFragment.IsAdded)
						return;

					// Reset before each child is added, so a minimum height set on the container
					// no longer applies once the row has content.
					this.layoutRoot.SetMinimumHeight (0);

					fragmentTransaction.Add (this.layoutRoot.Id, childFragment, childFragment.tagName);
				});
			}

			// The transaction is committed even when nothing was added to it.
			fragmentTransaction.Commit ();
		}

		public override void OnActivityCreated (Android.OS.Bundle p0)
		{
			base.OnActivityCreated (p0);
		}

		/// <summary>
		/// Returns a random colour string. Next(0x1000000) yields 0 to 0xFFFFFF, formatted as six
		/// uppercase hex digits after '#'; for example, 255 becomes "#0000FF".
		/// </summary>
		public static string RandomHexString ()
		{
			System.Random r = new System.Random ();
			string color = string.Format ("#{0:X6}", r.Next (0x1000000));
			return color;
		}
	}
}
