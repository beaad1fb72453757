/*
 * Draws its own centred label on a button, sized so the glyphs fill 70% of the view height, then
 * stretched or squeezed horizontally to span the width inside the padding. Each resize, and each
 * setText through a forced OnSizeChanged, sets the text size before the horizontal scale, and
 * OnDraw uses the baseline offset those two steps store.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Core.Controls
{
    public class BigTextButton : Button
    {
        private Paint mTextPaint;
        private int mViewWidth, mViewHeight;
        private int mTextBaseline;
        private string mText = "";

        public BigTextButton(Context context) : base(context)
        {
            init();
        }

        public BigTextButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            parseAttrs(attrs);
            init();
        }

        public BigTextButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            parseAttrs(attrs);
            init();
        }

        private void parseAttrs(IAttributeSet attrs)
        {
            for(int i = 0; i < attrs.AttributeCount; ++i)
            {
                string attribute = attrs.GetAttributeName(i);
                if(attribute.ToLower() == "text")
                {
                    int resId = attrs.GetAttributeResourceValue(i, 0);
                    mText = resId != 0 ? Context.Resources.GetString(resId) : attrs.GetAttributeValue(i);
                }
            }
        }

        public void setText(string text)
        {
            mText = text.ToString();
            // Reruns the resize path with the current dimensions so the new text is measured and
            // scaled at once.
            OnSizeChanged(Width, Height, Width, Height);
            Invalidate();
        }

        private void init()
        {
            mTextPaint = new TextPaint();
            mTextPaint.TextAlign = Paint.Align.Center;
            mTextPaint.AntiAlias = true;
            mTextPaint.Color = Color.White;
        }

        private void adjustTextScale()
        {
            // Measuring with a leftover stretch would skew the measured width.
            mTextPaint.TextScaleX = 1;   // reset

            Rect rect = new Rect();
            mTextPaint.GetTextBounds(mText, 0, mText.Length, rect);
            int textWidth = rect.Right - rect.Left;
            int textHeight = rect.Bottom - rect.Top;
            // Offset from the view bottom that centres the glyph box: with height 100 and text 70
            // high reaching 5 pixels below the baseline, this gives 5 + 15 = 20, so OnDraw draws
            // at y 80.
            mTextBaseline = rect.Bottom + (mViewHeight - textHeight) / 2;

            // 280 pixels inside the padding over text 140 wide gives 2.0, which doubles the glyph
            // width; wider text gives a factor below 1.
            float scaleX = (float)(mViewWidth - PaddingLeft - PaddingRight) / (float)textWidth;
            mTextPaint.TextScaleX = scaleX;
        }

        private void adjustTextSize()
        {
            if(string.IsNullOrEmpty(mText))
            { 
                return;
            }

            mTextPaint.TextSize = 100;  // reset
            mTextPaint.TextScaleX = 1;   // reset

            Rect rect = new Rect();
            mTextPaint.GetTextBounds(mText, 0, mText.Length, rect);
            int textHeight = rect.Bottom - rect.Top;

            float desiredHeight = mViewHeight * 0.7f;
            // Glyph height grows linearly with text size, so measuring at 100 gives the ratio:
            // with view height 100 and text 72 high, the size becomes 70 / 72 * 100 ≈ 97.2.
            float desiredSize = desiredHeight / textHeight * 100f;

            mTextPaint.TextSize = desiredSize;
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            mViewWidth = w;
            mViewHeight = h;

            adjustTextSize();
            adjustTextScale();
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            canvas.DrawText(mText, mViewWidth / 2, mViewHeight - mTextBaseline, mTextPaint);
        }
    }
}
