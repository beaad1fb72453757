/*
 * A TextView that shrinks its text in one-pixel steps, down to 8 px, whenever its size or text
 * changes, so that the text measured as one line fits the width inside the padding.
 */
using Android.Content;
using Android.Util;
using Android.Widget;
using Java.Lang;

namespace Core.Controls
{
	public class AutoResizeTextView : TextView
	{
		const float MinTextSizePx = 8;

		public AutoResizeTextView (Context context) : base (context)
		{
		}

		public AutoResizeTextView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		protected override void OnSizeChanged (int w, int h, int oldw, int oldh)
		{
			base.OnSizeChanged (w, h, oldw, oldh);
			FitText (w);
		}

		protected override void OnTextChanged (ICharSequence text, int start, int lengthBefore, int lengthAfter)
		{
			base.OnTextChanged (text, start, lengthBefore, lengthAfter);
			FitText (Width);
		}

		// Shrinks the text one pixel at a time until it fits the width inside the padding.
		void FitText (int width)
		{
			int available = width - PaddingLeft - PaddingRight;
			// Before layout the width is 0, so nothing is done until OnSizeChanged gives a real
			// width.
			if (available <= 0 || string.IsNullOrEmpty (Text))
				return;
			float size = TextSize;
			// Only shrinks, never grows back. Example: size 20 px, text 150 px wide, 120 px
			// available: it steps down until the text fits or the size reaches 8.
			while (size > MinTextSizePx && Paint.MeasureText (Text) > available) {
				size -= 1;
				SetTextSize (ComplexUnitType.Px, size);
			}
		}
	}
}
