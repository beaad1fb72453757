// Stands in for Mono.Android: Android.Text.ITextWatcher, the text-change event args and InputTypes.
using System;
using System.Collections.Generic;
using Android.Runtime;
using ICharSequence = Java.Lang.ICharSequence;

namespace Android.Text
{
	public interface ITextWatcher : IJavaObject
	{
		void AfterTextChanged (IEditable s);
		void BeforeTextChanged (ICharSequence s, int start, int count, int after);
		void OnTextChanged (ICharSequence s, int start, int before, int count);
	}

	public class TextChangedEventArgs : EventArgs
	{
		public TextChangedEventArgs (IEnumerable<char> text, int start, int beforeCount, int afterCount)
		{
			Text = text;
			Start = start;
			BeforeCount = beforeCount;
			AfterCount = afterCount;
		}

		public IEnumerable<char> Text { get; private set; }
		public int Start { get; private set; }
		public int BeforeCount { get; private set; }
		public int AfterCount { get; private set; }
	}

	public class AfterTextChangedEventArgs : EventArgs
	{
		public AfterTextChangedEventArgs (IEditable editable)
		{
			Editable = editable;
		}

		public IEditable Editable { get; private set; }
	}

	[Flags]
	public enum InputTypes
	{
		Null = 0,
		ClassText = 1,
		ClassNumber = 2,
		ClassPhone = 3,
		ClassDatetime = 4,
		MaskClass = 15,
		TextVariationUri = 16,
		TextVariationEmailAddress = 32,
		TextVariationEmailSubject = 48,
		TextVariationShortMessage = 64,
		TextVariationLongMessage = 80,
		TextVariationPersonName = 96,
		TextVariationPostalAddress = 112,
		TextVariationPassword = 128,
		TextVariationVisiblePassword = 144,
		TextVariationWebEditText = 160,
		TextVariationFilter = 176,
		TextVariationPhonetic = 192,
		TextVariationWebEmailAddress = 208,
		TextVariationWebPassword = 224,
		NumberVariationNormal = 0,
		NumberVariationPassword = 16,
		DatetimeVariationNormal = 0,
		DatetimeVariationDate = 16,
		DatetimeVariationTime = 32,
		MaskVariation = 4080,
		TextFlagCapCharacters = 4096,
		TextFlagCapWords = 8192,
		TextFlagCapSentences = 16384,
		TextFlagAutoCorrect = 32768,
		TextFlagAutoComplete = 65536,
		TextFlagMultiLine = 131072,
		TextFlagImeMultiLine = 262144,
		TextFlagNoSuggestions = 524288,
		NumberFlagSigned = 4096,
		NumberFlagDecimal = 8192,
		MaskFlags = 16773120,
	}
}
