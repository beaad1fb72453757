/*
 * Renders an order-group form control as a vertical list of toggleable option rows inside one
 * inflated container. OnCreateView and UpdateContent both go through SetUpView, which styles the
 * container and rebuilds the rows from the node's "Style.Page.OrderGroupOptions" tag. Each row
 * keeps its on/off state in its title view's Tag. A click flips that state, restyles the row and
 * swaps its right-hand icon. It then writes the whole group, as names and states, into
 * app.FormValues under the node's ID. dictOptions holds the current state of each option name and
 * is shared by every row's click handler.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;

using System.Collections.Generic;
using System.Linq;

namespace Core
{
	public class Browser_FormOrderGroup_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		public Node.FormControls.OrderGroup nodeOrderGroup;
		float parentWidthPx;
		public Android.Views.ViewGroup fragmentView;
		/// <summary>
		/// Maps each option name to "1" (on) or "0" (off). It is recreated on every rebuild and
		/// read by the click handlers when they serialise the group.
		/// </summary>
		Dictionary<string,string> dictOptions;
		/// <summary>
		/// Holds the rows added by the last rebuild, so the next rebuild can remove exactly those
		/// and leave the layout's other children in place.
		/// </summary>
		List<View> optionViews = new List<View> ();

		/// <summary>
		/// Stores the arguments only; the view is built later in OnCreateView, once the fragment is
		/// attached.
		/// </summary>
		public static Browser_FormOrderGroup_Fragment newInstance (INode _node,
			string _tagName,
			float _parentWidthPx = 0)
		{
			var f = new Browser_FormOrderGroup_Fragment ();
			f.node = _node;
			f.tagName = _tagName;
			f.parentWidthPx = _parentWidthPx;
			return f;
		}

		public override void OnAttach (Activity _context)
		{
			base.OnAttach (_context);
			// OnCreateView reads activity, so it relies on this cast having run first.
			activity = (ABS_Browser_Activity)_context;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{		
			app = (CoreApplication)activity.Application;
			fragmentView = (Android.Views.ViewGroup)inflater.Inflate (Resource.Layout.browser_form_ordergroup, container, false);
			RestoreStateFromBundle (bundle, app);
			// With no node, the inflated layout is returned unstyled and untagged.
			if (node != null) {
				nodeOrderGroup = node as Node.FormControls.OrderGroup;
				SetUpView ();
				CheckPinning ();
				FragmentViewTag tag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
			}
			return fragmentView;
		}

		public void SetUpView ()
		{
			BrowserViewHelper.CellStyle cellStyles = new BrowserViewHelper.CellStyle (node);
			BrowserViewHelper.SetContainerStyles (activity, cellStyles, fragmentView, node.ID, parentWidthPx);
			PopulateOrderOptions (cellStyles);
		}

		/// <summary>
		/// The options tag takes one of two forms: plain "a|b|" (every option on) or advanced
		/// "a|b|^1|0|" (names, then one state per option). In both forms the last character of each
		/// chunk is dropped before splitting on '|', so "a|b|^1|0|" gives names [a, b] and states
		/// [1, 0].
		/// </summary>
		public void PopulateOrderOptions (BrowserViewHelper.CellStyle cellStyles)
		{
			dictOptions = new Dictionary<string,string> ();
			// Removing the previous rows first lets UpdateContent rebuild the list without
			// duplicating options.
			foreach (var oldView in optionViews)
				fragmentView.RemoveView (oldView);
			optionViews.Clear ();
			var strIconOnUri = string.Empty;
			var strIconOffUri = string.Empty;
			var strOffColor = string.Empty;
			var options = string.Empty;

			if (nodeOrderGroup.HasTag ("Style.Page.OrderGroupIconOn"))
				strIconOnUri = nodeOrderGroup.Tags ["Style.Page.OrderGroupIconOn"];
			if (nodeOrderGroup.HasTag ("Style.Page.OrderGroupIconOff"))
				strIconOffUri = nodeOrderGroup.Tags ["Style.Page.OrderGroupIconOff"];
			if (nodeOrderGroup.HasTag ("Style.Page.OrderGroupOffColor"))
				strOffColor = nodeOrderGroup.Tags ["Style.Page.OrderGroupOffColor"];
			
			if (nodeOrderGroup.HasTag ("Style.Page.OrderGroupOptions")) {
				options = nodeOrderGroup.Tags ["Style.Page.OrderGroupOptions"];

				var advanced = false;
				if (options.Contains ("^"))
					advanced = true;
				string[] arrayOptions;
				string[] arrayStates;
				if (advanced) {
					var newOptions = options.Split ('^');
					Utilities.ConsoleLog (newOptions.Length);
					// Index 0 holds the names and index 1 the states; the trailing separator of
					// each is cut off here.
					var firstChunk = newOptions [0].Substring (0, newOptions [0].Length - 1);
					arrayOptions = firstChunk.Split ('|');
					var secondChunk = newOptions [1].Substring (0, newOptions [1].Length - 1);
					arrayStates = secondChunk.Split ('|');
				} else {
					options = options.Substring (0, options.Length - 1);
					arrayOptions = options.Split ('|');
					// Without a state section, every option starts on.
					arrayStates = Enumerable.Repeat ("1", arrayOptions.Length).ToArray ();
				}
				for (int i = 0; i < arrayOptions.Length; i++) {
					// Add throws on a repeated option name. States are read at the same index as
					// names, so the state list must be at least as long as the name list.
					dictOptions.Add (arrayOptions [i], arrayStates [i]);
					// Only the exact string "1" counts as on.
					var state = arrayStates [i] == "1" ? true : false;
					var childView = OrderOptionView (cellStyles, arrayOptions [i], strIconOnUri, strIconOffUri, strOffColor, state);
					fragmentView.AddView (childView);
					optionViews.Add (childView);
				}
			}
		}

		public class OrderOption
		{
			public OrderOption ()
			{
				
			}

			public string name {
				get;
				set;
			}
		}

		/// <summary>
		/// Builds one option row from the tray-closed row layout. Only the title and the right icon
		/// stay visible, and the right icon shows strIconOnUri or strIconOffUri depending on state.
		/// The off state uses the cell styles with their background replaced by strOffColor.
		/// </summary>
		public View OrderOptionView (BrowserViewHelper.CellStyle cellStyles, string name, string strIconOnUri, string strIconOffUri, string strOffColor, bool state)
		{
			var view = ((Activity)activity).LayoutInflater.Inflate (Resource.Layout.browser_basic_row_trayclosed, null);

			var imgIcon = view.FindViewById (Resource.Id.IconTrayClosedLeftImageView) as ImageView;
			var rightIcon = view.FindViewById (Resource.Id.IconTrayClosedRightImageView) as ImageView;
			var txtTitle = view.FindViewById (Resource.Id.txt_icon_tray_closed_title) as TextView;
			var txtDetail = view.FindViewById (Resource.Id.txt_icon_tray_closed_detail) as TextView;
			txtTitle.Text = name;
			txtTitle.Gravity = GravityFlags.CenterVertical;
			var clr = Utilities.GetColorFromHexString (cellStyles.strStyleCellForegroundColor);
			txtTitle.SetTextColor (clr);
			if (node.Tags.ContainsKey ("Style.Cell.FontName")) {
				var tf = app.GetTypeFace (activity, node.Tags ["Style.Cell.FontName"] + ".ttf");
				if (tf != null)
					txtTitle.SetTypeface (tf, TypefaceStyle.Normal);
			}
			txtDetail.Visibility = ViewStates.Gone;
			LinearLayout detailLayout = view.FindViewById (Resource.Id.IconTrayClosedTextDetailLayout) as LinearLayout;
			detailLayout.Visibility = ViewStates.Gone;
			imgIcon.Visibility = ViewStates.Gone;
			rightIcon.Visibility = ViewStates.Visible;

			// The icon size is 50 dp converted to pixels and rounded: at density 2.0, 50*2+0.5 =
			// 100.5, which gives 100 px.
			var wh = (int)(50 * ((Android.Content.Context)activity).Resources.DisplayMetrics.Density + 0.5f);

			if (state) {
				// The icon loads on a started task that is not awaited, so the row is returned
				// before its image is set.
				Task t = new Task (async delegate {
					await BrowserViewHelper.GetImageViewImage (this.activity, rightIcon, strIconOnUri, wh, wh, true);
				});
				t.Start ();
				BrowserViewHelper.SetContainerStyles (activity, cellStyles, view, node.ID, parentWidthPx);
			} else {
				Task t = new Task (async delegate {
					await BrowserViewHelper.GetImageViewImage (this.activity, rightIcon, strIconOffUri, wh, wh, true);
				});
				t.Start ();
				// The off colour is set on the result of Copy(), and the cellStyles passed to
				// every row is left with its own background.
				var modCellStyles = cellStyles.Copy ();
				modCellStyles.strStyleCellBackgroundColor = strOffColor;
				BrowserViewHelper.SetContainerStyles (activity, modCellStyles, view, node.ID, parentWidthPx);
			}
			// The title's Tag is the only record of this row's state; the click handler reads it
			// and replaces it.
			txtTitle.Tag = new Utilities.JavaLangObjectWrapper<bool> (state);
			view.Click += delegate {
				var stateTag = ((Utilities.JavaLangObjectWrapper<bool>)txtTitle.Tag).Value;
				if (stateTag) {
					var modCellStyles2 = cellStyles.Copy ();
					modCellStyles2.strStyleCellBackgroundColor = strOffColor;
					BrowserViewHelper.SetContainerStyles (this.activity, modCellStyles2, view, node.ID, this.parentWidthPx);
					Task t = new Task (async delegate {
						await BrowserViewHelper.GetImageViewImage (this.activity, rightIcon, strIconOffUri, wh, wh, true);
					});
					t.Start ();
				} else {
					BrowserViewHelper.SetContainerStyles (activity, cellStyles, view, node.ID, parentWidthPx);
					Task t = new Task (async delegate {
						await BrowserViewHelper.GetImageViewImage (this.activity, rightIcon, strIconOnUri, wh, wh, true);
					});
					t.Start ();
				}
				// Serialises the whole group in the dictionary's enumeration order: each name
				// followed by '|', then '^', then each state followed by '|'. With options a and
				// b, where b was just turned off, the value is "a|b|^1|0|", the same shape as the
				// advanced tag format.
				txtTitle.Tag = new Utilities.JavaLangObjectWrapper<bool> (!stateTag);
				var optionState = !stateTag ? "1" : "0";
				dictOptions [name] = optionState;
				var newString = string.Empty;
				foreach (KeyValuePair<string, string> kvp in dictOptions) {
					newString = newString + kvp.Key + "|";
				}
				newString += "^";
				foreach (KeyValuePair<string, string> kvp in dictOptions) {
					newString = newString + kvp.Value + "|";
				}
				app.FormValues [node.ID] = newString;
				Utilities.ConsoleLog (newString);
			};
			return view;
		}

		/// <summary>
		/// Swaps in a new node and rebuilds the rows on the UI thread. An exception raised before
		/// the rebuild is posted is discarded, while SetUpView itself runs later, outside this try.
		/// </summary>
		public override void UpdateContent (INode _node)
		{
			try {
				this.node = _node;
				this.nodeOrderGroup = node as Node.FormControls.OrderGroup;
				FragmentViewTag tag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
				activity.RunOnUiThread (() => {
					SetUpView ();
				});
			} catch {
			}
			;
		}

		#region Android Events

		#region View Creation Events

		public override void OnResume ()
		{
			base.OnResume ();
		}

		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);
		}

		#endregion

		#region View Destruction Events

		public override void OnDestroyView ()
		{
			base.OnDestroyView ();
		}

		public override void OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
		{
			base.OnCreateContextMenu (menu, view, menuInfo);
		}

		public override void OnPause ()
		{
			base.OnPause ();
		}

		#endregion

		#endregion
	}
}
