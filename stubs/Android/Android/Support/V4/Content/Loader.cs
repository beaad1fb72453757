// Stands in for the Android support library: Android.Support.V4.Content.Loader and CursorLoader (a query of the content resolver).
using Android.Content;
using Android.Database;

namespace Android.Support.V4.Content
{
	public partial class Loader : Java.Lang.Object
	{
		public Loader (Context context)
		{
			Context = context;
		}

		public Context Context { get; private set; }

		public int Id { get; internal set; }

		internal virtual Java.Lang.Object LoadInBackground ()
		{
			return null;
		}
	}

	public partial class CursorLoader : Loader
	{
		readonly Android.Net.Uri uri;
		readonly string [] projection;
		readonly string selection;
		readonly string [] selectionArgs;
		readonly string sortOrder;

		public CursorLoader (Context context, Android.Net.Uri uri, string [] projection, string selection, string [] selectionArgs, string sortOrder) : base (context)
		{
			this.uri = uri;
			this.projection = projection;
			this.selection = selection;
			this.selectionArgs = selectionArgs;
			this.sortOrder = sortOrder;
		}

		internal override Java.Lang.Object LoadInBackground ()
		{
			// Queries once and registers no content observer, so later changes don't reload,
			// unlike the support library's CursorLoader.
			return (Java.Lang.Object) Context.ContentResolver.Query (uri, projection, selection, selectionArgs, sortOrder);
		}
	}
}
