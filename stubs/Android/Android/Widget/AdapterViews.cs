// Stands in for Mono.Android: Android.Widget.AdapterView, AbsListView, ListView, GridView and Spinner
// (the adapter's rows are made when the adapter is set or changes, and kept as the children).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public abstract partial class AdapterView
	{
		public const int InvalidPosition = -1;
		public const long InvalidRowId = long.MinValue;

		IAdapter rawAdapter;

		protected AdapterView (Context context) : base (context)
		{
		}

		protected AdapterView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		protected AdapterView (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		protected AdapterView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		internal IAdapter RawAdapter {
			get { return rawAdapter; }
			set {
				if (rawAdapter is BaseAdapter oldBase)
					oldBase.Changed -= OnDataSetChanged;
				rawAdapter = value;
				if (rawAdapter is BaseAdapter newBase)
					newBase.Changed += OnDataSetChanged;
				OnDataSetChanged ();
			}
		}

		public int Count {
			get { return rawAdapter != null ? rawAdapter.Count : 0; }
		}

		public View EmptyView { get; set; }

		internal virtual void OnDataSetChanged ()
		{
			Populate (false);
		}

		// Asks the adapter for every row and keeps them as the children (old rows are offered back as convert views).
		internal void Populate (bool dropDown)
		{
			var old = new View [ChildCount];
			for (int i = 0; i < old.Length; i++)
				old [i] = GetChildAt (i);
			RemoveAllViews ();
			var adapter = rawAdapter;
			if (adapter != null) {
				int count = adapter.Count;
				for (int i = 0; i < count; i++) {
					View convert = i < old.Length && (adapter.ViewTypeCount <= 1 || (old [i].GetTag (RowTypeKey) is StandIn.Boxed b && (int) b.Value == adapter.GetItemViewType (i))) ? old [i] : null;
					View row = dropDown && adapter is ISpinnerAdapter sa ? sa.GetDropDownView (i, convert, this) : adapter.GetView (i, convert, this);
					if (row == null)
						throw new InvalidOperationException ("The adapter's GetView returned null for position " + i);
					if (row.Parent is ViewGroup p)
						p.RemoveView (row);
					row.SetTag (RowTypeKey, StandIn.Boxed.Box (adapter.GetItemViewType (i)));
					base.AddView (row, -1, row.LayoutParameters ?? GenerateDefaultLayoutParams ());
				}
			}
			if (EmptyView != null)
				EmptyView.Visibility = Count == 0 ? ViewStates.Visible : ViewStates.Gone;
		}

		const int RowTypeKey = 0x7e000001;

		public override void AddView (View child, int index, ViewGroup.LayoutParams @params)
		{
			// Throws .NET's NotSupportedException, unlike Android, which throws
			// UnsupportedOperationException.
			throw new NotSupportedException ("addView(View, int, LayoutParams) is not supported in AdapterView");
		}

		public Java.Lang.Object GetItemAtPosition (int position)
		{
			return rawAdapter == null || position < 0 ? null : rawAdapter.GetItem (position);
		}

		public long GetItemIdAtPosition (int position)
		{
			return rawAdapter == null || position < 0 ? InvalidRowId : rawAdapter.GetItemId (position);
		}

		public int GetPositionForView (View view)
		{
			for (View v = view; v != null; v = v.Parent as View) {
				if (v.Parent == this)
					return IndexOfChild (v);
			}
			return InvalidPosition;
		}

		public int FirstVisiblePosition {
			// Every row is a child, so the first visible position is always 0 regardless of
			// scrolling, unlike Android, where it follows the scroll position.
			get { return 0; }
		}

		public int LastVisiblePosition {
			// Counts every row the adapter gave, not only those on screen as on Android.
			get { return ChildCount - 1; }
		}

		// Selection

		int selected = InvalidPosition;
		int notifiedSelection = InvalidPosition;
		bool selectionCheckPosted;

		public virtual int SelectedItemPosition {
			get { return selected; }
		}

		public virtual long SelectedItemId {
			get { return GetItemIdAtPosition (selected); }
		}

		public virtual Java.Lang.Object SelectedItem {
			get { return GetItemAtPosition (selected); }
		}

		public virtual View SelectedView {
			get { return selected >= 0 ? GetChildAt (selected) : null; }
		}

		public virtual void SetSelection (int position)
		{
			SetSelectionInternal (position);
		}

		internal void SetSelectionInternal (int position)
		{
			if (position < InvalidPosition || position >= Count)
				position = Count > 0 ? Math.Max (0, Math.Min (position, Count - 1)) : InvalidPosition;
			selected = position;
			if (!selectionCheckPosted) {
				selectionCheckPosted = true;
				Post (CheckSelectionChanged);
			}
		}

		internal void ResetSelection ()
		{
			selected = InvalidPosition;
			notifiedSelection = InvalidPosition;
		}

		void CheckSelectionChanged ()
		{
			selectionCheckPosted = false;
			if (selected == notifiedSelection)
				return;
			notifiedSelection = selected;
			if (selected >= 0) {
				var view = GetChildAt (selected);
				long id = GetItemIdAtPosition (selected);
				OnItemSelectedListener?.OnItemSelected (this, view, selected, id);
				ItemSelected?.Invoke (this, new ItemSelectedEventArgs (this, view, selected, id));
			} else {
				OnItemSelectedListener?.OnNothingSelected (this);
				NothingSelected?.Invoke (this, new NothingSelectedEventArgs (this));
			}
		}

		// Events

		public event EventHandler<ItemClickEventArgs> ItemClick;
		public event EventHandler<ItemLongClickEventArgs> ItemLongClick;
		public event EventHandler<ItemSelectedEventArgs> ItemSelected;
		public event EventHandler<NothingSelectedEventArgs> NothingSelected;

		public IOnItemClickListener OnItemClickListener { get; set; }
		public IOnItemLongClickListener OnItemLongClickListener { get; set; }
		public IOnItemSelectedListener OnItemSelectedListener { get; set; }

		// Raises the item click as a tap on the row would (what the launcher taps list rows through).
		public virtual bool PerformItemClick (View view, int position, long id)
		{
			bool handled = false;
			if (OnItemClickListener != null) {
				OnItemClickListener.OnItemClick (this, view, position, id);
				handled = true;
			}
			var h = ItemClick;
			if (h != null) {
				h (this, new ItemClickEventArgs (this, view, position, id));
				handled = true;
			}
			return handled;
		}

		public bool PerformItemLongClick (View view, int position, long id)
		{
			bool handled = false;
			if (OnItemLongClickListener != null)
				handled = OnItemLongClickListener.OnItemLongClick (this, view, position, id);
			var h = ItemLongClick;
			if (h != null) {
				var e = new ItemLongClickEventArgs (true, this, view, position, id);
				h (this, e);
				handled |= e.Handled;
			}
			return handled;
		}

		public interface IOnItemClickListener : IJavaObject
		{
			void OnItemClick (AdapterView parent, View view, int position, long id);
		}

		public interface IOnItemLongClickListener : IJavaObject
		{
			bool OnItemLongClick (AdapterView parent, View view, int position, long id);
		}

		public interface IOnItemSelectedListener : IJavaObject
		{
			void OnItemSelected (AdapterView parent, View view, int position, long id);
			void OnNothingSelected (AdapterView parent);
		}

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs (AdapterView parent, View view, int position, long id)
			{
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public AdapterView Parent { get; private set; }
			public View View { get; private set; }
			public int Position { get; private set; }
			public long Id { get; private set; }
		}

		public class ItemLongClickEventArgs : EventArgs
		{
			public ItemLongClickEventArgs (bool handled, AdapterView parent, View view, int position, long id)
			{
				Handled = handled;
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public bool Handled { get; set; }
			public AdapterView Parent { get; private set; }
			public View View { get; private set; }
			public int Position { get; private set; }
			public long Id { get; private set; }
		}

		public class ItemSelectedEventArgs : EventArgs
		{
			public ItemSelectedEventArgs (AdapterView parent, View view, int position, long id)
			{
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public AdapterView Parent { get; private set; }
			public View View { get; private set; }
			public int Position { get; private set; }
			public long Id { get; private set; }
		}

		public class NothingSelectedEventArgs : EventArgs
		{
			public NothingSelectedEventArgs (AdapterView parent)
			{
				Parent = parent;
			}

			public AdapterView Parent { get; private set; }
		}
	}

	public enum ChoiceMode
	{
		None = 0,
		Single = 1,
		Multiple = 2,
	}

	public abstract partial class AbsListView
	{
		protected AbsListView (Context context) : base (context)
		{
		}

		protected AbsListView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		protected AbsListView (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		protected AbsListView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public virtual IListAdapter Adapter {
			get { return RawAdapter as IListAdapter; }
			set { RawAdapter = value; }
		}

		public ChoiceMode ChoiceMode { get; set; }
		public bool FastScrollEnabled { get; set; }
		public bool SmoothScrollbarEnabled { get; set; } = true;
		public bool ScrollingCacheEnabled { get; set; }
		public bool StackFromBottom { get; set; }
		/// <summary>
		/// Only one position is ever checked, even in ChoiceMode.Multiple, unlike Android, which
		/// keeps a set of checked positions for that mode.
		/// </summary>
		public int CheckedItemPosition { get; private set; } = InvalidPosition;

		public void SetItemChecked (int position, bool value)
		{
			// ChoiceMode is not consulted, so this also checks items when it is None, where
			// Android ignores the call.
			if (value)
				CheckedItemPosition = position;
			else if (CheckedItemPosition == position)
				CheckedItemPosition = InvalidPosition;
		}

		public bool IsItemChecked (int position)
		{
			return CheckedItemPosition == position;
		}

		/// <summary>
		/// Empty: no scrolling happens, unlike Android, which animates the list to the position.
		/// </summary>
		public void SmoothScrollToPosition (int position)
		{
		}

		/// <summary>
		/// Empty: the selector resource is ignored, unlike Android, which uses it as the drawable
		/// for the pressed or selected row.
		/// </summary>
		public void SetSelector (int resID)
		{
		}

		public override bool PerformItemClick (View view, int position, long id)
		{
			// Only Single mode records the clicked row here, whereas Android also toggles rows in
			// Multiple mode.
			if (ChoiceMode == ChoiceMode.Single)
				CheckedItemPosition = position;
			return base.PerformItemClick (view, position, id);
		}
	}

	public partial class ListView
	{
		public ListView (Context context) : base (context)
		{
		}

		public ListView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public ListView (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		protected ListView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public Android.Graphics.Drawables.Drawable Divider { get; set; }
		public int DividerHeight { get; set; }

		internal override bool StacksVertically {
			get { return true; }
		}

		protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams ()
		{
			return new ViewGroup.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
		}
	}

	public partial class GridView
	{
		public GridView (Context context) : base (context)
		{
		}

		public GridView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		protected GridView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public int NumColumns { get; set; } = 1;

		public void SetNumColumns (int numColumns)
		{
			NumColumns = numColumns;
		}
	}

	public partial class Spinner
	{
		public Spinner (Context context) : base (context)
		{
		}

		public Spinner (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public Spinner (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		protected Spinner (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		// A new adapter starts at its first item and reports it, as on a phone.
		public ISpinnerAdapter Adapter {
			get { return RawAdapter as ISpinnerAdapter; }
			set {
				ResetSelection ();
				RawAdapter = value;
			}
		}

		public string Prompt { get; set; }

		public void SetPrompt (string prompt)
		{
			Prompt = prompt;
		}

		public int DropDownWidth { get; set; }

		// The rows are the drop-down rows; the spinner shows the selected one (SelectedView).
		internal override void OnDataSetChanged ()
		{
			Populate (true);
			int count = Count;
			if (count == 0)
				SetSelectionInternal (InvalidPosition);
			else if (SelectedItemPosition < 0 || SelectedItemPosition >= count)
				SetSelectionInternal (0);
		}

		/// <summary>
		/// The animate flag is ignored.
		/// </summary>
		public void SetSelection (int position, bool animate)
		{
			SetSelection (position);
		}

		// Choosing a drop-down row selects it (a spinner has no item clicks).
		public override bool PerformItemClick (View view, int position, long id)
		{
			SetSelection (position);
			return true;
		}

		internal override bool StacksVertically {
			get { return true; }
		}

		internal override int ContentHeight ()
		{
			var v = SelectedView;
			return v != null ? v.HeightInsideWrap () : Density (48);
		}
	}
}
