// Stands in for the Android support library: Android.Support.V7.App.ActionBar (title, home/up, tabs). Without a
// Toolbar it is a bar view put at the top of the window's decor (title and tab views that can be tapped);
// with one it writes to the Toolbar.
using System.Collections.Generic;
using Android.App;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace Android.Support.V7.App
{
	public partial class ActionBar : Java.Lang.Object
	{
		public const int NavigationModeStandard = 0;
		public const int NavigationModeTabs = 2;

		readonly Activity activity;
		readonly Toolbar toolbar;
		readonly List<Tab> tabs = new List<Tab> ();
		LinearLayout bar;
		TextView titleView;
		LinearLayout tabStrip;
		string title;
		bool showTitle = true;
		int navigationMode;
		Tab selectedTab;

		internal ActionBar (Activity activity, Toolbar toolbar)
		{
			this.activity = activity;
			this.toolbar = toolbar;
			if (toolbar != null) {
				toolbar.SetNavigationHandler (() => activity.OnOptionsItemSelected (HomeItem ()), null);
				return;
			}
			bar = new LinearLayout (activity) { Orientation = Orientation.Vertical };
			titleView = new TextView (activity) { Visibility = ViewStates.Gone };
			tabStrip = new LinearLayout (activity) { Orientation = Orientation.Horizontal, Visibility = ViewStates.Gone };
			bar.AddView (titleView);
			bar.AddView (tabStrip);
			((ViewGroup) activity.Window.DecorView).AddView (bar, 0);
		}

		internal void Detach ()
		{
			if (bar != null && bar.Parent is ViewGroup parent)
				parent.RemoveView (bar);
		}

		IMenuItem HomeItem ()
		{
			return new OptionsMenu (activity).Add (0, Android.Resource.Id.Home, 0, Title);
		}

		// The home/up affordance as a tap on it: the Toolbar's navigation button, or the home item of the options menu.
		internal bool PerformHome ()
		{
			if (toolbar != null)
				return toolbar.PerformNavigation ();
			return activity.OnOptionsItemSelected (HomeItem ());
		}

		public string Title {
			get { return toolbar != null ? toolbar.Title : title; }
			set {
				if (toolbar != null) {
					toolbar.Title = showTitle ? value : null;
					title = value;
					return;
				}
				title = value;
				UpdateTitle ();
			}
		}

		void UpdateTitle ()
		{
			if (titleView == null)
				return;
			titleView.Text = title ?? "";
			titleView.Visibility = showTitle && !string.IsNullOrEmpty (title) ? ViewStates.Visible : ViewStates.Gone;
		}

		public void SetDisplayShowTitleEnabled (bool showTitle)
		{
			this.showTitle = showTitle;
			if (toolbar != null)
				toolbar.Title = showTitle ? title ?? toolbar.Title : null;
			else
				UpdateTitle ();
		}

		/// <summary>
		/// Without a Toolbar this stub shows no up arrow, unlike the real bar.
		/// </summary>
		public void SetDisplayHomeAsUpEnabled (bool showHomeAsUp)
		{
			if (toolbar != null)
				toolbar.ShowNavigationButton (showHomeAsUp);
		}

		/// <summary>
		/// Does nothing in this stub; the real call enables the home button.
		/// </summary>
		public void SetHomeButtonEnabled (bool enabled)
		{
		}

		/// <summary>
		/// The logo is ignored here; the real bar shows it.
		/// </summary>
		public void SetLogo (Drawable logo)
		{
		}

		/// <summary>
		/// The background is ignored in this stub, unlike the real bar, which draws it.
		/// </summary>
		public void SetBackgroundDrawable (Drawable d)
		{
		}

		public void Show ()
		{
			if (toolbar != null)
				toolbar.Visibility = ViewStates.Visible;
			else
				bar.Visibility = ViewStates.Visible;
		}

		public void Hide ()
		{
			if (toolbar != null)
				toolbar.Visibility = ViewStates.Gone;
			else
				bar.Visibility = ViewStates.Gone;
		}

		public int NavigationMode {
			get { return navigationMode; }
			set {
				if (value == NavigationModeTabs && toolbar != null)
					throw new Java.Lang.IllegalArgumentException ("Tabs not supported in this configuration");
				navigationMode = value;
				if (tabStrip != null)
					tabStrip.Visibility = value == NavigationModeTabs ? ViewStates.Visible : ViewStates.Gone;
			}
		}

		public Tab NewTab ()
		{
			return new Tab (this);
		}

		public void AddTab (Tab tab)
		{
			tab.Position = tabs.Count;
			tabs.Add (tab);
			tabStrip.AddView (tab.view);
			if (tabs.Count == 1)
				SelectTab (tab);
		}

		public void SetSelectedNavigationItem (int position)
		{
			// Outside tabs mode this stub ignores the call, unlike the real bar, which throws
			// IllegalStateException in standard mode.
			if (navigationMode == NavigationModeTabs)
				SelectTab (tabs [position]);
		}

		internal void SelectTab (Tab tab)
		{
			var fa = activity as Android.Support.V4.App.FragmentActivity;
			var ft = fa != null ? fa.SupportFragmentManager.BeginTransaction () : null;
			if (selectedTab == tab) {
				if (tab.listener != null)
					tab.listener.OnTabReselected (tab, ft);
			} else {
				var old = selectedTab;
				if (old != null) {
					old.view.Selected = false;
					if (old.listener != null)
						old.listener.OnTabUnselected (old, ft);
				}
				selectedTab = tab;
				tab.view.Selected = true;
				if (tab.listener != null)
					tab.listener.OnTabSelected (tab, ft);
			}
			if (ft != null && !ft.IsEmpty)
				ft.Commit ();
		}

		public partial class Tab : Java.Lang.Object
		{
			readonly ActionBar owner;
			internal readonly TextView view;
			internal ITabListener listener;

			internal Tab (ActionBar owner)
			{
				this.owner = owner;
				view = new TextView (owner.activity) { Clickable = true };
				view.Click += (s, e) => owner.SelectTab (this);
				Position = -1;
			}

			public int Position { get; internal set; }

			public Java.Lang.Object Tag { get; private set; }

			public Tab SetTag (Java.Lang.Object obj)
			{
				Tag = obj;
				return this;
			}

			public Tab SetText (string text)
			{
				view.Text = text;
				return this;
			}

			public Tab SetTabListener (ITabListener listener)
			{
				this.listener = listener;
				return this;
			}

		}

		public interface ITabListener : IJavaObject
		{
			void OnTabReselected (Tab tab, Android.Support.V4.App.FragmentTransaction ft);
			void OnTabSelected (Tab tab, Android.Support.V4.App.FragmentTransaction ft);
			void OnTabUnselected (Tab tab, Android.Support.V4.App.FragmentTransaction ft);
		}
	}
}
