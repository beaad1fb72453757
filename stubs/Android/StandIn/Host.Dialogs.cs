// Stands in for what the user sees and presses outside the activity's views: shown dialogs and their buttons,
// toasts, snackbars, the options menu with the home/up button, pull-to-refresh, and which pager page is on screen.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Snackbar = Android.Support.Design.Widget.Snackbar;

namespace StandIn
{
	// A dialog that is showing, as the user sees it.
	public sealed class ShownDialog
	{
		readonly Dialog dialog;

		internal ShownDialog (Dialog dialog)
		{
			this.dialog = dialog;
		}

		public Dialog Dialog {
			get { return dialog; }
		}

		// The activity whose window shows it (null for an application-context dialog).
		public Activity Owner {
			get { return dialog.Context as Activity; }
		}

		public string Title {
			get { return dialog.title; }
		}

		public string Message {
			get { return dialog.alert?.Message; }
		}

		// The custom view (SetView), or the picker of a date or time picker dialog.
		public View View {
			get { return dialog.alert?.View; }
		}

		public IReadOnlyList<string> Items {
			get {
				var adapter = dialog.alert?.Items;
				if (adapter == null)
					return new string [0];
				return Host.RunOnUi (() => Enumerable.Range (0, adapter.Count).Select (i => adapter.GetItem (i)?.ToString ()).ToList ());
			}
		}

		// The checked row of a single-choice list, -1 when none.
		public int CheckedItem {
			get { return dialog.alert != null ? dialog.alert.CheckedItem : -1; }
		}

		// The button texts, as laid out left to right: neutral, negative, positive.
		public IReadOnlyList<string> Buttons {
			get {
				var content = dialog.alert;
				if (content == null)
					return new string [0];
				lock (content.Buttons)
					return content.Buttons.Values.OrderBy (b => b.Which == (int) DialogButtonType.Neutral ? 0 : b.Which == (int) DialogButtonType.Negative ? 1 : 2)
						.Select (b => b.Text).ToList ();
			}
		}

		public bool Cancelable {
			get { return dialog.cancelable; }
		}

		// Presses the button with this text (or else the list row with this text): its handler runs on the UI thread
		// and a button press then dismisses the dialog, as Android does. False when nothing has that text.
		public bool Press (string text)
		{
			var content = dialog.alert;
			if (content == null)
				return false;
			AlertContent.ButtonEntry button;
			lock (content.Buttons)
				button = content.Buttons.Values.FirstOrDefault (b => Same (b.Text, text));
			if (button != null) {
				var handler = button.Handler;
				Looper.MainLooper.Post (() => {
					if (handler != null)
						handler (dialog, new DialogClickEventArgs (button.Which));
				});
				Looper.MainLooper.Post (() => dialog.Dismiss ());
				return true;
			}
			var items = Items;
			for (int i = 0; i < items.Count; i++)
				if (Same (items [i], text))
					return Choose (i);
			return false;
		}

		// Taps row `index` of the dialog's list: the list's handler gets it as Which (the dialog stays, as with single-choice lists).
		public bool Choose (int index)
		{
			var content = dialog.alert;
			if (content == null || content.Items == null || content.ItemHandler == null)
				return false;
			content.CheckedItem = index;
			var handler = content.ItemHandler;
			Looper.MainLooper.Post (() => handler (dialog, new DialogClickEventArgs (index)));
			return true;
		}

		// Back or a touch outside: cancels the dialog when it is cancelable.
		public bool Cancel ()
		{
			if (!dialog.cancelable)
				return false;
			Looper.MainLooper.Post (() => dialog.Cancel ());
			return true;
		}

		static bool Same (string a, string b)
		{
			return a != null && b != null && string.Equals (a.Trim (), b.Trim (), StringComparison.OrdinalIgnoreCase);
		}

		public override string ToString ()
		{
			return "dialog \"" + Title + "\" " + Message + " [" + string.Join ("|", Buttons) + "]";
		}
	}

	// A snackbar that was shown: its text and its action button.
	public sealed class ShownSnackbar
	{
		readonly Snackbar snackbar;

		internal ShownSnackbar (Snackbar snackbar)
		{
			this.snackbar = snackbar;
		}

		internal Snackbar Snackbar {
			get { return snackbar; }
		}

		public string Text {
			get { return snackbar.Text; }
		}

		public string ActionText {
			get { return snackbar.ActionText; }
		}

		public bool IsShown {
			get { return snackbar.IsShown; }
		}

		// Taps the action button (on the UI thread); false when it is gone or has no action.
		public bool PressAction ()
		{
			if (!snackbar.IsShown || snackbar.ActionText == null)
				return false;
			Looper.MainLooper.Post (() => snackbar.PerformAction ());
			return true;
		}

		public override string ToString ()
		{
			return "snackbar \"" + Text + "\"" + (ActionText != null ? " [" + ActionText + "]" : "");
		}
	}

	public static partial class Host
	{
		static readonly List<Dialog> shownDialogs = new List<Dialog> ();
		static readonly List<string> toasts = new List<string> ();
		static readonly List<ShownSnackbar> snackbars = new List<ShownSnackbar> ();

		// The dialogs showing now, oldest first (a dialog of a destroyed activity went with its window).
		public static IReadOnlyList<ShownDialog> Dialogs {
			get {
				lock (shownDialogs) {
					shownDialogs.RemoveAll (d => d.Context is Activity a && a.IsDestroyed);
					return shownDialogs.Select (d => d.shown ?? (d.shown = new ShownDialog (d))).ToList ();
				}
			}
		}

		// Every toast shown, oldest first.
		public static IReadOnlyList<string> Toasts {
			get { lock (toasts) return toasts.ToList (); }
		}

		// Every snackbar shown, oldest first; only the last can still be showing.
		public static IReadOnlyList<ShownSnackbar> Snackbars {
			get { lock (snackbars) return snackbars.ToList (); }
		}

		internal static void DialogShown (Dialog dialog)
		{
			lock (shownDialogs) {
				shownDialogs.Remove (dialog);
				shownDialogs.Add (dialog);
			}
		}

		internal static void DialogGone (Dialog dialog)
		{
			lock (shownDialogs)
				shownDialogs.Remove (dialog);
		}

		internal static void ToastShown (string text)
		{
			lock (toasts)
				toasts.Add (text);
		}

		internal static void SnackbarShown (Snackbar snackbar)
		{
			lock (snackbars) {
				foreach (var s in snackbars)
					if (s.IsShown && s.Snackbar != snackbar)
						s.Snackbar.Dismiss ();
				snackbars.RemoveAll (s => s.Snackbar == snackbar);
				snackbars.Add (new ShownSnackbar (snackbar));
			}
		}

		// The activity's options menu as its action bar and overflow show it: built by OnCreateOptionsMenu when it
		// has none yet, then OnPrepareOptionsMenu as on opening. Items: IMenu.Size ()/GetItem (i), hidden ones have IsVisible false.
		public static IMenu Menu (Activity activity)
		{
			return RunOnUi (() => {
				var menu = activity.optionsMenu;
				if (menu == null)
					return (IMenu) activity.BuildOptionsMenu ();
				activity.OnPrepareOptionsMenu (menu);
				return menu;
			});
		}

		// Taps a menu item: OnOptionsItemSelected runs on the UI thread. False for a hidden item or when not handled.
		public static bool SelectMenuItem (Activity activity, IMenuItem item)
		{
			if (item.ItemId == Android.Resource.Id.Home)
				return PressUp (activity);
			if (!item.IsVisible)
				return false;
			return RunOnUi (() => activity.OnOptionsItemSelected (item));
		}

		// Taps the visible menu item with this title (case-insensitive); false when there is none.
		public static bool SelectMenuItem (Activity activity, string title)
		{
			var menu = Menu (activity);
			for (int i = 0; i < menu.Size (); i++) {
				var item = menu.GetItem (i);
				if (item.IsVisible && item.TitleFormatted != null && string.Equals (item.TitleFormatted.ToString ().Trim (), title.Trim (), StringComparison.OrdinalIgnoreCase))
					return SelectMenuItem (activity, item);
			}
			return false;
		}

		// Taps the home/up button of the action bar: a Toolbar's navigation button (the drawer toggle when there is
		// one), otherwise OnOptionsItemSelected with the item android.R.id.home.
		public static bool PressUp (Activity activity)
		{
			return RunOnUi (() => {
				if (activity is Android.Support.V7.App.AppCompatActivity compat)
					return compat.SupportActionBar.PerformHome ();
				var home = new OptionsMenu (activity).Add (0, Android.Resource.Id.Home, 0, null);
				return activity.OnOptionsItemSelected (home);
			});
		}

		// Pulls down the first SwipeRefreshLayout at or under root: Refresh is raised when it is enabled and idle.
		public static bool PullToRefresh (View root)
		{
			var layout = root as Android.Support.V4.Widget.SwipeRefreshLayout
				?? VisibleViews (root).OfType<Android.Support.V4.Widget.SwipeRefreshLayout> ().FirstOrDefault ();
			if (layout == null)
				return false;
			return RunOnUi (() => layout.Pull ());
		}

		// False for a view inside a ViewPager page that is instantiated but not the current page (off screen).
		public static bool OnScreen (View view)
		{
			for (View v = view; v != null; v = v.Parent as View)
				if (v.Parent is Android.Support.V4.View.ViewPager pager && !pager.IsOnScreen (v))
					return false;
			return true;
		}
	}
}
