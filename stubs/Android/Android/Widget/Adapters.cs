// Stands in for Mono.Android: Android.Widget adapters (IAdapter, BaseAdapter, BaseAdapter<T>, ArrayAdapter, ArrayAdapter<T>).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Views;

namespace Android.Widget
{
	public partial interface IAdapter : IJavaObject
	{
		int Count { get; }
		bool HasStableIds { get; }
		bool IsEmpty { get; }
		int ViewTypeCount { get; }
		Java.Lang.Object GetItem (int position);
		long GetItemId (int position);
		int GetItemViewType (int position);
		View GetView (int position, View convertView, ViewGroup parent);
	}

	public partial interface IListAdapter
	{
		bool AreAllItemsEnabled ();
		bool IsEnabled (int position);
	}

	public partial interface ISpinnerAdapter
	{
		View GetDropDownView (int position, View convertView, ViewGroup parent);
	}

	public abstract partial class BaseAdapter
	{
		protected BaseAdapter ()
		{
		}

		protected BaseAdapter (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		// Raised by NotifyDataSetChanged/NotifyDataSetInvalidated; the adapter views listen to it.
		internal event Action Changed;

		public abstract int Count { get; }
		public abstract Java.Lang.Object GetItem (int position);
		public abstract long GetItemId (int position);
		public abstract View GetView (int position, View convertView, ViewGroup parent);

		public virtual bool HasStableIds { get { return false; } }
		public virtual bool IsEmpty { get { return Count == 0; } }
		public virtual int ViewTypeCount { get { return 1; } }

		public virtual int GetItemViewType (int position)
		{
			return 0;
		}

		public virtual bool AreAllItemsEnabled ()
		{
			return true;
		}

		public virtual bool IsEnabled (int position)
		{
			return true;
		}

		public virtual View GetDropDownView (int position, View convertView, ViewGroup parent)
		{
			return GetView (position, convertView, parent);
		}

		public virtual void NotifyDataSetChanged ()
		{
			Changed?.Invoke ();
		}

		public virtual void NotifyDataSetInvalidated ()
		{
			// Rebuilds the rows exactly as a change does.
			Changed?.Invoke ();
		}
	}

	public abstract partial class BaseAdapter<T> : BaseAdapter
	{
		protected BaseAdapter ()
		{
		}

		protected BaseAdapter (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public abstract T this [int position] { get; }

		public override Java.Lang.Object GetItem (int position)
		{
			return StandIn.Boxed.Box (this [position]);
		}
	}

	public partial class ArrayAdapter : BaseAdapter
	{
		readonly List<object> items;
		readonly int resource;
		readonly int fieldId;
		int dropDownResource;
		bool notifyOnChange = true;

		public ArrayAdapter (Context context, int resource) : this (context, resource, 0, (IList) null)
		{
		}

		public ArrayAdapter (Context context, int resource, int textViewResourceId) : this (context, resource, textViewResourceId, (IList) null)
		{
		}

		public ArrayAdapter (Context context, int resource, IList objects) : this (context, resource, 0, objects)
		{
		}

		public ArrayAdapter (Context context, int resource, Java.Lang.Object[] objects) : this (context, resource, 0, (IList) objects)
		{
		}

		public ArrayAdapter (Context context, int resource, int textViewResourceId, Java.Lang.Object[] objects) : this (context, resource, textViewResourceId, (IList) objects)
		{
		}

		public ArrayAdapter (Context context, int resource, int textViewResourceId, IList objects)
		{
			Context = context;
			this.resource = dropDownResource = resource;
			fieldId = textViewResourceId;
			// The items are copied into a new growable list, so later changes to the caller's list
			// or array are not seen, and Add works after the array constructors. This is unlike
			// Android, which keeps the caller's list, and wraps an array in a fixed-size list that
			// rejects Add.
			items = objects != null ? objects.Cast<object> ().ToList () : new List<object> ();
		}

		protected ArrayAdapter (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
			items = new List<object> ();
		}

		public Context Context { get; private set; }

		internal List<object> Items {
			get { return items; }
		}

		public override int Count {
			get { return items.Count; }
		}

		public override Java.Lang.Object GetItem (int position)
		{
			return StandIn.Boxed.Box (items [position]);
		}

		public override long GetItemId (int position)
		{
			return position;
		}

		public override View GetView (int position, View convertView, ViewGroup parent)
		{
			return ViewFromResource (position, convertView, parent, resource);
		}

		public override View GetDropDownView (int position, View convertView, ViewGroup parent)
		{
			return ViewFromResource (position, convertView, parent, dropDownResource);
		}

		View ViewFromResource (int position, View convertView, ViewGroup parent, int res)
		{
			View view = convertView ?? LayoutInflater.From (Context).Inflate (res, parent, false);
			TextView text = fieldId == 0 ? view as TextView : view.FindViewById<TextView> (fieldId);
			if (text == null)
				throw new InvalidOperationException ("ArrayAdapter requires the resource ID to be a TextView");
			var item = GetItem (position);
			text.Text = item != null ? item.ToString () : "null";
			return view;
		}

		public void SetDropDownViewResource (int resource)
		{
			dropDownResource = resource;
		}

		public void SetNotifyOnChange (bool notifyOnChange)
		{
			this.notifyOnChange = notifyOnChange;
		}

		public override void NotifyDataSetChanged ()
		{
			base.NotifyDataSetChanged ();
			notifyOnChange = true;
		}

		void Changed ()
		{
			if (notifyOnChange)
				NotifyDataSetChanged ();
		}

		public void Add (Java.Lang.Object @object)
		{
			items.Add (@object);
			Changed ();
		}

		internal void AddItem (object item)
		{
			items.Add (item);
			Changed ();
		}

		public void AddAll (ICollection collection)
		{
			items.AddRange (collection.Cast<object> ());
			Changed ();
		}

		public void Insert (Java.Lang.Object @object, int index)
		{
			items.Insert (index, @object);
			Changed ();
		}

		internal void InsertItem (object item, int index)
		{
			items.Insert (index, item);
			Changed ();
		}

		public void Remove (Java.Lang.Object @object)
		{
			RemoveItem (@object);
		}

		internal void RemoveItem (object item)
		{
			int i = IndexOfItem (item);
			if (i >= 0) {
				items.RemoveAt (i);
				Changed ();
			}
		}

		public void Clear ()
		{
			items.Clear ();
			Changed ();
		}

		public int GetPosition (Java.Lang.Object item)
		{
			return IndexOfItem (item);
		}

		internal int IndexOfItem (object item)
		{
			for (int i = 0; i < items.Count; i++)
				if (Equals (items [i], item) || (item is StandIn.Boxed b && Equals (items [i], b.Value)))
					return i;
			return -1;
		}
	}

	public partial class ArrayAdapter<T> : ArrayAdapter
	{
		public ArrayAdapter (Context context, int textViewResourceId) : base (context, textViewResourceId)
		{
		}

		public ArrayAdapter (Context context, int resource, int textViewResourceId) : base (context, resource, textViewResourceId)
		{
		}

		public ArrayAdapter (Context context, int textViewResourceId, T[] objects) : base (context, textViewResourceId, 0, (IList) objects)
		{
		}

		public ArrayAdapter (Context context, int resource, int textViewResourceId, T[] objects) : base (context, resource, textViewResourceId, (IList) objects)
		{
		}

		public ArrayAdapter (Context context, int textViewResourceId, IList<T> objects) : base (context, textViewResourceId, 0, objects != null ? objects.ToList () : null)
		{
		}

		public ArrayAdapter (Context context, int resource, int textViewResourceId, IList<T> objects) : base (context, resource, textViewResourceId, objects != null ? objects.ToList () : null)
		{
		}

		public new T GetItem (int position)
		{
			return (T) Items [position];
		}

		public void Add (T @object)
		{
			AddItem (@object);
		}

		public void AddAll (ICollection<T> collection)
		{
			base.AddAll (collection.ToList ());
		}

		public void Insert (T @object, int index)
		{
			InsertItem (@object, index);
		}

		public void Remove (T @object)
		{
			RemoveItem (@object);
		}

		public int GetPosition (T item)
		{
			return IndexOfItem (item);
		}
	}

	// The framework's list-item layouts (android.R.layout.*), made in code.
	internal static class FrameworkLayouts
	{
		public static View Create (Context context, int resource)
		{
			switch (resource) {
			case Android.Resource.Layout.SimpleListItem1:
			case Android.Resource.Layout.SimpleSpinnerItem:
			case Android.Resource.Layout.SimpleSpinnerDropDownItem:
			case Android.Resource.Layout.SimpleDropDownItem1Line:
			case Android.Resource.Layout.SimpleListItemChecked:
			case Android.Resource.Layout.SimpleListItemSingleChoice:
			case Android.Resource.Layout.SimpleListItemMultipleChoice:
			case Android.Resource.Layout.SelectDialogItem:
			case Android.Resource.Layout.SelectDialogSingleChoice:
				return Text (context, Android.Resource.Id.Text1, resource == Android.Resource.Layout.SimpleSpinnerItem ? 18 : 16);
			case Android.Resource.Layout.SimpleListItem2:
				var two = new LinearLayout (context) { Orientation = Orientation.Vertical };
				two.SetPadding (48, 24, 48, 24);
				two.AddView (Text (context, Android.Resource.Id.Text1, 16), new LinearLayout.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
				two.AddView (Text (context, Android.Resource.Id.Text2, 14), new LinearLayout.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
				return two;
			// Only the listed framework layouts exist here. Any other resource throws
			// NotFoundException, whereas Android provides every android.R.layout.
			default:
				throw new Android.Content.Res.Resources.NotFoundException ("Framework layout #0x" + resource.ToString ("x") + " is not one the stand-in makes");
			}
		}

		static TextView Text (Context context, int id, int sp)
		{
			var text = new TextView (context) { Id = id };
			text.SetTextSize (Android.Util.ComplexUnitType.Sp, sp);
			text.SetPadding (48, 24, 48, 24);
			text.LayoutParameters = new ViewGroup.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			return text;
		}
	}
}
