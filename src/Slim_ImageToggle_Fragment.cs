/*
 * Fragment for a form image toggle that shows an image and a title side by side and keeps the
 * value in the application's FormValues under the node's ID. A tap flips the state, writes OnValue
 * or OffValue and loads the matching image on a background task. OnResume restores the state from
 * FormValues or the node's default, and UpdateContent swaps in a new node and restyles on the UI
 * thread.
 */
using System.Threading.Tasks;

using Android.App;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Core
{
	public class Slim_ImageToggle_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		public Node.FormControls.ImageToggle nodeImageToggle;
		public ImageView imageToggle;
		public TextView textTitle;
		public bool isOn;
		private float parentWidthPx = 0;
		public bool updateContentOnChange = false;

		public static Slim_ImageToggle_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0)
		{
			return new Slim_ImageToggle_Fragment () { node = _node, tagName = _tagName, parentWidthPx = _parentWidthPx };
		}

		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			activity = (ABS_Browser_Activity)_activity;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			// app and nodeImageToggle are set only in this method, and OnResume and SetToggleValue
			// use both, so those rely on this having run with a node.
			app = (CoreApplication)activity.Application;

			var layout = new LinearLayout (activity) { Orientation = Orientation.Horizontal };
			imageToggle = new ImageView (activity);
			textTitle = new TextView (activity);
			layout.AddView (imageToggle);
			layout.AddView (textTitle);
			fragmentView = layout;

			RestoreStateFromBundle (bundle, app);

			if (node != null) {
				// SetUpView reads nodeImageToggle, so the node is expected to be an ImageToggle.
				nodeImageToggle = node as Node.FormControls.ImageToggle;
				SetUpView ();

				updateContentOnChange = node.HasTag ("Style.FormControl.UpdateContentOnChange");

				// The handler sits on the whole row, so a tap on the title flips the toggle too.
				// Re-evaluation runs after the new value is already in FormValues.
				fragmentView.Click += (sender, e) => {
					SetToggleValue (!isOn);
					if (updateContentOnChange)
						ReevaluateJavascriptContentOnChange ();
				};

				CheckPinning ();
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (new FragmentViewTag (node, tagName));
			}

			return fragmentView;
		}

		public void SetUpView ()
		{
			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (node);
			BrowserViewHelper.SetContainerStyles (activity, cellStyle, fragmentView, node.ID, parentWidthPx);

			textTitle.Text = nodeImageToggle.Name;
			if (cellStyle.strStyleCellHideLabel == "1")
				textTitle.Visibility = ViewStates.Gone;
			string foregroundColour = string.IsNullOrEmpty (cellStyle.strStyleCellForegroundColor) ? activity.styleBodyForegroundColor : cellStyle.strStyleCellForegroundColor;
			if (!string.IsNullOrEmpty (foregroundColour))
				textTitle.SetTextColor (Utilities.GetColorFromHexString (foregroundColour));
			if (!string.IsNullOrEmpty (cellStyle.strStyleCellFontSize))
				textTitle.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyle.strStyleCellFontSize));

			float density = activity.Resources.DisplayMetrics.Density;
			// Sizes are in dp, and SizeX or SizeY of 0 or less falls back to 60, so on a density-2
			// screen the image is 120 px wide. SetToggleValue later sizes the image load from
			// these values.
			imageToggle.LayoutParameters.Width = (int)((nodeImageToggle.SizeX > 0 ? nodeImageToggle.SizeX : 60) * density);
			imageToggle.LayoutParameters.Height = (int)((nodeImageToggle.SizeY > 0 ? nodeImageToggle.SizeY : 60) * density);
		}

		public override void OnResume ()
		{
			base.OnResume ();
			string value;
			// A non-empty stored value wins and shows on only if it equals OnValue, so any other
			// text shows off. Otherwise the node's State gives the starting value.
			if (app.FormValues.TryGetValue (nodeImageToggle.ID, out value) && !string.IsNullOrEmpty (value))
				SetToggleValue (value == nodeImageToggle.OnValue);
			else
				SetToggleValue (nodeImageToggle.State);
		}

		public void SetToggleValue (bool on)
		{
			isOn = on;
			app.FormValues [nodeImageToggle.ID] = on ? nodeImageToggle.OnValue : nodeImageToggle.OffValue;
			string uri = on ? nodeImageToggle.OnImageUri : nodeImageToggle.OffImageUri;
			// The sizes are read before Task.Run, so the background load gets plain numbers.
			int widthPx = imageToggle.LayoutParameters.Width;
			int heightPx = imageToggle.LayoutParameters.Height;
			// An empty URI leaves the previous image in place.
			if (!string.IsNullOrEmpty (uri))
				Task.Run (() => BrowserViewHelper.GetImageViewImage (activity, imageToggle, uri, widthPx, heightPx, true));
		}

		public override void UpdateContent (INode _node)
		{
			try {
				node = _node;
				nodeImageToggle = node as Node.FormControls.ImageToggle;
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (new FragmentViewTag (node, tagName));
				// Only styles and the title are refreshed; isOn and the image stay until the next
				// tap or OnResume.
				activity.RunOnUiThread (() => SetUpView ());
			} catch {
			}
		}
	}
}
