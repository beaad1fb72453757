// Stands in for Mono.Android: Android.OS.AsyncTask (only named by a using alias in src).
namespace Android.OS
{
	public abstract partial class AsyncTask : Java.Lang.Object
	{
	}
}
