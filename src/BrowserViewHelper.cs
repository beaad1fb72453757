/*
 * Static helpers that turn a node's Style.Cell tags into view styling and load remote images into
 * views. CellStyle reads the tags once. SetContainerStyles sizes the view by the width percentage,
 * turns margin and padding into view padding through HandsetSpacingSet, sets the background,
 * border and background image, and returns the width left for content. The image methods share one
 * path: CachedImageFile downloads a URL to a file named by the URL's MD5, DecodeCachedImage
 * decodes that file and keeps the bitmap in the application's cache by path, and the Get methods
 * set the result on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;

namespace Core
{
	public static class BrowserViewHelper
	{
		/// <summary>
		/// Used when the node has no padding tag; HandsetSpacingSet reads it as 15 dp on each side.
		/// </summary>
		const string cstrDefaultCellPadding = "15";
		const float DefaultFontSizeSp = 14;

		public class CellStyle
		{
			public string strStyleCellForegroundColor;
			public string strStyleCellFontSize;
			public string strStyleCellSubtitleFontSize;
			public string strStyleCellTextAlign;
			public string strStyleCellHideLabel;
			public string strStyleCellHideAccessory;
			public string strStyleCellShowAccessory;
			public string strStyleCellWidth;
			public string strStyleCellMargin;
			public string strStyleCellMarginBackgroundColor;
			public string strStyleCellPadding;
			public string strStyleCellBackgroundColor;
			public string strStyleCellBackgroundOpacity;
			public string strStyleCellBackgroundBorderRadius;
			public string strStyleCellBackgroundBorderCorners;
			public string strStyleCellBorderColor;
			public string strStyleCellBorderWidth;
			public string strStyleCellBackgroundImage;
			public string strStyleCellBackgroundImageSizeX;

			public CellStyle (INode node)
			{
				strStyleCellForegroundColor = node.GetTagOrDefault ("Style.Cell.ForegroundColor");
				strStyleCellFontSize = node.GetTagOrDefault ("Style.Cell.FontSize");
				strStyleCellSubtitleFontSize = node.GetTagOrDefault ("Style.Cell.Subtitle.FontSize");
				strStyleCellTextAlign = node.GetTagOrDefault ("Style.Cell.TextAlign");
				strStyleCellHideLabel = node.GetTagOrDefault ("Style.Cell.HideLabel");
				strStyleCellHideAccessory = node.GetTagOrDefault ("Style.Cell.HideAccessory");
				strStyleCellShowAccessory = node.GetTagOrDefault ("Style.Cell.ShowAccessory");
				strStyleCellWidth = node.GetTagOrDefault ("Style.Cell.Width");
				strStyleCellMargin = node.GetTagOrDefault ("Style.Cell.Margin");
				strStyleCellMarginBackgroundColor = node.GetTagOrDefault ("Style.Cell.Margin.BackgroundColor");
				// Padding is the only tag here with a default of its own.
				strStyleCellPadding = node.HasTag ("Style.Cell.Padding") ? node.GetTag ("Style.Cell.Padding") : cstrDefaultCellPadding;
				strStyleCellBackgroundColor = node.GetTagOrDefault ("Style.Cell.BackgroundColor");
				strStyleCellBackgroundOpacity = node.GetTagOrDefault ("Style.Cell.BackgroundOpacity");
				strStyleCellBackgroundBorderRadius = node.GetTagOrDefault ("Style.Cell.BackgroundBorderRadius");
				strStyleCellBackgroundBorderCorners = node.GetTagOrDefault ("Style.Cell.BackgroundBorderCorners");
				strStyleCellBorderColor = node.GetTagOrDefault ("Style.Cell.BorderColor");
				strStyleCellBorderWidth = node.GetTagOrDefault ("Style.Cell.BorderWidth");
				strStyleCellBackgroundImage = node.GetTagOrDefault ("Style.Cell.BackgroundImage");
				strStyleCellBackgroundImageSizeX = node.GetTagOrDefault ("Style.Cell.BackgroundImage.SizeX");
			}

			public CellStyle Copy ()
			{
				// A field-by-field copy; since strings are immutable, changing a field of the copy
				// leaves the original as it was.
				return (CellStyle)MemberwiseClone ();
			}
		}

		/// <summary>
		/// Applies the cell's width percentage, margin and padding (both as padding of the view),
		/// background and border, and background image to the view, and returns the width left
		/// for the content in pixels.
		/// </summary>
		public static int SetContainerStyles (ICoreActivity activity, CellStyle cellStyles, View view, string nodeID, float parentWidthPx = 0)
		{
			// A positive parentWidthPx takes the place of the activity's width.
			float widthPx = parentWidthPx > 0 ? parentWidthPx : activity.activityWidthPx;
			float percentage;
			// "50%" or "50" both read as 50, so 1080 px becomes 540 px. A width that isn't a
			// number leaves the view's width and layout params unchanged.
			if (float.TryParse (cellStyles.strStyleCellWidth.TrimEnd ('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out percentage)) {
				widthPx = widthPx * percentage / 100f;
				if (view.LayoutParameters != null)
					view.LayoutParameters.Width = (int)widthPx;
				else
					view.LayoutParameters = new ViewGroup.LayoutParams ((int)widthPx, ViewGroup.LayoutParams.WrapContent);
			}

			var none = Tuple.Create (0, 0, 0, 0);
			var margin = HandsetSpacingSet (widthPx, cellStyles.strStyleCellMargin) ?? none;
			var padding = HandsetSpacingSet (widthPx, cellStyles.strStyleCellPadding) ?? none;
			// Margin and padding add up per side: a 10 px margin and 15 px padding give 25 px of
			// padding.
			view.SetPadding (margin.Item1 + padding.Item1, margin.Item2 + padding.Item2, margin.Item3 + padding.Item3, margin.Item4 + padding.Item4);

			// A background or border colour gets a gradient drawable; the margin background colour
			// is used only when neither is set.
			if (!string.IsNullOrEmpty (cellStyles.strStyleCellBackgroundColor) || !string.IsNullOrEmpty (cellStyles.strStyleCellBorderColor)) {
				view.SetBackgroundDrawable (Base_Dynamic_Fragment.GetBackgroundGradientDrawable (activity, view as ViewGroup, (int)widthPx,
					cellStyles.strStyleCellBackgroundColor, cellStyles.strStyleCellBorderColor, cellStyles.strStyleCellBackgroundOpacity,
					cellStyles.strStyleCellBackgroundBorderRadius, cellStyles.strStyleCellBackgroundBorderCorners, cellStyles.strStyleCellBorderWidth));
			} else if (!string.IsNullOrEmpty (cellStyles.strStyleCellMarginBackgroundColor)) {
				view.SetBackgroundColor (Utilities.GetColorFromHexString (cellStyles.strStyleCellMarginBackgroundColor));
			}

			if (!string.IsNullOrEmpty (cellStyles.strStyleCellBackgroundImage) && view is ViewGroup) {
				// The background image is loaded on a worker thread, and this method returns
				// without waiting for it.
				Task.Run (() => Base_Dynamic_Fragment.GetViewBackgroundImage (activity, (ViewGroup)view, cellStyles.strStyleCellBackgroundImage, (int)widthPx, cellStyles.strStyleCellBackgroundImageSizeX));
			}

			// Both sides' margin and padding come off the width: 540 px less 25 px on each side
			// leaves 490 px.
			return (int)widthPx - margin.Item1 - margin.Item3 - padding.Item1 - padding.Item3;
		}

		/// <summary>
		/// The tag's number in sp; anything that is not a number gives the default size.
		/// </summary>
		public static float SetFontSizeInSp (string fontSize)
		{
			float size;
			// Only the leading digits and dots are kept: "16px" gives 16. "large" gives an empty
			// string and so 14, and "1.2.3" fails to parse and also gives 14.
			string number = new string ((fontSize ?? string.Empty).TakeWhile (c => char.IsDigit (c) || c == '.').ToArray ());
			return float.TryParse (number, NumberStyles.Float, CultureInfo.InvariantCulture, out size) ? size : DefaultFontSizeSp;
		}

		/// <summary>
		/// Reads a spacing tag of one, two ("horizontal vertical") or four ("left top right
		/// bottom") values, each in dp or, with a trailing %, in percent of widthPx, and gives
		/// pixels as (left, top, right, bottom); null when the tag is empty or unreadable.
		/// </summary>
		public static Tuple<int, int, int, int> HandsetSpacingSet (float widthPx, string spacing)
		{
			if (string.IsNullOrWhiteSpace (spacing))
				return null;
			// The screen's density turns dp into pixels: 15 dp at density 2 gives 30 px, while
			// "5%" of 540 px gives 27 px.
			float density = Application.Context.Resources.DisplayMetrics.Density;
			var values = new List<int> ();
			foreach (string part in spacing.Split (new [] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)) {
				float value;
				bool percent = part.EndsWith ("%");
				// One unreadable part makes the whole tag unreadable, and callers then use no
				// spacing at all.
				if (!float.TryParse (part.TrimEnd ('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
					return null;
				values.Add ((int)Math.Round (percent ? widthPx * value / 100f : value * density));
			}
			switch (values.Count) {
			case 1:
				return Tuple.Create (values [0], values [0], values [0], values [0]);
			case 2:
				// Two values are horizontal, then vertical: "10 20" gives 10 dp left and right and
				// 20 dp top and bottom. Three values, or five or more, give null.
				return Tuple.Create (values [0], values [1], values [0], values [1]);
			case 4:
				return Tuple.Create (values [0], values [1], values [2], values [3]);
			default:
				return null;
			}
		}

		public static string GenerateCachedFilePath (string folder, string url, string extension)
		{
			// The same URL always maps to the same file name, which is what lets the file act as a
			// cache.
			return System.IO.Path.Combine (folder, Utilities.Security.GenerateMD5 (url) + extension);
		}

		/// <summary>
		/// The image's file in the app's image cache (the folder ImagePrefetchService fills),
		/// downloaded first when it is not there; null when the download fails.
		/// </summary>
		static async Task<string> CachedImageFile (string url)
		{
			// A file that already exists is used as it is and never downloaded again.
			string path = GenerateCachedFilePath (System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal), url, ".png");
			if (!File.Exists (path)) {
				try {
					// The download runs on the thread pool; any failure is logged and gives null,
					// so callers show nothing.
					byte[] bytes = await Task.Run (() => Communications.DownloadFile (url));
					File.WriteAllBytes (path, bytes);
				} catch (Exception ex) {
					Utilities.ConsoleLog ("Image download failed: " + url + " " + ex.Message);
					return null;
				}
			}
			return path;
		}

		static async Task<Bitmap> DecodeCachedImage (Activity activity, string url, int widthPx, int heightPx, bool optimise)
		{
			string path = await CachedImageFile (url);
			if (path == null)
				return null;

			var app = (CoreApplication)activity.Application;
			Bitmap bitmap;
			// The cache key is the file path, so the first decode of a file, with whatever sample
			// size it had, is returned for every later size.
			if (app.BitmapCache.TryGetValue (path, out bitmap))
				return bitmap;

			var options = new BitmapFactory.Options ();
			if (optimise && widthPx > 0) {
				// A bounds-only decode reads the image's size without loading its pixels.
				options.InJustDecodeBounds = true;
				await BitmapFactory.DecodeFileAsync (path, options);
				// With no height given, the height follows the image's aspect ratio: a 2000x1000
				// image asked for at 500 px wide needs 250 px. Max(1, …) avoids dividing by zero
				// when the bounds can't be read.
				int requiredHeightPx = heightPx > 0 ? heightPx : options.OutHeight * widthPx / Math.Max (1, options.OutWidth);
				options.InSampleSize = CalculateInSampleSize (options, widthPx, requiredHeightPx);
				options.InJustDecodeBounds = false;
			}
			bitmap = await BitmapFactory.DecodeFileAsync (path, options);
			// Only a successful decode is cached.
			if (bitmap != null)
				app.BitmapCache [path] = bitmap;
			return bitmap;
		}

		public static async Task GetImageViewImage (Activity activity, ImageView imageView, string url, int widthPx, int heightPx, bool optimise)
		{
			Bitmap bitmap = await DecodeCachedImage (activity, url, widthPx, heightPx, optimise);
			if (bitmap != null)
				activity.RunOnUiThread (() => imageView.SetImageBitmap (bitmap));
		}

		public static async Task GetActionBarLogo (Base_ActionBarActivity activity, string url, float widthPercentage)
		{
			Bitmap bitmap = await DecodeCachedImage (activity, url, 0, 0, false);
			if (bitmap == null)
				return;
			if (widthPercentage > 0) {
				// The logo is scaled to a share of the activity width, keeping its aspect ratio:
				// at 1080 px and 25 percent, a 400x100 logo becomes 270x67, since integer division
				// drops the fraction.
				int widthPx = (int)(activity.activityWidthPx * widthPercentage / 100f);
				bitmap = Bitmap.CreateScaledBitmap (bitmap, widthPx, bitmap.Height * widthPx / Math.Max (1, bitmap.Width), true);
			}
			activity.RunOnUiThread (() => activity.SupportActionBar.SetLogo (new BitmapDrawable (activity.Resources, bitmap)));
		}

		public static async Task GetActionBarBackgroundImage (AppCompatActivity activity, string url)
		{
			Bitmap bitmap = await DecodeCachedImage (activity, url, 0, 0, false);
			if (bitmap != null)
				activity.RunOnUiThread (() => activity.SupportActionBar.SetBackgroundDrawable (new BitmapDrawable (activity.Resources, bitmap)));
		}

		public static async Task GetActivityBodyBackground (Activity activity, View view, string url)
		{
			try {
				var app = (CoreApplication)activity.Application;
				BitmapDrawable drawable;
				// This cache is keyed by URL and holds drawables, apart from the bitmap cache that
				// DecodeCachedImage uses.
				if (!app.ActivityBackgroundBitmapCache.TryGetValue (url, out drawable)) {
					Bitmap bitmap = await DecodeCachedImage (activity, url, 0, 0, false);
					if (bitmap == null)
						return;
					drawable = new BitmapDrawable (activity.Resources, bitmap);
					app.ActivityBackgroundBitmapCache [url] = drawable;
				}
				activity.RunOnUiThread (() => view.SetBackgroundDrawable (drawable));
			} catch (Exception ex) {
				// Callers start this from a plain Task, where an exception would go unobserved.
				Utilities.ConsoleLog ("Body background image failed: " + url + " " + ex.Message);
			}
		}

		public static Drawable GetNinePatchDrawable (string cachedFilePath, string hashedFilename, Activity activity)
		{
			byte[] png = File.ReadAllBytes (cachedFilePath);
			Bitmap bitmap = BitmapFactory.DecodeByteArray (png, 0, png.Length);
			// The padding insets are read from the PNG bytes and given to the drawable as its
			// padding rectangle.
			var padding = new NinePatchEditor (png).PaddingInsets;
			return new NinePatchDrawable (activity.Resources, bitmap, bitmap.GetNinePatchChunk (),
				new Rect (padding.Left, padding.Top, padding.Right, padding.Bottom), hashedFilename);
		}

		/// <summary>
		/// The largest power of two that still leaves the decoded image at least as large as
		/// the requested size.
		/// </summary>
		public static int CalculateInSampleSize (BitmapFactory.Options options, int requiredWidth, int requiredHeight)
		{
			int inSampleSize = 1;
			// Doubles the sample size while half the current size still covers the request. For
			// 2000x1000 asked at 500x250: 1000 ≥ 500 and 500 ≥ 250 give 2, then 500 ≥ 500 and 250
			// ≥ 250 give 4, and 250 < 500 stops there, so 4 is returned.
			while (options.OutWidth / (inSampleSize * 2) >= requiredWidth && options.OutHeight / (inSampleSize * 2) >= requiredHeight)
				inSampleSize *= 2;
			return inSampleSize;
		}

		/// <summary>
		/// Adds the image addresses of the nodes (images, image toggles and icon tags) to the set
		/// that ImagePrefetchService downloads.
		/// </summary>
		public static void AddUriToAppImagePrefetchUriHashSet (IEnumerable<INode> nodes, Activity activity)
		{
			var app = (CoreApplication)activity.Application;
			var uris = new List<string> ();
			// The nodes are copied to a list first, so the sequence is enumerated only once.
			foreach (INode node in nodes.ToList ()) {
				if (node is Node.Media.Image)
					uris.Add (((Node.Media.Image)node).Uri);
				if (node is Node.FormControls.ImageToggle) {
					uris.Add (((Node.FormControls.ImageToggle)node).OnImageUri);
					uris.Add (((Node.FormControls.ImageToggle)node).OffImageUri);
				}
				// The icon tags are collected for every node; empty values are filtered out below.
				uris.Add (node.GetTag ("Style.Icon"));
				uris.Add (node.GetTag ("Style.Icon.Right"));
				uris.Add (node.GetTag ("Style.Icon.Selected"));
			}
			lock (app.ImagePrefetchUriHashSet) {
				// Only values starting with "http" are kept, which also covers https. Adding a URL
				// that is already in the set leaves it unchanged.
				foreach (string uri in uris.Where (u => u != null && u.StartsWith ("http")))
					app.ImagePrefetchUriHashSet.Add (uri);
			}
		}
	}
}
