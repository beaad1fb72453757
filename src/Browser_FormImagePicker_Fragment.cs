/*
 * Shows a form field that captures or picks an image and stores it as base64 JPEG text. The button
 * sets app.OpenImagePickerAction and then either asks for camera permission or opens the picker at
 * once. OpenPicker records this node's ID on the parent CoreListFragment and launches the camera
 * or a gallery chooser through it. The result reaches OnActivityResult, which decodes the bitmap
 * and scales it into the node's limits. It compresses the bitmap at the node's quality (80 when
 * unset), writes it to app.FormValues under the node ID, and shows a preview.
 */
using System;
using System.IO;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Core
{
	public class Browser_FormImagePicker_Fragment : Browser_Base_Fragment
	{
		/// <summary>
		/// The two request codes let OnActivityResult tell a camera result from a gallery result.
		/// </summary>
		const int RequestImageCapture = 201;
		const int RequestImageGallery = 202;
		const int DefaultQuality = 80;

		public CoreApplication app;
		public Node.FormControls.ImagePicker nodeImagePicker;
		public TextView textTitle;
		public ImageView imagePreview;
		public Button buttonPick;
		private float parentWidthPx = 0;

		public static Browser_FormImagePicker_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0)
		{
			return new Browser_FormImagePicker_Fragment () { node = _node, tagName = _tagName, parentWidthPx = _parentWidthPx };
		}

		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			activity = (ABS_Browser_Activity)_activity;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;

			var layout = new LinearLayout (activity) { Orientation = Orientation.Vertical };
			textTitle = new TextView (activity);
			// Hidden until an image arrives in OnActivityResult.
			imagePreview = new ImageView (activity) { Visibility = ViewStates.Gone };
			buttonPick = new Button (activity);
			layout.AddView (textTitle);
			layout.AddView (imagePreview);
			layout.AddView (buttonPick);
			fragmentView = layout;

			RestoreStateFromBundle (bundle, app);

			if (node != null) {
				nodeImagePicker = node as Node.FormControls.ImagePicker;
				SetUpView ();
				buttonPick.Click += (sender, e) => RequestPicker ();
				CheckPinning ();
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (new FragmentViewTag (node, tagName));
			}

			return fragmentView;
		}

		public void SetUpView ()
		{
			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (node);
			BrowserViewHelper.SetContainerStyles (activity, cellStyle, fragmentView, node.ID, parentWidthPx);

			textTitle.Text = node.Name;
			buttonPick.Text = string.IsNullOrEmpty (node.Subtitle) ? node.Name : node.Subtitle;
			if (cellStyle.strStyleCellHideLabel == "1")
				textTitle.Visibility = ViewStates.Gone;
			string foregroundColour = string.IsNullOrEmpty (cellStyle.strStyleCellForegroundColor) ? activity.styleBodyForegroundColor : cellStyle.strStyleCellForegroundColor;
			if (!string.IsNullOrEmpty (foregroundColour))
				textTitle.SetTextColor (Utilities.GetColorFromHexString (foregroundColour));
			if (!string.IsNullOrEmpty (cellStyle.strStyleCellFontSize))
				textTitle.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyle.strStyleCellFontSize));
		}

		// The camera needs its permission first; the activity runs app.OpenImagePickerAction once
		// the permission is granted.
		void RequestPicker ()
		{
			// Stored before asking, so the activity can open the picker after the permission is
			// granted. Any source other than "gallery" uses the camera and needs that permission.
			app.OpenImagePickerAction = OpenPicker;
			if (nodeImagePicker.Source != "gallery" && ContextCompat.CheckSelfPermission (activity, Android.Manifest.Permission.Camera) != Permission.Granted)
				ActivityCompat.RequestPermissions (activity, new [] { Android.Manifest.Permission.Camera }, Base_ActionBarActivity.RequestCameraId);
			else
				OpenPicker ();
		}

		// Started from the list fragment, whose OnActivityResult hands the result back here.
		void OpenPicker ()
		{
			// Cleared here, so the stored action is spent once the picker opens.
			app.OpenImagePickerAction = null;
			// Throws if the parent is not a CoreListFragment; the ID recorded on it is what lets
			// the result find this cell.
			var listFragment = (CoreListFragment)ParentFragment;
			listFragment.activeFormImagePickerFragmentID = node.ID;
			if (nodeImagePicker.Source == "gallery") {
				var intent = new Intent (Intent.ActionGetContent);
				intent.SetType ("image/*");
				listFragment.StartActivityForResult (intent, RequestImageGallery);
			} else {
				listFragment.StartActivityForResult (new Intent (MediaStore.ActionImageCapture), RequestImageCapture);
			}
		}

		public override void OnActivityResult (int requestCode, int resultCode, Intent data)
		{
			// A cancelled or empty result leaves the stored value and the preview as they were.
			if (resultCode != (int)Result.Ok || data == null)
				return;

			Bitmap bitmap = null;
			// The camera, given no output file, puts its bitmap in the "data" extra; the gallery
			// returns a content URI that is opened and decoded.
			if (requestCode == RequestImageCapture && data.Extras != null)
				bitmap = data.Extras.Get ("data") as Bitmap;
			else if (requestCode == RequestImageGallery && data.Data != null)
				using (Stream stream = activity.ContentResolver.OpenInputStream (data.Data))
					bitmap = BitmapFactory.DecodeStream (stream);
			// An unknown request code, missing extras or undecodable data end here with the form
			// value unchanged.
			if (bitmap == null)
				return;

			bitmap = ScaleToLimits (bitmap);
			using (var jpeg = new MemoryStream ()) {
				// A quality of 0 or below falls back to DefaultQuality (80).
				bitmap.Compress (Bitmap.CompressFormat.Jpeg, nodeImagePicker.Quality > 0 ? nodeImagePicker.Quality : DefaultQuality, jpeg);
				// Overwrites any earlier image stored for this node.
				app.FormValues [nodeImagePicker.ID] = Convert.ToBase64String (jpeg.ToArray ());
			}
			imagePreview.SetImageBitmap (bitmap);
			imagePreview.Visibility = ViewStates.Visible;
		}

		Bitmap ScaleToLimits (Bitmap bitmap)
		{
			// The width limit is applied first, then the height is tested at the width-scaled
			// size; 0 means no limit. Example: 4000x3000 with MaxWidth 1000 and MaxHeight 500
			// gives 0.25, then 3000*0.25=750>500, so scale becomes 500/3000≈0.1667 and the result
			// is 666x500.
			float scale = 1;
			if (nodeImagePicker.MaxWidth > 0 && bitmap.Width > nodeImagePicker.MaxWidth)
				scale = (float)nodeImagePicker.MaxWidth / bitmap.Width;
			if (nodeImagePicker.MaxHeight > 0 && bitmap.Height * scale > nodeImagePicker.MaxHeight)
				scale = (float)nodeImagePicker.MaxHeight / bitmap.Height;
			// Never enlarges: within both limits, the same bitmap is returned.
			if (scale >= 1)
				return bitmap;
			return Bitmap.CreateScaledBitmap (bitmap, (int)(bitmap.Width * scale), (int)(bitmap.Height * scale), true);
		}

		public override void UpdateContent (INode _node)
		{
			try {
				node = _node;
				nodeImagePicker = node as Node.FormControls.ImagePicker;
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (new FragmentViewTag (node, tagName));
				activity.RunOnUiThread (() => SetUpView ());
			} catch {
			}
		}
	}
}
