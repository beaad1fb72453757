// Stands in for the Android support library: Android.Support.V4.View.ViewPager and PagerAdapter (pages around the
// current one are instantiated through the adapter; the current page is the one on screen).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using ICharSequence = Java.Lang.ICharSequence;

namespace Android.Support.V4.View
{
	public abstract partial class PagerAdapter : Java.Lang.Object
	{
		public const int PositionUnchanged = -1;
		public const int PositionNone = -2;

		internal event Action Changed;

		public abstract int Count { get; }

		public abstract bool IsViewFromObject (Android.Views.View view, Java.Lang.Object @object);

		public virtual void StartUpdate (ViewGroup container)
		{
		}

		public virtual Java.Lang.Object InstantiateItem (ViewGroup container, int position)
		{
			throw new Java.Lang.UnsupportedOperationException ("Required method instantiateItem was not overridden");
		}

		public virtual void DestroyItem (ViewGroup container, int position, Java.Lang.Object @object)
		{
			throw new Java.Lang.UnsupportedOperationException ("Required method destroyItem was not overridden");
		}

		public virtual void SetPrimaryItem (ViewGroup container, int position, Java.Lang.Object @object)
		{
		}

		public virtual void FinishUpdate (ViewGroup container)
		{
		}

		public virtual int GetItemPosition (Java.Lang.Object @object)
		{
			return PositionUnchanged;
		}

		public virtual ICharSequence GetPageTitleFormatted (int position)
		{
			return null;
		}

		public virtual void NotifyDataSetChanged ()
		{
			Changed?.Invoke ();
		}
	}

	public partial class ViewPager : ViewGroup
	{
		readonly SortedDictionary<int, Java.Lang.Object> items = new SortedDictionary<int, Java.Lang.Object> ();
		readonly List<IOnPageChangeListener> pageChangeListeners = new List<IOnPageChangeListener> ();
		PagerAdapter adapter;
		int currentItem;
		int offscreenPageLimit = 1;
		bool populateScheduled;
		bool populated;

		public ViewPager (Context context) : base (context)
		{
		}

		public ViewPager (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public PagerAdapter Adapter {
			get { return adapter; }
			set {
				if (adapter != null) {
					adapter.Changed -= DataSetChanged;
					adapter.StartUpdate (this);
					foreach (var entry in items)
						adapter.DestroyItem (this, entry.Key, entry.Value);
					adapter.FinishUpdate (this);
					items.Clear ();
				}
				adapter = value;
				currentItem = 0;
				populated = false;
				if (adapter != null) {
					adapter.Changed += DataSetChanged;
					SchedulePopulate ();
				}
			}
		}

		public int OffscreenPageLimit {
			get { return offscreenPageLimit; }
			set {
				int limit = Math.Max (1, value);
				if (limit == offscreenPageLimit)
					return;
				offscreenPageLimit = limit;
				SchedulePopulate ();
			}
		}

		/// <summary>
		/// smoothScroll is ignored: the page changes at once, and this method makes no
		/// OnPageScrolled or OnPageScrollStateChanged calls, unlike the support library, which
		/// scrolls.
		/// </summary>
		public void SetCurrentItem (int item, bool smoothScroll)
		{
			if (adapter == null || adapter.Count <= 0)
				return;
			item = Math.Max (0, Math.Min (item, adapter.Count - 1));
			if (item == currentItem && items.Count != 0)
				return;
			bool changed = item != currentItem;
			currentItem = item;
			if (populated)
				Populate ();
			else
				SchedulePopulate ();
			if (changed)
				foreach (var l in pageChangeListeners.ToArray ())
					l.OnPageSelected (item);
		}

		public void AddOnPageChangeListener (IOnPageChangeListener listener)
		{
			pageChangeListeners.Add (listener);
		}

		void SchedulePopulate ()
		{
			if (populateScheduled)
				return;
			populateScheduled = true;
			// Pages are first instantiated from a post on the main looper, not while measuring or
			// laying out as in the support library.
			Android.OS.Looper.MainLooper.Post (() => {
				populateScheduled = false;
				Populate ();
			});
		}

		void DataSetChanged ()
		{
			if (adapter == null)
				return;
			bool needPopulate = false;
			foreach (var entry in new List<KeyValuePair<int, Java.Lang.Object>> (items)) {
				int newPos = adapter.GetItemPosition (entry.Value);
				if (newPos == PagerAdapter.PositionUnchanged)
					continue;
				items.Remove (entry.Key);
				needPopulate = true;
				if (newPos == PagerAdapter.PositionNone) {
					adapter.StartUpdate (this);
					adapter.DestroyItem (this, entry.Key, entry.Value);
					adapter.FinishUpdate (this);
				} else {
					items [newPos] = entry.Value;
				}
			}
			int count = adapter.Count;
			if (currentItem >= count)
				currentItem = Math.Max (0, count - 1);
			if (needPopulate || items.Count < Math.Min (count, 2 * offscreenPageLimit + 1))
				Populate ();
		}

		void Populate ()
		{
			if (adapter == null)
				return;
			populated = true;
			int count = adapter.Count;
			int first = Math.Max (0, currentItem - offscreenPageLimit);
			int last = Math.Min (count - 1, currentItem + offscreenPageLimit);
			adapter.StartUpdate (this);
			foreach (var entry in new List<KeyValuePair<int, Java.Lang.Object>> (items)) {
				if (entry.Key < first || entry.Key > last) {
					items.Remove (entry.Key);
					adapter.DestroyItem (this, entry.Key, entry.Value);
				}
			}
			for (int i = first; i <= last; i++)
				if (!items.ContainsKey (i))
					items [i] = adapter.InstantiateItem (this, i);
			Java.Lang.Object current;
			if (items.TryGetValue (currentItem, out current))
				adapter.SetPrimaryItem (this, currentItem, current);
			adapter.FinishUpdate (this);
		}

		// False for a page that is instantiated but scrolled off screen.
		internal bool IsOnScreen (Android.Views.View child)
		{
			Java.Lang.Object current;
			if (adapter == null || !items.TryGetValue (currentItem, out current))
				return false;
			return adapter.IsViewFromObject (child, current);
		}

		public interface IOnPageChangeListener : IJavaObject
		{
			void OnPageScrollStateChanged (int state);
			void OnPageScrolled (int position, float positionOffset, int positionOffsetPixels);
			void OnPageSelected (int position);
		}
	}
}
