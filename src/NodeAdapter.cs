/*
 * Displays a sequence of INode items in an Android list, with each item shown as either a two-line
 * row or a one-line header. The constructor sorts every item once by its Type and records the
 * result by position in listTypeTracker. GetItemViewType reads that record, so the ListView only
 * hands GetView recycled views of the same kind. GetView then inflates the matching built-in
 * layout and fills in its text fields.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.OS;

namespace Core  {
    public class NodeAdapter : BaseAdapter<INode> {

        IEnumerable<INode> items;
        Activity context;
        private const string TAG = "NodeAdapter";

        public NodeAdapter (Activity context, IEnumerable<INode> items) {
            this.context = context;
            this.items = items;
            foreach(Node _node in items) {
                AddTypeToTypeTracker(_node);
            }

        }

        /// <summary>
        /// Appends one entry per call, so calling it in item order keeps entries aligned with
        /// positions. Type "Node" maps to ROW, and any other value maps to HEADER.
        /// </summary>
        public void AddTypeToTypeTracker(Node _node) {
            if (_node.Type == "Node") {
                listTypeTracker.Add(ROW);
            }
            else {
                listTypeTracker.Add(HEADER);
            }
            
        }

        public  override int GetItemViewType(int position)
        {
            int type = listTypeTracker[position];
            return type;
        }

        /// <summary>
        /// Android needs every value returned by GetItemViewType to be below this count. Here those
        /// values are 0 and 1, so the count is 2.
        /// </summary>
        public override int ViewTypeCount {
            get { return TYPE_MAX_COUNT; }
        }

        public override long GetItemId(int position) {
            return (long)position;
        }

        public override INode this [int position] {
            get { return items.ElementAt (position); }
        }
        public override int Count {
            get { return items.Count (); }
        }
        public override View GetView(int position, View convertView, ViewGroup parent) {
            int type = GetItemViewType(position);

            Utilities.ConsoleLog(type);
            INode item = items.ElementAt (position);
            // A view is inflated only when no recycled view is available. The layout chosen must
            // match the type, because reuse relies on it.
            if (convertView == null) {
                if(type==ROW){
                    // SimpleListItem2 provides both Text1 and Text2. SimpleListItem1 provides only
                    // Text1.
                    convertView = this.context.LayoutInflater.Inflate(Android.Resource.Layout.SimpleListItem2, null);
                }
                else{
                    convertView = this.context.LayoutInflater.Inflate(Android.Resource.Layout.SimpleListItem1, null);
                }              
            }
            if (convertView != null) {
                if (type == ROW) {
                    TextView name = convertView.FindViewById(Android.Resource.Id.Text1) as TextView;
                    TextView sub = convertView.FindViewById(Android.Resource.Id.Text2) as TextView;

                    name.SetText(item.Name, TextView.BufferType.Normal);
                    sub.SetText(item.Subtitle, TextView.BufferType.Normal);
                }
                else {
                    TextView header = convertView.FindViewById(Android.Resource.Id.Text1) as TextView;
                    header.SetText(item.Name, TextView.BufferType.Normal);
                }
            }
            return convertView;
        }

        /// <summary>
        /// These values are used as view-type numbers, so they must stay between 0 and
        /// TYPE_MAX_COUNT minus 1.
        /// </summary>
        const int ROW = 0;
        const int HEADER = 1;
        const int TYPE_MAX_COUNT = 2;

        private List<int> listTypeTracker = new List<int>();
    }

    

    
}
