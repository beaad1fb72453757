/*
 * Shows the children of one node as a vertical stack of views. OnCreate reads a node ID from the
 * launching intent, loads that node and its children from the application's NodeStore, and picks a
 * layout. It then adds a NodeView for each child to the layout's NodeView container. GetMetrics
 * has to run first, because each child view is sized from the measured screen width. The members
 * under TEMP satisfy ICoreActivity; most have no body, and the rest forward to the store, the
 * bitmap cache or Finish.
 */
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;

namespace Core
{
	[Activity (Label = "ActivityNodeView")]
	public class ActivityNodeView : Activity, ICoreActivity
    {
        CoreApplication app;

        /// <summary>
        /// Holds every child that NodeStore.Children returns for the requested ID, before
        /// filtering.
        /// </summary>
        public IEnumerable<INode> listNodes = null;
        /// <summary>
        /// Only the direct children of nodeRoot, sorted and with duplicate IDs removed.
        /// </summary>
        public IEnumerable<INode> listChildren = null;

        public INode nodeRoot;

		/// <summary>
		/// Bitmaps keyed by string and kept for the life of this activity instance; it is exposed
		/// through BitmapCache.
		/// </summary>
		IDictionary<string, Bitmap> _dictBitmapCache = new Dictionary<string, Bitmap>();

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			app = (CoreApplication)this.Application;

            // Must run before the child views are built, since activityWidthPx is passed to every
            // NodeView.
            GetMetrics();

			// Load node data
			string nodeTypeFlows = Intent.GetStringExtra("NodeID");

			nodeRoot = app.NodeStore.NodeWithID(nodeTypeFlows);
            listNodes = app.NodeStore.Children(nodeTypeFlows);
            // Keeps nodes whose ParentID matches the root, sorts them by SortOrder and then Name,
            // and drops later nodes that repeat an ID. Because of the sort, the copy kept is the
            // first in that order. DistinctBy is deferred, so the distinct pass runs again each
            // time listChildren is enumerated.
            listChildren = listNodes

                .Where(n => n.ParentID == nodeRoot.ID)
                .OrderBy(node => node.SortOrder)
                .ThenBy(node => node.Name)
                .ToList()
                .DistinctBy(n => n.ID);

			// The ID "Flow" selects the flow layout and any other ID the list layout. Both layouts
			// must contain a ViewGroup with the id NodeView.
			if (Intent.GetStringExtra("NodeID") == "Flow")
			{
				SetContentView(Resource.Layout.Frame_NodeViewFlow);
			}
			else
			{
				SetContentView(Resource.Layout.Frame_NodeViewList);
			}


            ViewGroup layout = FindViewById(Resource.Id.NodeView) as ViewGroup;

            // Stays empty when the root has no Style.Body.ForegroundColor tag; the value is handed
            // unchanged to each child view.
            string foregroundColor = string.Empty;
            if (nodeRoot.Tags.ContainsKey("Style.Body.ForegroundColor"))
            {
                foregroundColor = nodeRoot.Tags["Style.Body.ForegroundColor"];
            }

            // Create nodeview for each node
            for (int i = 0; i < 10; i++)
                foreach (var child in listChildren)
                {
                    NodeView nodeviewChild = new NodeView(this, child, activityWidthPx, foregroundColor);
                    layout.AddView(nodeviewChild);
                }

		}


		#region TEMP

		public NodeStore NodeStore
		{
			get { return app.NodeStore; }
		}

		public IDictionary<string, Bitmap> BitmapCache
		{
			get { return _dictBitmapCache; }
		}

		public bool activityCreated { get; set; }
		public string activityRefTrackingID { get; set; }
		public bool activityIsPaused { get; set; }

		public void ShowToast(string title)
		{
		}

		public void ShowDialog(string title, string msg, bool finish = false)
		{
		}

		public void ShowProgress(string Message)
		{
			// The one- and two-argument overloads use the localised "PleaseWait" string as the
			// title.
			ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"));
		}

		public void ShowProgress(string Message, bool IsCancelable)
		{
			ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"), IsCancelable);
		}

		public void ShowProgress(string Message, string Title)
		{		
		}

		public void ShowProgress(string Message, string Title, bool IsCancelable)
		{
		}

		public void ShowProgressWithTitle(string Message, string Title)
		{
		}

		public void HideProgress()
		{
		}

		public string GetString(int ResId)
		{
				return "";
		}
		public void FinishActivity()
		{
			Finish();
		}

		/// <summary>
		/// Converts the display size to dp by dividing pixels by the density factor. For example,
		/// 1080 px wide at density 3.0 gives 360 dp.
		/// </summary>
		public void GetMetrics()
        {
            var display = WindowManager.DefaultDisplay;
            var metrics = new DisplayMetrics();
            display.GetMetrics(metrics);

            activityDensity = Resources.DisplayMetrics.Density;

            activityHeightDp = metrics.HeightPixels / activityDensity;
            activityHeightPx = metrics.HeightPixels;

            activityWidthDp = metrics.WidthPixels / activityDensity;
            activityWidthPx = metrics.WidthPixels;
        }

        public float activityWidthPx { get; set; }
        public float activityDensity { get; set; }
        public float activityWidthDp { get; set; }
        public float activityHeightDp { get; set; }
        public float activityHeightPx { get; set; }

        public void SessionReset()
        {
        }

        public void SessionResetVouchers()
        {
        }

        public void SessionExpireVouchers(string voucherIDs)
        {
        }

        public void ShowSessionReset(bool emptySessionResetDisplayMsg)
        {
        }

        public void ShowBlockingDialog(string msg)
        {
        }

        public void ShowBlockWarningDialog(string msg)
        {
        }

        public void HideBlockingDialog()
        {
        }

        public void RefreshView()
        {
        }

        #endregion
    }
}
