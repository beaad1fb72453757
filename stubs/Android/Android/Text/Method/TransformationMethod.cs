// Stands in for Mono.Android: Android.Text.Method transformation methods (password masking is kept as state).
using Android.Runtime;

namespace Android.Text.Method
{
	/// <summary>
	/// Has no members here; the real interface transforms the shown text.
	/// </summary>
	public interface ITransformationMethod : IJavaObject
	{
	}

	public partial class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
	{
		static PasswordTransformationMethod instance;

		public static PasswordTransformationMethod Instance {
			get { return instance ?? (instance = new PasswordTransformationMethod ()); }
		}
	}

	public partial class HideReturnsTransformationMethod : Java.Lang.Object, ITransformationMethod
	{
		static HideReturnsTransformationMethod instance;

		public static HideReturnsTransformationMethod Instance {
			get { return instance ?? (instance = new HideReturnsTransformationMethod ()); }
		}
	}

	public partial class SingleLineTransformationMethod : Java.Lang.Object, ITransformationMethod
	{
		static SingleLineTransformationMethod instance;

		public static SingleLineTransformationMethod Instance {
			get { return instance ?? (instance = new SingleLineTransformationMethod ()); }
		}
	}
}
