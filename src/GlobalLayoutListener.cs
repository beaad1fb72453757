/*
 * Adapts a C# Action to Android's global layout callback, running the action on every layout pass
 * of the view tree.
 */
using Android.Runtime;
using Android.Views;
using System;

namespace Core
{
	public class GlobalLayoutListener : Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener
	{
		Action on_global_layout;

		public GlobalLayoutListener(Action onGlobalLayout)
		{
			on_global_layout = onGlobalLayout;
		}

		public void OnGlobalLayout()
		{
			// A null action passed to the constructor fails here, at the first layout pass.
			on_global_layout();
		}
	}
}
