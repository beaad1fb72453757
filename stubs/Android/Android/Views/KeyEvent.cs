// Stands in for Mono.Android: Android.Views.KeyEvent, Keycode and MotionEvent.
using System;

namespace Android.Views
{
	public enum Keycode
	{
		Unknown = 0,
		SoftLeft = 1,
		SoftRight = 2,
		Home = 3,
		Back = 4,
		Call = 5,
		Endcall = 6,
		Num0 = 7,
		Num1 = 8,
		Num2 = 9,
		Num3 = 10,
		Num4 = 11,
		Num5 = 12,
		Num6 = 13,
		Num7 = 14,
		Num8 = 15,
		Num9 = 16,
		Star = 17,
		Pound = 18,
		DpadUp = 19,
		DpadDown = 20,
		DpadLeft = 21,
		DpadRight = 22,
		DpadCenter = 23,
		VolumeUp = 24,
		VolumeDown = 25,
		Power = 26,
		Camera = 27,
		Clear = 28,
		A = 29,
		B = 30,
		C = 31,
		D = 32,
		E = 33,
		F = 34,
		G = 35,
		H = 36,
		I = 37,
		J = 38,
		K = 39,
		L = 40,
		M = 41,
		N = 42,
		O = 43,
		P = 44,
		Q = 45,
		R = 46,
		S = 47,
		T = 48,
		U = 49,
		V = 50,
		W = 51,
		X = 52,
		Y = 53,
		Z = 54,
		Comma = 55,
		Period = 56,
		Tab = 61,
		Space = 62,
		Enter = 66,
		Del = 67,
		Menu = 82,
		Search = 84,
		Escape = 111,
		ForwardDel = 112,
	}

	public enum KeyEventActions
	{
		Down = 0,
		Up = 1,
		Multiple = 2,
	}

	public partial class KeyEvent : Java.Lang.Object
	{
		public KeyEvent (KeyEventActions action, Keycode code)
		{
			Action = action;
			KeyCode = code;
			DownTime = EventTime = Environment.TickCount64;
		}

		public KeyEventActions Action { get; private set; }
		public Keycode KeyCode { get; private set; }
		public long DownTime { get; private set; }
		public long EventTime { get; private set; }
		/// <summary>
		/// RepeatCount and the three flags below are fixed, and StartTracking records nothing, so
		/// IsTracking stays false even after it is called; Android tracks repeats, long presses and
		/// cancellation.
		/// </summary>
		public int RepeatCount { get { return 0; } }
		public bool IsCanceled { get { return false; } }
		public bool IsLongPress { get { return false; } }
		public bool IsTracking { get { return false; } }

		public void StartTracking ()
		{
		}
	}

	public enum MotionEventActions
	{
		Down = 0,
		Up = 1,
		Move = 2,
		Cancel = 3,
		Outside = 4,
		PointerDown = 5,
		PointerUp = 6,
		HoverMove = 7,
		Mask = 255,
	}

	public sealed partial class MotionEvent : Java.Lang.Object
	{
		MotionEvent ()
		{
		}

		/// <summary>
		/// metaState is ignored.
		/// </summary>
		public static MotionEvent Obtain (long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
		{
			return new MotionEvent { DownTime = downTime, EventTime = eventTime, Action = action, RawX = x, RawY = y, offsetX = 0, offsetY = 0 };
		}

		public static MotionEvent Obtain (MotionEvent other)
		{
			return new MotionEvent { DownTime = other.DownTime, EventTime = other.EventTime, Action = other.Action, RawX = other.RawX, RawY = other.RawY, offsetX = other.offsetX, offsetY = other.offsetY };
		}

		float offsetX, offsetY;

		public MotionEventActions Action { get; set; }
		public MotionEventActions ActionMasked { get { return Action & MotionEventActions.Mask; } }
		/// <summary>
		/// Only one pointer exists: index and id are always 0, and any pointer index reads the same
		/// position; Android supports several pointers.
		/// </summary>
		public int ActionIndex { get { return 0; } }
		public long DownTime { get; private set; }
		public long EventTime { get; private set; }
		public float RawX { get; private set; }
		public float RawY { get; private set; }
		public float X { get { return RawX + offsetX; } }
		public float Y { get { return RawY + offsetY; } }
		public int PointerCount { get { return 1; } }

		public float GetX () { return X; }
		public float GetY () { return Y; }
		public float GetX (int pointerIndex) { return X; }
		public float GetY (int pointerIndex) { return Y; }
		public int GetPointerId (int pointerIndex) { return 0; }
		public int FindPointerIndex (int pointerId) { return pointerId == 0 ? 0 : -1; }

		public void OffsetLocation (float deltaX, float deltaY)
		{
			offsetX += deltaX;
			offsetY += deltaY;
		}

		public void SetLocation (float x, float y)
		{
			offsetX = x - RawX;
			offsetY = y - RawY;
		}

		public void Recycle ()
		{
		}
	}
}
