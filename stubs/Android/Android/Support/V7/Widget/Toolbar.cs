// Stands in for the Android support library: Android.Support.V7.Widget.Toolbar (a title view and a navigation
// button are added as children when the app sets them).
using System;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V7.Widget
{
	public partial class Toolbar : ViewGroup
	{
		TextView titleView;
		ImageButton navButton;
		Action navigationHandler;
		int? titleColor;

		public Toolbar (Context context) : base (context)
		{
		}

		public Toolbar (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public string Title {
			get { return titleView != null ? titleView.Text : null; }
			set {
				if (string.IsNullOrEmpty (value)) {
					if (titleView != null)
						titleView.Visibility = ViewStates.Gone;
					return;
				}
				if (titleView == null) {
					titleView = new TextView (Context);
					if (titleColor.HasValue)
						titleView.SetTextColor (new Android.Graphics.Color (titleColor.Value));
					AddView (titleView, navButton != null ? 1 : 0);
				}
				titleView.Text = value;
				titleView.Visibility = ViewStates.Visible;
			}
		}

		public void SetTitleTextColor (int color)
		{
			titleColor = color;
			if (titleView != null)
				titleView.SetTextColor (new Android.Graphics.Color (color));
		}

		/// <summary>
		/// The logo is ignored in this stub.
		/// </summary>
		public void SetLogo (int resId)
		{
		}

		/// <summary>
		/// Always reports success and shows nothing, unlike the real Toolbar, which returns whether
		/// the menu opened.
		/// </summary>
		public bool ShowOverflowMenu ()
		{
			return true;
		}

		// The navigation button's action (ActionBar: the home item; ActionBarDrawerToggle: open or close the drawer).
		internal void SetNavigationHandler (Action handler, string description)
		{
			navigationHandler = handler;
			if (description != null) {
				ShowNavigationButton (true);
				navButton.ContentDescription = description;
			}
		}

		internal void ShowNavigationButton (bool show)
		{
			if (navButton == null) {
				if (!show)
					return;
				// The button gets no icon here, unlike the real Toolbar.
				navButton = new ImageButton (Context) { ContentDescription = "Navigate up" };
				navButton.Click += (s, e) => PerformNavigation ();
				AddView (navButton, 0);
			}
			navButton.Visibility = show ? ViewStates.Visible : ViewStates.Gone;
		}

		internal bool PerformNavigation ()
		{
			if (navButton == null || navButton.Visibility != ViewStates.Visible || navigationHandler == null)
				return false;
			navigationHandler ();
			return true;
		}
	}
}
