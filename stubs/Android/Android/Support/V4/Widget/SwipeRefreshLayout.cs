// Stands in for the Android support library: Android.Support.V4.Widget.SwipeRefreshLayout (a pull raises Refresh while enabled).
using System;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Support.V4.Widget
{
	public partial class SwipeRefreshLayout : ViewGroup
	{
		public SwipeRefreshLayout (Context context) : base (context)
		{
		}

		public SwipeRefreshLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public bool Refreshing { get; set; }

		public event EventHandler Refresh;

		// What a finger pulling the content down does.
		internal bool Pull ()
		{
			if (!Enabled || Refreshing)
				return false;
			Refreshing = true;
			Refresh?.Invoke (this, EventArgs.Empty);
			return true;
		}
	}
}
