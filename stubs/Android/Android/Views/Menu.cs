// Stands in for Mono.Android: Android.Views.IMenu, IMenuItem, IContextMenu and ShowAsAction (an options menu kept as a list of items).
using System;
using System.Collections.Generic;
using Android.Graphics.Drawables;
using Android.Runtime;
using ICharSequence = Java.Lang.ICharSequence;

namespace Android.Views
{
	[Flags]
	public enum ShowAsAction
	{
		Never = 0,
		IfRoom = 1,
		Always = 2,
		WithText = 4,
		CollapseActionView = 8,
	}

	public partial interface IMenu : IJavaObject
	{
		IMenuItem Add (int groupId, int itemId, int order, string title);
		IMenuItem FindItem (int id);
		/// <summary>
		/// An index outside the list throws ArgumentOutOfRangeException from List here, where
		/// Android throws IndexOutOfBoundsException.
		/// </summary>
		IMenuItem GetItem (int index);
		int Size ();
	}

	public partial interface IMenuItem : IJavaObject
	{
		int ItemId { get; }
		ICharSequence TitleFormatted { get; }
		bool IsVisible { get; }
		Drawable Icon { get; }
		View ActionView { get; }
		IMenuItem SetIcon (int iconRes);
		IMenuItem SetIcon (Drawable icon);
		IMenuItem SetVisible (bool visible);
		IMenuItem SetActionView (int resId);
		IMenuItem SetActionView (View view);
		void SetShowAsAction (ShowAsAction actionEnum);
	}

	public partial interface IContextMenu : IMenu
	{
	}

	public partial interface IContextMenuContextMenuInfo : IJavaObject
	{
	}

	// The menu the host builds for an activity's options (action bar items and overflow).
	internal sealed class OptionsMenu : Java.Lang.Object, IContextMenu
	{
		readonly List<OptionsMenuItem> items = new List<OptionsMenuItem> ();

		internal OptionsMenu (Android.Content.Context context)
		{
			Context = context;
		}

		internal Android.Content.Context Context { get; private set; }

		internal IReadOnlyList<OptionsMenuItem> Items {
			get { return items; }
		}

		public IMenuItem Add (int groupId, int itemId, int order, string title)
		{
			var item = new OptionsMenuItem (this, groupId, itemId, order, title);
			int i = items.Count;
			while (i > 0 && items [i - 1].Order > order)
				i--;
			items.Insert (i, item);
			return item;
		}

		public IMenuItem FindItem (int id)
		{
			foreach (var item in items)
				if (item.ItemId == id)
					return item;
			return null;
		}

		public IMenuItem GetItem (int index)
		{
			return items [index];
		}

		public int Size ()
		{
			return items.Count;
		}

	}

	internal sealed class OptionsMenuItem : Java.Lang.Object, IMenuItem
	{
		readonly OptionsMenu menu;
		string title;

		internal OptionsMenuItem (OptionsMenu menu, int groupId, int itemId, int order, string title)
		{
			this.menu = menu;
			GroupId = groupId;
			ItemId = itemId;
			Order = order;
			this.title = title;
			IsVisible = true;
		}

		public int ItemId { get; private set; }
		public int GroupId { get; private set; }
		public int Order { get; private set; }
		public bool IsVisible { get; private set; }
		public Drawable Icon { get; private set; }
		public int IconResource { get; private set; }
		public View ActionView { get; private set; }
		public ShowAsAction ShowAsAction { get; private set; }

		public string Title {
			get { return title; }
		}

		public ICharSequence TitleFormatted {
			get { return title != null ? new Java.Lang.String (title) : null; }
		}

		public IMenuItem SetIcon (int iconRes)
		{
			IconResource = iconRes;
			Icon = iconRes != 0 ? menu.Context.Resources.GetDrawable (iconRes) : null;
			return this;
		}

		public IMenuItem SetIcon (Drawable icon)
		{
			IconResource = 0;
			Icon = icon;
			return this;
		}

		public IMenuItem SetVisible (bool visible)
		{
			IsVisible = visible;
			return this;
		}

		public IMenuItem SetActionView (int resId)
		{
			ActionView = LayoutInflater.From (menu.Context).Inflate (resId, null);
			return this;
		}

		public IMenuItem SetActionView (View view)
		{
			ActionView = view;
			return this;
		}

		/// <summary>
		/// Any mix of flags is stored as given; Android throws IllegalArgumentException when
		/// Always, IfRoom and Never are combined.
		/// </summary>
		public void SetShowAsAction (ShowAsAction actionEnum)
		{
			ShowAsAction = actionEnum;
		}

		public override string ToString ()
		{
			return title;
		}
	}
}
