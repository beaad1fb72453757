/*
 * Adapts a list of strings to a spinner, styling each row's label with the configurable colours,
 * sp text size and named typeface. The closed spinner shows its row through GetView, where row 0
 * gets HintColor so it reads as a hint. The open list comes from GetDropDownView, where every row
 * uses TextColor. Both look up the typeface through the application object and ignore any failure,
 * keeping the default font.
 */
using Android.Content;
using Android.Widget;
using System.Collections.Generic;
using Android.Views;
using System.Linq;
using Android.Graphics;
using Android.Util;

namespace Core
{
    public class SpinnerAdapter<T> : ArrayAdapter
    {
        List<string> items;
        Context context;
        int resourceId;

        public SpinnerAdapter(List<string> items, Context context, int resourceId) : base(context, resourceId, items)
        {
            // Keeps its own copy, so Count and GetItem ignore later changes to the caller's list.
            this.items = new List<string>();

            foreach (string item in items)
            {
                this.items.Add(item.ToString());
            }

            this.context = context;
            this.resourceId = resourceId;
        }

        public override Java.Lang.Object GetItem(int position)
        {
            // The string becomes a Java object through the binding's implicit conversion; an index
            // outside 0 to Count - 1 throws.
            return items[position];
        }

        public override int Count
        {
            get { return items.Count; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public Color TextColor { get; set; }
        public Color HintColor { get; set; }
        public string FontName { get; set; }
        public string TextSize { get; set; }
        public Color Background { get; set; }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var row = convertView;
            // Inflates only when there is no recycled row; with a null parent, the layout's root
            // layout parameters are not applied.
            if (row == null)
            {
                LayoutInflater inflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);

                row = inflater.Inflate(resourceId, null);
            }

            // This is null for a position past the end, and then the row is returned unstyled.
            string value = items.ElementAtOrDefault(position);

            if (value != null)
            {
                // The row layout must contain a TextView with the id label.
                TextView label = row.FindViewById<TextView>(Resource.Id.label);

                label.Text = value;
                label.SetTextColor(TextColor);
                label.SetBackgroundColor(Background);

                if (!string.IsNullOrEmpty(TextSize))
                {
                    label.SetTextSize(ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(TextSize));
                }

                if (!string.IsNullOrEmpty(FontName))
                {
                    try
                    {
                        var app = (CoreApplication)context.ApplicationContext;

                        Typeface typeFace = app.GetTypeFace(context, FontName);
                        if (typeFace != null)
                        {
                            label.SetTypeface(typeFace, TypefaceStyle.Normal);
                        }
                    }
                    catch
                    {
                    }
                }
            
                // Decided last so it overrides the colour set above; position 0 is the hint row.
                if (position == 0)
                {
                    label.SetTextColor(HintColor);
                }
                else
                {
                    label.SetTextColor(TextColor);
                }
            }

            return row;
        }

        public override View GetDropDownView(int position, View convertView, ViewGroup parent)
        {
            // The base view is cast directly, so the root of resourceId's layout must itself be a
            // TextView.
            TextView label = (TextView)base.GetDropDownView(position, convertView, parent);

            label.SetTextColor(TextColor);
            label.SetBackgroundColor(Background);

            if (!string.IsNullOrEmpty(TextSize))
            {
                label.SetTextSize(ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(TextSize));
            }
            
            // Any exception from the lookup is swallowed, leaving the default font.
            try
            {
                var app = (CoreApplication)context.ApplicationContext;

                Typeface typeFace = app.GetTypeFace(context, FontName);
                if (typeFace != null)
                {
                    label.SetTypeface(typeFace, TypefaceStyle.Normal);
                }
            }
            catch
            {
            }

            label.SetTextColor(TextColor);

            return label;
        }

        protected override void Dispose(bool disposing)
        {
            // Drops the context reference before the base disposes the Java peer.
            context = null;
            base.Dispose(disposing);
        }
    }
}
