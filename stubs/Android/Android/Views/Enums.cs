// Stands in for Mono.Android: the Android.Views enums the app uses (gravity, system UI flags).
using System;

namespace Android.Views
{
	[Flags]
	public enum GravityFlags
	{
		NoGravity = 0,
		AxisSpecified = 1,
		AxisPullBefore = 2,
		AxisPullAfter = 4,
		AxisClip = 8,
		CenterHorizontal = 1,
		Left = 3,
		Right = 5,
		FillHorizontal = 7,
		CenterVertical = 16,
		Top = 48,
		Bottom = 80,
		FillVertical = 112,
		Center = 17,
		Fill = 119,
		ClipHorizontal = 8,
		ClipVertical = 128,
		HorizontalGravityMask = 7,
		VerticalGravityMask = 112,
		RelativeLayoutDirection = 8388608,
		Start = 8388611,
		End = 8388613,
		RelativeHorizontalGravityMask = 8388615,
	}

	[Flags]
	public enum SystemUiFlags
	{
		Visible = 0,
		LowProfile = 1,
		HideNavigation = 2,
		Fullscreen = 4,
		LayoutStable = 256,
		LayoutHideNavigation = 512,
		LayoutFullscreen = 1024,
		Immersive = 2048,
		ImmersiveSticky = 4096,
		LightStatusBar = 8192,
	}

	[Flags]
	public enum StatusBarVisibility
	{
		Visible = 0,
		Hidden = 1,
	}
}
