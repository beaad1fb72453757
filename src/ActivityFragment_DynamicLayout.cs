/*
 * Builds a screen for one node named by the intent's "NodeID" extra. It looks that node and its
 * children up in the application's node store, picks a flow or form layout, and fills the form
 * container with Node_Dynamic_Fragment cells in a single fragment transaction. Screen metrics are
 * measured first because the pixel width is handed to every fragment. Code that holds the activity
 * as an ICoreActivity can reach the node store and the bitmap and typeface caches through it.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.OS;
using System.Collections.Generic;
using System.Linq;
using Core;

namespace Core
{
	[Activity(Label = "ActivityFragmentView")]
	public class ActivityFragment_DynamicLayout : DynamicFragmentHost, ICoreActivity	
	{
		public INode nodeRoot;
		CoreApplication app;

		public IEnumerable<INode> listNodes = null;
		public IEnumerable<INode> listChildren = null;

		/// <summary>
		/// Per-activity caches keyed by string, created empty and handed out only through
		/// BitmapCache and TypefaceCache.
		/// </summary>
		IDictionary<string, Android.Graphics.Bitmap> _dictBitmapCache = new Dictionary<string, Android.Graphics.Bitmap>();

		IDictionary<string, Android.Graphics.Typeface> _dictTypefaceCache = new Dictionary<string, Android.Graphics.Typeface>();

		public IDictionary<string, Android.Graphics.Typeface> TypefaceCache
		{
			get
			{
				return _dictTypefaceCache;
			}
		}

		protected override void OnCreate(Bundle bundle)
		{

			// The theme has to be set before base.OnCreate and SetContentView so the window is
			// built with it.
			SetTheme (Resource.Style.CoreThemeNoActionbarFull);
			base.OnCreate(bundle);

			app = (CoreApplication)this.Application;

			// Has to run before the fragments are created, because activityWidthPx stays 0 until
			// it is measured here.
			this.GetMetrics();

			string strNodeIDFromIntent =  this.Intent.GetStringExtra("NodeID");

			// Both lookups use the same ID. The query below reads nodeRoot.ID for each child, so
			// it relies on this lookup finding the node.
			nodeRoot = app.NodeStore.NodeWithID(strNodeIDFromIntent);
			listNodes = app.NodeStore.Children(strNodeIDFromIntent);

			// Keeps only direct children of the root, ordered by SortOrder and then Name.
			// DistinctBy then drops later entries that repeat an ID, so the first one in sort
			// order wins.
			listChildren = (from n in listNodes where n.ParentID == nodeRoot.ID orderby n.SortOrder, n.Name select n).ToList().DistinctBy(n => n.ID);

			// The extra is read again and compared to the literal "Flow"; any other ID gets the
			// form layout.
			if (this.Intent.GetStringExtra("NodeID") == "Flow") 
				this.SetContentView(Resource.Layout.ActivityView_Flow);
			else
				this.SetContentView(Resource.Layout.ActivityView_Form);


			pd = new ProgressDialog(this);

			// All fragments are added in one transaction, so they appear together when it commits.
			Android.Support.V4.App.FragmentTransaction ft = this.SupportFragmentManager.BeginTransaction();

            int nodeCount = 0;
            // The outer loop adds the whole child list five times. With 3 children that is 15
            // fragments, and nodeCount ends at 15.
            for (int i = 0; i < 5; i++)
            {
                foreach (INode node in listChildren)
                {
                    Node_Dynamic_Fragment f = Node_Dynamic_Fragment.newInstance(node, node.ID, this.activityWidthPx);
                    ft.Add(Resource.Id.formContainer, f);
                    nodeCount++;
                }
            }

			ft.Commit();


            // Reports the total number of fragments added, counting the repeats.
            this.RunOnUiThread(() =>
                    {
                        Toast.MakeText(this, nodeCount.ToString() + " nodes rendered", ToastLength.Long).Show();
                    }
			);
            

		}

      
        /// <summary>
        /// Node store. Provides bespoke data for the activity to access
        /// </summary>
        public NodeStore NodeStore
		{
			get
			{
				return app.NodeStore;
			}
		}

		public IDictionary<string, Android.Graphics.Bitmap> BitmapCache
		{
			get
			{
				return _dictBitmapCache;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this activity is created.
		/// </summary>
		/// <value><c>true</c> if activity created; otherwise, <c>false</c>.</value>
		public bool activityCreated 
		{
			get; 
			set; 
		}

		/// <summary>
		/// Gets or sets the reference tracking I.
		/// </summary>
		/// <value>The reference tracking I.</value>
		public string activityRefTrackingID 
		{
			get; set; 
		}

		/// <summary>
		/// Gets or sets a value indicating whether this activity is paused.
		/// </summary>
		/// <value><c>true</c> if activity is paused; otherwise, <c>false</c>.</value>
		public bool activityIsPaused 
		{ 
			get; 
			set; 
		}

		public void ShowToast(string title)
		{
		}

        public void ShowDialog(string title, string msg, bool finish = false)
		{
		}

		public void ShowProgress(string Message)
		{
			// Both short overloads forward with the localised "PleaseWait" string as the title.
			ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"));
		}

		public void ShowProgress(string Message, bool IsCancelable)
		{
			ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"), IsCancelable);
		}

		public void ShowProgress( string Message, string Title )
		{
		}

		public void ShowProgress( string Message, string Title, bool IsCancelable )
		{
		}

		public void ShowProgressWithTitle (string Message, string Title)
		{
		}

		public void HideProgress()
		{
		}

		public string GetString (int ResId)
		{
			return "";
		}

		/// <summary>
		/// Finishs the activity.
		/// </summary>
		public void FinishActivity()
		{
			this.Finish();
		}

		/// <summary>
		/// Gets the metrics.
		/// </summary>
		public void GetMetrics()
		{
			// Pixel sizes come from the default display and density from the resources. Dp is px
			// divided by density, so 1080 px at density 3 gives 360 dp.
			Display display = this.WindowManager.DefaultDisplay;
			DisplayMetrics outMetrics = new DisplayMetrics();
			display.GetMetrics(outMetrics);



			this.activityDensity    = this.Resources.DisplayMetrics.Density;
			activityHeightDp  = outMetrics.HeightPixels / activityDensity;
			activityHeightPx  = outMetrics.HeightPixels;
			this.activityWidthDp    = outMetrics.WidthPixels / activityDensity;
			this.activityWidthPx    = outMetrics.WidthPixels;
		}

		public float activityWidthPx
		{
			get;
			set;
		}

		public float activityDensity
		{
			get;
			set;
		}

		public float activityWidthDp
		{
			get;
			set;
		}

		public float activityHeightDp
		{
			get;
			set;
		}

		public float activityHeightPx
		{
			get;
			set;
		}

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
    }


}
