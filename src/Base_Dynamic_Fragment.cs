/*
 * Builds the Android view for one node, turning the node's "Style.Cell.*" tags into a stack of
 * nested layouts that subclasses then fill with their own content. OnAttach keeps the host
 * activity. OnCreateView restores the node and tag name from the saved bundle when they are unset,
 * then runs property setup and view setup, common before custom. SetUpCommonView builds an outer
 * vertical LinearLayout and may nest a RelativeLayout for margin, background and image. It then
 * adds the padded layoutContent and an optional divider. Background images are fetched in the
 * background, cached on disk and in the application's bitmap cache, and applied on the UI thread.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Linq;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Core
{
	/// <summary>
	/// Subclasses supply SetUpCustomProperties, SetUpCustomView and UpdateContent; the custom setup
	/// methods run after the common ones, so they can use foregroundColour and layoutContent.
	/// </summary>
	public abstract class Base_Dynamic_Fragment : Android.Support.V4.App.Fragment
	{
		public CoreApplication app;
		public DynamicFragmentHost activity;
		public INode node;
		public string tagName;
		/// <summary>
		/// Stays empty when neither the activity nor the node supplies a colour.
		/// </summary>
		public string foregroundColour = string.Empty;

		/// <summary>
		/// Callers must set this before the view is created, since the outer width, percentage
		/// widths, margins and padding are all derived from it.
		/// </summary>
		public float parentWidthPx;
		/// <summary>
		/// Width of the outer view in whole pixels, recomputed each time SetUpCommonView runs.
		/// </summary>
		public int viewOuterWidthPx;

		/// <summary>
		/// The innermost container that subclasses fill with their content.
		/// </summary>
		public RelativeLayout layoutContent;

		LinearLayout _fragmentView;
		public LinearLayout fragmentView {
			get {
				return _fragmentView;
			}
			// Every assignment tags the new view with the node and tagName held at that moment, so
			// both should be set before the view is assigned.
			set {
				_fragmentView = value;
				FragmentViewTag aFragmentViewTag = new FragmentViewTag(this.node, this.tagName);
				_fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(aFragmentViewTag);

			}
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// if we're coming back from a process death, or from a device orientation change, all our fragment member variables may not be set, so the OnCreateView needs to be able to recreate everything from the SavedInstanceState Bundle

		}

		public override void OnAttach(Activity _activity)
		{
			base.OnAttach(_activity);
			// The host must be a DynamicFragmentHost, or this cast throws.
			this.activity = (DynamicFragmentHost)_activity;
		}

		public override void OnSaveInstanceState(Bundle savedInstanceState)
		{
			// These keys are the ones OnCreateView reads back when node or tagName is unset after
			// the fragment is recreated.
			savedInstanceState.PutString("nodeID", this.node.ID);
			savedInstanceState.PutString("tagName", this.tagName);


			// Only nodes that carry their JSON can be rebuilt if the node store no longer holds
			// the ID.
			if (node.HasTags() && node.Tags.ContainsKey ("nodeJSON")) {
				savedInstanceState.PutString ("nodeJSON", this.node.Tags ["nodeJSON"]);
			}

			base.OnSaveInstanceState(savedInstanceState);

		}

		public abstract void SetUpCustomProperties();

		public abstract void SetUpCustomView();

		public abstract void UpdateContent(INode node);

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			// Depends on OnAttach having stored the host activity first.
			this.app = (CoreApplication)this.activity.Application;

			if (this.node == null)
			{
				// Restore path: the node is looked up by saved ID first, then rebuilt from saved
				// JSON if the store does not have it.
				this.node = this.app.NodeStore.NodeWithID(bundle.GetString("nodeID"));
				if (this.node == null) {
					string strNodeJSON = bundle.GetString ("nodeJSON");
					// A parse or factory failure leaves node null. No view is then built, and the
					// method returns whatever fragmentView holds, which is null on a fresh
					// instance.
					try {
						JObject aJObject = JObject.Parse (strNodeJSON);
						node = NodeFactory.GetNode (aJObject);
					} catch (Exception) {
						// Type of Node Row TableView Cell not yet supported
					}
				}
			}

			if (this.tagName == null)
			{
				this.tagName = bundle.GetString("tagName");
			}

			// Properties are set before views, and common steps before custom ones, so each later
			// step sees the values set by the earlier ones.
			if (node != null) {
				this.SetUpCommonProperties ();
				this.SetUpCustomProperties ();

				this.SetUpCommonView ();
				this.SetUpCustomView ();

				FragmentViewTag aFragmentViewTag = new FragmentViewTag(this.node, this.tagName);
				this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(aFragmentViewTag);
			}

			return this.fragmentView;
		}

		public void SetUpCommonProperties()
		{
			// Precedence: the activity's body colour is applied first, and the node's cell tag
			// overrides it.
			if (node != null) {
				// the base colours for text & background are specified in the Activity
				if (!string.IsNullOrEmpty(this.activity.styleBodyForegroundColor))
				{
					this.foregroundColour = this.activity.styleBodyForegroundColor;
				}

				// the base colours can be overridden on an object by object basis
				if (this.node.Tags.ContainsKey("Style.Cell.ForegroundColor"))
				{
					this.foregroundColour = this.node.Tags["Style.Cell.ForegroundColor"];
				}
			}
		}

		public void SetUpCommonView()
		{

			// Going through the property setter tags this new view with the node and tagName.
			this.fragmentView = new LinearLayout((Context)this.Activity);
			this.fragmentView.Orientation = Orientation.Vertical;

			// we should always start with the ParentViewGroup's width, so we need a reference to the original width value for percentage calculations
			this.viewOuterWidthPx = (int)this.parentWidthPx;

			// Tracks the deepest container; layoutContent is added to whatever this ends up
			// pointing at.
			ViewGroup innermostViewGroup = this.fragmentView;

			if (this.node.Tags != null && this.node.Tags.ContainsKey("Style.Cell.Width"))
			{
				this.fragmentView = ApplyLayoutWidthStyle(this.fragmentView, this.node.Tags["Style.Cell.Width"]);
			}
			else
			{
				// Without a width tag the view takes the whole parent width, rounded: 359.6
				// becomes 360, where the truncation above gave 359.
				this.viewOuterWidthPx = (int)Math.Round(this.parentWidthPx, 0);
				LinearLayout.LayoutParams aOuterLayoutParams = new LinearLayout.LayoutParams(
					this.viewOuterWidthPx,
					ViewGroup.LayoutParams.MatchParent);
				this.fragmentView.LayoutParameters = aOuterLayoutParams;
			}

			// Returns fragmentView unchanged, or a new RelativeLayout nested inside it when margin
			// or background tags exist.
			innermostViewGroup = ApplyContainerStyles (innermostViewGroup);

			this.layoutContent = new RelativeLayout(activity);
			RelativeLayout.LayoutParams contentLayoutParams = new RelativeLayout.LayoutParams(
				RelativeLayout.LayoutParams.MatchParent,
				RelativeLayout.LayoutParams.MatchParent);
			this.layoutContent.LayoutParameters = contentLayoutParams;

			if (this.node.Tags.ContainsKey("Style.Cell.Padding")) {
				this.layoutContent = ApplyLayoutPaddingStyle (this.layoutContent, this.node.Tags ["Style.Cell.Padding"]);
			} else {
				// With no padding tag, the spacing string "15" goes through the same
				// HandsetSpacingSet conversion as a tag value.
				this.layoutContent = ApplyLayoutPaddingStyle (this.layoutContent, "15");
			}

			innermostViewGroup.AddView(this.layoutContent);

			// The divider is added to fragmentView after the content container, so the vertical
			// layout places it beneath the content.
			if (!this.activity.activityHideDividers) {
				LinearLayout divider = new LinearLayout((Context)this.Activity);
				// Converts 1dp to pixels with rounding: density 2.75 gives 3.25, which truncates
				// to 3; density 1.5 gives exactly 2.
				int dividerHeightPx = (int)(1.0f * activity.Resources.DisplayMetrics.Density + 0.5f);
				LinearLayout.LayoutParams dividerLayoutParams = new LinearLayout.LayoutParams(
					this.viewOuterWidthPx,
					dividerHeightPx);
				divider.LayoutParameters = dividerLayoutParams;
				divider.SetBackgroundColor(Android.Graphics.Color.ParseColor("#CCCCCC"));
				this.fragmentView.AddView(divider);
			}

		}

		/// <summary>
		/// The margin background colour paints the outer view itself. A middle RelativeLayout is
		/// created only when a Margin or BackgroundColor tag exists, so BorderColor,
		/// BackgroundImage or DropShadow tags on their own change nothing here.
		/// </summary>
		public ViewGroup ApplyContainerStyles(ViewGroup innermostViewGroup)
		{
			if (this.node.Tags != null)
			{
				if (this.node.Tags.ContainsKey("Style.Cell.Margin.BackgroundColor"))
				{
					this.fragmentView.SetBackgroundColor(Android.Graphics.Color.ParseColor(this.node.Tags["Style.Cell.Margin.BackgroundColor"]));
				}

				if (this.node.Tags.ContainsKey("Style.Cell.Margin") || this.node.Tags.ContainsKey("Style.Cell.BackgroundColor"))
				{
					RelativeLayout layoutMarginAndBackground = new RelativeLayout((Context)this.Activity);
					innermostViewGroup.AddView(layoutMarginAndBackground);
					innermostViewGroup = layoutMarginAndBackground;

					// These must be LinearLayout.LayoutParams, because ApplyLayoutMarginStyle
					// casts the view's parameters to that type before setting margins.
					LinearLayout.LayoutParams aMarginLayoutParams = new LinearLayout.LayoutParams(
						ViewGroup.LayoutParams.MatchParent,
						ViewGroup.LayoutParams.MatchParent);
					layoutMarginAndBackground.LayoutParameters = aMarginLayoutParams;

					if (this.node.Tags.ContainsKey("Style.Cell.Margin"))
					{
						layoutMarginAndBackground = ApplyLayoutMarginStyle(layoutMarginAndBackground, this.node.Tags["Style.Cell.Margin"]);
					}

					// Reached only inside the margin/background block, so a border colour is drawn
					// only when one of those two tags is also present.
					if (this.node.Tags.ContainsKey("Style.Cell.BackgroundColor") || this.node.Tags.ContainsKey("Style.Cell.BorderColor"))
					{
						string strStyleCellBackgroundColor = string.Empty;
						string strStyleCellBorderColor = string.Empty;
						if (this.node.Tags.ContainsKey("Style.Cell.BackgroundColor"))
						{
							strStyleCellBackgroundColor = this.node.Tags["Style.Cell.BackgroundColor"];
						}
						if (this.node.Tags.ContainsKey("Style.Cell.BorderColor"))
						{
							strStyleCellBorderColor = this.node.Tags["Style.Cell.BorderColor"];
						}
						layoutMarginAndBackground = ApplyLayoutBackgroundColorStyle(layoutMarginAndBackground, strStyleCellBackgroundColor, strStyleCellBorderColor);
					}

					if (this.node.Tags.ContainsKey("Style.Cell.BackgroundImage"))
					{
						// The image width is the outer width minus the left and right margins: an
						// outer width of 720 with margins of 20 and 20 gives 680.
						int imageWidthPx = this.viewOuterWidthPx;
						int marginWidthPx = 0;
						if (this.node.Tags.ContainsKey("Style.Cell.Margin"))
						{
							Tuple<int, int, int, int> aTupleMargins = BrowserViewHelper.HandsetSpacingSet(this.parentWidthPx, this.node.Tags["Style.Cell.Margin"]);
							marginWidthPx = aTupleMargins.Item1 + aTupleMargins.Item3;
						}
						imageWidthPx = imageWidthPx - marginWidthPx;

						string strStyleCellBackgroundImageSizeX = string.Empty;
						if (this.node.Tags.ContainsKey("Style.Cell.BackgroundImage.SizeX"))
						{
							strStyleCellBackgroundImageSizeX = this.node.Tags["Style.Cell.BackgroundImage.SizeX"];
						}

						// The async lambda runs as a plain action, so the task counts as finished
						// at its first await and nothing waits on the download.
						// GetViewBackgroundImage catches its own exceptions.
						Task backgroundImageTask = new Task(async () => {
							await GetViewBackgroundImage((ICoreActivity)this.activity, layoutMarginAndBackground, this.node.Tags["Style.Cell.BackgroundImage"], imageWidthPx, strStyleCellBackgroundImageSizeX);
						});
						backgroundImageTask.Start();
					}

					if (this.node.Tags.ContainsKey("Style.Cell.DropShadow"))
					{
						// Applied last, so this resource takes the place of any background
						// drawable set above.
						layoutMarginAndBackground.SetBackgroundResource(17301683);
					}
				}
			}

			return innermostViewGroup;
		}

		/// <summary>
		/// Combines fill colour, opacity, corner rounding and border into one drawable. Without a
		/// background colour the fill is transparent, but a border can still be added.
		/// </summary>
		public static GradientDrawable GetBackgroundGradientDrawable(ICoreActivity activity, ViewGroup view, int intWidthPx, string strStyleCellBackgroundColor, string strStyleCellBorderColor, string strStyleCellBackgroundOpacity, string strStyleCellBackgroundBorderRadius, string strStyleCellBackgroundBorderCorners, string strStyleCellBorderWidth)
		{
			GradientDrawable aGradientDrawable = new GradientDrawable();

			if (!string.IsNullOrEmpty(strStyleCellBackgroundColor))
			{
				string strColourWithOpacity = string.Empty;
				if (!string.IsNullOrEmpty(strStyleCellBackgroundOpacity))
				{
					double intAlpha;
					if (!double.TryParse(strStyleCellBackgroundOpacity, out intAlpha))
					{
						intAlpha = 1;
					}

					// Opacity "0.5" gives 127.5, which Math.Round takes to 128, written as "80";
					// an unparseable value counts as 1 and gives "ff".
					int intOpacity = (int)Math.Round(255 * intAlpha);
					// 33% --> 54, 44% --> 70, 66% --> A8, 88% --> E0
					string strOpacityHex = string.Format("{0:x2} ", intOpacity);

					// prepend .Insert() opacity data to the Hex colour
					strColourWithOpacity = strStyleCellBackgroundColor.Insert(1, strOpacityHex.Trim());
				}
				else
				{
					strColourWithOpacity = strStyleCellBackgroundColor;
				}


				Android.Graphics.Color aColor = Utilities.GetColorFromHexString(strColourWithOpacity);
				aGradientDrawable.SetColor((int)aColor);
			}
			else
			{
				aGradientDrawable.SetColor((int)Android.Graphics.Color.Transparent);
			}


			if (!string.IsNullOrEmpty(strStyleCellBackgroundBorderRadius))
			{
				string strBorderRadius = strStyleCellBackgroundBorderRadius;
				// float.TryParse sets this to 0 when parsing fails, so an unparseable radius gives
				// square corners rather than 100.
				float floatBorderRadiusValue = 100;
				// remove the percentage symbol from the end of the size_x value, if present
				if (strBorderRadius.Contains("%"))
				{
					// Removes only the final character, so the percent sign is expected at the
					// end.
					strBorderRadius = strBorderRadius.Remove(strBorderRadius.Length-1);
				}
				if (float.TryParse(strBorderRadius, out floatBorderRadiusValue))
				{
				}

				// The radius is a percentage of the activity width: a width of 1000 with "10%"
				// gives 100px, which is then capped at intWidthPx.
				float floatBorderRadiusPx = ((activity.activityWidthPx / 100) * floatBorderRadiusValue);
				// make sure the border radius is no larger than the width of the Cell
				float floatViewWidthPx = intWidthPx;
				float floatCornerRadius = (floatBorderRadiusPx > floatViewWidthPx) ? floatViewWidthPx : floatBorderRadiusPx;

				// Corner names are matched as substrings, so "topleft,bottomright" rounds those
				// two corners and leaves the other two square.
				if (string.IsNullOrEmpty(strStyleCellBackgroundBorderCorners))
				{
					aGradientDrawable.SetCornerRadius(floatCornerRadius);
				}
				else
				{
					float tl = 0f;
					float tr = 0f;
					float bl = 0f;
					float br = 0f;
					if (strStyleCellBackgroundBorderCorners.Contains("topleft"))
					{
						tl = floatCornerRadius;
					}
					if (strStyleCellBackgroundBorderCorners.Contains("topright"))
					{
						tr = floatCornerRadius;
					}
					if (strStyleCellBackgroundBorderCorners.Contains("bottomleft"))
					{
						bl = floatCornerRadius;
					}
					if (strStyleCellBackgroundBorderCorners.Contains("bottomright"))
					{
						br = floatCornerRadius;
					}

					// topLeft, topLeft, topRight, topRight, bottomRight, bottomRight, bottomLeft, bottomLeft
					aGradientDrawable.SetCornerRadii(new float[] {tl, tl, tr, tr, br, br, bl, bl});
				}

			}

			if (!string.IsNullOrEmpty(strStyleCellBorderColor))
			{
				// The border uses the same opacity string as the background fill.
				aGradientDrawable = AddViewBorder(aGradientDrawable, strStyleCellBorderColor, strStyleCellBorderWidth, strStyleCellBackgroundOpacity, activity.activityDensity);
			}

			return aGradientDrawable;
		}

		/// <summary>
		/// Sets a rectangular stroke on the shape and returns the same instance. The width defaults
		/// to 1px; only a "dp" suffix is scaled by density, and any other suffix is treated as raw
		/// pixels.
		/// </summary>
		public static GradientDrawable AddViewBorder(GradientDrawable shape, string strStyleCellBorderColor, string strStyleCellBorderWidth, string strStyleCellBackgroundOpacity, float activityDensity)
		{
			string strColourWithOpacity = string.Empty;
			if (!string.IsNullOrEmpty(strStyleCellBackgroundOpacity))
			{
				// alpha is a value between 0.00 & 1.00
				double intAlpha;
				if (!double.TryParse(strStyleCellBackgroundOpacity, out intAlpha))
				{
					intAlpha = 1;
				}

				int intOpacity = (int)Math.Round(255 * intAlpha);
				// 33% --> 54, 44% --> 70, 66% --> A8, 88% --> E0
				string strOpacityHex = string.Format("{0:x2} ", intOpacity);

				// prepend .Insert() opacity data to the Hex colour
				strColourWithOpacity = strStyleCellBorderColor.Insert(1, strOpacityHex.Trim());
			}
			else
			{
				strColourWithOpacity = strStyleCellBorderColor;
			}

			Android.Graphics.Color aColor = Utilities.GetColorFromHexString(strColourWithOpacity);

			string strUnitSuffix = string.Empty;
			int intBorderWidth = 1;
			float floatBorderWidthValue = 1;
			if (!string.IsNullOrEmpty(strStyleCellBorderWidth))
			{
				// Keeps digits and dots from anywhere in the string: "2.5dp" gives "2.5" here and
				// "dp" as the suffix below.
				string strNumericComponent = new string(strStyleCellBorderWidth.ToCharArray().Where(c => char.IsDigit(c) || c == '.').ToArray());
				Utilities.ConsoleLog(strNumericComponent);

				string strNonNumericComponent = new string(strStyleCellBorderWidth.ToCharArray().Where(c => !Char.IsDigit(c) && c != '.').ToArray()).ToLowerInvariant();
				Utilities.ConsoleLog(strNonNumericComponent);

				float floatParsedWidth;
				if (float.TryParse(strNumericComponent, NumberStyles.Float, CultureInfo.InvariantCulture, out floatParsedWidth))
				{
					floatBorderWidthValue = floatParsedWidth;
					// Without "dp", 2.5 rounds half to even and becomes 2.
					intBorderWidth = (int)Math.Round(floatParsedWidth);
				}

				strUnitSuffix = strNonNumericComponent;

			}

			if (!string.IsNullOrEmpty(strUnitSuffix) && strUnitSuffix == "dp")
			{
				// With "dp", 2.5 at density 3 gives 7.5, which truncates to 7.
				float floatBorderWidth = (floatBorderWidthValue * activityDensity);
				intBorderWidth = (int)floatBorderWidth;
			}

			shape.SetStroke(intBorderWidth, aColor);

			// options include Android.Graphics.Drawables.ShapeType.Oval, Rectangle, RoundRect
			shape.SetShape(Android.Graphics.Drawables.ShapeType.Rectangle);


			return shape;

		}

		/// <summary>
		/// Downloads a resized image once, caches it as a file named by the MD5 of the request URL,
		/// then hands it to SetViewBackgroundImage. Any failure returns without changing the view.
		/// </summary>
		public static async Task GetViewBackgroundImage(ICoreActivity activity, ViewGroup viewGroup, string styleCellBackgroundImage, int imageWidthPx, string styleCellBackgroundImageSizeX)
		{
			try
			{
				// post-process images at the media processing service
				float density = (float) activity.activityDensity;

				if (!string.IsNullOrEmpty(styleCellBackgroundImageSizeX))
				{
					// An explicit size is in dp: "100" at density 2 gives 200.5, truncated to 200.
					// A non-integer value throws and falls into the outer catch.
					imageWidthPx = int.Parse (styleCellBackgroundImageSizeX);

					imageWidthPx = (int)(imageWidthPx * density + 0.5f);
				}
				string url = "http://mediaprocessing.imageservice.example/cropthumb?u=" + Uri.EscapeDataString (styleCellBackgroundImage) + "&w=" + imageWidthPx + "&enp=true";
				string folderPath = System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal);
				// The whole URL, including the width, is hashed, so each width of the same image
				// is cached as a separate file.
				string hashedFilename = Utilities.Security.GenerateMD5(url) + ".png";
				string strCachedFilePath = System.IO.Path.Combine (folderPath, hashedFilename);
				FileInfo aFileInfo = new FileInfo (strCachedFilePath);


				// see if the full path and filename already exists
				if (!aFileInfo.Exists) {
					WebClient webClient = new WebClient ();

					var uri = new Uri (url);
					byte[] bytes = null;

					try {
						bytes = await webClient.DownloadDataTaskAsync (uri);
					} catch (TaskCanceledException) {
						// Intercept Task Cancelled Exception & take no action
						// Reason: Cell was off-screen and therefore was recycled.
						Utilities.ConsoleLog("Task Cancelled!");
						return;
					} catch (Exception) {
						return;
					} finally {
						webClient.Dispose ();
					}

					try {
						using (var myImageFile = new FileStream (strCachedFilePath, FileMode.OpenOrCreate)) {
							await myImageFile.WriteAsync(bytes, 0, bytes.Length);

							myImageFile.Close ();
						}
					} catch (Exception) {
						// Deleting a partly written file makes the next call download it again
						// instead of reusing a broken cache entry.
						File.Delete (strCachedFilePath);
						return;
					}

					Console.WriteLine ();
					await SetViewBackgroundImage (activity, viewGroup, styleCellBackgroundImage, imageWidthPx, strCachedFilePath, hashedFilename);
				} else {
					Console.WriteLine ();
					await SetViewBackgroundImage (activity, viewGroup, styleCellBackgroundImage, imageWidthPx, strCachedFilePath, hashedFilename);
				}
			}
			catch {
			}
		}

		/// <summary>
		/// Source URLs containing ".png" are checked for nine-patch data. Nine-patches become the
		/// stretched background of the view; every other image is added as an ImageView child.
		/// Errors are swallowed.
		/// </summary>
		public static async Task SetViewBackgroundImage(ICoreActivity activity, ViewGroup viewGroup, string styleCellBackgroundImage, int imageWidthPx, string strCachedFilePath, string hashedFilename)
		{

			try
			{
				FileInfo aFileInfo = new FileInfo (strCachedFilePath);
				if (aFileInfo != null && aFileInfo.Exists) {
					byte[] imageData = System.IO.File.ReadAllBytes(strCachedFilePath);

					if (styleCellBackgroundImage.Contains (".png")) {
						NinePatchEditor aNinePatchEditor = new NinePatchEditor (imageData);
						if (aNinePatchEditor.IsNinePatch) {
							var newActivity = (Android.App.Activity)activity;
							// View changes are made on the UI thread, because this method may run
							// on a background thread.
							newActivity.RunOnUiThread (() => {
								viewGroup.SetBackgroundDrawable (BrowserViewHelper.GetNinePatchDrawable (strCachedFilePath, hashedFilename, (Android.App.Activity)activity));
							});
						} else {
							await SetBackgroundImageView (activity, viewGroup, strCachedFilePath);
						}
					} else {
						await SetBackgroundImageView (activity, viewGroup, strCachedFilePath);
					}
				}
			}
			catch {
			}

		}

		/// <summary>
		/// The decoded bitmap is cached on the application, keyed by file path, so repeated cells
		/// skip decoding.
		/// </summary>
		public static async Task SetBackgroundImageView (ICoreActivity activity, ViewGroup viewGroup, string strCachedFilePath)
		{
			Context ctx = (Context)activity;
			CoreApplication app = (CoreApplication)((Activity)activity).Application;

			Bitmap bitmap = null;
			if (app != null && app.BitmapCache.ContainsKey(strCachedFilePath)) {
				bitmap = app.BitmapCache[strCachedFilePath];
			}


			if (bitmap == null) {
				// Decoding runs asynchronously, away from the UI thread; only the view changes
				// below are posted to it.
				bitmap = await BitmapFactory.DecodeFileAsync(strCachedFilePath);

				if (activity != null) {
					app.BitmapCache [strCachedFilePath] = bitmap;
				}
			}


			var aCoreActivity = (Activity)activity;
			aCoreActivity.RunOnUiThread(() => {
				ImageView imageView = new ImageView(ctx);

				viewGroup.AddView(imageView);

				// -2 is WRAP_CONTENT for both dimensions. The rules centre the image horizontally
				// at the top, which works because the views passed in from ApplyContainerStyles
				// are RelativeLayouts.
				RelativeLayout.LayoutParams params1 = new RelativeLayout.LayoutParams(-2, -2);

				params1.AddRule(LayoutRules.CenterHorizontal);
				params1.AddRule(LayoutRules.AlignParentTop);

				imageView.LayoutParameters = params1;

				imageView.SetImageBitmap (bitmap);
				imageView.RequestLayout ();
				viewGroup.Invalidate ();
			});
		}

		/// <summary>
		/// Converts the margin string with HandsetSpacingSet against parentWidthPx. Any exception,
		/// including the cast below, leaves the view unchanged.
		/// </summary>
		public RelativeLayout ApplyLayoutMarginStyle(RelativeLayout viewGroup, string strStyleCellMargin)
		{
			try
			{
				Tuple<int, int, int, int> aTupleMargins = BrowserViewHelper.HandsetSpacingSet(this.parentWidthPx, strStyleCellMargin);

				if (aTupleMargins != null)
				{
					LinearLayout.LayoutParams aInnerLayoutParams = (LinearLayout.LayoutParams)viewGroup.LayoutParameters;
					// Tuple order is left, top, right, bottom.
					aInnerLayoutParams.SetMargins(aTupleMargins.Item1, aTupleMargins.Item2, aTupleMargins.Item3, aTupleMargins.Item4);

					viewGroup.LayoutParameters = aInnerLayoutParams;
				}
			}
			catch
			{
				Console.WriteLine();
			}
			return viewGroup;
		}

		public RelativeLayout ApplyLayoutPaddingStyle(RelativeLayout viewGroup, string strStyleCellPadding)
		{
			try
			{
				Tuple<int, int, int, int> aTuplePadding = BrowserViewHelper.HandsetSpacingSet(this.parentWidthPx, strStyleCellPadding);

				// A null tuple throws here and is swallowed, leaving the view without padding.
				viewGroup.SetPadding(aTuplePadding.Item1, aTuplePadding.Item2, aTuplePadding.Item3, aTuplePadding.Item4);
			}
			catch
			{
			}

			return viewGroup;
		}

		/// <summary>
		/// Sizes the outer view as a percentage of parentWidthPx and updates viewOuterWidthPx to
		/// match.
		/// </summary>
		public LinearLayout ApplyLayoutWidthStyle(LinearLayout viewGroup, string strStyleWidth)
		{
			// we should always start with the ParentViewGroup's width, so we need a reference to the original width value for percentage calculations
			float floatOuterWidthPx = this.parentWidthPx;
			this.viewOuterWidthPx = (int)Math.Round(floatOuterWidthPx, 0);

			float floatWidthPercentage = 100;
			// remove the percentage symbol from the end of the value, if present
			if (float.TryParse(strStyleWidth.TrimEnd('%'), out floatWidthPercentage))
			{
			}
			else
			{
				floatWidthPercentage = 100;
			}

			floatOuterWidthPx = ((floatWidthPercentage) * (this.parentWidthPx / 100f));
			this.viewOuterWidthPx = (int)Math.Round(floatOuterWidthPx, 0);
			LinearLayout.LayoutParams aOuterLayoutParams = new LinearLayout.LayoutParams(
				this.viewOuterWidthPx,
				ViewGroup.LayoutParams.MatchParent);

			viewGroup.LayoutParameters = aOuterLayoutParams;


			return viewGroup;
		}

		/// <summary>
		/// Collects the extra tags the drawable needs. Radius and corners are read only when a
		/// background colour is given, border width only with a border colour, and opacity always.
		/// </summary>
		public RelativeLayout ApplyLayoutBackgroundColorStyle(RelativeLayout viewGroup, string strStyleCellBackgroundColor, string strStyleCellBorderColor)
		{
			string strStyleCellBackgroundOpacity = string.Empty;
			string strStyleCellBackgroundBorderRadius = string.Empty;
			string strStyleCellBackgroundBorderCorners = string.Empty;
			string strStyleCellBorderWidth = string.Empty;

			if (!string.IsNullOrEmpty(strStyleCellBackgroundColor))
			{
				if (this.node.Tags.ContainsKey("Style.Cell.BackgroundBorderRadius"))
				{
					strStyleCellBackgroundBorderRadius = this.node.Tags["Style.Cell.BackgroundBorderRadius"];
				}
				if (this.node.Tags.ContainsKey("Style.Cell.BackgroundBorderCorners"))
				{
					strStyleCellBackgroundBorderCorners = this.node.Tags["Style.Cell.BackgroundBorderCorners"];
				}

			}

			if (!string.IsNullOrEmpty(strStyleCellBorderColor)
				&& this.node.Tags.ContainsKey("Style.Cell.BorderWidth"))
			{
				strStyleCellBorderWidth = this.node.Tags["Style.Cell.BorderWidth"];
			}

			if (this.node.Tags.ContainsKey("Style.Cell.BackgroundOpacity"))
			{
				strStyleCellBackgroundOpacity = this.node.Tags["Style.Cell.BackgroundOpacity"];
			}

			// The radius cap uses the full outer width, not the width left after margins.
			GradientDrawable aShapeDrawable = GetBackgroundGradientDrawable((ICoreActivity)this.activity, viewGroup, viewOuterWidthPx, strStyleCellBackgroundColor, strStyleCellBorderColor, strStyleCellBackgroundOpacity,
				strStyleCellBackgroundBorderRadius, strStyleCellBackgroundBorderCorners, strStyleCellBorderWidth);
			viewGroup.SetBackgroundDrawable(aShapeDrawable);

			return viewGroup;
		}
	}
}
