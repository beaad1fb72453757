/*
 * Shows the vouchers for one wallet tab in a vertical RecyclerView and opens a browser screen when
 * a row is tapped. newInstance stores the tab tag, and OnCreateView inflates the list.
 * setupRecyclerView then copies and sorts the matching voucher list from the CoreApplication and
 * gives it to NodeRecyclerViewAdapter. The adapter finds each voucher's node in NodeStore to show
 * its title. It also swaps a click handler on the recycled holder, which resolves a node ID
 * through NavigationProcessor and starts ABS_Browser_Activity on the UI thread. listVouchers is
 * static, so all instances share it and the latest OnCreateView replaces it.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;

using Java.Lang;

using Newtonsoft.Json;


using System.Threading.Tasks;
using Core;

using Environment = System.Environment;
using String = System.String;

#endregion

namespace Core
{
	/// <summary>
	/// Adapts a delegate to View.IOnClickListener; OnClick does nothing while Handler is null, and
	/// Handler can be swapped after construction.
	/// </summary>
	public class ClickListener : Java.Lang.Object, View.IOnClickListener
	{
		public ClickListener (Action<View> handler)
		{
			Handler = handler;
		}

		public Action<View> Handler {
			get;
			set;
		}

		public void OnClick (View v)
		{
			if (Handler != null)
				Handler (v);
		}
	}

	public class TicketWalletListFragment_Recycler : Android.Support.V4.App.Fragment
	{
		CoreApplication app;
		public String tabTag;
		private RecyclerView recyclerView;
		/// <summary>
		/// Static, so shared by every fragment instance; OnCreateView resets it to an empty list
		/// before setupRecyclerView fills it.
		/// </summary>
		public static List<Node.Voucher> listVouchers;

		public static TicketWalletListFragment_Recycler newInstance (string _tabTag)
		{
			var fragment = new TicketWalletListFragment_Recycler ();
			fragment.tabTag = _tabTag;
			return fragment;
		}

		public override Android.Views.View OnCreateView (Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
		{
			// The hosting activity's Application must be a CoreApplication, otherwise this cast
			// throws InvalidCastException.
			app = (CoreApplication)Activity.Application;

			listVouchers = new List<Node.Voucher> ();

			View rootView = inflater.Inflate (Resource.Layout.mod_simplenavigation_recycle, container, false);

			// Assumes the inflated layout's root view is itself the RecyclerView.
			recyclerView = (RecyclerView)rootView;
			setupRecyclerView (recyclerView);

			return recyclerView;
		}

		private void setupRecyclerView (RecyclerView recyclerView)
		{
			// Tags are compared exactly, so any other tag leaves listVouchers empty and the list
			// shows no rows. Active puts the latest expiry first, available sorts names Z to A,
			// and expired puts the earliest expiry first. For example, with expiries e1 before e2,
			// active shows e2 then e1 and expired shows e1 then e2.
			if (tabTag == "active")
				listVouchers = ((app.ListActiveVouchers.OrderByDescending (v => v.Expiry)).ToList ());
			if (tabTag == "available")
				listVouchers = ((app.ListAvailableVouchers.OrderByDescending (v => v.Name)).ToList ());
			if (tabTag == "expired")
				listVouchers = ((app.ListExpiredVouchers.OrderBy (v => v.Expiry)).ToList ());
			recyclerView.SetLayoutManager (new LinearLayoutManager (recyclerView.Context));
			// The adapter keeps this same list object, so ItemCount and GetValueAt read
			// listVouchers as it stands.
			recyclerView.SetAdapter (new NodeRecyclerViewAdapter (Activity, listVouchers));
		}
    

		public class NodeRecyclerViewAdapter : RecyclerView.Adapter
		{
			int background;
			TypedValue typedValue = new TypedValue ();
			List<Node.Voucher> tickets;
			Activity parent;
			CoreApplication app;

			public NodeRecyclerViewAdapter (Activity context, List<Node.Voucher> items)
			{
				app = (CoreApplication)context.Application;
				parent = context;
				// Resolves the theme's selectableItemBackground to a resource ID once, and
				// OnCreateViewHolder then applies it to every new row.
				parent.Theme.ResolveAttribute (Resource.Attribute.selectableItemBackground, typedValue, true);

				background = typedValue.ResourceId;

				tickets = items;
			}

			/// <summary>
			/// Throws ArgumentOutOfRangeException for a position outside 0 to Count - 1.
			/// </summary>
			public Node.Voucher GetValueAt (int position)
			{
				return tickets [position];
			}

			public override RecyclerView.ViewHolder OnCreateViewHolder (ViewGroup parent, int viewType)
			{
				//inflate your layout and pass it to view holder
				View newcol = LayoutInflater.From (parent.Context).Inflate (Resource.Layout.activity_ticketwallet_recycler_content, parent, false);
				newcol.SetBackgroundResource (background);
				return new ViewHolder (newcol);
			}

			public override void OnBindViewHolder (RecyclerView.ViewHolder holder, int position)
			{
				//fill in your items
				var h = holder as ViewHolder;
				// NodeWithID can return null. The title is cleared first so a recycled row never
				// keeps an earlier voucher's name, and a null node also makes the click handler
				// return early.
				h.node = app.NodeStore.NodeWithID(tickets [position].ID);
				h.txtTitle.Text = String.Empty;
				if (h.node != null) {
					h.txtTitle.Text = h.node.Name;
            
				}

				// Holders are reused across positions, so the handler from the previous bind must
				// be removed. Otherwise one tap would navigate once for every voucher this holder
				// has shown.
				if (h.ClickHandler != null) {
					h.View.Click -= h.ClickHandler;
				}

				// The delegate reads h.node when it is clicked, not when it is bound, so it acts
				// on the node from the holder's latest bind.
				h.ClickHandler = delegate(object sender, EventArgs e) {
					if (h.node == null)
						return;
					Context ctx = h.View.Context;

					Dictionary<string, string> dictHeaders = new Dictionary<string, string> ();
					dictHeaders.Add ("InitType", "Query");
					// Builds a query on the node ID; an ID of 42 gives //@ID='42'.
					dictHeaders.Add("Query", "//@ID='" + h.node.ID + "'");

					// The callback may arrive off the UI thread, so the intent is built and
					// started inside RunOnUiThread.
					NavigationProcessor.GetNodeIDForNavAction (dictHeaders, (ICoreActivity)parent, (strNodeID) => {
						parent.RunOnUiThread (() => {
							Android.Content.Intent intent = new Android.Content.Intent ();
							intent.SetClass (parent, typeof(ABS_Browser_Activity));
							intent.PutExtra ("NodeID", strNodeID);
							intent.PutExtra ("Orientation", "portrait");
							parent.StartActivity (intent);
						});
					});  

				};
				h.View.Click += h.ClickHandler;


			}

			// Return the size of your itemsList (invoked by the layout manager)
			public override int ItemCount {
				get { return tickets.Count; }
			}

			/// <summary>
			/// _activity must be a TicketWalletActivity, or the cast throws. The icon defaults to
			/// 50 dp square and is resized only when both the Style.Icon.W and Style.Icon.H tags
			/// exist.
			/// </summary>
			public void ApplyStyling (Android.App.Activity _activity, View view, INode node, ImageView icon, LinearLayout layoutTextHolder, TextView txtTitle, TextView txtSubtitleOne, TextView txtSubtitleTwo)
			{
				TicketWalletActivity activity = (TicketWalletActivity)_activity;

				string foregroundColour = String.Empty;
				BrowserViewHelper.CellStyle celStyle = new BrowserViewHelper.CellStyle (node);
				BrowserViewHelper.SetContainerStyles ((ICoreActivity)parent, celStyle, view, node.ID, 0);


				int imgViewWidthPx = (int)(50 * activity.Resources.DisplayMetrics.Density);
				int imgViewHeightPx = (int)(50 * activity.Resources.DisplayMetrics.Density);

				if ((node.Tags != null) && node.Tags.ContainsKey ("Style.Icon")) {
					string strStyleIcon = node.Tags ["Style.Icon"];
					if (!String.IsNullOrEmpty (strStyleIcon)) {
						if (node.Tags.ContainsKey ("Style.Icon.W") && node.Tags.ContainsKey ("Style.Icon.H")) {
							var width = Convert.ToInt32 (node.Tags ["Style.Icon.W"]);
							// Converts dp to pixels with rounding: a width of 40 at density 2.0
							// gives 40 * 2 + 0.5 = 80.5, so 80 px. A non-numeric tag makes
							// Convert.ToInt32 throw FormatException.
							imgViewWidthPx = (int)((width) * activity.Resources.DisplayMetrics.Density + 0.5f);
							icon.LayoutParameters.Width = imgViewWidthPx;
							var height = Convert.ToInt32 (node.Tags ["Style.Icon.H"]);
							imgViewHeightPx = (int)((height) * activity.Resources.DisplayMetrics.Density + 0.5f);
							icon.LayoutParameters.Height = imgViewHeightPx;
						}
						// The async lambda becomes an async void delegate, so impTask completes at
						// the first await and does not track when the image finishes loading.
						Task impTask = new Task (async () => {
							await BrowserViewHelper.GetImageViewImage (activity, icon, strStyleIcon, imgViewWidthPx, imgViewHeightPx, true);
						});
						impTask.Start ();
						icon.Visibility = ViewStates.Visible;
						float scale = activity.Resources.DisplayMetrics.Density;
						// Adds 5 dp of vertical padding; at density 3 that gives 15.5, so 15 px.
						int dpAsPixelsvert = (int)(5 * scale + 0.5f);
						layoutTextHolder.SetPadding (0, dpAsPixelsvert, 0, dpAsPixelsvert);
					}
				} else {
					icon.Visibility = ViewStates.Gone;
				}
				// Below API 21, a cell with no margin background colour gets the
				// ripple_small_padded drawable instead.
				if ((int)Android.OS.Build.VERSION.SdkInt < 21 && string.IsNullOrEmpty (celStyle.strStyleCellMarginBackgroundColor)) 
	                view.SetBackgroundResource (Resource.Drawable.ripple_small_padded);
		
				// The cell's own foreground colour overrides the root body colour. If neither is
				// set, the text colours stay untouched.
				if (!String.IsNullOrEmpty (app.rootActivityStyles.styleBodyForegroundColor)) {
					foregroundColour = app.rootActivityStyles.styleBodyForegroundColor;
				}
				if (!String.IsNullOrEmpty (celStyle.strStyleCellForegroundColor)) {
					foregroundColour = celStyle.strStyleCellForegroundColor;
				}
				if (!String.IsNullOrEmpty (foregroundColour)) {
					Android.Graphics.Color cellForegroundColour = Utilities.GetColorFromHexString (foregroundColour);
					txtTitle.SetTextColor (cellForegroundColour);
					txtSubtitleOne.SetTextColor (cellForegroundColour);
					txtSubtitleTwo.SetTextColor (cellForegroundColour);
				}
				if (!String.IsNullOrEmpty (celStyle.strStyleCellFontSize)) {
	                txtTitle.SetTextSize (Android.Util.ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (celStyle.strStyleCellFontSize));
	                // The first subtitle is drawn 6 sp smaller than the title.
	                txtSubtitleOne.SetTextSize (Android.Util.ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (celStyle.strStyleCellFontSize) - 6);
				}

				txtTitle.Text = node.Name;

				Utilities.ConsoleLog (CultureInfo.CurrentCulture);
				if (!String.IsNullOrEmpty (node ["TimeStamp"])) {
					DateTime parsedDate;
					// ToLocalTime treats a parsed value with unspecified kind as UTC. If parsing
					// fails, the subtitle keeps whatever visibility it already had.
					if (DateTime.TryParse (node ["TimeStamp"], out parsedDate)) {
						DateTime date = parsedDate.ToLocalTime ();
						txtSubtitleOne.Text = app.Localisation.GetStringWithKey ("Purchased") + " " + date.ToString ("ddd d MMM yyyy", CultureInfo.CurrentCulture) + " " + app.Localisation.GetStringWithKey ("At") + " " + date.ToString ("HH:mm", CultureInfo.CurrentCulture);
						txtSubtitleOne.Visibility = ViewStates.Visible;

					}
				} else {
					txtSubtitleOne.Visibility = ViewStates.Gone;
				}
		
				//Set FontFamily
				try {
					// A null Tags dictionary or a failing GetTypeFace throws here, and the empty
					// catch swallows it, leaving the default fonts. The subtitle font tag is
					// applied second, so it overrides the cell font for txtSubtitleOne.
					if (node.Tags.ContainsKey ("Style.Cell.FontName")) {
						Android.Graphics.Typeface currentTypeface = app.GetTypeFace (app, node.Tags ["Style.Cell.FontName"] + ".ttf");
						if (currentTypeface != null) {
							txtTitle.SetTypeface (currentTypeface, Android.Graphics.TypefaceStyle.Normal);
							txtSubtitleOne.SetTypeface (currentTypeface, Android.Graphics.TypefaceStyle.Normal);
						}
					}
					if (node.Tags.ContainsKey ("Style.Cell.Subtitle.FontName")) {
						Android.Graphics.Typeface subTypeface = app.GetTypeFace (app, node.Tags ["Style.Cell.Subtitle.FontName"] + ".ttf");
						if (subTypeface != null) {
							txtSubtitleOne.SetTypeface (subTypeface, Android.Graphics.TypefaceStyle.Normal);
						}
					}
				} catch { }
			}

			/// <summary>
			/// Looks up the row's child views once per inflated row, so binding a recycled row does
			/// not repeat FindViewById.
			/// </summary>
			public class ViewHolder : RecyclerView.ViewHolder
			{
				public ViewHolder (View view) : base (view)
				{
					View = view;
					layoutTextHolder = view.FindViewById<LinearLayout> (Resource.Id.cell_text_holder);
					icon = view.FindViewById<ImageView> (Resource.Id.icon);
					txtTitle = view.FindViewById<TextView> (Resource.Id.txtTitle);
					txtSubtitleOne = view.FindViewById<TextView> (Resource.Id.txtSubtitleOne);
					txtSubtitleTwo = view.FindViewById<TextView> (Resource.Id.txtSubtitleTwo);
				}

				public INode node { get; set; }

				public View View {
					get;
					set;
				}

				public LinearLayout layoutTextHolder { 
					get;
					set;
				}

				public ImageView icon { 
					get;
					set;
				}

				public TextView txtTitle {
					get;
					set;
				}

				public TextView txtSubtitleOne {
					get;
					set;
				}

				public TextView txtSubtitleTwo {
					get;
					set;
				}

				/// <summary>
				/// Holds the handler attached by the last bind so the next OnBindViewHolder can
				/// detach it.
				/// </summary>
				public EventHandler ClickHandler {
					get;
					set;
				}

				public override string ToString ()
				{
					return base.ToString () + " '" + txtTitle.Text;
				}
			}
		}
	}
}
