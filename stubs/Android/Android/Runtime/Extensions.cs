// Stands in for Mono.Android: Android.Runtime.Extensions.JavaCast (a plain .NET cast here).
namespace Android.Runtime
{
	public static class Extensions
	{
		public static TResult JavaCast<TResult> (this IJavaObject instance) where TResult : class
		{
			if (instance == null)
				return null;
			if (instance is TResult result)
				return result;
			throw new System.InvalidCastException ("Unable to convert instance of type '" + instance.GetType ().FullName + "' to type '" + typeof (TResult).FullName + "'.");
		}
	}
}
