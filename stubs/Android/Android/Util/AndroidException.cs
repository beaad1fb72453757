// Stands in for Mono.Android: Android.Util.AndroidException.
namespace Android.Util
{
	public partial class AndroidException : Java.Lang.Exception
	{
		public AndroidException ()
		{
		}

		public AndroidException (string name)
			: base (name)
		{
		}
	}
}
