// Stands in for Mono.Android: Android.Widget.ProgressBar.
using System;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
	public partial class ProgressBar
	{
		int progress;
		int max = 100;

		public ProgressBar (Context context) : base (context)
		{
		}

		public ProgressBar (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public ProgressBar (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		public ProgressBar (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base (context, attrs, defStyleAttr, defStyleRes)
		{
		}

		protected ProgressBar (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public bool Indeterminate { get; set; }
		public int SecondaryProgress { get; set; }
		public Drawable IndeterminateDrawable { get; set; }
		public Drawable ProgressDrawable { get; set; }

		public int Max {
			get { return max; }
			set {
				max = Math.Max (0, value);
				if (progress > max)
					progress = max;
			}
		}

		public virtual int Progress {
			get { return Indeterminate ? 0 : progress; }
			// Stored even while the bar is indeterminate, where Android ignores the new value.
			set { progress = Math.Max (0, Math.Min (max, value)); }
		}

		/// <summary>
		/// The animate flag is ignored in this stub.
		/// </summary>
		public void SetProgress (int progress, bool animate)
		{
			Progress = progress;
		}

		public void IncrementProgressBy (int diff)
		{
			Progress = progress + diff;
		}
	}
}
