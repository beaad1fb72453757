// Stands in for Mono.Android: Android.Widget.TextView, EditText and Button (text, hint, colours, input type, text-change events).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using ICharSequence = Java.Lang.ICharSequence;

namespace Android.Widget
{
	public partial class TextView
	{
		string text = "";
		ICharSequence formatted;
		TextViewEditable editable;
		List<ITextWatcher> watchers;
		IOnEditorActionListener editorActionListener;
		float textSizePx = 42f;
		int textColor = unchecked ((int) 0xde000000);
		int hintTextColor = unchecked ((int) 0x61000000);
		int maxLines = int.MaxValue;
		int changeDepth;

		public TextView (Context context) : base (context)
		{
		}

		public TextView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public TextView (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		public TextView (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base (context, attrs, defStyleAttr, defStyleRes)
		{
		}

		protected TextView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public virtual string Text {
			get { return text; }
			set { SetTextInternal (value ?? "", null); }
		}

		public ICharSequence TextFormatted {
			get { return formatted ?? new SpannedString (text); }
			set { SetTextInternal (value != null ? value.ToString () : "", value); }
		}

		/// <summary>
		/// The buffer type is ignored here, while Android uses it to store the text as plain,
		/// spannable or editable.
		/// </summary>
		public void SetText (string text, BufferType type)
		{
			Text = text;
		}

		public void SetText (ICharSequence text, BufferType type)
		{
			TextFormatted = text;
		}

		public void SetText (int resid)
		{
			Text = Resources.GetString (resid);
		}

		/// <summary>
		/// Replaces the whole text, so watchers see a change starting at 0. Android instead edits
		/// the buffer and reports only the added span at the old end.
		/// </summary>
		public void Append (string text)
		{
			Text = this.text + text;
		}

		public int Length ()
		{
			return text.Length;
		}

		void SetTextInternal (string value, ICharSequence source)
		{
			string old = text;
			if (watchers != null)
				foreach (var w in watchers.ToArray ())
					w.BeforeTextChanged (new SpannedString (old), 0, old.Length, value.Length);
			BeforeTextChanged?.Invoke (this, new TextChangedEventArgs (old, 0, old.Length, value.Length));
			text = value;
			formatted = source;
			if (editable != null)
				editable.Sync (value);
			SelectionStart = SelectionEnd = value.Length;
			changeDepth++;
			try {
				var seq = new SpannedString (value);
				OnTextChanged (seq, 0, old.Length, value.Length);
				if (watchers != null)
					foreach (var w in watchers.ToArray ())
						w.OnTextChanged (seq, 0, old.Length, value.Length);
				TextChanged?.Invoke (this, new TextChangedEventArgs (value, 0, old.Length, value.Length));
				if (watchers != null || AfterTextChanged != null) {
					var e = EditableText;
					if (watchers != null)
						foreach (var w in watchers.ToArray ())
							w.AfterTextChanged (e);
					AfterTextChanged?.Invoke (this, new AfterTextChangedEventArgs (e));
				}
			} finally {
				changeDepth--;
			}
			if (old.Length != value.Length)
				RequestLayout ();
		}

		protected virtual void OnTextChanged (ICharSequence text, int start, int lengthBefore, int lengthAfter)
		{
		}

		/// <summary>
		/// Made on first use for any view, while Android's gives null when the text is not
		/// editable.
		/// </summary>
		public IEditable EditableText {
			get { return editable ?? (editable = new TextViewEditable (this, text)); }
		}

		public int SelectionStart { get; protected set; }
		public int SelectionEnd { get; protected set; }

		public event EventHandler<TextChangedEventArgs> BeforeTextChanged;
		public event EventHandler<TextChangedEventArgs> TextChanged;
		public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
		public event EventHandler<EditorActionEventArgs> EditorAction;

		public void AddTextChangedListener (ITextWatcher watcher)
		{
			if (watchers == null)
				watchers = new List<ITextWatcher> ();
			watchers.Add (watcher);
		}

		public void RemoveTextChangedListener (ITextWatcher watcher)
		{
			if (watchers != null)
				watchers.Remove (watcher);
		}

		public void SetOnEditorActionListener (IOnEditorActionListener l)
		{
			editorActionListener = l;
		}

		// Raises the editor action as the keyboard's action key would.
		public virtual void OnEditorAction (ImeAction actionCode)
		{
			if (editorActionListener != null && editorActionListener.OnEditorAction (this, actionCode, null))
				return;
			// When nothing handles the action, Android also moves focus for Next and Previous and
			// closes the keyboard for Done. This stub does nothing more.
			var h = EditorAction;
			if (h != null)
				h (this, new EditorActionEventArgs (true, actionCode, null));
		}

		// Hint

		public string Hint { get; set; }

		public ICharSequence HintFormatted {
			get { return Hint != null ? new SpannedString (Hint) : null; }
			set { Hint = value != null ? value.ToString () : null; }
		}

		public void SetHint (int resid)
		{
			Hint = Resources.GetString (resid);
		}

		// Appearance

		public int CurrentTextColor {
			get { return textColor; }
		}

		public ColorStateList TextColors { get; private set; }

		public void SetTextColor (Color color)
		{
			textColor = color.ToArgb ();
			TextColors = null;
		}

		public void SetTextColor (ColorStateList colors)
		{
			// Android throws on a null list, while this stub keeps the current colour.
			TextColors = colors;
			textColor = colors != null ? colors.DefaultColor : textColor;
		}

		public int CurrentHintTextColor {
			get { return hintTextColor; }
		}

		public void SetHintTextColor (Color color)
		{
			hintTextColor = color.ToArgb ();
		}

		// In pixels when read; in scaled pixels (sp) when set, as on Android.
		public float TextSize {
			get { return textSizePx; }
			set { SetTextSize (ComplexUnitType.Sp, value); }
		}

		public void SetTextSize (ComplexUnitType unit, float size)
		{
			textSizePx = TypedValue.ApplyDimension (unit, size, Resources.DisplayMetrics);
			RequestLayout ();
		}

		public Typeface Typeface { get; set; }
		public TypefaceStyle TypefaceStyle { get; private set; }

		public void SetTypeface (Typeface tf)
		{
			Typeface = tf;
			TypefaceStyle = tf != null ? tf.Style : TypefaceStyle.Normal;
		}

		public void SetTypeface (Typeface tf, TypefaceStyle style)
		{
			Typeface = tf;
			TypefaceStyle = style;
		}

		readonly TextPaint paint = new TextPaint ();

		// Typed Paint (a TextPaint underneath) so that subclasses can still name Android.Graphics.Paint's nested types
		// (Paint.Align) by the simple name.
		public Android.Graphics.Paint Paint {
			get {
				paint.TextSize = textSizePx;
				paint.Typeface = Typeface;
				return paint;
			}
		}

		public PaintFlags PaintFlags {
			get { return paint.Flags; }
			set { paint.Flags = value; }
		}

		public GravityFlags Gravity { get; set; } = GravityFlags.Top | GravityFlags.Start;

		public void SetGravity (GravityFlags gravity)
		{
			Gravity = gravity;
		}

		public TextAlignment TextAlignment { get; set; }

		public float LineSpacingExtra { get; private set; }
		public float LineSpacingMultiplier { get; private set; } = 1f;

		public void SetLineSpacing (float add, float mult)
		{
			LineSpacingExtra = add;
			LineSpacingMultiplier = mult;
		}

		public TextUtils.TruncateAt? Ellipsize { get; set; }

		public void SetShadowLayer (float radius, float dx, float dy, Color color)
		{
		}

		/// <summary>
		/// Only records the flag, while Android also sets an all-caps transformation method.
		/// </summary>
		public void SetAllCaps (bool allCaps)
		{
			AllCaps = allCaps;
		}

		public bool AllCaps { get; private set; }

		public void SetIncludeFontPadding (bool includepad)
		{
		}

		// Input

		public InputTypes InputType { get; set; }
		public ImeAction ImeOptions { get; set; }
		public ITransformationMethod TransformationMethod { get; set; }
		public bool CursorVisible { get; private set; } = true;
		public bool IsSingleLine { get; private set; }
		public string Error { get; set; }

		public void SetError (string error)
		{
			Error = error;
		}

		public void SetCursorVisible (bool visible)
		{
			CursorVisible = visible;
		}

		public void SetSingleLine ()
		{
			SetSingleLine (true);
		}

		/// <summary>
		/// Unlike Android, switching single line off leaves the max lines as they were, and
		/// switching it on sets no transformation and no min line count.
		/// </summary>
		public void SetSingleLine (bool singleLine)
		{
			IsSingleLine = singleLine;
			if (singleLine)
				maxLines = 1;
		}

		public void SetLines (int lines)
		{
			maxLines = lines;
			MinLines = lines;
			RequestLayout ();
		}

		public void SetMaxLines (int maxLines)
		{
			this.maxLines = maxLines;
			RequestLayout ();
		}

		public void SetMinLines (int minLines)
		{
			MinLines = minLines;
		}

		public int MaxLines {
			get { return maxLines; }
		}

		public int MinLines { get; private set; }

		public int LineCount {
			// Counts newline-separated lines, at least one and at most the max, with no wrapping.
			// Android counts laid-out lines and gives 0 before layout.
			get { return Math.Max (1, Math.Min (maxLines, text.Split ('\n').Length)); }
		}

		public int LineHeight {
			// Android takes this from font metrics. Here 42 px text with multiplier 1 and no extra
			// gives ceil(49.14) = 50.
			get { return (int) Math.Ceiling (textSizePx * 1.17f * LineSpacingMultiplier + LineSpacingExtra); }
		}

		// Compound drawables (left, top, right, bottom).

		public Drawable[] GetCompoundDrawables ()
		{
			return compoundDrawables;
		}

		Drawable[] compoundDrawables = new Drawable [4];

		public int CompoundDrawablePadding { get; set; }

		public void SetCompoundDrawables (Drawable left, Drawable top, Drawable right, Drawable bottom)
		{
			compoundDrawables = new [] { left, top, right, bottom };
		}

		/// <summary>
		/// Android also sets each drawable's bounds to its intrinsic size, which this stub does
		/// not.
		/// </summary>
		public void SetCompoundDrawablesWithIntrinsicBounds (Drawable left, Drawable top, Drawable right, Drawable bottom)
		{
			SetCompoundDrawables (left, top, right, bottom);
		}

		public void SetCompoundDrawablesWithIntrinsicBounds (int left, int top, int right, int bottom)
		{
			Drawable D (int id) => id == 0 ? null : Resources.GetDrawable (id);
			SetCompoundDrawables (D (left), D (top), D (right), D (bottom));
		}

		// Size of the text when the view wraps it.

		internal override int ContentWidth ()
		{
			int longest = 0;
			foreach (var line in (text.Length > 0 ? text : Hint ?? "").Split ('\n'))
				longest = Math.Max (longest, line.Length);
			return Math.Max (1, (int) Math.Ceiling (longest * textSizePx * 0.55f));
		}

		internal override int ContentHeight ()
		{
			int lines = text.Length == 0 ? 1 : LineCount;
			if (!IsSingleLine && maxLines == int.MaxValue) {
				int width = Math.Max (1, Width - PaddingLeft - PaddingRight);
				int wrapped = 0;
				foreach (var line in text.Split ('\n'))
					wrapped += Math.Max (1, (int) Math.Ceiling (line.Length * textSizePx * 0.55f / width));
				lines = Math.Max (lines, wrapped);
			}
			return Math.Max (MinLines, lines) * LineHeight;
		}

		public enum BufferType
		{
			Normal = 0,
			Spannable = 1,
			Editable = 2,
		}

		public interface IOnEditorActionListener : IJavaObject
		{
			bool OnEditorAction (TextView v, ImeAction actionId, KeyEvent e);
		}

		public class EditorActionEventArgs : EventArgs
		{
			public EditorActionEventArgs (bool handled, ImeAction actionId, KeyEvent e)
			{
				Handled = handled;
				ActionId = actionId;
				Event = e;
			}

			public bool Handled { get; set; }
			public ImeAction ActionId { get; private set; }
			public KeyEvent Event { get; private set; }
		}

		// The editable view of the text handed to watchers; changes made through it change the TextView.
		sealed class TextViewEditable : SpannedBase, IEditable
		{
			readonly TextView owner;

			public TextViewEditable (TextView owner, string text) : base (text)
			{
				this.owner = owner;
			}

			internal void Sync (string value)
			{
				text = value;
			}

			IEditable Set (string value)
			{
				owner.Text = value;
				return this;
			}

			public IEditable Append (string t)
			{
				return Set (text + t);
			}

			public void Clear ()
			{
				Set ("");
			}

			public IEditable Replace (int st, int en, string t)
			{
				return Set (text.Substring (0, st) + t + text.Substring (en));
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

	public enum TextAlignment
	{
		Inherit = 0,
		Gravity = 1,
		TextStart = 2,
		TextEnd = 3,
		Center = 4,
		ViewStart = 5,
		ViewEnd = 6,
	}

	public partial class EditText
	{
		public EditText (Context context) : base (context)
		{
			Init ();
		}

		public EditText (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Init ();
		}

		public EditText (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
			Init ();
		}

		public EditText (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base (context, attrs, defStyleAttr, defStyleRes)
		{
			Init ();
		}

		protected EditText (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		void Init ()
		{
			Focusable = true;
			FocusableInTouchMode = true;
			Clickable = true;
			InputType = InputTypes.ClassText;
			Background = new ColorDrawable (Color.Transparent);
		}

		public void SetSelection (int index)
		{
			SetSelection (index, index);
		}

		public void SetSelection (int start, int stop)
		{
			// Android also rejects a negative stop or a start past the end, and throws
			// Java.Lang.IndexOutOfBoundsException rather than this .NET exception.
			if (start < 0 || stop > Text.Length)
				throw new IndexOutOfRangeException ("setSpan (" + start + " ... " + stop + ") ends beyond length " + Text.Length);
			SelectionStart = start;
			SelectionEnd = stop;
		}

		public void SelectAll ()
		{
			SetSelection (0, Text.Length);
		}
	}

	public partial class Button
	{
		public Button (Context context) : base (context)
		{
			Init ();
		}

		public Button (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Init ();
		}

		public Button (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
			Init ();
		}

		public Button (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base (context, attrs, defStyleAttr, defStyleRes)
		{
			Init ();
		}

		protected Button (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		void Init ()
		{
			Clickable = true;
			Focusable = true;
			Gravity = GravityFlags.Center;
			Background = new ColorDrawable (Color.Transparent);
		}
	}

	public partial class AutoCompleteTextView
	{
		IListAdapter adapter;
		readonly List<View> dropDown = new List<View> ();

		public AutoCompleteTextView (Context context) : base (context)
		{
		}

		public AutoCompleteTextView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		protected AutoCompleteTextView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public int Threshold { get; set; } = 2;

		public IListAdapter Adapter {
			get { return adapter; }
			set {
				if (adapter is BaseAdapter oldBase)
					oldBase.Changed -= Populate;
				adapter = value;
				if (adapter is BaseAdapter newBase)
					newBase.Changed += Populate;
				Populate ();
			}
		}

		public void SetAdapter<T> (T adapter) where T : IListAdapter
		{
			Adapter = adapter;
		}

		// The rows the drop-down would show, made by the adapter.
		public IList<View> DropDownViews {
			get { return dropDown.AsReadOnly (); }
		}

		/// <summary>
		/// Makes a row for every adapter item, reusing the old row at the same index. Android
		/// filters rows by the typed text once it reaches Threshold characters.
		/// </summary>
		void Populate ()
		{
			var old = dropDown.ToArray ();
			dropDown.Clear ();
			if (adapter == null)
				return;
			for (int i = 0; i < adapter.Count; i++)
				dropDown.Add (adapter.GetView (i, i < old.Length ? old [i] : null, null));
		}

		public event EventHandler<AdapterView.ItemClickEventArgs> ItemClick;

		// Chooses a drop-down row as a tap would: its text replaces the field's and ItemClick is raised.
		public void PerformItemClick (int position)
		{
			var item = adapter.GetItem (position);
			Text = item != null ? item.ToString () : "";
			ItemClick?.Invoke (this, new AdapterView.ItemClickEventArgs (null, position < dropDown.Count ? dropDown [position] : null, position, adapter.GetItemId (position)));
		}

		public void ShowDropDown ()
		{
		}

		public void DismissDropDown ()
		{
		}
	}
}

namespace Android.Text
{
	public partial class TextUtils : Java.Lang.Object
	{
		public enum TruncateAt
		{
			None = -1,
			Start = 0,
			Middle = 1,
			End = 2,
			Marquee = 3,
		}

		public static bool IsEmpty (string str)
		{
			return string.IsNullOrEmpty (str);
		}
	}
}
