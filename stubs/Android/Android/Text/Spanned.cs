// Stands in for Mono.Android: Android.Text character sequences (SpannableString, SpannedString, SpannableStringBuilder) and their interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using ICharSequence = Java.Lang.ICharSequence;

namespace Android.Text
{
	public enum SpanTypes
	{
		InclusiveExclusive = 17,
		InclusiveInclusive = 18,
		ExclusiveExclusive = 33,
		ExclusiveInclusive = 34,
		Paragraph = 51,
		Composing = 256,
		Intermediate = 512,
		Priority = 16711680,
		User = -16777216,
	}

	public interface ISpanned : ICharSequence
	{
		int GetSpanStart (Java.Lang.Object tag);
		int GetSpanEnd (Java.Lang.Object tag);
		SpanTypes GetSpanFlags (Java.Lang.Object tag);
	}

	public interface ISpannable : ISpanned
	{
		void SetSpan (Java.Lang.Object what, int start, int end, SpanTypes flags);
		void RemoveSpan (Java.Lang.Object what);
	}

	public interface IEditable : ISpannable
	{
		IEditable Append (string text);
		void Clear ();
		IEditable Replace (int st, int en, string text);
		IEditable Insert (int where, string text);
		IEditable Delete (int st, int en);
	}

	// Text with spans kept beside it (spans are recorded, not rendered).
	public abstract partial class SpannedBase : Java.Lang.Object, ISpannable
	{
		protected string text;
		readonly List<Span> spans = new List<Span> ();

		struct Span
		{
			public Java.Lang.Object What;
			public int Start, End;
			public SpanTypes Flags;
		}

		protected SpannedBase (string text)
		{
			this.text = text ?? "";
		}

		public char CharAt (int index)
		{
			return text [index];
		}

		public int Length ()
		{
			return text.Length;
		}

		public ICharSequence SubSequenceFormatted (int start, int end)
		{
			// The copy drops all spans, unlike the real class, which keeps those in range.
			return new SpannedString (text.Substring (start, end - start));
		}

		public override string ToString ()
		{
			return text;
		}

		public IEnumerator<char> GetEnumerator ()
		{
			return text.GetEnumerator ();
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return text.GetEnumerator ();
		}

		public void SetSpan (Java.Lang.Object what, int start, int end, SpanTypes flags)
		{
			if (start < 0 || end > text.Length || start > end)
				throw new IndexOutOfRangeException ("setSpan (" + start + " ... " + end + ") ends beyond length " + text.Length);
			RemoveSpan (what);
			spans.Add (new Span { What = what, Start = start, End = end, Flags = flags });
		}

		public void RemoveSpan (Java.Lang.Object what)
		{
			spans.RemoveAll (s => ReferenceEquals (s.What, what));
		}

		public int GetSpanStart (Java.Lang.Object tag)
		{
			var s = spans.Find (x => ReferenceEquals (x.What, tag));
			return s.What != null ? s.Start : -1;
		}

		public int GetSpanEnd (Java.Lang.Object tag)
		{
			var s = spans.Find (x => ReferenceEquals (x.What, tag));
			return s.What != null ? s.End : -1;
		}

		public SpanTypes GetSpanFlags (Java.Lang.Object tag)
		{
			var s = spans.Find (x => ReferenceEquals (x.What, tag));
			return s.What != null ? s.Flags : 0;
		}

		// The spans in order of addition (what, start, end).
		public IList<Tuple<Java.Lang.Object, int, int>> Spans {
			get { return spans.ConvertAll (s => Tuple.Create (s.What, s.Start, s.End)); }
		}
	}

	public partial class SpannableString : SpannedBase
	{
		public SpannableString (string source) : base (source)
		{
		}

		/// <summary>
		/// Only the text is copied; the real constructor also copies the source's spans.
		/// </summary>
		public SpannableString (ICharSequence source) : base (source?.ToString ())
		{
		}
	}

	public sealed partial class SpannedString : SpannedBase
	{
		public SpannedString (string source) : base (source)
		{
		}

		public SpannedString (ICharSequence source) : base (source?.ToString ())
		{
		}
	}

	public partial class SpannableStringBuilder : SpannedBase, IEditable
	{
		public SpannableStringBuilder () : base ("")
		{
		}

		public SpannableStringBuilder (string text) : base (text)
		{
		}

		public IEditable Append (string t)
		{
			text += t;
			return this;
		}

		public void Clear ()
		{
			text = "";
		}

		/// <summary>
		/// Spans keep their offsets across edits here, unlike the real builder, which shifts or
		/// removes them.
		/// </summary>
		public IEditable Replace (int st, int en, string t)
		{
			text = text.Substring (0, st) + t + text.Substring (en);
			return this;
		}

		public IEditable Insert (int where, string t)
		{
			return Replace (where, where, t);
		}

		public IEditable Delete (int st, int en)
		{
			return Replace (st, en, "");
		}
	}
}
