/*
 * Renders a form toggle node as a fragment with a title label, an optional icon and a Switch, and
 * keeps the switch state in the application-wide FormValues dictionary keyed by node ID.
 * OnCreateView inflates the layout, finds the views, styles them through SetUpView, and wires
 * CheckedChange to write the node's OnValue or OffValue into FormValues. OnResume then calls
 * SetToggleValue, which prefers a value already in FormValues over the node's own State, so a
 * choice made earlier survives re-creation of the view. UpdateContent swaps in a new node and
 * restyles on the UI thread.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Core
{
	public class Browser_FormToggle_Fragment : Browser_Base_Fragment
	{
		
        public CoreApplication app;
		public Node.FormControls.Toggle nodeToggle;
		public Switch toggleButton;
		public ImageView icon;
		public TextView textTitle;
		/// <summary>
		/// Width of the parent container in pixels, passed on to SetContainerStyles; stays 0 when
		/// the caller gives none.
		/// </summary>
		private float parentWidthPx = 0;	
		/// <summary>
		/// Set when the node carries the UpdateContentOnChange tag, so that every switch change
		/// also calls ReevaluateJavascriptContentOnChange.
		/// </summary>
		public bool updateContentOnChange = false;

		/// <summary>
		/// The node, tag name and parent width are set as fields here, before Android attaches the
		/// fragment and calls OnCreateView.
		/// </summary>
		public static Browser_FormToggle_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0)
		{
			return new Browser_FormToggle_Fragment() { node = _node, tagName = _tagName, parentWidthPx = _parentWidthPx };	
		}

		public override void OnAttach(Android.App.Activity _activity)
		{
			base.OnAttach(_activity);
			// Kept as the browser activity type because SetUpView reads its body colour and the
			// view code runs through it.
			activity = (ABS_Browser_Activity)_activity;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
            app = (CoreApplication)((Activity)activity).Application;

			fragmentView = inflater.Inflate(Resource.Layout.layout_form_toggle, container, false);
			RestoreStateFromBundle(bundle, app);

			if (node != null)
			{
				icon = fragmentView.FindViewById(Resource.Id.imageView_toggle_icon) as ImageView;
				textTitle = fragmentView.FindViewById(Resource.Id.label_toggle_title) as TextView;
				toggleButton = fragmentView.FindViewById(Resource.Id.btn_toggle_button) as Switch;

				nodeToggle = node as Node.FormControls.Toggle;

                try
                {
                    // A failure while styling is swallowed, so the switch handler, pinning and
                    // view tag below are still set up.
                    SetUpView();
                }
                catch {

                }

				if (node.Tags != null && node.Tags.ContainsKey("Style.FormControl.UpdateContentOnChange"))
				{
					updateContentOnChange = true;
				}

				toggleButton.CheckedChange += (object sender, CompoundButton.CheckedChangeEventArgs e) =>
				{
					// Stores the node's OnValue or OffValue string, not a boolean, under the node
					// ID.
					app.FormValues[nodeToggle.ID] = e.IsChecked ? nodeToggle.OnValue : nodeToggle.OffValue;

					if (updateContentOnChange)
					{
						ReevaluateJavascriptContentOnChange();
					}
				};

				CheckPinning();

				var tag = new FragmentViewTag(node, tagName);
                // The tag is wrapped so the managed FragmentViewTag can be stored in the view's
                // Java Tag property.
                this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
			}

			return fragmentView;
		}

		public void SetUpView()
		{
			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (node);
			BrowserViewHelper.SetContainerStyles (activity, cellStyle, fragmentView, node.ID, parentWidthPx);	

			// The cell's foreground colour overrides the page body colour; if neither is set, the
			// label keeps its layout colour.
			string cssColorStr = string.Empty;
			if (!string.IsNullOrEmpty (activity.styleBodyForegroundColor))
			{
				cssColorStr = activity.styleBodyForegroundColor;
			} 
			if (!string.IsNullOrEmpty (cellStyle.strStyleCellForegroundColor))
			{
				cssColorStr = cellStyle.strStyleCellForegroundColor;
			} 
			// The label is hidden only when the HideLabel style is exactly "1".
			if (!string.IsNullOrEmpty (cellStyle.strStyleCellHideLabel) && cellStyle.strStyleCellHideLabel == "1")
			{
				textTitle.Visibility = Android.Views.ViewStates.Gone;
			}
			if (!string.IsNullOrEmpty (cssColorStr))
			{
				Android.Graphics.Color c = Core.Utilities.GetColorFromHexString (cssColorStr);
				textTitle.SetTextColor (c);
			}

			try
			{
				if (node.Tags.ContainsKey("Style.Cell.FontName"))
				{
					// The tag holds a bare font name and .ttf is appended, e.g. a tag value Title
					// loads Title.ttf.
					String fontName = node.Tags["Style.Cell.FontName"] + ".ttf";
					Typeface myTypefaceBold = app.GetTypeFace(activity, fontName);

					if (myTypefaceBold != null){
						textTitle.SetTypeface(myTypefaceBold, TypefaceStyle.Normal);
					}
				}
			}
			catch
			{

			}

			if (!string.IsNullOrEmpty (cellStyle.strStyleCellFontSize))
			{
				textTitle.SetTextSize(Android.Util.ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyle.strStyleCellFontSize));	
			}

			textTitle.Text = nodeToggle.Name;

			// If the Style.Icon tag exists but is empty, the icon's visibility is left unchanged.
			if (node.Tags.ContainsKey("Style.Icon"))
			{
				string strStyleIcon = node.Tags["Style.Icon"];
				if (!string.IsNullOrEmpty(strStyleIcon))
				{
					// The icon is loaded at 60 dp converted to pixels, e.g. 120 px at a density of
					// 2.0.
					int imgViewWidthPx = (int)(60 * activity.Resources.DisplayMetrics.Density);

					// The image fetch runs as a background task, so the icon is made visible
					// before its image arrives.
					var task = new Task(async () =>
					                    {
						await BrowserViewHelper.GetImageViewImage (activity, icon, strStyleIcon, imgViewWidthPx, 0, true);
					});

					task.Start();
					icon.Visibility = Android.Views.ViewStates.Visible;
				}
			}
			else
			{
				icon.Visibility = Android.Views.ViewStates.Gone;
			}

			if (this.node.Tags !=null && this.node.Tags.ContainsKey ("Style.Cell.OnText"))
            {
                this.toggleButton.TextOn = this.node.Tags ["Style.Cell.OnText"];
            }

            if (this.node.Tags !=null && this.node.Tags.ContainsKey ("Style.Cell.OffText"))
            {
                this.toggleButton.TextOff = this.node.Tags ["Style.Cell.OffText"];
            }

            // HideText blanks all switch texts and wins over OnText and OffText because it is
            // applied last.
            if (this.node.Tags != null && this.node.Tags.ContainsKey("Style.Cell.HideText"))
            {
                this.toggleButton.TextOff = "";
                this.toggleButton.TextOn = "";
                this.toggleButton.Text = "";
            }
		}

		public override void UpdateContent(INode _node)
		{
			try 
			{ 
	            this.node = _node;	

				this.nodeToggle = this.node as Node.FormControls.Toggle;


				var tag = new FragmentViewTag(node, tagName);
	            this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);

	 			// SetUpView changes views, so it is marshalled onto the UI thread.
	 			activity.RunOnUiThread(() =>
	 			{
					this.SetUpView();
	 			});
			} 
			catch
			 { 
			}  
		}

		public override void OnResume()
        {
            base.OnResume();
			this.SetToggleValue ();

        }


        /// <summary>
        /// Resolves the checked state: a non-empty value already in FormValues wins and means on
        /// only if it equals OnValue. Otherwise the node's State decides and its matching value is
        /// stored. For example, a stored OffValue leaves the switch off even when State is true.
        /// </summary>
        public void SetToggleValue()
        {


            bool isOn = this.nodeToggle.State;

            string valueToSave = app.FormValues.ContainsKey(nodeToggle.ID) ? app.FormValues[nodeToggle.ID] : string.Empty;
            if (!string.IsNullOrEmpty(valueToSave))
            {
                isOn = this.nodeToggle.OnValue == valueToSave ? true : false;
            }
            else
            {
                valueToSave = isOn ? this.nodeToggle.OnValue : this.nodeToggle.OffValue;
            }

            app.FormValues[nodeToggle.ID] = valueToSave;

            // Android raises CheckedChange only when the state actually changes; if it does, the
            // handler writes the same value again and may trigger reevaluation.
            this.toggleButton.Checked = isOn;

        }
		public override void OnActivityCreated(Bundle bundle)
		{
			base.OnActivityCreated(bundle);
		}
	
		public override void OnDestroyView()
        {
            base.OnDestroyView();
        }

		public override void OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
        {
            base.OnCreateContextMenu(menu, view, menuInfo);
        }

		public override void OnPause()
        {
            base.OnPause();
        }

	}
}
