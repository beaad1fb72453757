// Stands in for Mono.Android: the view members of Android.App.Activity (its window, content view and inflater).
using Android.Views;

namespace Android.App
{
	public partial class Activity
	{
		Window window;

		public virtual Window Window {
			get { return window ?? (window = new Window (this)); }
		}

		public IWindowManager WindowManager {
			get { return Window.WindowManager; }
		}

		public LayoutInflater LayoutInflater {
			get { return LayoutInflater.From (this); }
		}

		public View CurrentFocus {
			get { return Window.CurrentFocus; }
		}

		public virtual void SetContentView (int layoutResID)
		{
			Window.SetContentView (layoutResID);
			OnContentChanged ();
		}

		public virtual void SetContentView (View view)
		{
			Window.SetContentView (view);
			OnContentChanged ();
		}

		public virtual void SetContentView (View view, ViewGroup.LayoutParams @params)
		{
			Window.SetContentView (view, @params);
			OnContentChanged ();
		}

		public virtual void AddContentView (View view, ViewGroup.LayoutParams @params)
		{
			Window.AddContentView (view, @params);
			OnContentChanged ();
		}

		public virtual void OnContentChanged ()
		{
		}

		public View FindViewById (int id)
		{
			return Window.FindViewById (id);
		}

		public T FindViewById<T> (int id) where T : View
		{
			return Window.FindViewById<T> (id);
		}
	}
}
