/*
 * Shows one image node as a cell inside the base layout, sized to a pixel width taken from the
 * base class and a height that keeps the image's aspect ratio. The computed size is saved with the
 * instance state and read back when the fragment is recreated, so the view keeps its dimensions
 * without recomputing them. The bitmap is loaded on a started task through BrowserViewHelper.
 * Clicks on the root view go to Navigate_Click, and a ripple background is added only when the
 * image carries a link.
 */
using Android.OS;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

using System.Threading.Tasks;

namespace Core
{
    public class ImageFragment_v2 : BaseFragment_v2
    {
        /// <summary>
        /// Set in OnCreateView from the base node with an 'as' cast, so it is null when that node
        /// is not an image.
        /// </summary>
        public Node.Media.Image nodeImage;
        ImageView imgView;

        /// <summary>
        /// Pixel size given both to the image view and to the loader; kept across recreation
        /// through OnSaveInstanceState.
        /// </summary>
        int imageViewWidthPx;
        int imageViewHeightPx;

        public ImageFragment_v2()
        {}

        //fragment instance
        public static ImageFragment_v2 newInstance(INode node, float parentRowWidth, int nodePercentageWidth)
        {
            // Configures the new fragment through fields inherited from BaseFragment_v2 rather
            // than an arguments bundle.
            ImageFragment_v2 frag = new ImageFragment_v2();
            frag.node = node;
            frag.rowWidth = parentRowWidth;
            frag.nodePercentageWidth = nodePercentageWidth;
            return frag;
        }

        public override void OnSaveInstanceState(Bundle savedInstanceState)
        {
            // These keys must match the GetInt calls in OnCreateView, which restore the size
            // instead of recomputing it.
            savedInstanceState.PutInt("imageViewWidthPx", imageViewWidthPx);
            savedInstanceState.PutInt("imageViewHeightPx", imageViewHeightPx);
            base.OnSaveInstanceState(savedInstanceState);
        }

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = InitialiseBaseLayout(inflater, container, savedInstanceState);

            // add image
            try
            {
                nodeImage = node as Node.Media.Image;
                this.imgView = new ImageView(this.Context);
                this.imgView.Id = View.GenerateViewId();                            
                ((ViewGroup)this.layoutInner).AddView(imgView);

                if (savedInstanceState == null)
                {
                    // Height follows the source aspect ratio: an 800x600 image at a 400 px
                    // fragment width gives a ratio of 0.75 and a height of 300 px.
                    float imgRatio = (float)this.nodeImage.SizeY / (float)this.nodeImage.SizeX;
                    this.imageViewWidthPx = System.Convert.ToInt32(fragIntWidthPx);
                    this.imageViewHeightPx = System.Convert.ToInt32(imgRatio * imageViewWidthPx);

                    this.imgView.LayoutParameters.Width = imageViewWidthPx;
                    this.imgView.LayoutParameters.Height = imageViewHeightPx;
                }
                else
                {
                    this.imageViewWidthPx = savedInstanceState.GetInt("imageViewWidthPx");
                    this.imageViewHeightPx = savedInstanceState.GetInt("imageViewHeightPx");

                    this.imgView.LayoutParameters.Width = imageViewWidthPx;
                    this.imgView.LayoutParameters.Height = imageViewHeightPx;
                }

                // Only the tag's presence matters; its value is not read.
                if (this.node.HasTags() && this.node.Tags.ContainsKey("Style.Cell.CenterVertically"))
                {
                    this.layoutInner.SetVerticalGravity(GravityFlags.CenterVertical);
                }                

                SetUpView(this.imgView, imageViewWidthPx, imageViewHeightPx);
                // The click handler goes on the root view whether or not the image has a link.
                view.Click += Navigate_Click;

                if (!string.IsNullOrEmpty(this.nodeImage.LinkUri))
                {
                    // get a ripple background for this cell
                    TypedValue outValue = new TypedValue();
                    this.Context.Theme.ResolveAttribute(Resource.Attribute.selectableItemBackground, outValue, true);
                    this.layoutInner.SetBackgroundResource(outValue.ResourceId);
                }

                
            }
            catch
            { }

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();
        }

        public void SetUpView(ImageView imgView, int imageViewWidthPx, int imageViewHeightPx)
        {
            // The async delegate runs on a task started here, and nothing waits on it, so
            // OnCreateView returns before the image has been fetched.
            Task t = new Task(async delegate { 
                await BrowserViewHelper.GetImageViewImage(this.baseActivity, 
                    imgView, this.nodeImage.Uri, imageViewWidthPx, imageViewHeightPx, true);
            });

            t.Start();
        }
    }
}
