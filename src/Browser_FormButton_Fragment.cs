/*
 * Shows one form button for a node. Tapping it asks the navigation layer which node to open next,
 * then opens that node. OnCreateView reads the node's tags: optional JavaScript evaluation,
 * DisableOnClick, ConfirmationMessage and SlowRequestMessage. It then styles the button through
 * SetUpView and hooks the click handler. A click goes straight to Submit, or first through a
 * confirmation dialog whose OK button calls Submit. Submit checks connectivity, may arm a
 * three-second slow-request timer, and sends a HandleControlClickEvent request. The request's
 * callback stops that timer and launches either a link intent or a new browser activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Content;
using System.Timers;
using Android.Content.Res;
using Android.Util;
using Android.Graphics;
using Android.Provider;
using Android.Widget;

namespace Core
{
	public class Browser_FormButton_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		/// <summary>
		/// Width of the parent in pixels, handed to SetContainerStyles; newInstance defaults it to
		/// 0.
		/// </summary>
		private float parentWidthPx;
		public Button btnFormControlButton;

		/// <summary>
		/// When true, Submit closes the activity's main drawer before sending the request.
		/// </summary>
		private bool isInDrawer = false;
		private bool disableOnClick = false;
		/// <summary>
		/// Guard read by Submit: while true, no slow-request timer is armed and no request is sent.
		/// It is set only when disableOnClick is on, and cleared only by OnResume.
		/// </summary>
		private bool buttonIsDisabled = false;
		private AlertDialog.Builder dialog;
		/// <summary>
		/// An empty string means no confirmation dialog; the same holds for an empty slow-request
		/// message.
		/// </summary>
		private string strConfirmationMessage = string.Empty;
		private string strSlowRequestMessage = string.Empty;

		/// <summary>
		/// Created anew by each Submit that has a slow-request message. Stopped by the request
		/// callback, by its own first tick, or by OnDestroy.
		/// </summary>
		public Timer timerSlowRequestMessage;
		public BrowserViewHelper.CellStyle cellStyles;

		public Browser_FormButton_Fragment ()
		{
		}

		/// <summary>
		/// Fragments are built through this factory with the empty constructor, so all settings
		/// travel in fields rather than constructor arguments.
		/// </summary>
		public static Browser_FormButton_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0, bool _isInDrawer = false)
		{ 
			Browser_FormButton_Fragment fragment = new Browser_FormButton_Fragment();
			fragment.node = _node;
			fragment.tagName = _tagName;
			fragment.parentWidthPx = _parentWidthPx;
			fragment.isInDrawer = _isInDrawer;
			return fragment;
		}

		public override void OnAttach (Android.App.Activity _activity)
		{
			base.OnAttach (_activity);
			// The host activity must be an ABS_Browser_Activity, or this cast throws.
			this.activity = (ABS_Browser_Activity)_activity;
		}

		public override Android.Views.View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			this.app = (CoreApplication)this.Activity.Application;

			fragmentView = inflater.Inflate(Resource.Layout.Browser_FormButton_Fragment, container, false);

			// Restore State From Bundle
			this.RestoreStateFromBundle(bundle, app);

				// With no node, the inflated layout is returned bare, with no text, style or click
				// handler.
				if (node != null)
				{
					if (node.Tags != null) 
					{
						// Handle any node Javascript
						if (node.Tags.ContainsKey ("Node.HasJavascript") && node.Tags["Node.HasJavascript"] == "1") 
						{
							// Evaluate Javascript
							node = Utilities.EvaluateNodeJavascript (app, node, null, 0);
							// Marks that the shown node came from JavaScript evaluation, so
							// UpdateContent and OnResume evaluate it again.
							this.hasEvaluatedJavascript = true;
						}
					}
					// The button must be looked up before SetUpView, which styles it.
					this.btnFormControlButton = fragmentView.FindViewById<Button>(Resource.Id.fragment_formbutton_button);
					this.btnFormControlButton.Text = node.Name;

					this.SetUpView();

					// Only a tag value that TagValueIsTrue accepts turns the one-shot behaviour
					// on; otherwise the button can submit repeatedly.
					if (node.TagValueIsTrue("DisableOnClick"))
					{
						this.disableOnClick = true;
					}

					if (this.node.HasTag("ConfirmationMessage"))
					{
						this.strConfirmationMessage = this.node.GetTag("ConfirmationMessage");
					}

					if (this.node.HasTag("SlowRequestMessage"))
					{
						this.strSlowRequestMessage = this.node.GetTag("SlowRequestMessage");
					}

					// Add Submit event handler to button
					this.btnFormControlButton.Click += this.btnFormControlButton_Click;

					// Pinning
					this.CheckPinning();

					// Set the tag so we know which node we are displaying
					FragmentViewTag tag = new FragmentViewTag (this.node, tagName);
					// FragmentViewTag is wrapped in a Java object so it can be stored in the
					// Android view's Tag.
					fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);

				}

			return fragmentView;
		}

		public override void OnDestroy ()
		{
			base.OnDestroy ();
			// Unhooks the click handler and shuts down any pending timer; any exception during
			// cleanup is swallowed.
			try {
				if (this.btnFormControlButton != null) {
					this.btnFormControlButton.Click -= this.btnFormControlButton_Click;
				}

				if (this.timerSlowRequestMessage != null) {
					this.timerSlowRequestMessage.Stop();
					this.timerSlowRequestMessage.Dispose();
				}

			}
			catch { }
		}
			
		void btnFormControlButton_Click (object sender, EventArgs e)
		{

			CoreApplication app = (CoreApplication)this.Activity.Application;

			// A missing or empty ConfirmationMessage tag skips the dialog and submits at once.
			if (!string.IsNullOrEmpty (this.strConfirmationMessage))
			{
				this.dialog = new AlertDialog.Builder(this.Activity);
				this.dialog.SetTitle (app.Localisation.GetStringWithKey ("AreYouSure"));
				this.dialog.SetMessage (this.strConfirmationMessage);

				// Only OK submits; Cancel just dismisses the dialog, leaving every state
				// unchanged.
				this.dialog.SetPositiveButton (app.Localisation.GetStringWithKey ("OK"), (btnConfirm, de) => {
					this.Submit();
				});

				this.dialog.SetNegativeButton (app.Localisation.GetStringWithKey ("Cancel"), (btn, de) => { ((AlertDialog)btn).Dismiss(); });

				this.dialog.Show ();
			}
			else
			{
				this.Submit ();
			}

		}

		public void Submit ()
		{

			// Only the Connected state sends anything; Connecting and any other state show a toast
			// instead.
			if (Utilities.DeviceIsConnected (this.activity) == Utilities.DeviceConnectionStatus.Connected)
			{

				// The timer is armed only while the button is not yet disabled, so a tap that
				// sends nothing cannot bring up the slow-request message.
				if (!string.IsNullOrEmpty(this.strSlowRequestMessage) && this.buttonIsDisabled == false)
				{
					this.timerSlowRequestMessage = new System.Timers.Timer();
					// If no response arrives within 3000 ms, the tick puts the slow-request text
					// into the activity's progress dialog. Elapsed runs on a thread-pool thread,
					// so the dialog is touched through RunOnUiThread.
					this.timerSlowRequestMessage.Interval = 3000;
					this.timerSlowRequestMessage.Enabled = true;

					this.timerSlowRequestMessage.Start ();

					this.timerSlowRequestMessage.Elapsed += delegate(object tsender, ElapsedEventArgs te) {

						if (this.activity != null)
						{

							this.activity.RunOnUiThread (()=>{
								((AlertDialog)this.activity.pd).SetMessage (this.strSlowRequestMessage);

								// The dialog is shown only if it is not already visible, so an
								// open progress dialog just gets its message replaced.
								if (!this.activity.pd.IsShowing)
								{
									this.activity.pd.Show();
								}
							});

						}

						// Stopping on the first tick means the message is applied once per submit
						// instead of every three seconds.
						this.timerSlowRequestMessage.Stop ();

					};
				}

				// First, close the drawer
				if (this.isInDrawer)
				{
					try {
						// Drawer errors are ignored so the request still goes out.
						if (this.activity.mainDrawerLayout != null && this.activity.mainDrawerLayout.IsDrawerOpen (this.activity.drawerList)) {
							this.activity.mainDrawerLayout.CloseDrawer (this.activity.drawerList);
						}
					} catch (Exception e) {
						// Do nothing
					}
				}

				if (this.buttonIsDisabled == false)
				{

					// Disabling before the request goes out means a second tap while the request
					// is pending is ignored.
					if (this.disableOnClick)
					{
						this.buttonIsDisabled = true;
					}

					var requestParams = new Dictionary<string, string> ();
					requestParams.Add ("InitType", "HandleControlClickEvent");
					requestParams.Add ("ControlNodeID", this.node.ID);

					// Handle action
					NavigationProcessor.GetNodeForNavAction (requestParams, this.activity, delegate(INode node) {
						// Stopping here keeps the slow-request message from appearing after the
						// answer arrives. The null check covers submits that had no slow-request
						// message.
						this.timerSlowRequestMessage?.Stop ();
						// A null node from the navigation layer ends the click with nothing
						// opened.
						if (node != null)
						{

							// Handle as Node.Link
							if (node is Node.Link)
							{
								// Link nodes are handed to StartNavigationIntent. Any other node
								// opens a new ABS_Browser_Activity, which receives the node's ID
								// as the NodeID extra.
								this.activity.RunOnUiThread( () => {
									NavigationProcessor.StartNavigationIntent((Node.Link)node, this.activity);
								});
							}
							else
							{
								// Next, start the new activity
								this.activity.RunOnUiThread (() => {

									Intent intentNewActivity = new Intent ();
									intentNewActivity.SetClass (this.activity, typeof(ABS_Browser_Activity));
									intentNewActivity.PutExtra ("NodeID", node.ID);


									this.activity.StartActivity (intentNewActivity);

								});
							}
						}
					});

				}
			}
			else if (Utilities.DeviceIsConnected(this.activity) == Utilities.DeviceConnectionStatus.Connecting)
			{
				this.activity.RunOnUiThread(()=>{
					Toast.MakeText (	this.activity, 
										this.app.Localisation.GetStringWithKey("NetworkConnecting"), 
										ToastLength.Short).Show ();
				});
			}
			else
			{
				this.activity.RunOnUiThread(()=>{
					Toast.MakeText (	this.activity, 
										this.app.Localisation.GetStringWithKey("NetworkNotConnected"), 
										ToastLength.Short).Show ();
				});
			}

		}

		/// <summary>
		/// Applies the node's cell style to the container and button. For the text colour, the cell
		/// colour wins over the body colour; if neither is set, the colour is left alone. For
		/// example, a body colour with no cell colour gives the body colour.
		/// </summary>
		public void SetUpView ()
		{
			// Get the style
			this.cellStyles = new BrowserViewHelper.CellStyle (this.node);

			// Set up the container and cell borders
			BrowserViewHelper.SetContainerStyles (this.activity, this.cellStyles, this.fragmentView, this.node.ID, this.parentWidthPx);

			// Make sure the control has the correct foreground & background colors, size & alignment
			// Font size
			if (!string.IsNullOrEmpty (this.cellStyles.strStyleCellFontSize)) {
				// The style string is turned into a number by SetFontSizeInSp and applied in
				// scaled pixels.
				this.btnFormControlButton.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (this.cellStyles.strStyleCellFontSize));
			}

			// Forground colour
			string strForegroundColor = string.Empty;

			// First, set the default foreground
			if (!string.IsNullOrEmpty (this.activity.styleBodyForegroundColor))
			{
				strForegroundColor = this.activity.styleBodyForegroundColor;
			}

			// Now if there is a custom forground set that
			if (!string.IsNullOrEmpty (this.cellStyles.strStyleCellForegroundColor))
			{
				strForegroundColor = this.cellStyles.strStyleCellForegroundColor;
			}

			// Apply
			if (!string.IsNullOrEmpty (strForegroundColor))
			{
				Color color = Utilities.GetColorFromHexString (strForegroundColor);
				this.btnFormControlButton.SetTextColor (color);
			}

		}
			
		/// <summary>
		/// Replaces the node and refreshes the view tag and styling. Style work is posted to the UI
		/// thread because this may be called from elsewhere.
		/// </summary>
		public override void UpdateContent(INode _node)
		{

			try {
				this.node = _node;

				// If we have already evaluated javascript once, and the fragment is currently active
				if (this.hasEvaluatedJavascript && this.fragmentIsActive)
				{
					// Once JavaScript has run, the node is read again from NodeStore by ID instead
					// of using the node passed in. A parent that is Orderable adds its context and
					// the activity's orderableToAddCount.
					INode requestedNode = app.NodeStore.NodeWithID(this.node.ID);
					INode parentNode = app.NodeStore.NodeWithID (this.node.ParentID);
					if (parentNode is Node.Orderable)
					{
						Node.Orderable ordanable = (Node.Orderable)parentNode;
						node = Utilities.EvaluateNodeJavascript(app, requestedNode, ordanable, activity.orderableToAddCount);
						this.hasEvaluatedJavascript = true;
					}
					else
					{
						node = Utilities.EvaluateNodeJavascript(app, requestedNode, null, 0);
						this.hasEvaluatedJavascript = true;
					}
				}
					
				// Refreshes the view tag so lookups by tag see the new node.
				FragmentViewTag tag = new FragmentViewTag (this.node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);

				// Handle UI work on the Main UI thread
				(this.Activity).RunOnUiThread (() => {

					// Reset and load the stying information
					this.cellStyles = new BrowserViewHelper.CellStyle (this.node);

					// Update the view
					this.SetUpView();
				});
			} catch { }

		}

		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);

		}

		public override void OnResume() 
		{ 
			
			base.OnResume();

			try
			{
				// Runs only after the first resume, because fragmentIsActive is set at the end of
				// this method.
				if (this.disableOnClick && this.fragmentIsActive)
				{
					CoreApplication app = (CoreApplication)this.Activity.Application;
					// The application lists control IDs to re-enable; removing this ID consumes
					// the entry, so the button is re-enabled once per listing.
					if (app.ControlsToReEnableByClientAction.Contains(this.node.ID))
					{
						this.btnFormControlButton.Enabled = true;
						app.ControlsToReEnableByClientAction.Remove(this.node.ID);
						this.buttonIsDisabled = false;
					}
				}
			
				// Evaluates the node's JavaScript again from NodeStore on each later resume, then
				// restyles through UpdateContent.
				if (this.hasEvaluatedJavascript && this.fragmentIsActive)
				{
					INode requestedNode = app.NodeStore.NodeWithID(this.node.ID);
					node = Utilities.EvaluateNodeJavascript(app, requestedNode, null, 0);
					
					UpdateContent(node);
				}
			}
			catch
			{ 

			}

			// Set last so the first resume after creation skips both blocks above.
			this.fragmentIsActive = true;
		}

		
	}
}
