// Stands in for the Android support library: Android.Support.Design.Widget.Snackbar (a shown snackbar is kept in
// StandIn.Host.Snackbars with its text and pressable action; showing one dismisses the one before).
using System;
using Android.Views;

namespace Android.Support.Design.Widget
{
	public sealed partial class Snackbar : Java.Lang.Object
	{
		public const int LengthIndefinite = -2;
		Action<View> action;

		Snackbar (View view, string text, int duration)
		{
			View = view;
			Text = text;
			Duration = duration;
		}

		public static Snackbar Make (View view, string text, int duration)
		{
			if (view == null)
				throw new Java.Lang.IllegalArgumentException ("No suitable parent found from the given view. Please provide a valid view.");
			return new Snackbar (view, text, duration);
		}

		internal View View { get; private set; }
		internal string Text { get; private set; }
		internal string ActionText { get; private set; }
		internal int Duration { get; private set; }

		internal bool IsShown { get; private set; }

		public Snackbar SetAction (string text, Action<View> clickHandler)
		{
			ActionText = text;
			action = clickHandler;
			return this;
		}

		public void Show ()
		{
			IsShown = true;
			StandIn.Host.SnackbarShown (this);
		}

		public void Dismiss ()
		{
			IsShown = false;
		}

		// A tap on the action button: the handler runs and the snackbar goes.
		internal void PerformAction ()
		{
			if (!IsShown || action == null)
				return;
			action (View);
			Dismiss ();
		}
	}
}
