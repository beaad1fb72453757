/*
 * Shows the children of one node as rows of panels. OnCreate measures the screen and loads the
 * node named by the "NodeID" extra. It keeps that node's direct children, sorted, and
 * PopulateRowLayouts groups them into rows from their "Style.Cell.Width" percentages. Each row
 * becomes an empty LinearLayout container in the scroll host, and a single transaction adds one
 * Node_Dynamic_Fragment per child into its row's container. Most ICoreActivity members have empty
 * bodies.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Views.Animations;

using Android.Content.Res;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using System.Linq;

using Android.Webkit;

namespace Core
{
	[Activity (Label = "ActivityRowFragments")]
	public class ActivityRowFragments : DynamicFragmentHost, ICoreActivity
	{
		CoreApplication app;

		public INode nodeRoot;

		ScrollView scrollView;
		LinearLayout layoutHost;

		public IEnumerable<INode> listNodes = null;

		public IEnumerable<INode> listChildren = null;

		IDictionary<string, Bitmap> _dictBitmapCache = new Dictionary<string, Bitmap>();

		/// <summary>
		/// Each key lists the children in the row as "id~widthPx" entries joined by '|'. Each value
		/// is the row's container. List order is the on-screen order.
		/// </summary>
		public List<KeyValuePair<string, Android.Widget.LinearLayout>> listRowLayouts = new List<KeyValuePair<string, Android.Widget.LinearLayout>>();

		IDictionary<string, Typeface> _dictTypefaceCache = new Dictionary<string, Typeface>();

		public IDictionary<string, Typeface> TypefaceCache {
			get {
				return _dictTypefaceCache;
			}
		}

		protected override void OnCreate(Bundle bundle)
		{
			// The theme is set before base.OnCreate so that views inflated later pick it up.
			SetTheme (Resource.Style.SpecialsTheme);
			base.OnCreate(bundle);

			app = (CoreApplication)Application;

			// Must run before PopulateRowLayouts, because every pixel width there is derived from
			// activityWidthPx.
			GetMetrics();

			string nodeID = Intent.GetStringExtra("NodeID");
			nodeRoot = app.NodeStore.NodeWithID(nodeID);
			listNodes = app.NodeStore.Children (nodeID);
			// Only nodes whose ParentID is the root's ID are kept. They are ordered by SortOrder,
			// then Name, and deduplicated by ID.
			listChildren = listNodes.Where (n => n.ParentID == nodeRoot.ID).OrderBy (node => node.SortOrder).ThenBy (node => node.Name).ToList ().DistinctBy (n => n.ID);

			SetContentView (Resource.Layout.fragment_row_layouts_simple);

			scrollView = FindViewById<ScrollView> (Resource.Id.rows_scrollView);
			layoutHost = FindViewById<LinearLayout> (Resource.Id.row_layouts_container);

			PopulateRowLayouts ();

			// Rows join the host before the transaction, so the generated container ids passed to
			// Add exist in the view hierarchy when the fragments attach.
			if (listRowLayouts.Count > 0) {
				listRowLayouts.ForEach (rowItem => {
					layoutHost.AddView (rowItem.Value);
				});
			}

			// Set up fragments.
			Android.Support.V4.App.FragmentTransaction fragmentTransaction = SupportFragmentManager.BeginTransaction ();

			listRowLayouts.ForEach (rowItem => {
				// A key such as "A~324|B~324|C~432" splits into entries, and each entry splits on
				// '~' into a node ID and a pixel width.
				string[] strArrChildNodes = rowItem.Key.Split ('|');

				for(int i = 0; i < strArrChildNodes.Count (); i ++){
					string[] childNode = strArrChildNodes [i].Split ('~');    

					INode node = NodeStore.NodeWithID (childNode [0]);

					int width = int.Parse (childNode [1]);

					Node_Dynamic_Fragment rowFragmentA = Node_Dynamic_Fragment.newInstance (node, node.ID, activityWidthPx, false);

					fragmentTransaction.Add (rowItem.Value.Id, rowFragmentA);
				}
			});

			// One commit covers the fragments of every row.
			fragmentTransaction.Commit ();



			pd = new ProgressDialog(this);

			styleBodyForegroundColor = string.Empty;
			if(nodeRoot.Tags.ContainsKey("Style.Body.ForegroundColor")) {
				styleBodyForegroundColor = nodeRoot.Tags["Style.Body.ForegroundColor"];
			}
		}

		public void PopulateRowLayouts() {
			// rowNumber starts at 1 and rises after each finished row, so it holds the number of
			// the row still being filled.
			int rowNumber = 1;
			int widthRunningTotal = 0;

			string nodeRow = string.Empty;
			string nodeChildrenRow = string.Empty;

			foreach (INode child in listChildren) {
				// Set up new row.
				if (child.Tags != null && child.Tags.ContainsKey ("Style.Cell.Width")) {
					int siblingWidth = 0;

					string percentageWidth = child.Tags ["Style.Cell.Width"];
					// The percent sign, if present, is removed before parsing. If parsing
					// fails, TryParse leaves siblingWidth at 0.
					if (int.TryParse (percentageWidth.TrimEnd ('%'), out siblingWidth)) {
					}

					if (siblingWidth != 100) {
						// Work out if the current node is at the end of the row.
						if (widthRunningTotal + siblingWidth > 100) {
							ClosePendingRow (ref nodeRow, ref nodeChildrenRow, ref widthRunningTotal, ref rowNumber);
						}
						widthRunningTotal += siblingWidth;

						// A row closes when the running total reaches 100. For example, on
						// a 1080 px screen, widths of 30%, 30% and 40% give 324, 324 and 432 px.
						// The row key becomes "A~324|B~324|C~432", and only the closing entry has
						// no trailing '|'.
						if (widthRunningTotal >= 100) {
							// activityWidthPx is a float, so activityWidthPx / 100 keeps its
							// fraction. For example, 1080 / 100 = 10.8, and 30 × 10.8 = 324.
							int actualWidth = (int)System.Math.Round ((double)(siblingWidth * (activityWidthPx / 100)), 0);

							nodeRow = nodeRow + child.ID + "~" + actualWidth;
							nodeChildrenRow = nodeChildrenRow + child.Name + "|";
							LinearLayout rowLayoutSibling = CreateRowLayout(nodeRow, nodeChildrenRow);
							listRowLayouts.Add (new KeyValuePair<string, LinearLayout> (nodeRow, rowLayoutSibling));

							nodeRow = string.Empty;
							nodeChildrenRow = string.Empty;

							widthRunningTotal = 0;
							rowNumber = rowNumber + 1;
						}
						else {
							int actualWidth = (int)System.Math.Round ((double)(siblingWidth * (activityWidthPx / 100)), 0);

							nodeRow = nodeRow + child.ID + "~" + actualWidth + "|";
							nodeChildrenRow = nodeChildrenRow + child.Name + "|";
						}
					}
					else {
						ClosePendingRow (ref nodeRow, ref nodeChildrenRow, ref widthRunningTotal, ref rowNumber);
						nodeRow = child.ID + "~" + activityWidthPx;
						nodeChildrenRow = child.Name;
						ClosePendingRow (ref nodeRow, ref nodeChildrenRow, ref widthRunningTotal, ref rowNumber);
					}
				}
				else {
					// A child with no width tag fills a row by itself at full screen width, as in
					// "C~1080".
					ClosePendingRow (ref nodeRow, ref nodeChildrenRow, ref widthRunningTotal, ref rowNumber);
					nodeRow = child.ID + "~" + activityWidthPx;
					nodeChildrenRow = child.Name;


					LinearLayout rowLayoutSibling = CreateRowLayout(nodeRow, nodeChildrenRow);
					listRowLayouts.Add (new KeyValuePair<string, LinearLayout> (nodeRow, rowLayoutSibling));

					nodeRow = string.Empty;
					nodeChildrenRow = string.Empty;

					rowNumber = rowNumber + 1;
				}
			}

			ClosePendingRow (ref nodeRow, ref nodeChildrenRow, ref widthRunningTotal, ref rowNumber);

			// Show a toast.
			RunOnUiThread (() => 
				Toast.MakeText(this, "row count: " + rowNumber, ToastLength.Long).Show()
			);
		}

		private void ClosePendingRow (ref string nodeRow, ref string nodeChildrenRow, ref int widthRunningTotal, ref int rowNumber) {
			if (nodeRow == string.Empty)
				return;
			nodeRow = nodeRow.TrimEnd ('|');
			listRowLayouts.Add (new KeyValuePair<string, LinearLayout> (nodeRow, CreateRowLayout (nodeRow, nodeChildrenRow)));
			nodeRow = string.Empty;
			nodeChildrenRow = string.Empty;
			widthRunningTotal = 0;
			rowNumber = rowNumber + 1;
		}

		public LinearLayout CreateRowLayout(string rowID, string rowText) {
			LinearLayout layoutRow = new LinearLayout(this);
			// The generated id is unique, which lets the fragment transaction use this layout as a
			// container.
			layoutRow.Id = View.GenerateViewId ();

			LinearLayout.LayoutParams rowLP = new LinearLayout.LayoutParams (LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
			layoutRow.LayoutParameters = rowLP;

			return layoutRow;
		}

		public LinearLayout CreateChildLayout(string nodeID, int width) {
			LinearLayout layoutRow = new LinearLayout(this);

			// The width is a fixed pixel value, and the height fills the row.
			LinearLayout.LayoutParams layoutParamsSibling = new LinearLayout.LayoutParams (width, LinearLayout.LayoutParams.MatchParent);
			layoutRow.LayoutParameters = layoutParamsSibling;

			// DEBUG: Make it a different color and add the node name.
			string colorString = Utilities.RandomHexString();
			layoutRow.SetBackgroundColor (Android.Graphics.Color.ParseColor (colorString));

			TextView lblText = new TextView(this);
			lblText.Text = nodeID.ToString ();

			LinearLayout.LayoutParams lblLP = new LinearLayout.LayoutParams (LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
			lblText.LayoutParameters = lblLP;

			layoutRow.AddView(lblText);

			return layoutRow;
		}


		public NodeStore NodeStore {
			get {
				return app.NodeStore;
			}
		}

		public IDictionary<string, Bitmap> BitmapCache {
			get {
				return _dictBitmapCache;
			}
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

		public void ShowToast(string title)
		{
			
		}

		public void ShowDialog(string title, string msg, bool finish = false)
		{
			
		}

		public void ShowProgress(string Message)
		{
			// Both single-argument overloads pass the localised "PleaseWait" string as the title
			// to the longer overloads.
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

		public void FinishActivity() {
			Finish ();
		}

		public void GetMetrics() {
			// get display width & density
			Display display = WindowManager.DefaultDisplay;
			DisplayMetrics outMetrics = new DisplayMetrics ();
			display.GetMetrics (outMetrics);

			// Density comes from Resources, while the pixel sizes come from the default display.
			// Dp values are pixels divided by density, so 1080 px at density 3 gives 360 dp.
			activityDensity = Resources.DisplayMetrics.Density;

			activityHeightDp = outMetrics.HeightPixels / activityDensity;
			activityHeightPx = outMetrics.HeightPixels;

			activityWidthDp = outMetrics.WidthPixels / activityDensity;
			activityWidthPx = outMetrics.WidthPixels;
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

		public void SessionReset() {
			
		}

		public void SessionResetVouchers() {
			
		}

		public void SessionExpireVouchers(string voucherIDs) {
			
		}

		public void ShowSessionReset(bool emptySessionResetDisplayMsg) {
			
		}

		public void ShowBlockingDialog(string msg) {
			
		}

		public void ShowBlockWarningDialog(string msg) {
			
		}

		public void HideBlockingDialog() {
			
		}

		public void RefreshView() {
			
		}
	}




}
