/*
 * Shows the direct children of one node as a stack of fragments. OnCreate reads the screen metrics
 * first, because the width in pixels is passed to every fragment. It then loads the root node and
 * its children from the application's node store using the NodeID intent extra, picks one of two
 * layouts, and adds all fragments in a single transaction. Through ICoreActivity the class also
 * exposes the node store, a string-keyed bitmap cache and the measured screen sizes.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Graphics;
using System.Linq;
using System.Collections.Generic;
using Android.Util;
using Android.Widget;
using Android.Graphics.Drawables;
using Android.Views;


namespace Core
{
	[Activity (Label = "ActivityFragmentView")]
	public class ActivityFragmentView : Android.App.Activity, ICoreActivity
	{
		private CoreApplication app;

		// data
		public INode nodeRoot;
		public IEnumerable<INode> listNodes = null;
		public IEnumerable<INode> listChildren = null;
		/// <summary>
		/// Bitmaps keyed by string, handed out through BitmapCache; it starts empty and lives as
		/// long as the activity instance.
		/// </summary>
		private IDictionary<string, Bitmap> _dictBitmapCache = new Dictionary<string, Bitmap> ();

		protected override void OnCreate (Android.OS.Bundle bundle)
		{
			base.OnCreate (bundle);

			app = (CoreApplication)this.Application;

			// Must run before the fragments are built, because activityWidthPx is read in the loop
			// below and would still be 0 otherwise.
			GetMetrics ();

			var strNodeID = Intent.GetStringExtra ("NodeID");
			nodeRoot = app.NodeStore.NodeWithID (strNodeID);
			listNodes = app.NodeStore.Children (strNodeID);

			// Keeps only nodes whose ParentID matches the root, sorted by SortOrder then Name;
			// DistinctBy keeps the first node for each ID, so duplicate IDs from the store yield a
			// single entry.
			listChildren = (from n in listNodes
				where (n.ParentID == nodeRoot.ID)
				orderby n.SortOrder, n.Name
				select n).ToList ().DistinctBy(n => n.ID);

			// pageControl
			if (Intent.GetStringExtra ("NodeID") == "Flow") {
				// set content
				SetContentView (Resource.Layout.NodeViewFragmentsPageController);
			} else {
				// set content
				SetContentView (Resource.Layout.NodeViewFragments);
			}

			// set views
			// main layout container
			var layoutMain = FindViewById (Resource.Id.LayoutContainerFragment) as ViewGroup;

			// default body color
			var styleBodyForegroundColor = string.Empty;

			if (nodeRoot.Tags.ContainsKey ("Style.Body.ForegroundColor")) {
				styleBodyForegroundColor = nodeRoot.Tags ["Style.Body.ForegroundColor"];
			}

			var trans = this.FragmentManager.BeginTransaction ();

			// The outer loop repeats the whole set of children ten times, so three children give
			// thirty fragments, all added to the same container.
			for (int i = 0; i<10;i++) {
				foreach (var child in listChildren) {
					var nodeFragment = NodeFragment.newInstance (child, child.ID, activityWidthPx, false);

					trans.Add (Resource.Id.LayoutContainerFragment, nodeFragment);
				}
			}
			// None of the fragments is attached until this single commit runs.
			trans.Commit ();
		}

		public NodeStore NodeStore {
			get { return app.NodeStore; }
		}			

		public IDictionary<string, Bitmap> BitmapCache {
			get { return _dictBitmapCache; }
		}

		public bool activityCreated {
			get;
			set;
		}

		public string activityRefTrackingID {
			get;
			set;
		}

		public bool activityIsPaused {
			get;
			set;
		}

		public void ShowToast (string title)
		{
		}

		public void ShowDialog (string title, string msg, bool finish = false)
		{			
		}

		public void ShowProgress (string Message)
		{			
			ShowProgress (Message, app.Localisation.GetStringWithKey ("PleaseWait"));
		}

		public void ShowProgress (string Message, bool IsCancelable)
		{
			ShowProgress (Message, app.Localisation.GetStringWithKey ("PleaseWait"), IsCancelable);
		}

		public void ShowProgress (string Message, string Title)
		{
		}

		public void ShowProgress (string Message, string Title, bool IsCancelable)
		{
		}

		public void ShowProgressWithTitle (string Message, string Title)
		{
		}

		public void HideProgress ()
		{
		}

		public string GetString (int ResId)
		{
			return "";
		}

		public void FinishActivity ()
		{
			Finish ();
		}

		public void GetMetrics ()
		{
			var display = this.WindowManager.DefaultDisplay;
			var dm = new DisplayMetrics ();
			display.GetMetrics (dm);
			// Density comes from the resources while pixel counts come from the default display;
			// dp values are pixels divided by density, so 1080 px at density 2.625 gives about 411
			// dp.
			activityDensity = this.Resources.DisplayMetrics.Density;
			activityHeightDp = dm.HeightPixels / activityDensity;
			activityHeightPx = dm.HeightPixels;
			activityWidthDp = dm.WidthPixels / activityDensity;
			activityWidthPx = dm.WidthPixels;
		}

		public float activityWidthPx {
			get;
			set;
		}

		public float activityDensity {
			get;
			set;
		}

		public float activityWidthDp {
			get;
			set;
		}

		public float activityHeightDp {
			get;
			set;
		}

		public float activityHeightPx {
			get;
			set;
		}

		public void SessionReset ()
		{			
		}

		public void SessionResetVouchers ()
		{						
		}

		public void SessionExpireVouchers (string voucherIDs)
		{			
		}

		public void ShowSessionReset (bool emptySessionResetDisplayMsg)
		{			
		}

		public void ShowBlockingDialog (string msg)
		{			
		}

		public void ShowBlockWarningDialog (string msg)
		{
		}

		public void HideBlockingDialog ()
		{			
		}

		public void RefreshView ()
		{
		}
	}
}
