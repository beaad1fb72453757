// Stands in for the Android support library: Android.Support.Design.Widget.TabLayout (each tab is a tappable view in
// a strip; the first tab added is selected; selection changes reach the listener).
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using ViewPager = Android.Support.V4.View.ViewPager;

namespace Android.Support.Design.Widget
{
	public partial class TabLayout : HorizontalScrollView
	{
		public const int GravityFill = 0;

		readonly List<Tab> tabs = new List<Tab> ();
		readonly LinearLayout strip;
		IOnTabSelectedListener listener;
		Tab selected;

		public TabLayout (Context context) : this (context, null)
		{
		}

		public TabLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			strip = new LinearLayout (context) { Orientation = Orientation.Horizontal };
			AddView (strip, new ViewGroup.LayoutParams (ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent));
		}

		/// <summary>
		/// Only stored here; the support library also relays out its tabs when this changes.
		/// </summary>
		public int TabGravity { get; set; }

		public int TabCount {
			get { return tabs.Count; }
		}

		public Tab NewTab ()
		{
			return new Tab (this);
		}

		public void AddTab (Tab tab)
		{
			tab.Position = tabs.Count;
			tabs.Add (tab);
			strip.AddView (tab.view);
			if (tabs.Count == 1)
				SelectTab (tab);
		}

		public Tab GetTabAt (int index)
		{
			return index >= 0 && index < tabs.Count ? tabs [index] : null;
		}

		public void SetOnTabSelectedListener (IOnTabSelectedListener listener)
		{
			this.listener = listener;
		}

		/// <summary>
		/// Ignored here, as this stub draws no selection indicator; the support library recolors
		/// it.
		/// </summary>
		public void SetSelectedTabIndicatorColor (int color)
		{
		}

		public void SetSelectedTabIndicatorHeight (int height)
		{
		}

		internal void SelectTab (Tab tab)
		{
			if (selected == tab) {
				if (tab != null && listener != null)
					listener.OnTabReselected (tab);
				return;
			}
			var old = selected;
			if (old != null) {
				old.view.Selected = false;
				if (listener != null)
					listener.OnTabUnselected (old);
			}
			selected = tab;
			if (tab != null) {
				tab.view.Selected = true;
				if (listener != null)
					listener.OnTabSelected (tab);
			}
		}

		public sealed partial class Tab : Java.Lang.Object
		{
			readonly TabLayout parent;
			internal readonly LinearLayout view;

			internal Tab (TabLayout parent)
			{
				this.parent = parent;
				view = new LinearLayout (parent.Context) { Clickable = true };
				view.Click += (s, e) => Select ();
				Position = -1;
			}

			public int Position { get; internal set; }

			public View CustomView { get; private set; }

			public Tab SetCustomView (View view)
			{
				if (CustomView != null)
					this.view.RemoveView (CustomView);
				CustomView = view;
				if (view != null) {
					if (view.Parent is ViewGroup old)
						old.RemoveView (view);
					this.view.AddView (view);
				}
				return this;
			}

			public void Select ()
			{
				parent.SelectTab (this);
			}
		}

		public interface IOnTabSelectedListener : IJavaObject
		{
			void OnTabReselected (Tab tab);
			void OnTabSelected (Tab tab);
			void OnTabUnselected (Tab tab);
		}

		public partial class TabLayoutOnPageChangeListener : Java.Lang.Object, ViewPager.IOnPageChangeListener
		{
			readonly TabLayout tabLayout;

			public TabLayoutOnPageChangeListener (TabLayout tabLayout)
			{
				this.tabLayout = tabLayout;
			}

			public void OnPageScrollStateChanged (int state)
			{
			}

			/// <summary>
			/// Does nothing here; the support library slides its indicator as the page scrolls.
			/// </summary>
			public void OnPageScrolled (int position, float positionOffset, int positionOffsetPixels)
			{
			}

			public void OnPageSelected (int position)
			{
				var tab = tabLayout.GetTabAt (position);
				if (tab != null && tabLayout.selected != tab)
					tab.Select ();
			}
		}
	}
}
