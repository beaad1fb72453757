/*
 * Shows one node as a tappable card. OnCreateView inflates the pager layout, restores saved state,
 * writes the node's name, applies cell and container styles taken from the node, and tags the view
 * with the node and tag name. Tapping the card removes this fragment, with a fade, through the
 * child fragment manager of the fragment tagged "list". OnAttach stores the activity that
 * OnCreateView later relies on, and Android calls OnAttach first.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Views.Animations;
using Java.Lang;
using Android.Webkit;

using Newtonsoft.Json;

namespace Core
{
	public class Pager_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;

		public float parentWidthPx = 0;
		BrowserViewHelper.CellStyle cellStyles;

		int pagingCount = 0;

		public Pager_Fragment() {}
		/// <summary>
		/// Fields are set straight on a new instance. parentWidthPx defaults to 0 and is passed on
		/// to the container styling.
		/// </summary>
		public static Pager_Fragment newInstance(INode _node, string _tagName, int _pagingCount, float _parentWidthPx = 0)
		{
			return new Pager_Fragment() {node = _node,tagName = _tagName,pagingCount = _pagingCount, parentWidthPx = _parentWidthPx};
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;

			fragmentView = inflater.Inflate(Resource.Layout.fragment_node_pager, container, false);

			RestoreStateFromBundle (bundle, app);

			if(node != null) {
				// The saved pagingCount is read only when newInstance supplied zero.
				if(pagingCount == 0 && bundle != null) {
					pagingCount = bundle.GetInt ("pagingCount");
				}

				TextView txt = fragmentView.FindViewById<TextView>(Resource.Id.txt_name) as TextView;
				txt.Text = node.Name;

				// Set the colors after the base "Tag" properties have been set.
				cellStyles = new BrowserViewHelper.CellStyle (node);
				BrowserViewHelper.SetContainerStyles (activity, cellStyles, fragmentView, node.ID, parentWidthPx);

				// Looked up once, when the view is created. The click handler later removes this
				// fragment through that fragment's ChildFragmentManager.
				var parentListFragment = (CoreListFragment)((Android.Support.V4.App.FragmentActivity)activity).SupportFragmentManager.FindFragmentByTag ("list");

				fragmentView.Click += delegate {
					var transaction = parentListFragment.ChildFragmentManager.BeginTransaction ();
					transaction.SetTransition (Android.Support.V4.App.FragmentTransaction.TransitFragmentFade);

					transaction.Remove (this);
					transaction.Commit ();
				};

				SetUpView ();

				FragmentViewTag tag = new FragmentViewTag(node, tagName);
				// View.Tag holds a Java object, so the managed tag is wrapped before it is stored.
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);
			}

			return fragmentView;
		}
		public void SetUpView() {
			
		}

		public override void UpdateContent (INode _node)
		{
			
		}

		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			activity = (ABS_Browser_Activity)_activity;

		}

		public override void OnActivityCreated (Bundle p0)
		{
			base.OnActivityCreated (p0);
		}
	}
}
