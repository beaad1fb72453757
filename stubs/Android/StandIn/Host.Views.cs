// Stands in for the device's screen and finger: how the launcher and the tests read the view tree and act on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content.Res;
using Android.Views;
using Android.Widget;

namespace StandIn
{
	public static partial class Host
	{
		// The window manager the system services hand out (Context.WindowService).
		public static IWindowManager WindowManager {
			get { return WindowManagerImpl.Instance; }
		}

		// The views that are shown, depth first in layout order (a Gone or Invisible view hides its subtree).
		public static IEnumerable<View> VisibleViews (View root)
		{
			if (root == null || root.Visibility != ViewStates.Visible)
				yield break;
			yield return root;
			if (root is ViewGroup group) {
				foreach (var child in group.Children.ToArray ())
					foreach (var v in VisibleViews (child))
						yield return v;
			}
		}

		// The id's name from Core.Resource.Id (or android:id/...), or null when the view has no named id.
		public static string IdName (View view)
		{
			string kind, name;
			if (view.Id == -1 || !ResourceTable.TryGetName (view.Id, out kind, out name) || kind != "id")
				return null;
			return ResourceTable.IsFramework (view.Id) ? "android:" + name : name;
		}

		// The first view under root whose id is named so (Core.Resource.Id), or null.
		public static View FindByIdName (View root, string idName)
		{
			return VisibleViews (root).FirstOrDefault (v => string.Equals (IdName (v), idName, StringComparison.OrdinalIgnoreCase) && OnScreen (v));
		}

		// The first shown view under root (on the current page of a pager) whose text (or hint) is the given text, or null.
		public static View FindByText (View root, string text)
		{
			return VisibleViews (root).OfType<TextView> ().FirstOrDefault (v => string.Equals (v.Text, text, StringComparison.OrdinalIgnoreCase) && OnScreen (v))
				?? (View) VisibleViews (root).OfType<TextView> ().FirstOrDefault (v => string.IsNullOrEmpty (v.Text) && string.Equals (v.Hint, text, StringComparison.OrdinalIgnoreCase) && OnScreen (v));
		}

		// Taps a view as a finger would: a row of a list selects/clicks that row, otherwise the nearest
		// clickable view (itself or an ancestor) is clicked. False when nothing takes the tap or it is disabled.
		public static bool Tap (View view)
		{
			for (View v = view; v != null; v = v.Parent as View) {
				if (v.Parent is AdapterView list) {
					int position = list.IndexOfChild (v);
					if (!v.Enabled || !list.Enabled)
						return false;
					if (v != view && (view.HasOnClickListeners || view is CompoundButton) && view.Enabled)
						return view.PerformClick ();
					return list.PerformItemClick (v, position, list.GetItemIdAtPosition (position));
				}
				if (v.HasOnClickListeners || v.Clickable || v is CompoundButton) {
					if (!v.Enabled)
						return false;
					return v.PerformClick () || v.Clickable;
				}
			}
			return false;
		}

		// Types into a text field: it takes the focus and its text is replaced (text-change events are raised).
		public static void Type (View view, string text)
		{
			var field = view as TextView ?? throw new InvalidOperationException (view + " is not a text field");
			field.RequestFocus ();
			field.Text = text;
		}

		// One line describing a view for a screen dump: kind, id name, text, state.
		public static string Describe (View view)
		{
			var sb = new StringBuilder ();
			string kind = view is EditText ? "field" : view is CompoundButton ? "check" : view is Button ? "button"
				: view is ImageButton ? "imagebutton" : view is ImageView ? "image" : view is TextView ? "text"
				: view is Spinner ? "spinner" : view is AdapterView ? "list" : view is Android.Webkit.WebView ? "web" : view.GetType ().Name;
			sb.Append (kind);
			string id = IdName (view);
			if (id != null)
				sb.Append (" #").Append (id);
			if (view is TextView text) {
				if (!string.IsNullOrEmpty (text.Text))
					sb.Append (" \"").Append (text.Text.Replace ("\n", "\\n")).Append ('"');
				else if (!string.IsNullOrEmpty (text.Hint))
					sb.Append (" (hint \"").Append (text.Hint).Append ("\")");
			}
			if (view is CompoundButton cb)
				sb.Append (cb.Checked ? " [x]" : " [ ]");
			if (view is ImageView image && image.ImageResourceId != 0) {
				string k, n;
				if (ResourceTable.TryGetName (image.ImageResourceId, out k, out n))
					sb.Append (" @").Append (k).Append ('/').Append (n);
			} else if (view is ImageView image2 && image2.ImageBitmap != null) {
				sb.Append (" bitmap ").Append (image2.ImageBitmap.Width).Append ('x').Append (image2.ImageBitmap.Height);
			}
			if (view is Spinner spinner && spinner.SelectedItem != null)
				sb.Append (" = \"").Append (spinner.SelectedItem).Append ('"');
			if (view is Android.Webkit.WebView web)
				sb.Append (' ').Append (web.Url);
			if (!view.Enabled)
				sb.Append (" (disabled)");
			return sb.ToString ();
		}

		// An indented dump of the shown views under root (containers without an id or text are skipped).
		// Tappable views with neither id nor text are marked *1, *2... (see Unnamed).
		public static string DumpViews (View root)
		{
			var sb = new StringBuilder ();
			Dump (root, 0, sb, Unnamed (root));
			return sb.ToString ();
		}

		// The shown views under root that take a tap but have no id name and no text (in them or under them), in layout order.
		public static List<View> Unnamed (View root)
		{
			return VisibleViews (root).Where (v => (v.HasOnClickListeners || v is CompoundButton) && IdName (v) == null && OnScreen (v)
				&& !VisibleViews (v).OfType<TextView> ().Any (t => !string.IsNullOrEmpty (t.Text) || !string.IsNullOrEmpty (t.Hint))).ToList ();
		}

		static void Dump (View view, int depth, StringBuilder sb, List<View> unnamed)
		{
			if (view == null || view.Visibility != ViewStates.Visible)
				return;
			bool plainGroup = view is ViewGroup && !(view is AdapterView) && !(view is Android.Webkit.WebView) && IdName (view) == null && !view.HasOnClickListeners;
			if (!plainGroup) {
				sb.Append (' ', depth * 2).Append (Describe (view));
				int mark = unnamed.IndexOf (view);
				if (mark >= 0)
					sb.Append (" *").Append (mark + 1);
				sb.Append ('\n');
				depth++;
				if (view is Android.Webkit.WebView web)
					foreach (string script in web.ExecutedScripts)
						sb.Append (' ', depth * 2).Append ("script: ").Append (script.Replace ("\n", "\\n")).Append ('\n');
			}
			if (view is ViewGroup group)
				foreach (var child in group.Children.ToArray ())
					Dump (child, depth, sb, unnamed);
		}
	}
}
