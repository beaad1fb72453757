// Stands in for Mono.Android: Android.Hardware.Camera2 (src only imports the namespace).
namespace Android.Hardware.Camera2
{
	public sealed partial class CameraManager : Java.Lang.Object
	{
		internal CameraManager ()
		{
		}
	}
}
