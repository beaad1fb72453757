using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Object = Java.Lang.Object;
using Toolbar = Android.Support.V7.Widget.Toolbar;
using Android.Support.V4.Widget;
using Android.Views.Animations;
using Android.Support.Design.Widget;



namespace Core
{
    public class Browser_Image_Fragment : Browser_Base_Fragment
    {
        public CoreApplication app;
        public Node.Media.Image nodeImage;

        public ImageView imgView;
        /// <summary>
        /// When this is empty, a click goes straight to Submit and no dialog is shown.
        /// </summary>
        private string strConfirmationMessage = string.Empty;
        /// <summary>
        /// Width passed in by whoever creates the fragment (0 by default); it is handed on to
        /// SetContainerStyles.
        /// </summary>
        private float parentWidthPx;
        /// <summary>
        /// Inner width returned by SetContainerStyles; SetUpView uses it as the ImageView width and
        /// derives the height from it.
        /// </summary>
        public int innerWidthPx;
        /// <summary>
        /// True only when the node has a collapse set ID and its collapse type is "parent" or
        /// "hybrid"; it matters only when the image has no link.
        /// </summary>
        bool isCollapseTrigger = false;

        /// <summary>
        /// Kept so that SetUpView can re-inflate the layout against the same parent when asked to.
        /// </summary>
        public ViewGroup fragContainer;
        private LinearLayout layoutWidth;

        AlertDialog.Builder dialog;

        /// <summary>
        /// Built once in OnCreateView and read again by SetUpView for the row height, so SetUpView
        /// needs OnCreateView to have run first.
        /// </summary>
        BrowserViewHelper.CellStyle cellStyles;

        public Browser_Image_Fragment()
        {

        }

        /// <summary>
        /// State goes straight into fields rather than an arguments bundle, so only
        /// RestoreStateFromBundle can bring it back after the fragment is recreated.
        /// </summary>
        public static Browser_Image_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0)
        {
            return new Browser_Image_Fragment()
            {
                node = _node,
                tagName = _tagName,
                parentWidthPx = _parentWidthPx
            };
        }

        /// <summary>
        /// The host must be an ABS_Browser_Activity; any other activity type makes this cast throw.
        /// </summary>
        public override void OnAttach(Activity _activity)
        {
            base.OnAttach(_activity);
            activity = (ABS_Browser_Activity)_activity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
        {
            app = (CoreApplication)activity.Application;

            // Inflated with attachToRoot false because the view is returned, and the container
            // adds it itself.
            fragmentView = inflater.Inflate(Resource.Layout.BrowserImageFragment, container, false);

            // Runs before the null check on node, and that check decides whether any setup happens
            // at all.
            RestoreStateFromBundle(bundle, app);

            if (node != null)
            {
                // A node that is not an image still gets the inflated layout back, but with no
                // styles, image or click handling.
                if (node is Node.Media.Image)
                {
                    // Only the exact tag value "1" triggers evaluation; the evaluated node
                    // replaces the field, and the flag lets OnResume evaluate it again later.
                    if (node.Tags != null && node.Tags.ContainsKey("Node.HasJavascript") && node.Tags["Node.HasJavascript"] == "1")
                    {
                        node = Utilities.EvaluateNodeJavascript(app, node, null, 0);
                        hasEvaluatedJavascript = true;
                    }

                    if(node.HasTags())
                    {
                        if(node.HasTag("Style.Cell.Collapse.SetID") && node.HasTag("Style.Cell.Collapse.Type") && (node.GetTag("Style.Cell.Collapse.Type") == "parent" || node.GetTag("Style.Cell.Collapse.Type") == "hybrid"))
                        {
                            isCollapseTrigger = true;
                        }
                    }

                    layoutWidth = fragmentView.FindViewById<LinearLayout>(Resource.Id.layoutWidth);

                    nodeImage = node as Node.Media.Image;
                    fragContainer = container;

                    cellStyles = new BrowserViewHelper.CellStyle(node);

                    // Must come before SetUpView, because SetUpView computes the image width and
                    // height from innerWidthPx.
                    innerWidthPx = BrowserViewHelper.SetContainerStyles(activity, cellStyles, fragmentView, node.ID, parentWidthPx);

                    SetUpView();

                    if (node.HasTag("ConfirmationMessage"))
                    {
                        strConfirmationMessage = node.GetTag("ConfirmationMessage");
                    }

                    // At most one handler is attached, and a link wins over collapse. OnDestroy
                    // checks the same condition to detach the handler.
                    if (!string.IsNullOrEmpty(nodeImage.LinkUri))
                    {
                        imgView.Click += imgView_Navigate;
                    }
                    else if (isCollapseTrigger)
                    {
                        imgView.Click += imgView_Collapse;
                    }

                    CheckPinning();

                    // This replaces the dictionary tag that SetUpView just set, so after creation
                    // the view carries a FragmentViewTag.
                    FragmentViewTag tag = new FragmentViewTag(node, tagName);

                    fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);
                }
            }

            return fragmentView;
        }

        /// <summary>
        /// Clicks on a linked image end here. When a confirmation message is set, Submit waits for
        /// the positive button; otherwise it runs at once.
        /// </summary>
        void imgView_Navigate(object sender, EventArgs e)
        {
            //provide scoped confirmation dialog if node attribute has been set
            if (!string.IsNullOrEmpty(strConfirmationMessage))
            {
                dialog = new AlertDialog.Builder(Activity);
                dialog.SetTitle(app.Localisation.GetStringWithKey("AreYouSure"));
                dialog.SetMessage(strConfirmationMessage);
                dialog.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), (btnConfirm, de) =>
                {
                    Submit();
                });
                dialog.SetNegativeButton(app.Localisation.GetStringWithKey("Cancel"), (btn, de) =>
                {
                    ((Dialog)btn).Dismiss();
                });
                dialog.Show();
            }
            else
            {
                Submit();
            }
        }

        //button behaviour
        private void Submit()
        {
            if (!string.IsNullOrEmpty(nodeImage.LinkUri) && nodeImage.LinkUri.StartsWith("internal://"))
            {
                switch (nodeImage.LinkUri)
                {
                    case "internal://bucketaction/add":
                        {
                            //if bucket submission has been disabled by the app, do nothing
                            if (string.IsNullOrEmpty(app.DisableBucketSubmission))
                            {
                                // The orderable is looked up by the image node's parent ID, so the
                                // image must sit directly under the orderable item.
                                var orderableToAdd = app.NodeStore.NodeWithID(node.ParentID);
                                if (orderableToAdd is Node.Orderable)
                                {
                                    CoreListFragment coreList;
                                    // A parent that is not a CoreListFragment throws on the cast,
                                    // and the grandparent is tried instead. A null parent casts to
                                    // null without throwing, and the null check below then skips
                                    // the add.
                                    try
                                    {
                                        coreList = (CoreListFragment)ParentFragment;
                                    }
                                    catch
                                    {
                                        coreList = (CoreListFragment)ParentFragment.ParentFragment;
                                    }
                                    if (coreList != null)
                                    {
                                        // A MaximumBucketItems of 0 means no limit. Example: with
                                        // max 10 and 7 items in the bucket, a pending count of 3
                                        // gives 10 <= 10 and is added, while 4 gives 11 and shows
                                        // the snackbar.
                                        if (app.MaximumBucketItems != 0)
                                        {
                                            // The bucket is chosen by the "Bucket.ID" tag on the
                                            // activity's root node.
                                            var bucket = app.Buckets.FirstOrDefault(b => b.ID == activity.nodeRoot.Tags["Bucket.ID"]);
                                            var bucketCount = bucket.Count();

                                            if ((bucketCount + activity.orderableToAddCount) <= app.MaximumBucketItems)
                                            {
                                                Bucket.AddOrderableToBasket((Node.Orderable)orderableToAdd, coreList, app, activity, activity.orderableToAddCount);
                                            }
                                            else
                                            {
                                                // The snackbar stays up until its OK action is
                                                // tapped; the action itself does nothing beyond
                                                // closing it.
                                                Snackbar
                                                    .Make(fragmentView, string.Format(app.Localisation.GetStringWithKey("MaxBucketItems"),
                                                    app.MaximumBucketItems), Snackbar.LengthIndefinite)
                                                    .SetAction(app.Localisation.GetStringWithKey("OK"), (view) =>
                                                    {
                                                    }).Show();
                                            }
                                        }
                                        else
                                        {
                                            Bucket.AddOrderableToBasket((Node.Orderable)orderableToAdd, coreList, app, activity, activity.orderableToAddCount);
                                        }
                                    }
                                    // Returns once the orderable is found, even when no list
                                    // fragment was available to add to.
                                    return;
                                }
                            }
                            else
                            {
                                return;
                            }
                            break;
                        }
                    case "internal://bucketaction/count/increment":
                        {
                            var orderableToAdd = app.NodeStore.NodeWithID(node.ParentID);
                            if (orderableToAdd is Node.Orderable)
                            {
                                CoreListFragment coreList;
                                try
                                {
                                    coreList = (CoreListFragment)ParentFragment;
                                }
                                catch
                                {
                                    coreList = (CoreListFragment)ParentFragment.ParentFragment;
                                }
                                if (coreList != null)
                                {
                                    if (app.MaximumBucketItems != 0)
                                    {
                                        var bucket = app.Buckets.FirstOrDefault(b => b.ID == activity.nodeRoot.Tags["Bucket.ID"]);
                                        var bucketCount = bucket.Count();

                                        // Strict < lets the pending count grow only while the
                                        // total is below the limit. Example: with max 10 and 7 in
                                        // the bucket, a count of 2 becomes 3, and then 7 + 3 < 10
                                        // fails, which keeps the add check above satisfied.
                                        if ((bucketCount + activity.orderableToAddCount) < app.MaximumBucketItems)
                                        {
                                            Bucket.IncrementOrderableToAdd((Node.Orderable)orderableToAdd, coreList, app, activity);
                                        }
                                    }
                                    else
                                    {
                                        Bucket.IncrementOrderableToAdd((Node.Orderable)orderableToAdd, coreList, app, activity);
                                    }
                                }
                                return;
                            }
                            break;
                        }
                    case "internal://bucketaction/count/decrement":
                        {
                            var orderableToAdd = app.NodeStore.NodeWithID(node.ParentID);
                            if (orderableToAdd is Node.Orderable)
                            {
                                CoreListFragment coreList;
                                try
                                {
                                    coreList = (CoreListFragment)ParentFragment;
                                }
                                catch
                                {
                                    coreList = (CoreListFragment)ParentFragment.ParentFragment;
                                }
                                if (coreList != null)
                                {
                                    // Decrementing has no limit check here.
                                    Bucket.DecrementOrderableToAdd((Node.Orderable)orderableToAdd, coreList, app, activity);
                                }
                                return;
                            }
                            break;
                        }
                    case "internal://back":
                        {
                            // Closes the host activity.
                            Activity.Finish();
                            return;
                        }
                    default:
                        break;
                }
            }
            else
            {
                NavigationProcessor.StartNavigationIntent(nodeImage, activity);
            }
        }

        void imgView_Collapse(object sender, EventArgs e)
        {
            // The set ID tag names which collapse group this image toggles.
            AddCollapseTrigger(node.GetTag("Style.Cell.Collapse.SetID"));
        }

        /// <summary>
        /// All of the setup is inside one catch-all, so any failure leaves the view partly
        /// configured with no error raised. With reinflateView, a fresh layout replaces
        /// fragmentView but is not attached to fragContainer here.
        /// </summary>
        public void SetUpView(bool reinflateView = false)
        {
            try
            {
                if(nodeImage == null)
                {
                    if(node != null)
                    {
                        nodeImage = node as Node.Media.Image;                        
                    }
                }

                if(reinflateView)
                {
                    LayoutInflater inflater2 = (LayoutInflater) fragmentView.Context.GetSystemService(Context.LayoutInflaterService);

                    fragmentView = inflater2.Inflate(Resource.Layout.BrowserImageFragment, fragContainer, false);
                }

                // This dictionary tag is temporary when called from OnCreateView or UpdateContent,
                // because both overwrite it with a FragmentViewTag afterwards.
                var dict = new Dictionary<string, Node.Media.Image>
                {
                    { "node.media.image", nodeImage }
                };
                fragmentView.Tag = new Utilities.JavaLangObjectWrapper<Dictionary<string, Node.Media.Image>>(dict);


                imgView = fragmentView.FindViewById(Resource.Id.imgView) as ImageView;

                // Height follows the aspect ratio. Example: a 400x300 image at innerWidthPx 1000
                // gives a ratio of 0.75 and a height of 750. If SizeX is 0 the ratio is infinite
                // or NaN, Convert.ToInt32 throws, and the outer catch stops setup here.
                var imageRatingDividedBySquared = (float)nodeImage.SizeY / nodeImage.SizeX;
                int imageViewWidthPx = System.Convert.ToInt32(innerWidthPx);
                int imageViewHeightPx = System.Convert.ToInt32(imageRatingDividedBySquared * imageViewWidthPx);

                imgView.LayoutParameters.Width = imageViewWidthPx;
                imgView.LayoutParameters.Height = imageViewHeightPx;

                imgView.RequestLayout();

                string imgUri = nodeImage.Uri;

                // Only inside a row with more than one child is the row's minimum height raised,
                // to the image height plus CalculateFragmentHeight, and only when that total
                // exceeds RowMinimumHeight.
                if (ParentFragment.GetType() == typeof(Browser_Row_Fragment))
                {
                    Browser_Row_Fragment rowFragment = (Browser_Row_Fragment)ParentFragment;
                    if (rowFragment.ChildFragmentCount > 1)
                    {
                        int rowHeight = imageViewHeightPx + CalculateFragmentHeight(cellStyles);
                        if (rowHeight > rowFragment.RowMinimumHeight)
                        {
                            View rowView = rowFragment.fragmentView;
                            rowView.SetMinimumHeight(rowHeight);
                        }
                    }
                }

                //image will be provided as a base 64 encoded string, we have to inflate it and convert it to bitmap
                if (((Node.Media.Image)nodeImage).Uri.StartsWith("base64://", StringComparison.InvariantCulture))
                {
                    var base64 = imgUri.Split(new[] { "base64://" }, StringSplitOptions.None)[1];

                    try
                    {
                        // Decoding happens on the calling thread; only setting the bitmap is
                        // posted to the UI thread. A decode failure is swallowed and the view
                        // stays empty.
                        Android.Graphics.Bitmap bitmapFromBase64 = Utilities.DecodeBase64JpgToBitmap(base64);

                        if(bitmapFromBase64 != null)
                        {
                            Activity.RunOnUiThread(() =>
                            {
                                imgView.SetImageBitmap(bitmapFromBase64);
                                imgView.Invalidate();
                                imgView.RequestLayout();
                            });
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // The async lambda becomes an Action, so the task finishes at its first await
                    // and does not track when the image load completes.
                    Task startingTaskSource = new Task(async () => await BrowserViewHelper.GetImageViewImage(activity, imgView, imgUri, imageViewWidthPx, imageViewHeightPx, true));
                    startingTaskSource.Start();
                }

                if (nodeImage.HasTags() && nodeImage.HasTag("Style.Cell.MakePulse"))
                {
                    // Nodes tagged Style.Cell.MakePulse get the pulse animation started on the
                    // image.
                    Animation a = AnimationUtils.LoadAnimation(activity, Resource.Animation.ImageFragmentPulse);

                    imgView.StartAnimation(a);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds Item2 and Item4 of the margin tuple and of the padding tuple, both worked out from
        /// the activity width; a null tuple adds 0. Example: margins with 8 and 8 and paddings with
        /// 4 and 4 give 24.
        /// </summary>
        public int CalculateFragmentHeight(BrowserViewHelper.CellStyle cellStyles)
        {
            Tuple<int, int, int, int> containerMarginsHandset = BrowserViewHelper.HandsetSpacingSet(activity.activityWidthPx, cellStyles.strStyleCellMargin);
            Tuple<int, int, int, int> containerPaddingsHandset = BrowserViewHelper.HandsetSpacingSet(activity.activityWidthPx, cellStyles.strStyleCellPadding);

            int spaceWidthStyleSpace = 0;
            int spaceWidthStylePadding = 0;

            if (containerMarginsHandset != null)
            {
                spaceWidthStyleSpace = containerMarginsHandset.Item2 + containerMarginsHandset.Item4;
            }
            if (containerPaddingsHandset != null)
            {
                spaceWidthStylePadding = containerPaddingsHandset.Item2 + containerPaddingsHandset.Item4;
            }

            return spaceWidthStyleSpace + spaceWidthStylePadding;
        }

        /// <summary>
        /// Replaces the node and reruns SetUpView on the UI thread, then sets the FragmentViewTag
        /// after it so that the tag wins. cellStyles and innerWidthPx are not recomputed.
        /// </summary>
        public override void UpdateContent(INode _node)
        {
            try
            {
                node = _node;

                nodeImage = node as Node.Media.Image;

                FragmentViewTag tag = new FragmentViewTag(node, tagName);

                Activity.RunOnUiThread(() =>
                {
                    SetUpView(false);
                    fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);
                });
            }
            catch { }
        }

        public override void OnActivityCreated(Bundle bundle)
        {
            base.OnActivityCreated(bundle);
        }

        /// <summary>
        /// Detaches the handler using the same condition that attached it; the catch covers a null
        /// nodeImage or imgView when the view was never set up.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            try
            {
                if (!string.IsNullOrEmpty(nodeImage.LinkUri))
                {
                    imgView.Click -= imgView_Navigate;
                }
                else if (isCollapseTrigger)
                {
                    imgView.Click -= imgView_Collapse;
                }
            }
            catch { }
        }

        public override void OnCreateContextMenu(IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
        {
            base.OnCreateContextMenu(menu, view, menuInfo);
        }

        public override void OnPause()
        {
            base.OnPause();
        }

        /// <summary>
        /// The first resume only sets fragmentIsActive. Later resumes re-evaluate the script
        /// against the stored original node, not the already evaluated one, and refresh the view.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            try
            {
                if (hasEvaluatedJavascript && fragmentIsActive)
                {
                    INode nodeOriginal = app.NodeStore.NodeWithID(node.ID);
                    node = Utilities.EvaluateNodeJavascript(app, nodeOriginal, null, 0);
                    UpdateContent(node);
                }
            }
            catch
            {
            }

            fragmentIsActive = true;
        }
    }
}
