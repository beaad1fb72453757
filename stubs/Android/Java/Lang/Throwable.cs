// Stands in for Mono.Android: Java.Lang.Throwable, Exception, RuntimeException, IllegalArgumentException, IllegalStateException, NullPointerException, UnsupportedOperationException, Error and OutOfMemoryError.
using System;
using Android.Runtime;

namespace Java.Lang
{
	public partial class Throwable
	{
		public Throwable ()
		{
		}

		public Throwable (string message)
			: base (message)
		{
		}

		public Throwable (string message, Throwable cause)
			: base (message, cause)
		{
		}

		/// <summary>
		/// Both arguments are ignored and the result is a plain managed exception, while in
		/// Mono.Android this constructor wraps the existing Java object that the handle refers to.
		/// </summary>
		public Throwable (IntPtr handle, JniHandleOwnership transfer)
		{
		}

		public Throwable Cause {
			get { return InnerException as Throwable; }
		}

		public virtual string LocalizedMessage {
			get { return Message; }
		}
	}

	public partial class Exception
	{
		public Exception ()
		{
		}

		public Exception (string message)
			: base (message)
		{
		}

		public Exception (string message, Throwable cause)
			: base (message, cause)
		{
		}

		public Exception (IntPtr handle, JniHandleOwnership transfer)
			: base (handle, transfer)
		{
		}
	}

	public partial class RuntimeException
	{
		public RuntimeException ()
		{
		}

		public RuntimeException (string message)
			: base (message)
		{
		}

		public RuntimeException (string message, Throwable cause)
			: base (message, cause)
		{
		}

		public RuntimeException (IntPtr handle, JniHandleOwnership transfer)
			: base (handle, transfer)
		{
		}
	}

	public partial class IllegalArgumentException : RuntimeException
	{
		public IllegalArgumentException ()
		{
		}

		public IllegalArgumentException (string message)
			: base (message)
		{
		}
	}

	public partial class IllegalStateException : RuntimeException
	{
		public IllegalStateException ()
		{
		}

		public IllegalStateException (string message)
			: base (message)
		{
		}
	}

	public partial class NullPointerException : RuntimeException
	{
		public NullPointerException ()
		{
		}

		public NullPointerException (string message)
			: base (message)
		{
		}
	}

	public partial class UnsupportedOperationException : RuntimeException
	{
		public UnsupportedOperationException ()
		{
		}

		public UnsupportedOperationException (string message)
			: base (message)
		{
		}
	}

	public partial class Error : Throwable
	{
		public Error ()
		{
		}

		public Error (string message)
			: base (message)
		{
		}
	}

	public partial class OutOfMemoryError : Error
	{
		public OutOfMemoryError ()
		{
		}

		public OutOfMemoryError (string message)
			: base (message)
		{
		}
	}
}
