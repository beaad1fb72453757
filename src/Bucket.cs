/*
 * Keeps a named, ID-keyed list of node trees as a basket and adds orderable items to it from the
 * browser screen. Nodes get fresh GUIDs as they enter a bucket, and their old IDs are kept in
 * OriginalID. TotalValue sums every Price tag in the stored trees. AddOrderableToBasket reads the
 * target bucket from the item's tags and makes one copy per selected unit. Each copy carries the
 * option groups the user ticked. It finds or creates the bucket in app.Buckets, then gives
 * feedback and navigates. PopulateBucket fills a bucket in the same shared list directly from a
 * node list.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Newtonsoft.Json;
using Android.Views;
using Android.Widget;
using System;
using Android.OS;
using ZXing.Mobile;

namespace Core
{
    
    public class Bucket : IBucket
    {
        /// <summary>
        /// Items starts as an empty list, so Count returns 0, TotalValue returns 0 and ToXml emits
        /// an empty Children block before anything is added.
        /// </summary>
        public Bucket(string Name, string ID)
        {
            this.Name = Name;
            this.ID = ID;

            this.Items = new List<INode>();
        }

        public string Name
        {
            get;
            set;
        }

        public string ID
        {
            get;
            set;
        }

        public List<INode> Items
        {
            get;
            set;
        }

        public string ToXml()
        {
            // Each stored node serialises itself, and the results become the children of one
            // wrapper element.
            var xitems = from i in this.Items select i.ToXml();

            // The Type attribute uses Node's type name, so a bucket serialises in the same shape
            // as an ordinary node, with its items as children. ID and Name are inserted into the
            // string as they are.
            var res = "<Node ID=\"{0}\" Type=\"" + typeof(Node).Name + "\">\n<Name>{1}</Name><Children>\n{2}\n</Children>\n</Node>";
            return string.Format(res, this.ID, this.Name, string.Join("\n", xitems));
        }

        #region List<T> impl

        /// <summary>
        /// Works depth-first over the tree. The node's current ID moves to OriginalID and a new
        /// GUID replaces it. Each child then gets its ParentID pointed at that new GUID before
        /// being re-IDed itself, so parent links stay consistent within the tree.
        /// </summary>
        private void ReassignNodeIDs(ref INode node)
        {

            node.OriginalID = node.ID;
            node.ID = System.Guid.NewGuid().ToString();

            if (node.Children != null)
            {

                // The new ID is captured before recursing, so every child links to its parent's
                // new GUID rather than to the old one.
                var strNodeID = node.ID;

                node.Children.ForEach(n =>
                {
                    n.ParentID = strNodeID;
                    ReassignNodeIDs(ref n);
                });
            }
        }

        /// <summary>
        /// The caller's node object is changed in place. Adding the same object twice re-IDs it
        /// again, so OriginalID then holds the GUID from the first add.
        /// </summary>
        public void AddItem(INode item)
        {

            ReassignNodeIDs(ref item);

            this.Items.Add(item);
        }

        /// <summary>
        /// Matches only top-level items against their reassigned GUIDs, not their OriginalID.
        /// Nested children are not searched, and an ID with no match removes nothing.
        /// </summary>
        public void removeItem(string ID)
        {
            this.Items.RemoveAll(n => n.ID == ID);
        }

        /// <summary>
        /// Adds the node's own price to the totals of all its descendants. Example: a parent with
        /// Price "2.50" and two children, one with Price "1.00" and one with no price, gives 3.5.
        /// </summary>
        public float TotalValue(INode node)
        {
            float fltTotal = 0.0f;
            if (!String.IsNullOrWhiteSpace(node["Price"]))
            {
                // The invariant culture makes "2.50" parse as 2.5 whatever the device locale is. A
                // non-numeric price makes float.Parse throw a FormatException.
                var fltPrice = float.Parse(node["Price"], System.Globalization.CultureInfo.InvariantCulture);
                fltTotal = fltTotal + fltPrice;
            }
            if (node.Children != null)
            {
                node.Children.ForEach(n =>
                    {
                        fltTotal = fltTotal + TotalValue(n);
                    });
            }
            return fltTotal;
        }
        /// <summary>
        /// Sums the recursive totals of all top-level items. An empty bucket gives 0.
        /// </summary>
        public float TotalValue()
        {
            float fltTotal = 0.0f;

            this.Items.ForEach(n =>
                {
                    fltTotal = fltTotal + TotalValue(n);
                });

            return fltTotal;
        }

        public int Count()
        {
            return this.Items.Count;
        }

        #endregion

        #region Orderable Management

        internal static void AddOrderableToBasket(Node.Orderable parentNode, CoreListFragment ParentFragment, CoreApplication app, ABS_Browser_Activity activity, int quantitySelected)
        {

            // These stay empty when no matching tag exists. An empty bucket ID then finds or
            // creates a bucket whose ID is the empty string.
            var itemBucketID = string.Empty;
            var itemBucketName = string.Empty;
            var acceptedType = string.Empty;

            // Keys are matched with Contains, so any tag key that includes the text counts. When
            // several keys match, the last one in tag order wins.
            foreach (var t in parentNode.GetAllTags())
            {
                if (t.Key.Contains("Bucket.ID"))
                {
                    itemBucketID = t.Value;
                }
                if (t.Key.Contains("Bucket.Name"))
                {
                    itemBucketName = t.Value;
                }
                if (t.Key.Contains("Bucket.Accepted"))
                {
                    acceptedType = t.Value;
                }
            }

            // Verify that the ItemType is what we expect
            if (parentNode.Type.StartsWith(acceptedType))
            {

                // Only reached when the node type starts with the accepted type. With no
                // Bucket.Accepted tag, acceptedType is empty, which every type starts with. Each
                // unit gets its own copy and its own option copies, so the loop for a quantity of
                // 3 adds three separate trees.
                for (var i = 0; i < quantitySelected; i++)
                {

                    // Create a copy of the node
                    Node clone = (Node)parentNode.JSONCopy();

                    // Add required options as children
                    var listOptionClonedNodes = new List<INode>();

                    // Add Chk support first, the best "Legacy" gets priority
                    List<ViewGroup> listLayoutBrowserOrderableOption = new List<ViewGroup>();
                    CoreListFragment fragment = ParentFragment;
                    // When the options fragment is absent, the clone keeps whatever children the
                    // copied parentNode already had.
                    Android.Support.V4.App.Fragment orderableOptionsFragment = fragment.ChildFragmentManager.FindFragmentByTag("Browser_OrderableOption_Fragment");
                    if (orderableOptionsFragment != null)
                    {
                        // Option group layouts are looked for among the siblings of the options
                        // fragment's view, under its parent, and matched by resource ID.
                        var view = (orderableOptionsFragment.View.Parent) as View;
                        var viewGroup = (ViewGroup)view;

                        for (int y = 0; y < viewGroup.ChildCount; y++)
                        {
                            var child = (ViewGroup)viewGroup.GetChildAt(y);
                            if (child.Id == Resource.Id.layoutBrowserOrderableOption)
                            {
                                listLayoutBrowserOrderableOption.Add(child);
                            }
                        }

                        // Process each layout optiongroup

                        listLayoutBrowserOrderableOption.ForEach(
                            (ViewGroup layoutBrowserOrderableOption) =>
                            {
                                // Get Tag contents
                                var tag = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionGroupTag>)layoutBrowserOrderableOption.Tag).Value;
                                // A fresh copy of the group node is taken for each layout and
                                // unit, so the bucket entries never share group objects.
                                Node clonedNodeOptionGroup = (Node)tag.node.JSONCopy();
                                var listClonedNodeOptions = new List<INode>();

                                // Get each item
                                for (int c = 0; c < layoutBrowserOrderableOption.ChildCount; c++)
                                {
                                    var childItem = (ViewGroup)layoutBrowserOrderableOption.GetChildAt(c);
                                    // Only spinner rows carry a checkbox. Other children of the
                                    // group layout are skipped.
                                    if (childItem.Id == Resource.Id.layoutBrowserListViewSpinner)
                                    {

                                        try
                                        {
                                            // Get Elements
                                            var layoutBrowserListViewSpinner = childItem.FindViewById(Resource.Id.layoutBrowserListViewSpinnerElement) as LinearLayout;
                                            RelativeLayout layoutForContainingText = (RelativeLayout)((ViewGroup)layoutBrowserListViewSpinner).GetChildAt(0);
                                            var label = (TextView)((ViewGroup)layoutForContainingText).GetChildAt(0);
                                            var checkbox = (CheckBox)((ViewGroup)layoutForContainingText).GetChildAt(1);

                                            Utilities.ConsoleLog(label.Text + " - " + checkbox.Checked);

                                            // Isolate checked options
                                            if (checkbox.Checked)
                                            {
                                                OrderableOptions.ChkOptionItemTag tagItem = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)checkbox.Tag).Value;
                                                // The checked option's node is reached through the
                                                // wrapper stored in the checkbox tag, and a copy is
                                                // added under the group.
                                                listClonedNodeOptions.Add((INode)((Node.Orderable)tagItem.node).JSONCopy());
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // We want to anticipate possible NullPointerExceptions in the event of a option node having required ViewHolder
                                            // elements that aren't there since it's not always a Variable List
                                        }

                                    }
                                }
                                // Groups with no ticked option are left out entirely. The clone's
                                // children are then replaced by only the groups that had a
                                // selection.
                                if (listClonedNodeOptions.Count > 0)
                                {
                                    clonedNodeOptionGroup.Children = listClonedNodeOptions;
                                    listOptionClonedNodes.Add(clonedNodeOptionGroup);
                                }
                            }
                        );

                        // Apply to the clone
                        clone.Children = listOptionClonedNodes;
                    }

                    // Get bucket contents
                    IBucket itemBucket = app.Buckets.FirstOrDefault(b => b.ID == itemBucketID);
                    // The bucket name from the tags is used only when a new bucket is created. An
                    // existing bucket keeps its own name.
                    if (itemBucket == null)
                    {
                        itemBucket = new Bucket(itemBucketName, itemBucketID);
                        app.Buckets.Add(itemBucket);
                    }
                    // AddItem gives the clone and all its option children fresh GUIDs.
                    itemBucket.AddItem(clone);
                }

                // Notify User
                var strToastContent = quantitySelected > 1 ? app.Localisation.GetStringWithKey("YourItemsHaveBeenAddedToYourBasket") : app.Localisation.GetStringWithKey("YourItemHasBeenAddedToYourBasket");
                // The toast appears once after the loop, using the plural text when more than one
                // unit was added.
                Android.Widget.Toast.MakeText(activity, strToastContent, ToastLength.Long).Show();

                // If we're immediately rendering to buckets then go to the last screen
                if (app.AddToBasketNavigateBack)
                {
                    // Closing the activity returns to the previous screen instead of refreshing
                    // this one.
                    activity.Finish();
                }
                else if (!app.HideBuiltInBucketBar)
                {
                    // The bar is shown before it is refreshed, so the new count appears in a
                    // visible bar.
                    ParentFragment.ShowBucketBar();
                    ParentFragment.RefreshBucketBar();
                }
                else
                {
                    // If the bucket bar is hidden then simply refresh with the newly cleared ObserverData
                    activity.RunOnUiThread(() =>
                    {
                        // Refreshing is posted to the UI thread because it touches views.
                        ParentFragment.UpdateViewData();
                    });
                }

                // Vibrate
                if (app.AddToBasketVibrate) {
                    // Vibrates for 100 milliseconds.
                    var v = (Vibrator)activity.GetSystemService(Context.VibratorService);
                    v.Vibrate(100);
                }
            }
        }
        internal static void IncrementOrderableToAdd(Node.Orderable parentNode, CoreListFragment ParentFragment, CoreApplication app, ABS_Browser_Activity activity)
        {

            // The pending quantity lives on the activity, so every fragment hosted by it sees the
            // same count. The refresh redraws it.
            activity.orderableToAddCount = activity.orderableToAddCount + 1;

            ParentFragment.UpdateViewData();

        }
        internal static void DecrementOrderableToAdd(Node.Orderable parentNode, CoreListFragment ParentFragment, CoreApplication app, ABS_Browser_Activity activity)
        {

            // The count never drops below 1. At 1, the call changes nothing and skips the refresh.
            if (activity.orderableToAddCount > 1)
            {

                activity.orderableToAddCount = activity.orderableToAddCount - 1;

                ParentFragment.UpdateViewData();
            }
        }
        /// <summary>
        /// A missing bucket is created with the fixed name "populated". Every node is re-IDed as it
        /// is added. An exception at any step ends the method quietly, and nodes already added stay
        /// in the bucket.
        /// </summary>
        internal static void PopulateBucket(CoreApplication app, string bucketID, List<INode> listNodes)
        {
            try {
                IBucket bucketFound = app.Buckets.FirstOrDefault(b => b.ID == bucketID);
                if (bucketFound == null)
                {
                    bucketFound = new Bucket("populated", bucketID);
                    app.Buckets.Add(bucketFound);
                }

                listNodes.ForEach(n =>
                    {
                        bucketFound.AddItem(n);
                    }
                 );
            }
            catch
            {
            }
        }

        #endregion
    }
}
