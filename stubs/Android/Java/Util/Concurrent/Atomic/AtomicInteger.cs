// Stands in for Mono.Android: Java.Util.Concurrent.Atomic.AtomicInteger.
using System.Threading;

namespace Java.Util.Concurrent.Atomic
{
	public partial class AtomicInteger : Java.Lang.Number
	{
		/// <summary>
		/// Held in managed memory here; Mono.Android keeps it in Java.
		/// </summary>
		int value;

		public AtomicInteger ()
		{
		}

		public AtomicInteger (int initialValue)
		{
			value = initialValue;
		}

		public int Get ()
		{
			return Volatile.Read (ref value);
		}

		public int IncrementAndGet ()
		{
			return Interlocked.Increment (ref value);
		}

		public override int IntValue ()
		{
			return Get ();
		}

		public override string ToString ()
		{
			return Get ().ToString (System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
