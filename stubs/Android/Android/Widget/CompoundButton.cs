// Stands in for Mono.Android: Android.Widget.CompoundButton, CheckBox, Switch, ToggleButton, RadioButton and RadioGroup.
using System;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public partial class CompoundButton
	{
		bool isChecked;
		bool broadcasting;
		IOnCheckedChangeListener checkedChangeListener;

		public CompoundButton (Context context) : base (context)
		{
		}

		public CompoundButton (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public CompoundButton (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		public CompoundButton (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base (context, attrs, defStyleAttr, defStyleRes)
		{
		}

		protected CompoundButton (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public virtual bool Checked {
			get { return isChecked; }
			set {
				if (isChecked == value)
					return;
				isChecked = value;
				OnCheckedStateChanged ();
				if (broadcasting)
					return;
				broadcasting = true;
				try {
					if (checkedChangeListener != null)
						checkedChangeListener.OnCheckedChanged (this, value);
					CheckedChange?.Invoke (this, new CheckedChangeEventArgs (value));
					CheckedChangeInternal?.Invoke (this, value);
				} finally {
					broadcasting = false;
				}
			}
		}

		internal virtual void OnCheckedStateChanged ()
		{
		}

		internal event Action<CompoundButton, bool> CheckedChangeInternal;

		public virtual void Toggle ()
		{
			Checked = !Checked;
		}

		public override bool PerformClick ()
		{
			Toggle ();
			bool handled = base.PerformClick ();
			return handled;
		}

		public Drawable ButtonDrawable { get; private set; }

		public void SetButtonDrawable (Drawable d)
		{
			ButtonDrawable = d;
		}

		public void SetButtonDrawable (int resId)
		{
			ButtonDrawable = resId == 0 ? null : Resources.GetDrawable (resId);
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public void SetOnCheckedChangeListener (IOnCheckedChangeListener listener)
		{
			checkedChangeListener = listener;
		}

		public interface IOnCheckedChangeListener : IJavaObject
		{
			void OnCheckedChanged (CompoundButton buttonView, bool isChecked);
		}

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs (bool isChecked)
			{
				IsChecked = isChecked;
			}

			public bool IsChecked { get; private set; }
		}
	}

	public partial class CheckBox
	{
		public CheckBox (Context context) : base (context)
		{
		}

		public CheckBox (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public CheckBox (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		protected CheckBox (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}
	}

	public partial class Switch
	{
		public Switch (Context context) : base (context)
		{
		}

		public Switch (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public Switch (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		protected Switch (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public string TextOn { get; set; } = "ON";
		public string TextOff { get; set; } = "OFF";
		public bool ShowText { get; set; }
	}

	public partial class ToggleButton
	{
		string textOn = "ON";
		string textOff = "OFF";

		public ToggleButton (Context context) : base (context)
		{
			Text = textOff;
		}

		public ToggleButton (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Text = textOff;
		}

		protected ToggleButton (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public string TextOn {
			get { return textOn; }
			set { textOn = value; OnCheckedStateChanged (); }
		}

		public string TextOff {
			get { return textOff; }
			set { textOff = value; OnCheckedStateChanged (); }
		}

		internal override void OnCheckedStateChanged ()
		{
			Text = Checked ? textOn : textOff;
		}
	}

	public partial class RadioButton
	{
		public RadioButton (Context context) : base (context)
		{
		}

		public RadioButton (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		protected RadioButton (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public override void Toggle ()
		{
			if (!Checked)
				Checked = true;
		}
	}

	public partial class RadioGroup : LinearLayout
	{
		int checkedId = -1;
		IOnCheckedChangeListener listener;

		public RadioGroup (Context context) : base (context)
		{
			Orientation = Orientation.Vertical;
		}

		public RadioGroup (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Orientation = Orientation.Vertical;
		}

		protected RadioGroup (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public int CheckedRadioButtonId {
			get { return checkedId; }
		}

		public override void OnViewAdded (View child)
		{
			base.OnViewAdded (child);
			if (child is RadioButton rb) {
				if (rb.Id == -1)
					rb.Id = GenerateViewId ();
				rb.CheckedChangeInternal += OnChildChecked;
				if (rb.Checked)
					OnChildChecked (rb, true);
			}
		}

		public override void OnViewRemoved (View child)
		{
			base.OnViewRemoved (child);
			if (child is RadioButton rb)
				rb.CheckedChangeInternal -= OnChildChecked;
		}

		void OnChildChecked (CompoundButton button, bool isChecked)
		{
			if (!isChecked || button.Id == checkedId)
				return;
			SetChecked (button.Id);
		}

		void SetChecked (int id)
		{
			int previous = checkedId;
			checkedId = id;
			for (int i = 0; i < ChildCount; i++)
				if (GetChildAt (i) is RadioButton rb && rb.Id != id && rb.Checked)
					rb.Checked = false;
			// Returns without notifying when the id is unchanged, so ClearCheck on a group with
			// nothing checked fires neither the listener nor CheckedChange here, whereas Android's
			// RadioGroup still calls its listener in that case.
			if (previous == id)
				return;
			listener?.OnCheckedChanged (this, id);
			CheckedChange?.Invoke (this, new CheckedChangeEventArgs (id));
		}

		public void Check (int id)
		{
			if (id != -1 && FindViewById (id) is RadioButton rb)
				rb.Checked = true;
			SetChecked (id);
		}

		public void ClearCheck ()
		{
			Check (-1);
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public void SetOnCheckedChangeListener (IOnCheckedChangeListener listener)
		{
			this.listener = listener;
		}

		public interface IOnCheckedChangeListener : IJavaObject
		{
			void OnCheckedChanged (RadioGroup group, int checkedId);
		}

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs (int checkedId)
			{
				CheckedId = checkedId;
			}

			public int CheckedId { get; private set; }
		}
	}
}
