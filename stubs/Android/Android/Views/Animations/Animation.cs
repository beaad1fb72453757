// Stands in for Mono.Android: Android.Views.Animations (animations end at once: their start and end events are raised, posted).
using System;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;

namespace Android.Views.Animations
{
	public enum Dimension
	{
		Absolute = 0,
		RelativeToSelf = 1,
		RelativeToParent = 2,
	}

	public enum RepeatMode
	{
		Restart = 1,
		Reverse = 2,
	}

	public abstract partial class Animation : Java.Lang.Object
	{
		public const int Infinite = -1;

		protected Animation ()
		{
		}

		public long Duration { get; set; }
		public long StartOffset { get; set; }
		public bool FillAfter { get; set; }
		public bool FillBefore { get; set; } = true;
		public bool FillEnabled { get; set; }
		public int RepeatCount { get; set; }
		public RepeatMode RepeatMode { get; set; } = RepeatMode.Restart;
		public IInterpolator Interpolator { get; set; }
		public bool HasStarted { get; private set; }
		public bool HasEnded { get; private set; }

		IAnimationListener listener;

		public event EventHandler<AnimationStartEventArgs> AnimationStart;
		public event EventHandler<AnimationEndEventArgs> AnimationEnd;
		public event EventHandler<AnimationRepeatEventArgs> AnimationRepeat;

		public void SetAnimationListener (IAnimationListener listener)
		{
			this.listener = listener;
		}

		public void Start ()
		{
			HasStarted = true;
		}

		public void Cancel ()
		{
			Finish ();
		}

		public void Reset ()
		{
			HasStarted = HasEnded = false;
		}

		/// <summary>
		/// Nothing is drawn. One posted callback raises the start and, unless RepeatCount is
		/// Infinite, the end right away, so Duration, StartOffset and the interpolator have no
		/// effect. The repeat event and OnAnimationRepeat are never raised. An infinite animation
		/// ends only through Cancel.
		/// </summary>
		internal virtual void RunOn (View view)
		{
			UiThread.Post (() => {
				HasStarted = true;
				listener?.OnAnimationStart (this);
				AnimationStart?.Invoke (this, new AnimationStartEventArgs (this));
				if (RepeatCount != Infinite)
					Finish ();
			});
		}

		void Finish ()
		{
			if (HasEnded)
				return;
			HasEnded = true;
			listener?.OnAnimationEnd (this);
			AnimationEnd?.Invoke (this, new AnimationEndEventArgs (this));
		}

		public interface IAnimationListener : IJavaObject
		{
			void OnAnimationEnd (Animation animation);
			void OnAnimationRepeat (Animation animation);
			void OnAnimationStart (Animation animation);
		}

		public class AnimationStartEventArgs : EventArgs
		{
			public AnimationStartEventArgs (Animation animation)
			{
				Animation = animation;
			}

			public Animation Animation { get; private set; }
		}

		public class AnimationEndEventArgs : EventArgs
		{
			public AnimationEndEventArgs (Animation animation)
			{
				Animation = animation;
			}

			public Animation Animation { get; private set; }
		}

		public class AnimationRepeatEventArgs : EventArgs
		{
			public AnimationRepeatEventArgs (Animation animation)
			{
				Animation = animation;
			}

			public Animation Animation { get; private set; }
		}
	}

	public partial class TranslateAnimation : Animation
	{
		/// <summary>
		/// The constructor arguments of this and the other animation types are dropped; Android
		/// keeps them to transform the view.
		/// </summary>
		public TranslateAnimation (float fromXDelta, float toXDelta, float fromYDelta, float toYDelta)
		{
		}

		public TranslateAnimation (Dimension fromXType, float fromXValue, Dimension toXType, float toXValue, Dimension fromYType, float fromYValue, Dimension toYType, float toYValue)
		{
		}
	}

	public partial class RotateAnimation : Animation
	{
		public RotateAnimation (float fromDegrees, float toDegrees)
		{
		}

		public RotateAnimation (float fromDegrees, float toDegrees, float pivotX, float pivotY)
		{
		}

		public RotateAnimation (float fromDegrees, float toDegrees, Dimension pivotXType, float pivotXValue, Dimension pivotYType, float pivotYValue)
		{
		}
	}

	public partial class AlphaAnimation : Animation
	{
		public AlphaAnimation (float fromAlpha, float toAlpha)
		{
		}
	}

	public partial class ScaleAnimation : Animation
	{
		public ScaleAnimation (float fromX, float toX, float fromY, float toY)
		{
		}

		public ScaleAnimation (float fromX, float toX, float fromY, float toY, Dimension pivotXType, float pivotXValue, Dimension pivotYType, float pivotYValue)
		{
		}
	}

	public partial class AnimationSet : Animation
	{
		public AnimationSet (bool shareInterpolator)
		{
		}

		/// <summary>
		/// Drops the child; Android adds it to the set.
		/// </summary>
		public void AddAnimation (Animation a)
		{
		}
	}

	public partial class AnimationUtils : Java.Lang.Object
	{
		// Reads Resources/anim/<name>.xml (it must exist) into an animation of its root type.
		public static Animation LoadAnimation (Context context, int id)
		{
			string name = ResourceTable.NameOf (id, "anim");
			string path = ResourceTable.FindFile ("anim", name);
			if (path == null)
				throw new Resources.NotFoundException ("Animation " + name + " has no file under Resources/anim/");
			XNamespace a = ResourceTable.AndroidNs;
			var root = XDocument.Load (path).Root;
			Animation anim;
			switch (root.Name.LocalName) {
			case "alpha": anim = new AlphaAnimation (0, 1); break;
			case "translate": anim = new TranslateAnimation (0, 0, 0, 0); break;
			case "rotate": anim = new RotateAnimation (0, 0); break;
			case "scale": anim = new ScaleAnimation (1, 1, 1, 1); break;
			// Any other root, set included, gives an empty AnimationSet whose children are not
			// read; Android parses a set's children and throws on an unknown root.
			default: anim = new AnimationSet (true); break;
			}
			anim.Duration = (long?) root.Attribute (a + "duration") ?? 0;
			string repeat = (string) root.Attribute (a + "repeatCount");
			if (repeat != null)
				anim.RepeatCount = repeat == "infinite" ? Animation.Infinite : int.Parse (repeat);
			return anim;
		}

		public static long CurrentAnimationTimeMillis ()
		{
			return Environment.TickCount64;
		}
	}

	public interface IInterpolator : ITimeInterpolator
	{
	}

	public interface ITimeInterpolator : IJavaObject
	{
		float GetInterpolation (float input);
	}

	public partial class LinearInterpolator : Java.Lang.Object, IInterpolator
	{
		public float GetInterpolation (float input)
		{
			return input;
		}
	}

	public partial class AccelerateInterpolator : Java.Lang.Object, IInterpolator
	{
		public float GetInterpolation (float input)
		{
			return input * input;
		}
	}

	public partial class DecelerateInterpolator : Java.Lang.Object, IInterpolator
	{
		public float GetInterpolation (float input)
		{
			return 1f - (1f - input) * (1f - input);
		}
	}

	public partial class AccelerateDecelerateInterpolator : Java.Lang.Object, IInterpolator
	{
		public float GetInterpolation (float input)
		{
			return (float) (Math.Cos ((input + 1) * Math.PI) / 2.0) + 0.5f;
		}
	}

	public partial class BounceInterpolator : Java.Lang.Object, IInterpolator
	{
		static float Bounce (float t)
		{
			return t * t * 8f;
		}

		public float GetInterpolation (float t)
		{
			t *= 1.1226f;
			if (t < 0.3535f)
				return Bounce (t);
			if (t < 0.7408f)
				return Bounce (t - 0.54719f) + 0.7f;
			if (t < 0.9644f)
				return Bounce (t - 0.8526f) + 0.9f;
			return Bounce (t - 1.0435f) + 0.95f;
		}
	}
}
