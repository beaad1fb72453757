/*
 * Shows a list-box form control as a titled spinner whose entries are the node's KeyValuePair
 * children. SetUpView finds the title and spinner, applies the cell styles, and records the
 * foreground colour, hint colour and text size in fields. PopulatePicker uses those fields to
 * build the adapter; it runs on every OnResume and after UpdateContent. It loads the children
 * sorted by SortOrder then Name, and preselects the entry matching the stored form value or else
 * the node's own Value. Choosing an entry writes that child's Value into app.FormValues under the
 * list box's node ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;

namespace Core
{
	public class Browser_FormListBox_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		private float parentWidthPx;
		/// <summary>
		/// Null when the node is not a ListBox.
		/// </summary>
		public Node.FormControls.ListBox nodeListBox;
		public TextView textTitle;
		public Spinner spinnerFormListBox;
		/// <summary>
		/// Index-aligned with itemNames and with the spinner positions, so a spinner position picks
		/// the child directly.
		/// </summary>
		public List<INode> listChildNodes;
		public List<string> itemNames;
		/// <summary>
		/// Foreground colour, hintColour and textSize are set in SetUpView and read later by
		/// PopulatePicker when building the adapter.
		/// </summary>
		public string foregroundColour;
		public string hintColour;
		public string textSize;

		public Browser_FormListBox_Fragment ()
		{
		}

		public static Browser_FormListBox_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0)
		{ 
			Browser_FormListBox_Fragment fragment = new Browser_FormListBox_Fragment();
			fragment.node = _node;
			fragment.tagName = _tagName;
			fragment.parentWidthPx = _parentWidthPx;
			return fragment;
		}

		public override void OnAttach (Android.App.Activity _activity)
		{
			base.OnAttach (_activity);
			this.activity = (ABS_Browser_Activity)_activity;
		}

		public override Android.Views.View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			this.app = (CoreApplication)this.Activity.Application;

			fragmentView = inflater.Inflate(Resource.Layout.Browser_FormListBox_Fragment, container, false);

			// Restore State From Bundle
			this.RestoreStateFromBundle(bundle, app);

				if (node != null)
				{

					this.nodeListBox = node as Node.FormControls.ListBox;
					// SetUpView must run before the handler is attached, because it is what finds
					// spinnerFormListBox.
					this.SetUpView();

					// Add a event handler to the picker
					this.spinnerFormListBox.ItemSelected += (object sender, AdapterView.ItemSelectedEventArgs e) => {

						// Children are loaded only by PopulatePicker, so a selection before that
						// stores nothing.
						if (this.listChildNodes != null)
						{
							// Positions map one to one onto children. For example, children sorted
							// as A, B, C with position 1 store B's Value.
							Node.Data.Dictionary.KeyValuePair kv = (Node.Data.Dictionary.KeyValuePair)this.listChildNodes[e.Position];
							// Overwrites any earlier value for this control; PopulatePicker reads
							// the same key back to restore the selection.
							app.FormValues[this.nodeListBox.ID] = kv.Value;
						}

					};

					// Pinning
					this.CheckPinning();

					// Set the tag so we know which node we are displaying
					FragmentViewTag tag = new FragmentViewTag (this.node, tagName);
					fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);

				}

			return fragmentView;
		}


		public void SetUpView ()
		{
			// Resources
			this.textTitle = fragmentView.FindViewById<TextView> (Resource.Id.fragment_formfield_title);
			this.spinnerFormListBox = fragmentView.FindViewById<Spinner> (Resource.Id.fragment_formlistbox_select);

			// Set the title of the form
			this.textTitle.Text = node.Name;
			// The node name doubles as the spinner's dialog prompt.
			this.spinnerFormListBox.Prompt = node.Name;

			// Get the style
			BrowserViewHelper.CellStyle cellStyles = new BrowserViewHelper.CellStyle (this.node);

			// Set up the container and cell borders
			BrowserViewHelper.SetContainerStyles (this.activity, cellStyles, this.fragmentView, this.node.ID, this.parentWidthPx);

			// Body foreground colour first; a cell-specific colour replaces it when present.
			this.foregroundColour = string.Empty;
			if (!string.IsNullOrEmpty (this.activity.styleBodyForegroundColor))
			{
				this.foregroundColour = this.activity.styleBodyForegroundColor;
			}

			// Now if there is a custom forground set that
			if (!string.IsNullOrEmpty (cellStyles.strStyleCellForegroundColor))
			{
				this.foregroundColour = cellStyles.strStyleCellForegroundColor;
			}

			// The hint colour comes only from the node's tag here; PopulatePicker supplies a theme
			// default when it is empty.
			this.hintColour = string.Empty;
			if (this.node != null)
			{
				if (this.node.HasTags ())
				{
					if (this.node.Tags.ContainsKey ("Style.Cell.HintTextColor"))
					{
						this.hintColour = this.node.Tags ["Style.Cell.HintTextColor"];
					}
				}
			}

			// Hidden label?
			if (!string.IsNullOrEmpty (cellStyles.strStyleCellHideLabel)) {
				// Only the exact value "1" hides the label.
				if (cellStyles.strStyleCellHideLabel == "1") {
					this.textTitle.Visibility = ViewStates.Gone;
				}
			}

			if (!string.IsNullOrEmpty (this.foregroundColour))
			{
				Color color = Utilities.GetColorFromHexString (this.foregroundColour);
				this.textTitle.SetTextColor (color);
			}

			// Font size
			if (!string.IsNullOrEmpty (cellStyles.strStyleCellFontSize)) {
				this.textTitle.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyles.strStyleCellFontSize));
				// Saved so PopulatePicker can give the adapter the same size as the title.
				this.textSize = cellStyles.strStyleCellFontSize;
			}

			try
			{
				// The font name tag gets ".ttf" appended. Any failure, or a null typeface, leaves
				// the default font.
				if (this.node.Tags.ContainsKey("Style.Cell.FontName"))
				{
					Typeface tf = app.GetTypeFace(activity, node.Tags["Style.Cell.FontName"] + ".ttf");
					if (tf != null)
						this.textTitle.SetTypeface(tf, TypefaceStyle.Normal);
				}
			}
			catch { }

		}

		/// <summary>
		/// Rebuilds the spinner from NodeStore, so it picks up changes to the children or the
		/// stored form values each time it runs.
		/// </summary>
		public void PopulatePicker()
		{

			// Populate the picker
			this.itemNames = new List<string> ();

			// Get the data node
			this.listChildNodes = ((CoreApplication)Activity.Application).NodeStore.Children(this.node.ID)
				.Where(node => node is Node.Data.Dictionary.KeyValuePair)
				.OrderBy(node => node.SortOrder)
				.ThenBy(node => node.Name)
				.ToList();

			// itemNames is filled in the same order, which keeps names, children and positions
			// aligned.
			this.listChildNodes.ForEach((childGroupNode) => {
				this.itemNames.Add(childGroupNode.Name);
			});
				
			SpinnerAdapter<string> adaptor = new SpinnerAdapter<string> (this.itemNames, this.activity, Resource.Layout.FormSpinner_View);

			if (!string.IsNullOrEmpty (this.textSize))
			{
				adaptor.TextSize = this.textSize;
			}

			if (!string.IsNullOrEmpty (this.foregroundColour))
			{
				Color color = Utilities.GetColorFromHexString (this.foregroundColour);
				adaptor.TextColor = color;
			}
			else
			{
				// Without a foreground colour, the text uses the app's light-on-default colour
				// resource.
				adaptor.TextColor = Resources.GetColor (Resource.Color.color_major_text_light_on_default_background);
			}

			// Hint colour comes from the node's tag first; otherwise a light theme gets the minor
			// dark colour and other themes get the light-on-default colour.
			if (!string.IsNullOrEmpty (this.hintColour)) {
				Color color = Utilities.GetColorFromHexString (this.hintColour);
				adaptor.HintColor = color;
			} else if (app.DefaultTheme == CoreApplication.StyleTheme.Light) {
				adaptor.HintColor = Resources.GetColor (Resource.Color.color_minor_text_dark);
			} else {
				adaptor.HintColor = Resources.GetColor (Resource.Color.color_major_text_light_on_default_background);
			}

			adaptor.SetDropDownViewResource (Android.Resource.Layout.SimpleSpinnerDropDownItem);
			this.spinnerFormListBox.Adapter = adaptor;

			// Set the selected value
			try 
			{
				// Running indexes captured by the lambdas below: i for the stored form value, v
				// for the node's Value.
				int i = 0;
				int v = 0;

				// A value already stored in FormValues takes priority over the node's default
				// Value.
				if (((CoreApplication)this.Activity.Application).FormValues.Keys.Contains(this.nodeListBox.ID)) 
				{
					itemNames.ForEach((name) => {
						// The index moves only on a mismatch, so at the first match it holds that
						// item's position. For example, values x, y, z with y stored: x misses (i
						// becomes 1), then y matches and position 1 is selected. With no match,
						// nothing is selected.
						Node.Data.Dictionary.KeyValuePair kv = (Node.Data.Dictionary.KeyValuePair)this.listChildNodes[i];

						if (kv.Value == ((CoreApplication)this.Activity.Application).FormValues[this.nodeListBox.ID]) 
						{
							try 
							{
								this.spinnerFormListBox.SetSelection (i, true);
							}
							catch (Exception e)
							{
								Utilities.ConsoleLog (e);
							}
						}
						else
						{
							i++;
						}
					});
				}

				else if (!string.IsNullOrEmpty (this.nodeListBox.Value)) 
				{
					// Same scan as above, against the node's default Value; any exception in
					// either scan is swallowed.
					itemNames.ForEach((name) => {
						Node.Data.Dictionary.KeyValuePair kv = (Node.Data.Dictionary.KeyValuePair)this.listChildNodes[v];

						if (kv.Value == this.nodeListBox.Value) 
						{
							try 
							{
								this.spinnerFormListBox.SetSelection (v, true);
							}
							catch (Exception e)
							{
								Utilities.ConsoleLog (e);
							}
						}
						else
						{
							v++;
						}
					});
				}
			} catch { }
		}
			
		public override void UpdateContent(INode _node)
		{

			try {
				this.node = _node;
				// The list box reference is refreshed with the node; a different node type leaves
				// it null.
				this.nodeListBox = this.node as Node.FormControls.ListBox;
				FragmentViewTag tag = new FragmentViewTag (this.node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);

				// Handle UI work on the Main UI thread
				this.Activity.RunOnUiThread (() => {

					// Update the view
					this.SetUpView();

					// Runs after SetUpView because the adapter reads the colours and size that
					// SetUpView just recorded.
					this.PopulatePicker();
				});

			} catch { }

		}

		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);
		}

		public override void OnResume() 
		{ 
			base.OnResume(); 
			// Repopulating on every resume refreshes the entries and reapplies the stored
			// selection.
			this.PopulatePicker ();
		}
	}

}
