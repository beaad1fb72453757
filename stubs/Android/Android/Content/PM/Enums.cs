// Stands in for Mono.Android: the Android.Content.PM enums used by src (orientation, config changes, package flags, permission result).
using System;

namespace Android.Content.PM
{
	public enum ScreenOrientation
	{
		Unspecified = -1,
		Landscape = 0,
		Portrait = 1,
	}

	[Flags]
	public enum ConfigChanges
	{
		KeyboardHidden = 32,
		Orientation = 128,
		ScreenSize = 1024,
	}

	[Flags]
	public enum PackageInfoFlags
	{
		Activities = 1,
		MetaData = 128,
	}

	public enum Permission
	{
		Denied = -1,
		Granted = 0,
	}
}
