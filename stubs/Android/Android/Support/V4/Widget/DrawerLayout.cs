// Stands in for the Android support library: Android.Support.V4.Widget.DrawerLayout (children with a start/end
// layout_gravity are drawers: invisible while closed, visible while open; listeners hear opened/closed).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Support.V4.Widget
{
	using View = Android.Views.View;

	public partial class DrawerLayout : ViewGroup
	{
		public const int LockModeUnlocked = 0;
		public const int LockModeLockedClosed = 1;
		public const int LockModeLockedOpen = 2;

		IDrawerListener listener;
		int lockMode;

		public DrawerLayout (Context context) : base (context)
		{
		}

		public DrawerLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public override ViewGroup.LayoutParams GenerateLayoutParams (IAttributeSet attrs)
		{
			return new LayoutParams (Context, attrs);
		}

		public override void OnViewAdded (View child)
		{
			base.OnViewAdded (child);
			if (IsDrawer (child) && !IsOpen (child))
				child.Visibility = ViewStates.Invisible;
		}

		static GravityFlags GravityOf (View child)
		{
			var lp = child.LayoutParameters as LayoutParams;
			if (lp == null)
				return GravityFlags.NoGravity;
			var g = lp.Gravity;
			if ((g & GravityFlags.Start) == GravityFlags.Start)
				return GravityFlags.Start;
			if ((g & GravityFlags.End) == GravityFlags.End)
				return GravityFlags.End;
			if ((g & GravityFlags.Left) == GravityFlags.Left)
				return GravityFlags.Start;
			if ((g & GravityFlags.Right) == GravityFlags.Right)
				return GravityFlags.End;
			return GravityFlags.NoGravity;
		}

		static bool IsDrawer (View child)
		{
			return GravityOf (child) != GravityFlags.NoGravity;
		}

		static bool IsOpen (View drawer)
		{
			var lp = drawer.LayoutParameters as LayoutParams;
			return lp != null && lp.Open;
		}

		internal View FindDrawer (GravityFlags gravity)
		{
			for (int i = 0; i < ChildCount; i++) {
				var child = GetChildAt (i);
				if (GravityOf (child) == gravity)
					return child;
			}
			return null;
		}

		/// <summary>
		/// Draws no shadow and ignores both arguments, unlike the support library.
		/// </summary>
		public void SetDrawerShadow (int resId, int gravity)
		{
		}

		public void SetDrawerListener (IDrawerListener listener)
		{
			this.listener = listener;
		}

		public void SetDrawerLockMode (int lockMode)
		{
			this.lockMode = lockMode;
			// LockModeLockedOpen stores the mode but opens no drawer, unlike the support library,
			// which opens drawers locked open.
			if (lockMode == LockModeLockedClosed)
				for (int i = 0; i < ChildCount; i++)
					if (IsDrawer (GetChildAt (i)))
						CloseDrawer (GetChildAt (i));
		}

		internal int LockMode {
			get { return lockMode; }
		}

		public bool IsDrawerOpen (View drawer)
		{
			if (!IsDrawer (drawer))
				throw new Java.Lang.IllegalArgumentException ("View " + drawer + " is not a drawer");
			return IsOpen (drawer);
		}

		public void OpenDrawer (View drawer)
		{
			SetOpen (drawer, true);
		}

		public void CloseDrawer (View drawer)
		{
			SetOpen (drawer, false);
		}

		internal void OpenDrawer (GravityFlags gravity)
		{
			OpenDrawer (FindDrawer (gravity) ?? throw new Java.Lang.IllegalArgumentException ("No drawer view found with gravity " + gravity));
		}

		internal void CloseDrawer (GravityFlags gravity)
		{
			CloseDrawer (FindDrawer (gravity) ?? throw new Java.Lang.IllegalArgumentException ("No drawer view found with gravity " + gravity));
		}

		void SetOpen (View drawer, bool open)
		{
			if (!IsDrawer (drawer))
				throw new Java.Lang.IllegalArgumentException ("View " + drawer + " is not a sliding drawer");
			var lp = (LayoutParams) drawer.LayoutParameters;
			if (lp.Open == open)
				return;
			lp.Open = open;
			drawer.Visibility = open ? ViewStates.Visible : ViewStates.Invisible;
			// Listeners hear one OnDrawerSlide at the final offset, then opened or closed, then
			// state 0 (idle), all from a post; the support library animates with a series of slide
			// offsets and a settling state before idle.
			Android.OS.Looper.MainLooper.Post (() => {
				var l = listener;
				if (l == null || lp.Open != open)
					return;
				l.OnDrawerSlide (drawer, open ? 1f : 0f);
				if (open)
					l.OnDrawerOpened (drawer);
				else
					l.OnDrawerClosed (drawer);
				l.OnDrawerStateChanged (0);
			});
		}

		public new partial class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public LayoutParams (int width, int height) : base (width, height)
			{
			}

			public LayoutParams (Context c, IAttributeSet attrs) : base (c, attrs)
			{
				string g = attrs.GetAttributeValue (Android.Content.Res.ResourceTable.AndroidNs, "layout_gravity");
				Gravity = g != null ? LayoutInflater.ParseGravity (g) : GravityFlags.NoGravity;
			}

			public GravityFlags Gravity { get; set; }

			internal bool Open;
		}

		public interface IDrawerListener : IJavaObject
		{
			void OnDrawerClosed (View drawerView);
			void OnDrawerOpened (View drawerView);
			void OnDrawerSlide (View drawerView, float slideOffset);
			void OnDrawerStateChanged (int newState);
		}
	}
}
