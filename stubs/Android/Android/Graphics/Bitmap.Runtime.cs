// Stands in for Mono.Android: Android.Graphics.Bitmap is parcelable (it travels in intent extras).
namespace Android.Graphics
{
	public sealed partial class Bitmap : Android.OS.IParcelable
	{
	}
}
