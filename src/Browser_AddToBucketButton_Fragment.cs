/*
 * Builds the add-to-bucket control for one node. OnCreateView calls InternalOnCreateView, which
 * restores the node and tag name from the saved bundle. It then inflates either a plain button or
 * a quantity stepper, depending on app.OrderablesToAddToBucket, styles it, and wires a click that
 * sends the node to Bucket.AddOrderableToBasket with the chosen quantity. The quantity is a local
 * captured by the stepper and submit closures, so they share it, and it goes back to 1 each time
 * the view is rebuilt. UpdateContent only logs and does not redraw.
 */
using System;

using Android.OS;
using Android.Views;
using Android.Widget;

namespace Core
{
	public class Browser_AddToBucketButton_Fragment : Browser_Base_Fragment
	{
		/// <summary>
		/// Set from the activity's Application in InternalOnCreateView, so it is null until the
		/// view has been created.
		/// </summary>
		public CoreApplication app;
		public Browser_AddToBucketButton_Fragment ()
		{
		}
			
		/// <summary>
		/// Presets node and tag name; the base class writes both to the saved state, so a recreated
		/// fragment can get them back from the bundle.
		/// </summary>
		public static Browser_AddToBucketButton_Fragment newInstance(INode _node, string _tagName)
		{
			Browser_AddToBucketButton_Fragment myFragment = new Browser_AddToBucketButton_Fragment() { node = _node, tagName = _tagName };
			return myFragment;
		}
			
		#region Android Overrides
			
		public override void OnAttach (Android.App.Activity _activity)
		{
			base.OnAttach (_activity);
			// The cast allows only an ABS_Browser_Activity as host; the base class and the click
			// handlers read activity fields through it.
			this.activity = (ABS_Browser_Activity)_activity;
		}
			
		public void InternalOnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			this.app = (CoreApplication)this.activity.Application;
			// This first inflate gives the base setter a view to tag and is the view returned when
			// no node can be found; when a node exists it is replaced by one of the layouts below.
			this.fragmentView = inflater.Inflate(Resource.Layout.BrowserAddToBucketButtonFragment, null) as LinearLayout;

			this.RestoreStateFromBundle (bundle, app);

			if (this.node != null) 
			{
				Button btnFormControlButton;
				int quantitySelected = 1;

				// Fewer than 2 orderables (0 or 1) shows a single button with a fixed quantity of
				// 1; 2 or more shows the stepper, bounded by that count.
				if (app.OrderablesToAddToBucket < 2) {
					fragmentView = inflater.Inflate(Resource.Layout.BrowserAddToBucketButtonFragment, null) as LinearLayout;
					btnFormControlButton = fragmentView.FindViewById(Resource.Id.btnAddToBucket) as Button;
					if (!string.IsNullOrEmpty (this.activity.activityBucketName)) {
						btnFormControlButton.Text = app.Localisation.GetStringWithKey ("AddTo") + " " + this.activity.activityBucketName.ToLower();
					} else {
						btnFormControlButton.Text = app.Localisation.GetStringWithKey ("Add");
					}
				} else {
					fragmentView = inflater.Inflate(Resource.Layout.BrowserAddQuantityToBucketButtonFragment, null) as LinearLayout;
					btnFormControlButton = fragmentView.FindViewById(Resource.Id.btnAddToBucket) as Button;
					// Upper bound for the stepper: with OrderablesToAddToBucket at 3, up clicks
					// move 1 to 2 to 3 and further clicks are ignored, while down clicks never go
					// below 1.
					int maxQuantity = app.OrderablesToAddToBucket;

					if (!string.IsNullOrEmpty (this.activity.activityBucketName)) {
						// With quantity 2 and bucket name "Basket", the label is the localised Add
						// text, "2", the localised To text and "basket", joined by spaces.
						btnFormControlButton.Text = app.Localisation.GetStringWithKey ("Add") + " " + quantitySelected.ToString() + " " + app.Localisation.GetStringWithKey ("To") + " " + this.activity.activityBucketName.ToLower();
					} else {
						btnFormControlButton.Text = app.Localisation.GetStringWithKey ("Add") + " " + quantitySelected.ToString() + " ";
					}

					Button btnQuantityUp = fragmentView.FindViewById(Resource.Id.btnQuantityUp) as Button;
					btnQuantityUp.Click += (sender, e) => {
						if (quantitySelected < maxQuantity) {
							quantitySelected = quantitySelected + 1;
							if (!string.IsNullOrEmpty (this.activity.activityBucketName)) {
								btnFormControlButton.Text = app.Localisation.GetStringWithKey ("Add") + " " + quantitySelected.ToString() + " " + app.Localisation.GetStringWithKey ("To") + " " + this.activity.activityBucketName.ToLower();
							} else {
								btnFormControlButton.Text = app.Localisation.GetStringWithKey ("Add") + " " + quantitySelected.ToString() + " ";
							}
						}
					};

					Button btnQuantityDown = fragmentView.FindViewById(Resource.Id.btnQuantityDown) as Button;
					btnQuantityDown.Click += (sender, e) => {
						if (quantitySelected > 1) {
							quantitySelected = quantitySelected - 1;
							if (!string.IsNullOrEmpty (this.activity.activityBucketName)) {
								btnFormControlButton.Text = app.Localisation.GetStringWithKey ("Add") + " " + quantitySelected.ToString() + " " + app.Localisation.GetStringWithKey ("To") + " " + this.activity.activityBucketName.ToLower();
							} else {
								btnFormControlButton.Text = app.Localisation.GetStringWithKey ("Add") + " " + quantitySelected.ToString() + " ";
							}
						}
					};
				}
					
				BrowserViewHelper.CellStyle cellStyles = new BrowserViewHelper.CellStyle (this.node);
				// Passes 0 as the parent width, while the other fragments pass a width given to
				// newInstance.
				BrowserViewHelper.SetContainerStyles (this.activity, cellStyles, this.fragmentView, this.node.ID, 0);

				// A color string that GetColorFromHexString cannot handle is swallowed here,
				// leaving the layout's own button colors.
				try {
					if (!string.IsNullOrEmpty(app.AddToBucketBtn_BgColor)) {
						btnFormControlButton.SetBackgroundColor (Utilities.GetColorFromHexString (app.AddToBucketBtn_BgColor));
					}

					if (!string.IsNullOrEmpty(app.AddToBucketBtn_TextColor)) {
						btnFormControlButton.SetTextColor (Utilities.GetColorFromHexString (app.AddToBucketBtn_TextColor));
					}
				} catch { }

				btnFormControlButton.Click += (sender, e) => {
					// Submission happens only while DisableBucketSubmission is empty and the node
					// is a Node.Orderable; ParentFragment is cast to CoreListFragment, so this
					// fragment has to be hosted inside one.
					if (string.IsNullOrEmpty (app.DisableBucketSubmission) && this.node is Node.Orderable) {
						Bucket.AddOrderableToBasket (this.node as Node.Orderable, (CoreListFragment)this.ParentFragment, this.app, this.activity, quantitySelected);
					}
				};
			}
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			this.InternalOnCreateView (inflater, container, bundle);

			// Fragment Tag Allows Stored Views To Be Restored Without Re-Evaluating JS
			FragmentViewTag viewTag = new FragmentViewTag (this.node, this.tagName);
			this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (viewTag);

			return fragmentView;
		}


		/// <summary>
		/// Only writes a log line; the node field and the button stay as they were, so new content
		/// shows only after the view is recreated.
		/// </summary>
		public override void UpdateContent (INode node)
		{
			Utilities.ConsoleLog ("Update Browser Node Content");
		}
			
		public override void OnActivityCreated (Bundle p0)
		{
			base.OnActivityCreated (p0);
		}
		#endregion

	}


}
