/*
 * Displays one image in its own activity, sized from the bitmap and the width that the launching
 * intent supplies.
 */
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// Shows the bitmap passed in "bitmap" at the width passed in "activity-width-px", centred;
	/// a tap or back closes it.
	/// </summary>
	[Activity]
	public class ImageActivity : Activity
	{
		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			var bitmap = Intent.GetParcelableExtra ("bitmap") as Bitmap;
			float widthPx = Intent.GetFloatExtra ("activity-width-px", 0);

			var imageView = new ImageView (this);
			imageView.SetScaleType (ImageView.ScaleType.FitCenter);
			imageView.SetImageBitmap (bitmap);

			int width = ViewGroup.LayoutParams.MatchParent;
			int height = ViewGroup.LayoutParams.WrapContent;
			// Height keeps the bitmap's aspect ratio: a 400×300 bitmap at widthPx 800 gives
			// 800×600. With no width, no bitmap or a zero-width bitmap, the view fills the width,
			// wraps its height and lets FitCenter scale.
			if (widthPx > 0 && bitmap != null && bitmap.Width > 0) {
				width = (int)widthPx;
				height = (int)(widthPx * bitmap.Height / bitmap.Width);
			}

			var layout = new FrameLayout (this);
			layout.AddView (imageView, new FrameLayout.LayoutParams (width, height, GravityFlags.Center));
			layout.Click += (sender, e) => Finish ();
			// Both handlers are needed because taps on the picture reach the image view and taps
			// around it reach the frame.
			imageView.Click += (sender, e) => Finish ();
			SetContentView (layout);
		}
	}
}
