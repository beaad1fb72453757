// Stands in for Mono.Android: Android.Views.InputMethods (the soft keyboard is never shown; requests are accepted).
using System;

namespace Android.Views.InputMethods
{
	[Flags]
	public enum ImeAction
	{
		ImeNull = 0,
		Unspecified = 0,
		None = 1,
		Go = 2,
		Search = 3,
		Send = 4,
		Next = 5,
		Done = 6,
		Previous = 7,
		ImeMaskAction = 255,
		ImeFlagNoExtractUi = 268435456,
		ImeFlagNoEnterAction = 1073741824,
	}

	[Flags]
	public enum HideSoftInputFlags
	{
		None = 0,
		ImplicitOnly = 1,
		NotAlways = 2,
	}

	[Flags]
	public enum ShowFlags
	{
		Implicit = 1,
		Forced = 2,
	}

	[Flags]
	public enum ShowSoftInputFlags
	{
		None = 0,
		Implicit = 1,
		Forced = 2,
	}

	public partial class InputMethodManager : Java.Lang.Object
	{
		public InputMethodManager ()
		{
		}

		public bool IsActive { get { return false; } }
		public bool IsAcceptingText { get { return false; } }

		/// <summary>
		/// Shows nothing yet reports success; ToggleSoftInput does nothing, and IsActive is always
		/// false.
		/// </summary>
		public bool ShowSoftInput (View view, ShowFlags flags)
		{
			return true;
		}

		public void ToggleSoftInput (ShowFlags showFlags, HideSoftInputFlags hideFlags)
		{
		}
	}
}
