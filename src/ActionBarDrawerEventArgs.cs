/*
 * Carries a drawer view, its slide offset and a new state number to event handlers.
 */
using Android.Views;

namespace Core
{
	public class ActionBarDrawerEventArgs : System.EventArgs 
	{
		public ActionBarDrawerEventArgs() {}

		public View DrawerView { get; set; }
		public float SlideOffset { get; set; }
		public int NewState { get; set; }
	}
}
