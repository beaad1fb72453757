// Stands in for Mono.Android: Java.Lang.Object, the root of the bound Java types.
using System;
using Android.Runtime;

namespace Java.Lang
{
	public partial class Object
	{
		public Object ()
		{
		}

		public Object (IntPtr handle, JniHandleOwnership transfer)
		{
		}

		public IntPtr Handle { get { return IntPtr.Zero; } }

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing)
		{
		}
	}
}

namespace Android.Runtime
{
	public enum JniHandleOwnership
	{
		DoNotTransfer = 0,
		TransferLocalRef = 1,
		TransferGlobalRef = 2,
	}
}
