// Stands in for Mono.Android: Android.Views.IWindowManager and Display (a 1080x1920 portrait screen).
using Android.Graphics;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
	public interface IWindowManager : IJavaObject
	{
		Display DefaultDisplay { get; }
	}

	internal sealed class WindowManagerImpl : Java.Lang.Object, IWindowManager
	{
		public static readonly WindowManagerImpl Instance = new WindowManagerImpl ();

		public Display DefaultDisplay { get; } = new Display ();
	}

	public enum SurfaceOrientation
	{
		Rotation0 = 0,
		Rotation90 = 1,
		Rotation180 = 2,
		Rotation270 = 3,
	}

	public partial class Display : Java.Lang.Object
	{
		internal Display ()
		{
		}

		public int DisplayId { get { return 0; } }
		public string Name { get { return "Built-in Screen"; } }
		public int Width { get { return View.ScreenWidth; } }
		public int Height { get { return View.ScreenHeight; } }
		/// <summary>
		/// Fixed at Rotation0 and 60 Hz here; Android reports the display's current rotation and
		/// rate.
		/// </summary>
		public SurfaceOrientation Rotation { get { return SurfaceOrientation.Rotation0; } }
		public float RefreshRate { get { return 60f; } }

		public void GetMetrics (DisplayMetrics outMetrics)
		{
			outMetrics.SetToDefaults ();
		}

		public void GetRealMetrics (DisplayMetrics outMetrics)
		{
			outMetrics.SetToDefaults ();
		}

		public void GetSize (Point outSize)
		{
			outSize.Set (Width, Height);
		}

		public void GetRealSize (Point outSize)
		{
			outSize.Set (Width, Height);
		}
	}
}
