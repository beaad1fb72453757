/*
 * Builds one list cell for a node by inflating the NodeView layout into this LinearLayout and
 * styling it from the node's tags. Each constructor stores the context, node, screen width and
 * body text colour before calling Init, because Init and SetUpView read those fields. Init shows
 * the node name and applies the container styles through BrowserViewHelper. SetUpView then sizes
 * and loads the icon and sets colours, fonts, label visibility and alignment. It reads its
 * controls from the inflated layout and expects the context to be an ActivityNodeView.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Net;

namespace Core
{
	public class NodeView : LinearLayout
	{
		private CoreApplication app;

		// data
		private Android.Content.Context context;
		private INode node;
		private float activityWidthPx;
		private string styleBodyForegroundColor;
		private BrowserViewHelper.CellStyle cellStyles;

		// ui
		private View layoutParent;
		private TextView title;

		#region constructors

		public NodeView(Android.Content.Context _context, INode _node, float _activityWidthPx, string _styleBodyForegroundColor) : base(_context)
		{
			context = _context;
			node = _node;
			activityWidthPx = _activityWidthPx;
			styleBodyForegroundColor = _styleBodyForegroundColor;

			Init();
		}

		public NodeView(Android.Content.Context _context, INode _node, float _activityWidthPx, string _styleBodyForegroundColor, IAttributeSet _attrs) : base(_context, _attrs)
		{
			context = _context;
			node = _node;
			activityWidthPx = _activityWidthPx;
			styleBodyForegroundColor = _styleBodyForegroundColor;

			Init();
		}

		public NodeView(Android.Content.Context _context, INode _node, float _activityWidthPx, string _styleBodyForegroundColor, IAttributeSet _attrs, int _defStyle) : base(_context, _attrs, _defStyle)
		{
			context = _context;
			node = _node;
			activityWidthPx = _activityWidthPx;
			styleBodyForegroundColor = _styleBodyForegroundColor;

			Init();
		}

		#endregion constructors

		#region events
		protected override void OnDraw(Android.Graphics.Canvas canvas)
		{
		}
		#endregion

		#region methods

		private void Init()
		{
			// The as cast leaves app null when the application context is not a CoreApplication;
			// app is used later only for loading fonts.
			app = context.ApplicationContext as CoreApplication;

			// inflate 
			Inflate(context, Resource.Layout.NodeView, this);

			// get container layout
			layoutParent = FindViewById<LinearLayout>(Resource.Id.LayoutContainer);

			// set default cell text
			title = FindViewById<TextView>(Resource.Id.cellText);
			title.Text = node.Name;

			// Created before SetUpView runs, because every cell style read there comes from this
			// object.
			cellStyles = new BrowserViewHelper.CellStyle(node);

			// set container styles
			BrowserViewHelper.SetContainerStyles((ICoreActivity)context, cellStyles, layoutParent, node.ID, activityWidthPx);

			SetUpView();
		}

		public void SetUpView()
		{
			try
			{
				// Any exception from here on, including a failed cast of the context, is swallowed
				// by the outer catch, which leaves the cell with whatever styling had been applied
				// up to that point.
				var activity = (ActivityNodeView)context;
				var hasIcon = false;

				// get ui controls
				var contentsLayout = layoutParent.FindViewById(Resource.Id.linearLayout00) as LinearLayout;
				var icon = layoutParent.FindViewById(Resource.Id.nodeViewIcon) as ImageView;
				var chevron = layoutParent.FindViewById(Resource.Id.imageView) as ImageView;
				var title = layoutParent.FindViewById(Resource.Id.cellText) as TextView;
				var subtitle = layoutParent.FindViewById(Resource.Id.cellSubtitle) as TextView;


				// default icon size
				var imgViewWidthPx = (int)(50 * activity.Resources.DisplayMetrics.Density);
				// The default icon size is 50 dp, so at density 3 the view is 150 px square.
				var imgViewHeightPx = (int)(50 * activity.Resources.DisplayMetrics.Density);


				// Populate Cell Icon
				if (node.Tags != null && node.Tags.ContainsKey("Style.Icon"))
				{
					var strStyleIcon = node.Tags["Style.Icon"];
					if (!string.IsNullOrEmpty(strStyleIcon))
					{
						// Both W and H are needed before either is applied; they are dp values
						// rounded to pixels, so 40 at density 2.625 gives 105.5 and becomes 105
						// px. A non-numeric value makes Convert.ToInt32 throw, which skips the
						// rest of the setup.
						if (node.Tags.ContainsKey("Style.Icon.W") && node.Tags.ContainsKey("Style.Icon.H"))
						{
							var width = Convert.ToInt32(node.Tags["Style.Icon.W"]);
							imgViewWidthPx = (int)(width * activity.Resources.DisplayMetrics.Density + 0.5f);
							icon.LayoutParameters.Width = imgViewWidthPx;

							var height = Convert.ToInt32(node.Tags["Style.Icon.H"]);
							imgViewHeightPx = (int)(height * activity.Resources.DisplayMetrics.Density + 0.5f);
							icon.LayoutParameters.Height = imgViewHeightPx;

						}
						// The load is started but not awaited, so the icon is made visible and
						// padded before its image arrives.
						Task task = Task.Factory.StartNew(async () =>
						{
							await BrowserViewHelper.GetImageViewImage(activity, icon, strStyleIcon, imgViewWidthPx, imgViewHeightPx, true);
						});
						icon.Visibility = ViewStates.Visible;
						var scale = activity.Resources.DisplayMetrics.Density;
						// Adds 5 dp of vertical padding, so at density 2 this is 10.5, truncated
						// to 10 px.
						var pixels = (int)(5 * scale + 0.5f);
						contentsLayout.SetPadding(0, pixels, 0, pixels);
					}
					// Set whenever the Style.Icon key exists, even when its value is empty; it is
					// read only by the left-alignment branch.
					hasIcon = true;
				}

				// Determine Cell Text Color
				var cellTextColor = string.Empty;
				// The cell's own foreground colour, checked second, overrides the body colour
				// passed in by the constructor.
				if (!string.IsNullOrEmpty(styleBodyForegroundColor))
				{
					cellTextColor = styleBodyForegroundColor;
				}
				if (!string.IsNullOrEmpty(cellStyles.strStyleCellForegroundColor))
				{
					cellTextColor = cellStyles.strStyleCellForegroundColor;
				}

				// Hides the cell chevron if `Style.Cell.HideAccessory` is explicitly set.
				if (!string.IsNullOrEmpty(cellStyles.strStyleCellHideAccessory) && cellStyles.strStyleCellHideAccessory == "1")
					chevron.Visibility = ViewStates.Gone;

				// If still gone, then remove right margin from the contents
				if (chevron.Visibility == ViewStates.Gone)
				{
					// This applies whether the chevron was hidden by the tag above or was already
					// gone in the layout; the right margin is zeroed so the contents can reach the
					// right edge.
					var contentsLayoutParams = (Android.Widget.RelativeLayout.LayoutParams)contentsLayout.LayoutParameters;
					contentsLayoutParams.SetMargins(contentsLayoutParams.LeftMargin, contentsLayoutParams.TopMargin, 0, contentsLayoutParams.BottomMargin);
					contentsLayout.LayoutParameters = contentsLayoutParams;
				}

				// hide labels
				if (!string.IsNullOrEmpty(cellStyles.strStyleCellHideLabel) && cellStyles.strStyleCellHideLabel == "1")
				{
					title.Visibility = ViewStates.Gone;
					subtitle.Visibility = ViewStates.Gone;
				}

				// font size
				if (!string.IsNullOrEmpty(cellStyles.strStyleCellFontSize))
				{
					// The helper turns the style string into an sp value for the title.
					title.SetTextSize(ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(cellStyles.strStyleCellFontSize));
				}

				if (!string.IsNullOrEmpty(cellStyles.strStyleCellSubtitleFontSize))
				{
					subtitle.SetTextSize(ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(cellStyles.strStyleCellSubtitleFontSize));
				}
				else
				{
					// With only a cell font size set, the subtitle is 3 sp smaller than the title,
					// so 16 sp gives 13 sp.
					if (!string.IsNullOrEmpty(cellStyles.strStyleCellFontSize))
						subtitle.SetTextSize(ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(cellStyles.strStyleCellFontSize) - 3);
				}

				// Text
				title.Text = Utilities.StripTagsCharArray(Utilities.CleanText(node.Name));

				// One parsed colour is applied to both labels.
				if (!string.IsNullOrEmpty(cellTextColor))
				{
					var colorCode = Utilities.GetColorFromHexString(cellTextColor);
					subtitle.SetTextColor(colorCode);
					title.SetTextColor(colorCode);
				}

				// A missing subtitle hides its view, so only the title takes up space.
				if (!string.IsNullOrEmpty(node.Subtitle))
				{
					subtitle.Text = Utilities.StripTagsCharArray(Utilities.CleanText(node.Subtitle));
				}
				else
				{
					subtitle.Visibility = ViewStates.Gone;
				}

				// Font Style
				try
				{
					// The inner catch keeps a font failure from skipping the alignment step that
					// follows.
					if (node.Tags != null)
					{
						if (node.Tags.ContainsKey("Style.Cell.FontName"))
						{
							// ".ttf" is appended to the tag value, so "Body" loads "Body.ttf"; a
							// null result leaves the current typeface in place.
							var font = app.GetTypeFace(activity, node.Tags["Style.Cell.FontName"] + ".ttf");
							if (font != null)
							{
								title.SetTypeface(font, TypefaceStyle.Normal);
								subtitle.SetTypeface(font, TypefaceStyle.Normal);
							}
						}
						// This runs after the cell font, so a subtitle font overrides it for the
						// subtitle only.
						if (node.Tags.ContainsKey("Style.Cell.Subtitle.FontName"))
						{
							var font = app.GetTypeFace(activity, node.Tags["Style.Cell.Subtitle.FontName"] + ".ttf");
							if (font != null)
							{
								subtitle.SetTypeface(font, TypefaceStyle.Normal);
							}
						}
					}
				}
				catch
				{
				}

				// set cellstyle text alignment
				switch (cellStyles.strStyleCellTextAlign)
				{
					// Any other value, including null, leaves the alignment from the inflated
					// layout unchanged.
					case "left":
						title.Gravity = GravityFlags.Left;
						subtitle.Gravity = GravityFlags.Left;

						title.Gravity = GravityFlags.CenterVertical;
						subtitle.Gravity = GravityFlags.CenterVertical;

						var contentsLayoutParams = (Android.Widget.RelativeLayout.LayoutParams)contentsLayout.LayoutParameters;
						contentsLayoutParams.AddRule(LayoutRules.AlignParentLeft);
						contentsLayout.LayoutParameters = contentsLayoutParams;
						if (hasIcon)
						{
							// The margin uses a fixed 50 dp rather than the W tag size, so at
							// density 2 the contents start 100 px from the left, beside the icon.
							var cellIconActualWidthDp = 50;
							var density = activity.activityDensity;
							var cellIconActualWidthPx = cellIconActualWidthDp * density;
							var contentsLayoutVp = (Android.Widget.RelativeLayout.LayoutParams)contentsLayout.LayoutParameters;
							contentsLayoutVp.SetMargins((int)cellIconActualWidthPx, contentsLayoutVp.TopMargin, contentsLayoutVp.RightMargin, contentsLayoutVp.BottomMargin);
							contentsLayout.LayoutParameters = contentsLayoutVp;
						}
						break;
					case "center":
						title.Gravity = GravityFlags.Center;
						subtitle.Gravity = GravityFlags.Center;

						var contentsLayoutCenter = (Android.Widget.RelativeLayout.LayoutParams)contentsLayout.LayoutParameters;
						// Centring uses the parent's centre, so no icon margin is applied in this
						// case.
						contentsLayoutCenter.AddRule(LayoutRules.CenterInParent);
						contentsLayout.LayoutParameters = contentsLayoutCenter;
						break;
					case "right":
						title.Gravity = GravityFlags.Right;
						subtitle.Gravity = GravityFlags.Right;

						// The combined flags keep the text on the right while also centring it
						// vertically.
						title.Gravity = GravityFlags.Right | GravityFlags.CenterVertical;
						subtitle.Gravity = GravityFlags.Right | GravityFlags.CenterVertical;

						var layoutParameters = (Android.Widget.RelativeLayout.LayoutParams)contentsLayout.LayoutParameters;
						layoutParameters.AddRule(LayoutRules.AlignParentRight);
						contentsLayout.LayoutParameters = layoutParameters;
						break;
				}
			}
			catch
			{
			}
		}
		#endregion
	}
}
