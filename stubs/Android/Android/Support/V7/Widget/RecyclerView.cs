// Stands in for the Android support library: Android.Support.V7.Widget.RecyclerView (every item's view is created
// and bound through the adapter and kept as a child), LinearLayoutManager, CardView and SearchView.
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V7.Widget
{
	public partial class RecyclerView : ViewGroup
	{
		Adapter adapter;
		LayoutManager layoutManager;

		public RecyclerView (Context context) : base (context)
		{
		}

		public RecyclerView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}


		public void SetLayoutManager (LayoutManager layout)
		{
			layoutManager = layout;
			Rebuild ();
		}

		public void SetAdapter (Adapter adapter)
		{
			this.adapter = adapter;
			Rebuild ();
		}

		void Rebuild ()
		{
			RemoveAllViews ();
			if (adapter == null || layoutManager == null)
				return;
			int count = adapter.ItemCount;
			for (int i = 0; i < count; i++) {
				var holder = adapter.OnCreateViewHolder (this, adapter.GetItemViewType (i));
				adapter.OnBindViewHolder (holder, i);
				AddView (holder.ItemView);
			}
		}

		public abstract partial class Adapter : Java.Lang.Object
		{
			public abstract int ItemCount { get; }

			public virtual int GetItemViewType (int position)
			{
				return 0;
			}

			public abstract ViewHolder OnCreateViewHolder (ViewGroup parent, int viewType);

			public abstract void OnBindViewHolder (ViewHolder holder, int position);
		}

		public abstract partial class ViewHolder : Java.Lang.Object
		{
			protected ViewHolder (View itemView)
			{
				ItemView = itemView ?? throw new Java.Lang.IllegalArgumentException ("itemView may not be null");
			}

			public View ItemView { get; private set; }
		}

		public abstract partial class LayoutManager : Java.Lang.Object
		{
		}
	}

	public partial class LinearLayoutManager : RecyclerView.LayoutManager
	{
		/// <summary>
		/// This stub keeps no orientation and positions no children, unlike the real manager.
		/// </summary>
		public LinearLayoutManager (Context context)
		{
		}
	}

	public partial class CardView : FrameLayout
	{
		/// <summary>
		/// A plain frame here, with none of the real card's rounded corners or shadow.
		/// </summary>
		public CardView (Context context) : base (context)
		{
		}

		public CardView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}
	}

	public partial class SearchView : LinearLayout
	{
		/// <summary>
		/// No query field here, unlike the real SearchView.
		/// </summary>
		public SearchView (Context context) : base (context)
		{
		}

		public SearchView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}
	}
}
