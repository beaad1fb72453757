using System.Collections.Generic;

namespace System
{
	/// <summary>
	/// Compares object references for equality.
	/// </summary>
	public class ReferenceEqualityComparer : EqualityComparer<object>
	{
		/// <summary>
		/// Determines whether the objects are equal.
		/// </summary>
		/// <param name="x">The first object to compare.</param>
		/// <param name="y">The second ojbect to compare.</param>
		/// <returns>True if both objects as identical, false otherwise.</returns>
		public override bool Equals (object x, object y)
		{
			return object.ReferenceEquals (x, y);
		}

		/// <summary>
		/// Gets the hash code of an object.
		/// </summary>
		/// <param name="obj">The object for which to get the hash code.</param>
		/// <returns>The hash code.</returns>
		public override int GetHashCode (object obj)
		{
			return obj == null ? 0 : obj.GetHashCode ();
		}
	}
}
