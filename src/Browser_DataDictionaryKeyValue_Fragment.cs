/*
 * Shows one key/value pair of a data dictionary as two text views. OnCreateView restores the node,
 * sets the current thread's culture from the app's language settings and then calls SetUpView.
 * SetUpView applies cell styles, an optional font and text color, and writes the value either raw
 * or, when it reads as a full date, as a local date and time. UpdateContent swaps in a new node
 * and reruns SetUpView on the UI thread. The lifecycle overrides at the end only call the base
 * class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;

using Newtonsoft.Json.Linq;

namespace Core
{
	public class Browser_DataDictionaryKeyValue_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		public Browser_DataDictionaryKeyValue_Fragment ()
		{
			
		}

		private BrowserViewHelper.CellStyle cellStyles;
		/// <summary>
		/// Parent width in pixels, handed to SetContainerStyles; only newInstance sets it and it is
		/// not saved in the bundle, so a recreated fragment uses 0.
		/// </summary>
		private float parentWidthPx;
		/// <summary>
		/// Chosen in OnCreateView and also set on the current thread, so it changes date and number
		/// formatting for later code on that thread too.
		/// </summary>
		public CultureInfo cultureInfo;

		public static Browser_DataDictionaryKeyValue_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0.0f)
		{
			Browser_DataDictionaryKeyValue_Fragment myFragment = new Browser_DataDictionaryKeyValue_Fragment() { node = _node, tagName = _tagName, parentWidthPx = _parentWidthPx};
			return myFragment;
		}


		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			this.activity = (ABS_Browser_Activity)_activity;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			// Set Activity App
			this.app =  (CoreApplication)this.activity.Application;
			this.fragmentView = inflater.Inflate(Resource.Layout.BrowserDataDictionaryKeyValueFragment, container, false);

			// Try Restore From Bundle
			this.RestoreStateFromBundle (bundle, app);

			// Set Fragment Data 
			if (this.node != null) 
			{
				// Set Language
				if (this.app.LanguageSupport) {
					try {
						// Language "en" and locale "GB" give "en-GB"; a name CultureInfo does not
						// accept throws, and the catch falls back to the invariant culture.
						cultureInfo = new CultureInfo(app.Localisation.CurrentLanguage + "-" + app.Localisation.CurrentLocale, false);
						System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
					} catch {
						cultureInfo = CultureInfo.InvariantCulture;
						System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
					}
				} else {
					cultureInfo = CultureInfo.InvariantCulture;
					System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
				}

				// Set Up View
				try {
					this.SetUpView ();
				}
				catch {}

				// Fragment Tag Allows Stored Views To Be Restored Without Re-Evaluating JS
				FragmentViewTag viewTag = new FragmentViewTag (this.node, this.tagName);
				this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (viewTag);
			}

			// Continue Rendering View
			return fragmentView;
		}

		public void SetUpView()
		{
			// Any exception in here is swallowed, so a failure part way through leaves the views
			// as far as they got.
			try {
				Node.Data.Dictionary.KeyValuePair keyValueNode = (this.node as Node.Data.Dictionary.KeyValuePair);

				// Setup Style
				this.cellStyles = new BrowserViewHelper.CellStyle (this.node);
				BrowserViewHelper.SetContainerStyles (this.activity, this.cellStyles, this.fragmentView, this.node.ID, this.parentWidthPx);

				// Setup Colors
				string strBodyTextColor = string.Empty;
				if (!string.IsNullOrEmpty (this.activity.styleBodyForegroundColor)) {
					strBodyTextColor = this.activity.styleBodyForegroundColor;
				}

				// A cell foreground color overrides the activity's body color; with neither set,
				// the layout's text colors stay.
				if (!string.IsNullOrEmpty(this.cellStyles.strStyleCellForegroundColor))
				{
					strBodyTextColor = this.cellStyles.strStyleCellForegroundColor;
				}


				// Set Key/Value
				TextView txtViewKey = this.fragmentView.FindViewById(Resource.Id.txtViewKeyString) as TextView;
				TextView txtViewValue = this.fragmentView.FindViewById(Resource.Id.txtViewValueString) as TextView;

				txtViewKey.Text = keyValueNode.Name;

				// Set Custom Font (If Passed In)
				try {
					if (this.node.Tags.ContainsKey ("Style.Cell.FontName")) {
						// The tag names a font file without its extension; ".ttf" is appended
						// before GetTypeFace loads it, and a null result keeps the default
						// typeface.
						Typeface typeFaceCell = this.app.GetTypeFace (this.activity, this.node.Tags ["Style.Cell.FontName"] + ".ttf");
						if (typeFaceCell != null) {
							txtViewKey.SetTypeface (typeFaceCell, TypefaceStyle.Normal);
							txtViewValue.SetTypeface (typeFaceCell, TypefaceStyle.Normal);
						}
					}
				}
				catch {}


				// Check For DisableDateAdjustment
				bool dateAdjustment = true;
				// Any value under this tag, even an empty one, turns off date formatting and shows
				// the value as stored.
				if (this.node.HasTags() && this.node.Tags.ContainsKey("Style.Cell.DisableDateAdjustment"))
				{    
					dateAdjustment = false;
				}

				if(dateAdjustment)
				{
					DateTime dt;
					string dateVal = keyValueNode.Value;

					// TryParse uses the thread culture set in OnCreateView. The check that the
					// text contains the parsed four-digit year stops short values such as "3/4",
					// which parse to a date in the current year, from being shown as dates.
					if(DateTime.TryParse(dateVal, out dt) && dateVal.Contains(dt.Year.ToString("D4", CultureInfo.InvariantCulture)))
					{
						// ToLocalTime treats a parsed value of unspecified kind as UTC, so a time
						// written without an offset is shifted by the device's offset.
						DateTime localTime = dt.ToLocalTime();
						// The result is the short weekday, day and short month, then the localised
						// At text, then the 24-hour time, all in the current culture.
						txtViewValue.Text = localTime.ToString("ddd d MMM", CultureInfo.CurrentCulture) + " " + this.app.Localisation.GetStringWithKey("At") + " " + localTime.ToString ("HH:mm", CultureInfo.CurrentCulture);
					}
					else
					{
						txtViewValue.Text = keyValueNode.Value;
					}
				}
				else
				{
					txtViewValue.Text = keyValueNode.Value;
				}

				if (!string.IsNullOrEmpty(strBodyTextColor)) {
					Android.Graphics.Color bodyTextColor = Utilities.GetColorFromHexString (strBodyTextColor);
					txtViewKey.SetTextColor (bodyTextColor);
					txtViewValue.SetTextColor (bodyTextColor);
				}
			}
			catch {}
		}
			
		/// <summary>
		/// The view is retagged first so a stored view carries the new node; SetUpView touches
		/// views, so it is posted to the UI thread.
		/// </summary>
		public override void UpdateContent (INode _node)
		{
			// Update Data Object
			try { 
				this.node = _node;

				// Fragment Tag Allows Stored Views To Be Restored Without Re-Evaluating JS
				FragmentViewTag viewTag = new FragmentViewTag (this.node, this.tagName);
				this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (viewTag);


				// Refresh UI
				this.activity.RunOnUiThread (delegate {
					
					this.SetUpView ();

				});
			} catch { }
		}

		#region Fragment Lifecycle Overrides
		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);
		}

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

		public override void OnResume ()
		{
			base.OnResume ();
		}
		#endregion

	}
}
