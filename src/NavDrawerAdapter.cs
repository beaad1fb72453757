/*
 * Shows a string array in a list, each row built from the platform two-line list item layout with
 * the string as the first line.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Core 
{
    public class NavDrawerAdapter : BaseAdapter<string>
    {
        string[] items;
        Activity context;
        public NavDrawerAdapter(Activity context, string[] items)
        {
            this.context = context;
            this.items = items;
        }

        public override long GetItemId(int position)
        {
            // The row ID is simply the position, so IDs are 0 to Count - 1.
            return position;
        }
        public override string this[int position]
        {
            get { return items[position]; }
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return items[position];
        }

        public override int Count
        {
            get
            {
                return items.Length;
            }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = convertView;
            if (view == null)
            {
                // A view is inflated only when no recycled row is offered; recycled rows have both
                // texts overwritten below.
                view = context.LayoutInflater.Inflate(Android.Resource.Layout.SimpleListItem2, null);
            }
            view.FindViewById<TextView>(Android.Resource.Id.Text1).Text = items[position];
            // The second line is always the fixed text "subtitle", whatever the item.
            view.FindViewById<TextView>(Android.Resource.Id.Text2).Text = "subtitle";
            return view;
        }
    }
}
