// Stands in for Mono.Android: Java.Lang.ICharSequence and Java.Lang.String.
using System.Collections;
using System.Collections.Generic;
using Android.Runtime;

namespace Java.Lang
{
	public partial interface ICharSequence : IJavaObject, IEnumerable<char>
	{
		char CharAt (int index);
		int Length ();
		ICharSequence SubSequenceFormatted (int start, int end);
		string ToString ();
	}

	public sealed partial class String : Object, ICharSequence
	{
		readonly string value;

		public String ()
			: this (string.Empty)
		{
		}

		public String (string value)
		{
			this.value = value ?? string.Empty;
		}

		public char CharAt (int index)
		{
			return value [index];
		}

		public int Length ()
		{
			return value.Length;
		}

		public ICharSequence SubSequenceFormatted (int start, int end)
		{
			// A bad range throws .NET's ArgumentOutOfRangeException here, not the Java index
			// exception Android raises.
			return new String (value.Substring (start, end - start));
		}

		public IEnumerator<char> GetEnumerator ()
		{
			return value.GetEnumerator ();
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return value.GetEnumerator ();
		}

		public override bool Equals (object obj)
		{
			return obj is String s && s.value == value;
		}

		public override int GetHashCode ()
		{
			return value.GetHashCode ();
		}

		public override string ToString ()
		{
			return value;
		}

		public static implicit operator String (string value)
		{
			return value == null ? null : new String (value);
		}

		public static explicit operator string (String value)
		{
			return value?.value;
		}
	}
}
