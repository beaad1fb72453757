/*
 * Turns navigation requests into nodes held in the activity's node store, and then into Android
 * activity launches. Each request is a parameter dictionary whose InitType entry picks how it is
 * handled. GetNodeForNavAction does the work: it reads cached children or fetches from the server,
 * stores the results, shows progress and error dialogs, and sometimes launches a picker or
 * finishes an activity itself. It returns either a node to open or null when it has already dealt
 * with the outcome. GetNodeIDForNavAction wraps it to apply refresh and navigate-disable tags and
 * reduce the result to an ID, and its callback overloads run it on a new thread because the fetch
 * path blocks while polling. StartNavigationIntent works the other way round: it turns a tapped
 * node into an internal command, a browser or external intent, or a new nav action whose callback
 * opens the next page and applies its transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Exception = System.Exception;
using Math = System.Math;

namespace Core
{
	/// <summary>
	/// Holds no instance state. Its only field is the lazily built lookup table below; everything
	/// else reaches this class through the application object, the current activity and the node
	/// store passed in or found on them.
	/// </summary>
	public static class NavigationProcessor
	{
		#region Nav Action Type Enum
        /// <summary>
        /// Maps each InitType string to the switch case that handles it, and is built on first use
        /// inside GetNodeForNavAction. Query and Root both map to 0 and share one case, which tells
        /// them apart later by comparing initType. A string not in the table skips the switch
        /// entirely.
        /// </summary>
        static Dictionary<string, int> navActionTypes;
		#endregion
		
		#region Get Node ID for Nav Action Task Method
		
		// Get Node ID for nav action - task wrapper
		public async static Task<string> GetNodeIDForNavAction(IDictionary<string, string> parameters, ICoreActivity activity)
		{
			// A null from the worker means the request was either handled there (a dialog, a
			// picker, a finished activity) or failed. Either way the caller gets null and should
			// not open a page.
			var node = await GetNodeForNavAction(parameters, activity);
			if (node == null)
				return null;

			// Tag handling sits in a try with an empty catch, so an exception while reading tags
			// or refreshing a view is swallowed and the node's ID is still returned.
			try
			{
				// check for dynamic sub-pages
				if (node.HasTags())
				{
					// refresh view
					if (node.Tags.ContainsKey("ClientAction.View.Refresh"))
					{
						// Uses exact type comparison, so a subclass of either activity would not
						// be refreshed. The refresh is done in addition to returning the ID,
						// unless the disable tag below is also present.
						if (activity.GetType() == typeof(CycleHireActivity))
						{
							CycleHireActivity cycleHireActiv = (CycleHireActivity)activity;
							cycleHireActiv.RefreshView();
						}
						else if (activity.GetType() == typeof(ABS_Browser_Activity))
						{
							ABS_Browser_Activity browserActiv = (ABS_Browser_Activity)activity;
							browserActiv.RefreshView();	
						}
					}
					
					// A node carrying ClientAction.Navigate.Disable has still been stored, and may
					// already have refreshed the view, but returning null tells the caller not to
					// navigate to it.
					if (node.Tags.ContainsKey("ClientAction.Navigate.Disable"))
						return null;
				}
			}
			catch
			{}
			
			// Only the ID leaves this method. Callers in this class put it into the NodeID extra
			// of the next activity's intent.
			return node.ID;
		}
		#endregion
		
		#region Get Node ID for Nav Action Callback Method

		/// <summary>
		/// Callback form: runs the task version on a new Java thread, so the blocking poll inside
		/// GetNodeForNavAction never runs on the caller's thread. That thread has no
		/// synchronisation context, so onCompletion is called off the UI thread, which is why every
		/// caller here wraps UI work in RunOnUiThread.
		/// </summary>
		public static void GetNodeIDForNavAction(IDictionary<string, string> parameters, ICoreActivity activity, Action<string> onCompletion)
		{
			Java.Lang.Thread thread = new Java.Lang.Thread (async () => 
			{
				// onCompletion receives null when the worker handled the request itself or failed,
				// so callbacks must expect a null ID.
				onCompletion(await GetNodeIDForNavAction(parameters, activity));
			});
			
			thread.Start ();
		}
		
		#endregion

		#region Get Node for Nav Action Callback Method

		/// <summary>
		/// Same threading as the ID overload, but hands the whole node to onCompletion and skips
		/// the refresh and navigate-disable checks.
		/// </summary>
		public static void GetNodeForNavAction(IDictionary<string, string> parameters, ICoreActivity activity, Action<INode> onCompletion)
		{
			Java.Lang.Thread thread = new Java.Lang.Thread (async () => 
			{
				onCompletion(await GetNodeForNavAction(parameters, activity));
			});
			
			thread.Start ();
		}

		#endregion
		
		#region Get Node for Nav Action Task Method

		// Get Node For Nav Action - task wrapper
		public async static Task<INode> GetNodeForNavAction(IDictionary<string, string> parameters, ICoreActivity activity)
		{
			// possible vars
			INode node = null;
			// node and hasChildren together decide the return path at the end. When both are set,
			// the looked-up node itself is returned; otherwise a node is chosen from listNodes.
			bool hasChildren = false;
			
			// navigation stack
			IEnumerable<INode> listNodes = null;
			
			// initialize api client
			var nodeStore = activity.NodeStore;
						
			// initialize type from parameter collection
			string initType = parameters["InitType"];
			
			// nav action node and activity - non-vitals
			var _activityGeneric = (Activity)activity;
			// The activity must be an Android Activity whose Application is the CoreApplication,
			// or these casts throw. app supplies localised strings, the current activity and the
			// global flags that many branches read or set.
			CoreApplication app = (CoreApplication)_activityGeneric.Application;
							
			// InitType is read with the indexer, so with a Dictionary argument a missing key
			// throws before this point. A null value skips the switch and leaves listNodes null,
			// which makes the final selection throw inside its try and return null.
			if (initType != null)
			{
                // lazy load the NavActionTypes dictionary
                if (NavigationProcessor.navActionTypes == null) {
                    // The capacity of 15 matches the number of entries. The table is filled once
                    // and reused for the life of the process.
                    NavigationProcessor.navActionTypes = new Dictionary<string, int>(15) {
                        { "Query", 0 },
                        { "Root", 0 },
                        { "Search", 1 },
                        { "GetWalletAdditionForm", 2 },
                        { "HandleControlClickEvent", 3 },
                        { "Alias", 4 },
                        { "SubmitBucket", 5 },
                        { "RefreshCheckout", 6 },
                        { "GetAccountEditor", 7 },
                        { "AppLink", 8 },
                        { "BarcodePicker", 9 },
                        { "GetEndPointUrl", 10 },
                        { "ServerLogin", 11 },
                        { "PaymentCardPicker", 12 },
                        { "SemiAutomatedTicketUnlock", 13 }
                    };
                }

                int navActiontType;
                // An unknown InitType leaves listNodes null and falls through to the final
                // selection, which returns null through its catch.
                if (NavigationProcessor.navActionTypes.TryGetValue(initType, out navActiontType))
                {
                    switch (navActiontType)
                    {
                        // Query and Root serve from the store when the node's children are cached.
                        // Otherwise they fetch the children, store them and start image
                        // prefetching.
                        case 0: // query or root
                            string escQuery = parameters["Query"];
                            node = nodeStore.NodeWithID(escQuery.Replace("//@ID=", "").Replace("'", ""));

                            bool forceUpdates = false;
                            bool fetchFailed = false;
                            if (node != null)
                            {
                                // forceUpdates bypasses the cache only when all three hold: the
                                // node opts in with the tag set to "1", its CacheExpires has
                                // passed in UTC, and DeviceIsConnected returns 0. Any other tag
                                // value, or an unexpired cache, keeps using the cached children.
                                if (node.Tags != null && node.Tags.ContainsKey("ClientAction.ForceExpiredUpdates") && node.Tags["ClientAction.ForceExpiredUpdates"] == "1")
                                {
                                    if (System.DateTime.UtcNow > node.CacheExpires.ToUniversalTime())
                                    {
                                        if (Utilities.DeviceIsConnected(_activityGeneric) == 0)
                                            forceUpdates = true;
                                    }
                                }
                                // Checked only for a known node. For an unknown ID hasChildren
                                // stays false and a fetch follows.
                                hasChildren = nodeStore.HasChildren(node.ID);
                            }

                            // On a cache hit, break leaves the switch at once, so the Root/Query
                            // store step and the prefetch below are skipped. Because node and
                            // hasChildren are both set, the method then returns the node itself.
                            if (hasChildren && !forceUpdates)
                            {
                                listNodes = nodeStore.Children(node.ID);
                                break;
                            }
                            else
                            {
                                // Progress feedback goes by priority, and only the first match is
                                // shown. The order is: the node's name, the updating-content
                                // message, a caller-supplied ProgressCaption, a ToastCaption shown
                                // as a toast instead of a dialog, and finally the generic loading
                                // message unless HideProgress is present.
                                if (node != null && !string.IsNullOrWhiteSpace(node.Name))
                                    activity.ShowProgress(app.Localisation.GetStringWithKey("Loading") + " " + node.Name);
                                else if (forceUpdates)
                                    activity.ShowProgress(app.Localisation.GetStringWithKey("UpdatingContent"));
                                else if (parameters.ContainsKey("ProgressCaption"))
                                    activity.ShowProgress(parameters["ProgressCaption"]);
                                else if (parameters.ContainsKey("ToastCaption"))
                                    activity.ShowToast(parameters["ToastCaption"]);
                                else if(!parameters.ContainsKey("HideProgress"))
                                    activity.ShowProgress(app.Localisation.GetStringWithKey("LoadingContent"));

                                // With a known node the fetch is driven by that node. After a
                                // successful fetch hasChildren is forced true, so the method
                                // returns this node rather than picking one from the fetched list.
                                if (node != null)
                                {
                                    // The fetch reports through callbacks. Success assigns
                                    // listNodes; failure sets fetchFailed, assigns an empty list
                                    // and queues the hide-progress and error dialog on the UI
                                    // thread.
                                    NodeFactory.FetchWithNode(activity, node,
                                        (IEnumerable<INode> nodes) => { listNodes = nodes; },
                                        (Exception ex) =>
                                        {
                                            // fetchFailed is set before listNodes. When the
                                            // polling loop sees a non-null list and exits, the
                                            // flag is therefore already true, and the failure is
                                            // not mistaken for an empty result.
                                            fetchFailed = true;
                                            listNodes = new List<INode>();
                                            _activityGeneric.RunOnUiThread(() =>
                                            {
                                                activity.HideProgress();
                                                activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"),
                                                    app.Localisation.GetStringWithKey("UnableToContactServer"));
                                            });
                                        });

                                    // Blocks this thread in 100 ms steps until one of the
                                    // callbacks assigns listNodes, and only a callback can end the
                                    // loop. The callback overloads run this method on its own
                                    // thread, so the wait does not hold up the screen.
                                    while (listNodes == null)
                                    {
                                        Java.Lang.Thread.Sleep(100);
                                    }

                                    // The error dialog has already been queued by the failure
                                    // callback, so returning null is all that is left to do.
                                    if (fetchFailed)
                                        return null;

                                    // set has children flag
                                    hasChildren = true;
                                }
                                else
                                {
                                    if (escQuery.StartsWith ("part://")) {
                                        NodeFactory.FetchNodesWithPartUri (_activityGeneric, escQuery,
                                            (IEnumerable<INode> nodes) => {
                                                listNodes = nodes;
                                                Utilities.ConsoleLog (System.Linq.Enumerable.Count (listNodes));
                                                Utilities.ConsoleLog (string.Empty);
                                            },
                                            (Exception ex) => {
                                                fetchFailed = true;
                                                listNodes = new List<INode>();
                                                _activityGeneric.RunOnUiThread(() =>
                                                    {
                                                        activity.HideProgress();
                                                        activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"),
                                                        app.Localisation.GetStringWithKey("UnableToContactServer"));
                                                    });
                                            });
                                    } else {
                                        NodeFactory.FetchWithQuery (_activityGeneric, escQuery,
                                            (IEnumerable<INode> nodes) => {
                                                listNodes = nodes;
                                            },
                                            (Exception ex) => {
                                                fetchFailed = true;
                                                listNodes = new List<INode>();
                                                _activityGeneric.RunOnUiThread(() =>
                                                    {
                                                        activity.HideProgress();
                                                        activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"),
                                                        app.Localisation.GetStringWithKey("UnableToContactServer"));
                                                    });
                                            });
                                    }

                                    // The same 100 ms poll as above. Here node is null, so the
                                    // method's result comes from the final selection over
                                    // listNodes.
                                    while (listNodes == null) {
                                        Java.Lang.Thread.Sleep (100);
                                    }

                                    if (fetchFailed)
                                        return null;
                                }
                            }

                            // Root results are stored with false as the second flag. Query results
                            // pass true unless the current activity is a root browser activity.
                            if (initType == "Root")
                            {
                                await nodeStore.Add(listNodes, false, false);
                            }
                            else if (initType == "Query")
                            {
                                bool hasDoneAction = true;

                                var currentActivity = app.CurrentActivity;
                                // Exact type check on the current activity. Any other activity
                                // type, or none at all, keeps hasDoneAction true.
                                if (currentActivity != null && currentActivity.GetType() == typeof(ABS_Browser_Activity))
                                {
                                    ABS_Browser_Activity briefcaseActivity = (ABS_Browser_Activity)currentActivity;
                                    if (briefcaseActivity.activityIsRoot)
                                        hasDoneAction = false;
                                }

                                await nodeStore.Add(listNodes, hasDoneAction, false);
                            }

                            // Runs after the store step and returns at once; the image work
                            // happens on another thread.
                            NavigationProcessor.ProcessImagesAndPrefetch(listNodes, _activityGeneric);
                            break;
                        // Search stores and prefetches the results without a null or empty check.
                        // The final selection then picks the single parentless node, or the only
                        // node, from them.
                        case 1:
                            activity.ShowProgress(app.Localisation.GetStringWithKey("Searching"));
                            string keywords = parameters["Keywords"];
                            listNodes = Communications.SearchServices(_activityGeneric, keywords);

                            await nodeStore.Add(listNodes, true, false);
                            NavigationProcessor.ProcessImagesAndPrefetch(listNodes, _activityGeneric);
                            break;
                        case 2:
                            // Wallet addition form: SecureWalletPickerItemType must be present in
                            // parameters. A null or empty reply ends with the server error dialog
                            // and null.
                            var secureWalletPickerItemType = parameters["SecureWalletPickerItemType"];
                            listNodes = Communications.GetWalletAdditionForm(_activityGeneric, secureWalletPickerItemType);
                            if (listNodes == null || listNodes.Count() == 0)
                            {
                                activity.HideProgress();
                                activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), app.Localisation.GetStringWithKey("UnableToContactServer"));
                                return null;
                            }

                            // payment card picker
                            if (listNodes.First() is Node.FormControls.PaymentCardPicker)
                            {
                                // A payment card picker form is not shown as a page. The picker
                                // node is stored first so the scanner result can later be matched
                                // to it by ID, and then the card scanning activity is started.
                                await nodeStore.Add(listNodes.First(), true, false);
                                var nodePaymentCardPicker = (Node.FormControls.PaymentCardPicker)listNodes.First();

                                // start the service specific activity
                                Intent intentPaymentCardPicker = new Intent();
                                // Scanner options: expiry required, CVV and postal code not
                                // required, logo hidden, and the sender flag set to false.
                                intentPaymentCardPicker.SetClass(_activityGeneric, typeof(Card.IO.CardIOActivity));
                                intentPaymentCardPicker.PutExtra(Card.IO.CardIOActivity.ExtraRequireExpiry, true);
                                intentPaymentCardPicker.PutExtra(Card.IO.CardIOActivity.ExtraRequireCvv, false);
                                intentPaymentCardPicker.PutExtra(Card.IO.CardIOActivity.ExtraRequirePostalCode, false);
                                intentPaymentCardPicker.PutExtra(Card.IO.CardIOActivity.ExtraHideCardioLogo, true);
                                intentPaymentCardPicker.PutExtra("io.card.payment.intentSenderIsPayPal", false);

                                // The current activity must be an ABS_Browser_Activity; the cast
                                // throws otherwise.
                                var currentActivity = (ABS_Browser_Activity)app.CurrentActivity;
                                // Starting for result and recording the picker ID and target URI
                                // happen in one UI-thread block. Both fields are therefore set
                                // before any result can be delivered to that activity, and request
                                // code 101 is what its result handler receives back.
                                currentActivity.RunOnUiThread(() =>
                                {
                                    // start the activitu as for result
                                    currentActivity.StartActivityForResult(intentPaymentCardPicker, 101);
                                    // save the node ID and target uri
                                    currentActivity.PaymentCardPickerID = nodePaymentCardPicker.ID;
                                    currentActivity.PaymentCardPickerTargetUri = nodePaymentCardPicker.TargetUri;
                                });

                                // Null tells the caller the request is handled and no page should
                                // open.
                                return null;
                            }

                            // Any other form is treated as an ordinary page: stored, prefetched,
                            // and left to the final selection.
                            activity.ShowProgress("Loading registration");
                            await nodeStore.Add(listNodes, true, false);
                            NavigationProcessor.ProcessImagesAndPrefetch(listNodes, _activityGeneric);
                            break;
                        // Control click: the server's reply to a tapped control decides what
                        // happens, from a dialog or a picker to navigation. Most branches
                        // therefore act themselves and return null.
                        case 3: // event nav action
                            string controlNodeID = parameters["ControlNodeID"];

                            INode controlNode = nodeStore.NodeWithID(controlNodeID);

                            // The progress dialog can be cancelled unless the control carries
                            // Button.IsCancelable set to "0". An unknown control ID keeps it
                            // cancelable.
                            bool progressIsCancelable = true;
                            if (controlNode != null)
                            {
                                if (controlNode.Tags.ContainsKey("Button.IsCancelable") && controlNode.Tags["Button.IsCancelable"] == "0")
                                {
                                    progressIsCancelable = false;
                                }
                            }

                            // A control-specific caption from Button.ProgressCaption wins over the
                            // generic loading message.
                            if (controlNode != null && controlNode.Tags.ContainsKey("Button.ProgressCaption"))
                            {
                                activity.ShowProgress(controlNode.Tags["Button.ProgressCaption"].ToString(), progressIsCancelable);
                            }
                            else
                            {
                                activity.ShowProgress(app.Localisation.GetStringWithKey("LoadingContent"), progressIsCancelable);
                            }

                            // Only the first returned node's type picks the branch below. The
                            // other nodes are stored or passed along with it.
                            listNodes = Communications.HandleControlClickEvent(_activityGeneric, controlNode);
                            if (listNodes != null && listNodes.Count() > 0)
                            {
                                // A simple request is handed to the current activity, which must
                                // be a Base_ActionBarActivity, to present. Progress is hidden
                                // first.
                                if (listNodes.First() is Node.Internal.SimpleRequest)
                                {
                                    Base_ActionBarActivity async_SimpleRequestActivity = (Base_ActionBarActivity)app.CurrentActivity;

                                    activity.HideProgress();
                                    NavigationProcessor.HandleSimpleRequest(async_SimpleRequestActivity, listNodes);

                                    return null;
                                }
                                else if (listNodes.First() is Node.Internal.SimpleResponse)
                                {
                                    if (listNodes.First().Tags != null && listNodes.First().Tags.ContainsKey("ClientAction.Navigate.Back"))
                                    {
                                        // show dialog on activity resume
                                        if (listNodes.First().Tags.ContainsKey("ClientAction.Navigate.Back"))
                                            app.ShowDialogInfoOnActivityResume = "toast://" + listNodes.First().Name;
                                        else
                                            app.ShowDialogInfoOnActivityResume = listNodes.First().Name;

                                        // The cast requires the current activity to be an
                                        // ABS_Browser_Activity before it is finished.
                                        var closeCurrentActivity = (ABS_Browser_Activity)app.CurrentActivity;
                                        closeCurrentActivity.Finish();
                                    }
                                    else
                                    {
                                        var currentActivity = (ABS_Browser_Activity)app.CurrentActivity;
                                        currentActivity.RunOnUiThread(() =>
                                        {
                                            currentActivity.HideProgress();
                                            currentActivity.ShowDialog(app.Localisation.GetStringWithKey("Information"), listNodes.First().Name);
                                        });
                                    }

                                    return null;
                                }
                                else if (listNodes.First() is Node.Internal.Error)
                                {
                                    // Server error nodes carry their message in Name, which is
                                    // shown instead of the generic text.
                                    _activityGeneric.RunOnUiThread(() =>
                                    {
                                        activity.HideProgress();
                                        activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), listNodes.First().Name);
                                    });
                                    return null;
                                }
                                else
                                {
                                    // Anything else is content. A Node.QueryResult in the reply is
                                    // split off first, and its ParentID is cleared so it stands as
                                    // its own root.
                                    var nodeQueryResult = listNodes.Where(n => n.Type == "Node.QueryResult").FirstOrDefault();
                                    if (nodeQueryResult != null)
                                    {
                                        // store the query result in its own node
                                        List<INode> listInlineVouchers = new List<INode>();
                                        listInlineVouchers.Add(nodeQueryResult);

                                        nodeQueryResult.ParentID = string.Empty;

                                        // For voucher results, the query result and every node
                                        // whose AncestorIDs contain its ID are moved out of
                                        // listNodes and stored separately. Example: a reply [Q, V1
                                        // under Q, L] leaves listNodes as [L] and stores [Q, V1]
                                        // as vouchers. Other child types leave the query result in
                                        // listNodes.
                                        if (nodeQueryResult.CommonChildType == "Node.Voucher")
                                        {
                                            // find inline vouchers that come with the nodelist
                                            // populate a new list with these vouchers and a store it as a query result object
                                            listNodes.ForEach(inlineNode =>
                                            {
                                                if (inlineNode.AncestorIDs.Contains(nodeQueryResult.ID))
                                                    listInlineVouchers.Add(inlineNode);
                                            });

                                            // remove the vouchers from listNodes
                                            var listNodesAsList = listNodes.ToList();

                                            // listInlineVouchers includes the query result itself,
                                            // so it is removed from listNodes as well.
                                            listInlineVouchers.ForEach(inlineVoucher =>
                                            {
                                                listNodesAsList.Remove(inlineVoucher);
                                            });

                                            // update listNodes list
                                            listNodes = listNodesAsList;

                                            // store new vouchers
                                            Task task = new Task(async () =>
                                            {
                                                await NodeFactory.StoreVouchers(app, _activityGeneric, listInlineVouchers, null, nodeStore);
                                            });

                                            // The task is started but not awaited. Voucher storage
                                            // runs alongside the rest of this branch, and no
                                            // exception from it reaches this method.
                                            task.Start();
                                        }
                                    }

                                    // A user node means a login succeeded. A toast confirms it on
                                    // the UI thread, and no page is opened from this reply.
                                    if (listNodes.First() is Node.Internal.User)
                                    {
                                        _activityGeneric.RunOnUiThread(() =>
                                        {
                                            Toast.MakeText((Context)Android.App.Application.Context, app.Localisation.GetStringWithKey("YouHaveBeenLoggedIn"), ToastLength.Long).Show();
                                        });

                                        // lets check if we launched as a server login activity
                                        // if this was the case we need to re-launch the UI in the correct root context
                                        if (app.ServerLaunchLogin)
                                        {
                                            // first lets store the brand content nodes and set them as the brand content
                                            // in order to display the correct root node
                                            listNodes = Communications.GetBrandContentNodes(_activityGeneric, app.PackageName, app);
                                            // When the app was launched into a server login, brand
                                            // content is fetched to rebuild the root. If the first
                                            // node is an error node, its message is toasted and
                                            // its client actions run instead; ServerLaunchLogin is
                                            // then left set.
                                            if (listNodes.First().Type != "Node.Internal.Error")
                                            {
                                                // The brand content ID is saved to settings and to
                                                // the application, and its nodes stored, only when
                                                // the node has IsRootContent set to "1". Either way
                                                // a Root nav action is then started on the first
                                                // node.
                                                if (listNodes.First().HasTag("IsRootContent") && listNodes.First().Tags["IsRootContent"] == "1")
                                                {
                                                    Settings.SaveSetting(Android.App.Application.Context, "BrandContent", listNodes.First().ID);
                                                    app.BrandContent = listNodes.First().ID;

                                                    await app.NodeStore.Add(listNodes, false, false);
                                                }

                                                // reset flag
                                                app.ServerLaunchLogin = false;

                                                // The Root nav action runs on a new thread. Its
                                                // callback opens the root browser activity on a new
                                                // task with the returned ID and the IsRoot flag.
                                                var parametersLogin = new Dictionary<string, string>();
                                                parametersLogin.Add("InitType", "Root");
                                                parametersLogin.Add("Query", listNodes.First().ID);
                                                NavigationProcessor.GetNodeIDForNavAction(parametersLogin, activity, (string strNodeID) => {
                                                    // create new intent
                                                    _activityGeneric.RunOnUiThread(() =>
                                                    {
                                                        // go to root activity
                                                        Intent intentRoot = new Intent();
                                                        intentRoot.SetClass(_activityGeneric, typeof(ABS_Browser_Activity));
                                                        intentRoot.AddFlags(ActivityFlags.NewTask);
                                                        intentRoot.PutExtra("NodeID", strNodeID);
                                                        intentRoot.PutExtra("IsRoot", true);

                                                        _activityGeneric.StartActivity(intentRoot);

                                                        // close all current activities
                                                        try
                                                        {
                                                            // Every activity recorded during the login launch is
                                                            // finished and the tracker is emptied, so only the
                                                            // new root remains. Exceptions here are ignored.
                                                            foreach (var serverLianchLoginActivity in app.ServerLaunchLoginActivityTracker)
                                                            {
                                                                if (serverLianchLoginActivity != null)
                                                                    serverLianchLoginActivity.FinishActivity();
                                                            }

                                                            app.ServerLaunchLoginActivityTracker.Clear();
                                                        }
                                                        catch {}
                                                    });
                                                });
                                            }
                                            else
                                            {
                                                _activityGeneric.RunOnUiThread(() =>
                                                {
                                                    Toast.MakeText((Context)Android.App.Application.Context, listNodes.First().Name, ToastLength.Long).Show();
                                                });

                                                app.HandleClientActions(listNodes.First(), false, false);
                                            }
                                        }

                                        return null;
                                    }

                                    // Tag-driven actions are checked in this order: log out,
                                    // replace root, return to root and refresh, then the picker
                                    // types and links. The first match wins.
                                    if (listNodes.First().TagValueIsTrue("ClientAction.Navigate.LogoutUser"))
                                    {
                                        app.HandleClientAction_Navigate_LogOutUser(activity, listNodes);
                                        return null;
                                    }

                                    // Replace root is the only branch of this chain that does not
                                    // return. It goes on to the image prefetch below and then to
                                    // the final selection, which can still hand back a node ID.
                                    if (listNodes.First().TagValueIsTrue("ClientAction.Navigate.ReplaceRoot"))
                                    {
                                        app.HandleClientAction_ReplaceRoot(activity, listNodes);
                                    }
                                    else
                                        if (listNodes.First().TagValueIsTrue("ClientAction.Navigate.ReturnToRootAndRefresh"))
                                    {
                                        app.HandleClientAction_ReturnToRootAndRefresh(activity, listNodes, true);
                                        return null;
                                    }
                                    else if (listNodes.First() is Node.FormControls.BarcodePicker)
                                    {
                                        // store all the nodes first
                                        await nodeStore.Add(listNodes.First(), true, false);
                                        var nodeBarcodePicker = (Node.FormControls.BarcodePicker)listNodes.First();

                                        ABS_Browser_Activity currentActivity = (ABS_Browser_Activity)app.CurrentActivity;

                                        // From API 23 on, camera access is a runtime permission,
                                        // so it is requested when not yet granted, with the picker
                                        // node passed along. On older versions it was granted at
                                        // install time, and the scanner opens directly.
                                        if ((int)Build.VERSION.SdkInt >= 23)
										{
                                            if (ContextCompat.CheckSelfPermission(currentActivity, Android.Manifest.Permission.Camera) != Android.Content.PM.Permission.Granted)
											{
												currentActivity.RequestBarcodeScanningCameraPermission(nodeBarcodePicker);
											}
											else
											{
												currentActivity.OpenBarcodeScanningActivity(currentActivity, nodeBarcodePicker);
											}
										}
										else
										{
                                            currentActivity.OpenBarcodeScanningActivity(currentActivity, nodeBarcodePicker);

										}
									
									
                                        return null;
                                    }
                                    else if (listNodes.First() is Node.FormControls.PaymentCardPicker)
                                    {
                                        // store all the nodes first
                                        await nodeStore.Add(listNodes.First(), true, false);
                                        // Same flow as the wallet-form card picker: store the
                                        // picker, launch the scanner with request code 101, and
                                        // record its ID and target URI on the current activity.
                                        var nodePaymentCardPicker = (Node.FormControls.PaymentCardPicker)listNodes.First();

                                        // start the service specific activity
                                        Intent intentPaymentCardPicker = new Intent();
                                        intentPaymentCardPicker.SetClass(_activityGeneric, typeof(Card.IO.CardIOActivity));
                                        intentPaymentCardPicker.PutExtra(Card.IO.CardIOActivity.ExtraRequireExpiry, true);
                                        intentPaymentCardPicker.PutExtra(Card.IO.CardIOActivity.ExtraRequireCvv, false);
                                        intentPaymentCardPicker.PutExtra(Card.IO.CardIOActivity.ExtraRequirePostalCode, false);
                                        intentPaymentCardPicker.PutExtra(Card.IO.CardIOActivity.ExtraHideCardioLogo, true);
                                        intentPaymentCardPicker.PutExtra("io.card.payment.intentSenderIsPayPal", false);

                                        var currentActivity = (ABS_Browser_Activity)app.CurrentActivity;
                                        currentActivity.RunOnUiThread(() =>
                                        {
                                            // start the activitu as for result
                                            currentActivity.StartActivityForResult(intentPaymentCardPicker, 101);
                                            // save the node ID and target uri
                                            currentActivity.PaymentCardPickerID = nodePaymentCardPicker.ID;
                                            currentActivity.PaymentCardPickerTargetUri = nodePaymentCardPicker.TargetUri;
                                        });

                                        return null;
                                    }
                                    else if (listNodes.First() is Node.FormControls.AndroidPayPicker)
                                    {
                                        // store all the nodes first
                                        await nodeStore.Add(listNodes.First(), true, false);
                                        // The remaining pickers each run in their own activity,
                                        // told which stored picker node to use through an ID
                                        // extra. The node is stored first so that activity can
                                        // find it.
                                        var nodeAndroidPayPicker = (Node.FormControls.AndroidPayPicker)listNodes.First();

                                        // start the android pay picking activity
                                        Intent intentAndroidPayPicker = new Intent();
                                        intentAndroidPayPicker.SetClass(_activityGeneric, typeof(AndroidPayPickerActivity));
                                        intentAndroidPayPicker.PutExtra("NodeAndroidPayPickerID", nodeAndroidPayPicker.ID);
                                        app.CurrentActivity.StartActivity(intentAndroidPayPicker);

                                        return null;
                                    }
                                    else if (listNodes.First() is Node.FormControls.VZeroPicker)
                                    {
                                        // store all of the nodes first
                                        await nodeStore.Add(listNodes.First(), true, false);
                                        var nodeVZeroPicker = (Node.FormControls.VZeroPicker)listNodes.First();

                                        // start the v.zero picking activity
                                        Intent intentVZeroPicker = new Intent();
                                        intentVZeroPicker.SetClass(_activityGeneric, typeof(VZeroPickerActivity));
                                        intentVZeroPicker.PutExtra("NodeVZeroPickerID", nodeVZeroPicker.ID);
                                        app.CurrentActivity.StartActivity(intentVZeroPicker);

                                        return null;
                                    }
                                    else if (listNodes.First() is Node.FormControls.SocialLoginPicker)
                                    {
                                        // store all of the nodes first
                                        await nodeStore.Add(listNodes.First(), true, false);
                                        var nodeSocialLoginPicker = (Node.FormControls.SocialLoginPicker)listNodes.First();

                                        // start the android social login activity
                                        Intent intentSocialLoginPicker = new Intent();
                                        intentSocialLoginPicker.SetClass(_activityGeneric, typeof(SocialLoginActivity));
                                        intentSocialLoginPicker.PutExtra("NodeSocialLoginPickerID", nodeSocialLoginPicker.ID);
										app.CurrentActivity.StartActivity(intentSocialLoginPicker);

                                        return null;
                                    }
                                    else
                                        if (listNodes.First() is Node.Link)
                                    {
                                        await nodeStore.Add(listNodes, true, false);

                                        // A link reply is stored with the rest of the list and
                                        // then followed as though the user had tapped it.
                                        var linkNode = listNodes.First();
                                        // process before continuing
                                        NavigationProcessor.StartNavigationIntent(linkNode, _activityGeneric);

                                        return null;
                                    }
                                    else
                                    {
                                        // process images before continuing
                                        await nodeStore.Add(listNodes, true, false);
                                        // Any other content is stored, and navigation starts from
                                        // its first node. StartNavigationIntent comes back into
                                        // this method through a new nav action.
                                        NavigationProcessor.StartNavigationIntent(listNodes.First(), _activityGeneric);

                                        return null;
                                    }

                                    // process image and prefetch
                                    NavigationProcessor.ProcessImagesAndPrefetch(listNodes, _activityGeneric);
                                }
                            }
                            else
                            {
                                // A null or empty reply to a control click shows the server error
                                // dialog.
                                activity.HideProgress();
                                activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), app.Localisation.GetStringWithKey("UnableToContactServer"));

                                return null;
                            }
                            break;
                        case 4: // alias - redirect

                            // Alias: the stored node named by NodeIDToQuery stands in for the
                            // target. With cached children the looked-up node is returned itself;
                            // after a fetch, the Alias branch of the final selection returns the
                            // first fetched node instead.
                            string tempQueryID = parameters["NodeIDToQuery"];
                            // This node must exist in the store, because its ID is read on the
                            // next line without a null check.
                            INode origionalNode = nodeStore.NodeWithID(tempQueryID);

                            // Applies the same //@ID= and quote stripping as the Query case. For
                            // an ID without that wrapper, this finds the same node again.
                            node = nodeStore.NodeWithID(origionalNode.ID.Replace("//@ID=", "").Replace("'", ""));

                            hasChildren = nodeStore.HasChildren(origionalNode.ID);

                            if (hasChildren)
                            {
                                listNodes = nodeStore.Children(origionalNode.ID);
                            }
                            else
                            {
                                activity.ShowProgress(app.Localisation.GetStringWithKey("LoadingContent"));
                                // Queries by the alias node. A null or empty reply ends with the
                                // error dialog and null.
                                listNodes = Communications.QueryWithNode(_activityGeneric, origionalNode);
                                
                                if (listNodes != null && listNodes.Count() > 0)
                                {
                                    await nodeStore.Add(listNodes, true, false);
                                    NavigationProcessor.ProcessImagesAndPrefetch(listNodes, _activityGeneric);
                                }
                                else
                                {
                                    activity.HideProgress();
                                    activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), app.Localisation.GetStringWithKey("UnableToContactServer"));
                                    return null;
                                }
                            }

                            break;
                        // Checkout submits the bucket and stores the reply. On failure the dialog
                        // is shown, and the final selection returns null for a null or empty list.
                        case 5: // checkout
                            activity.ShowProgress("Checking out");
                            var bucketID = parameters["BucketID"];

                            listNodes = Communications.SubmitBucket(_activityGeneric, bucketID);
                            if (listNodes != null && listNodes.Count() > 0)
                            {
                                await nodeStore.Add(listNodes, true, false);
                                NavigationProcessor.ProcessImagesAndPrefetch(listNodes, _activityGeneric);
                            }
                            else
                            {
                                activity.HideProgress();
                                activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), app.Localisation.GetStringWithKey("UnableToContactServer"));
                            }

                            break;
                        // Refresh checkout makes the same submission as checkout but always
                        // returns null, so the reply is stored without the caller navigating.
                        case 6: // refresh checkout
                            activity.ShowProgress("Checking out");
                            var bucketIDOnRefresh = parameters["BucketID"];

                            listNodes = Communications.SubmitBucket(_activityGeneric, bucketIDOnRefresh);
                            if (listNodes != null && listNodes.Count() > 0)
                            {
                                await nodeStore.Add(listNodes, true, false);
                                NavigationProcessor.ProcessImagesAndPrefetch(listNodes, _activityGeneric);
                            }
                            else
                            {
                                activity.HideProgress();
                                activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), app.Localisation.GetStringWithKey("UnableToContactServer"));
                            }

                            return null;
                        // The account editor follows the same store-or-error pattern and ends in
                        // the final selection.
                        case 7: // get account editor
                            activity.ShowProgress("Loading account details");
                            listNodes = Communications.GetAccountEditor(_activityGeneric);
                            if (listNodes != null && listNodes.Count() > 0)
                            {
                                await nodeStore.Add(listNodes, true, false);
                                NavigationProcessor.ProcessImagesAndPrefetch(listNodes, _activityGeneric);
                            }
                            else
                            {
                                activity.HideProgress();
                                activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), app.Localisation.GetStringWithKey("UnableToContactServer"));
                            }

                            break;
                        // App link: both URL and the ContextNodeID key must be present in
                        // parameters, even when ContextNodeID's value is blank.
                        case 8: // app link
                            if (parameters.ContainsKey("ProgressCaption"))
                            {
                                activity.ShowProgress(parameters["ProgressCaption"]);
                            }
                            else
                            {
                                activity.ShowProgress(app.Localisation.GetStringWithKey("LoadingContent"));
                            }

                            var url = parameters["URL"];
                            var postData = string.Empty;

                            var contextNodeID = parameters["ContextNodeID"];
                            // When a context node is named and found in the store, its XML goes
                            // with the request as post data. Otherwise the post data stays empty.
                            if (!string.IsNullOrWhiteSpace(contextNodeID))
                            {
                                INode contextNode = new Node();

                                contextNode = nodeStore.NodeWithID(contextNodeID);
                                if (contextNode != null)
                                {
                                    postData = contextNode.ToXml();
                                }
                            }

                            // A non-empty reply is stored, prefetched and navigated from its first
                            // node. The method returns null either way, and an empty reply shows
                            // no dialog here.
                            listNodes = Communications.SubmitAppLinkString(_activityGeneric, url, postData);
                            if (listNodes != null && listNodes.Count() > 0)
                            {
                                await nodeStore.Add(listNodes, true, false);
                                NavigationProcessor.ProcessImagesAndPrefetch(listNodes, _activityGeneric);

                                NavigationProcessor.StartNavigationIntent(listNodes.First(), _activityGeneric);
                            }

                            return null;
                        // Barcode result: the stored picker node, which holds the scanned data, is
                        // submitted. TargetUri must be present in parameters.
                        case 9: // barcode picker result nav action
                            if (parameters.ContainsKey("ProgressCaption"))
                            {
                                activity.ShowProgress(parameters["ProgressCaption"]);
                            }
                            else
                            {
                                activity.ShowProgress(app.Localisation.GetStringWithKey("LoadingContent"));
                            }

                            var targetUri = parameters["TargetUri"];

                            var barcodePickerID = parameters["BarCodePickerID"];

                            // A blank picker ID skips everything. listNodes then stays null, so
                            // the final selection returns null.
                            if (!string.IsNullOrWhiteSpace(barcodePickerID))
                            {
                                INode barCodePicker = nodeStore.NodeWithID(barcodePickerID);

                                if (barCodePicker != null)
                                    postData = barCodePicker.ToXml();

                                listNodes = Communications.SubmitBarcodePickerResult(_activityGeneric, barCodePicker);

                                // The current activity must be an ABS_Browser_Activity or null.
                                // Only when it is non-null are replies shown or followed.
                                var currentActivity = (ABS_Browser_Activity)app.CurrentActivity;

                                // check if this is a simple response node
                                if (listNodes != null && listNodes.Count() > 0)
                                {

                                    if (currentActivity != null)
                                    {						
                                        // A simple response shows an information dialog and an
                                        // error shows a sorry dialog, both on the UI thread. Any
                                        // other reply is stored and navigated from its first node.
                                        if (listNodes.First() is Node.Internal.SimpleResponse)
                                        {			
                                            currentActivity.RunOnUiThread (() => {
                                                currentActivity.HideProgress();
                                                currentActivity.ShowDialog(app.Localisation.GetStringWithKey("Information"), listNodes.First().Name);
                                            });													

                                        }
                                        else if (listNodes.First() is Node.Internal.Error)
                                        {
                                            currentActivity.RunOnUiThread (() => {
                                                currentActivity.HideProgress();
                                                currentActivity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), listNodes.First().Name);
                                            });
                                        }
                                        else
                                        {
                                            await nodeStore.Add(listNodes, true, false);
                                            NavigationProcessor.StartNavigationIntent(listNodes.First(), _activityGeneric);
                                        }
                                    }
                                }
                                else
                                {
                                    currentActivity.RunOnUiThread (() => {
                                        activity.HideProgress();
                                        activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), app.Localisation.GetStringWithKey("UnableToContactServer"));
                                    });
                                }
                            }

                            // This case breaks instead of returning, so the reply also passes
                            // through the SimpleRequest check and the final selection below.
                            break;
                        case 10: // get end point URL
                            // End-point URL: the caller's EndPointUrl is requested, and the reply
                            // is stored and prefetched, or the error dialog is shown.
                            activity.ShowProgress(app.Localisation.GetStringWithKey("LoadingContent"));

                            var endPointUrl = parameters["EndPointUrl"];

                            listNodes = Communications.GetEndPointUrl(_activityGeneric, endPointUrl);
                            if (listNodes != null && listNodes.Count() > 0)
                            {
                                await nodeStore.Add(listNodes, true, false);
                                NavigationProcessor.ProcessImagesAndPrefetch(listNodes, _activityGeneric);
                            }
                            else
                            {
                                activity.HideProgress();
                                activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), app.Localisation.GetStringWithKey("UnableToContactServer"));
                            }

                            break;

                        case 11: // server login 
                            // Server login fetches the authentication form and stores it like a
                            // page. The final selection may then return its top node for the
                            // caller to open.
                            activity.ShowProgress(app.Localisation.GetStringWithKey("PleaseWait"));

                            // The request path carries the application's package name as the brand
                            // parameter. Application.Context must be the CoreApplication.
                            var url_serverLogin = "Galnora/ClientSupport/GetAuthenticationForm?AppBrand=" + ((CoreApplication)Android.App.Application.Context).PackageName;

                            listNodes = Communications.ServerLogin(_activityGeneric, url_serverLogin);
                            if (listNodes != null && listNodes.Count() > 0)
                            {
                                await nodeStore.Add(listNodes, true, false);
                                NavigationProcessor.ProcessImagesAndPrefetch(listNodes, _activityGeneric);
                            }
                            else
                            {
                                activity.HideProgress();
                                activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), app.Localisation.GetStringWithKey("UnableToContactServer"));
                            }

                            break;

                        // Payment card result mirrors the barcode result case, submitting the
                        // stored card picker node instead.
                        case 12: // payment card picker result nav action
                            if (parameters.ContainsKey("ProgressCaption"))
                            {
                                activity.ShowProgress(parameters["ProgressCaption"]);
                            }
                            else
                            {
                                activity.ShowProgress(app.Localisation.GetStringWithKey("LoadingContent"));
                            }

                            var paymentCardPickerID = parameters["PaymentCardPickerID"];

                            if (!string.IsNullOrWhiteSpace(paymentCardPickerID))
                            {
                                INode paymentCardPicker = nodeStore.NodeWithID(paymentCardPickerID);

                                if (paymentCardPicker != null)
                                    postData = paymentCardPicker.ToXml();

                                listNodes = Communications.SubmitPaymentCardPickerResult(_activityGeneric, paymentCardPicker);

                                var currentActivity = (ABS_Browser_Activity)app.CurrentActivity;

                                // check if this is a simple response node
                                if (listNodes != null && listNodes.Count() > 0)
                                {

                                    if (currentActivity != null)
                                    {                       
                                        if (listNodes.First() is Node.Internal.SimpleResponse)
                                        {           
                                            currentActivity.RunOnUiThread (() => {
                                                currentActivity.HideProgress();
                                                currentActivity.ShowDialog(app.Localisation.GetStringWithKey("Information"), listNodes.First().Name);
                                            });                                                  

                                        }
                                        else if (listNodes.First() is Node.Internal.Error)
                                        {
                                            currentActivity.RunOnUiThread (() => {
                                                currentActivity.HideProgress();
                                                currentActivity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), listNodes.First().Name);
                                            });                                                  
                                        }
                                        else
                                        {
                                            await nodeStore.Add(listNodes, true, false);
                                            NavigationProcessor.StartNavigationIntent(listNodes.First(), _activityGeneric);
                                        }
                                    }
                                }
                                else
                                {
                                    currentActivity.RunOnUiThread (() => {
                                        activity.HideProgress();
                                        activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), app.Localisation.GetStringWithKey("UnableToContactServer"));
                                    });
                                }
                            }

                            break;

                        case 13: //semi automated  ticket unlock
                            // Voucher unlock: a simple response shows its text, hides the unlock
                            // layout in both ticket list fragments, and runs the response's client
                            // actions.
                            activity.ShowProgress(app.Localisation.GetStringWithKey("LoadingContent"));

                            listNodes = Communications.RequestVoucherUnlock(_activityGeneric);
                            if (listNodes != null && listNodes.Count() > 0)
                            {
                                if (listNodes.First() is Node.Internal.SimpleResponse)
                                {
                                    try
                                    {
                                        activity.HideProgress();
                                        activity.ShowDialog(app.Localisation.GetStringWithKey("Information"), listNodes.First().Name);

                                        // close semi auto layout
                                        var currentActivity = (TicketWalletActivity)app.CurrentActivity;
                                        // The current activity must be a TicketWalletActivity. If
                                        // the cast throws, the catch skips the layout change and
                                        // the client actions, but the dialog has already been
                                        // shown.
                                        currentActivity.RunOnUiThread(() =>
                                        {
                                            currentActivity.activeListFragment.HideSemiAutomatedTicketUnlockLayout();
                                            currentActivity.availableListFragment.HideSemiAutomatedTicketUnlockLayout();
                                        });

                                        app.HandleClientActions(listNodes.First(), false, false);
                                    }
                                    catch
                                    {

                                    }

                                }
                                else if (listNodes.First() is Node.Internal.Error)
                                {
                                    activity.HideProgress();
                                    activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), listNodes.First().Name);
                                }
                                else
                                {
                                    // Any other reply is stored and navigated from, and then
                                    // progress is hidden.
                                    await nodeStore.Add(listNodes, true, false);
                                    NavigationProcessor.StartNavigationIntent(listNodes.First(), _activityGeneric);

                                    activity.HideProgress();
                                }
                            }
                            else
                            {
                                activity.HideProgress();
                                activity.ShowDialog(app.Localisation.GetStringWithKey("Sorry"), app.Localisation.GetStringWithKey("UnableToContactServer"));
                            }
                            break;
                    }
                }
			}
			
			// hand simple requests to the current activity
			if (listNodes != null && listNodes.FirstOrDefault() != null && listNodes.FirstOrDefault().Type == "Node.Internal.SimpleRequest")
			{
				// A reply whose first node has Type Node.Internal.SimpleRequest, from any case
				// that reaches here, is shown by the current activity and yields no node.
				Base_ActionBarActivity async_SimpleRequestActivity = (Base_ActionBarActivity)app.CurrentActivity;
				
				NavigationProcessor.HandleSimpleRequest (async_SimpleRequestActivity, listNodes);
				
				return null;
			}
			
			// try to find in list nodes
			if (node != null && hasChildren)
			{
				// Reached when node was found and has children, whether cached or just fetched.
				return node.Copy();
			}
			else
			{
				// try to find in the node store
				if (initType == "Alias")
				{
					// For an alias that was fetched, the first result stands for the target, and
					// an empty list gives null.
					var aliasNode = listNodes.FirstOrDefault();
					if (aliasNode == null)
						return null;
					
					return aliasNode.Copy();
				}
				else
				{	
					try
					{
						// Picks the one node with no ParentID, the top of the fetched page.
						// Examples: [P without a parent, C1 and C2 under P] gives P. A lone [X]
						// with a parent still gives X. Two parentless nodes make SingleOrDefault
						// throw, and the catch returns null, as it does for a null listNodes.
						node = listNodes.SingleOrDefault( n => string.IsNullOrWhiteSpace(n.ParentID));
						
						// default to single return unless list is greater than 1
						if (node == null && listNodes.Count() == 1)
							node = listNodes.Single( );
						else if (node == null)
							return null;
						
						// set node id for callback
						return node.Copy();
					}
					catch
					{
						return null;
					}
				}
			}
        }

        #endregion

        /// <summary>
        /// Hands the request to the activity, which decides how it is shown.
        /// </summary>
        public static void HandleSimpleRequest(Base_ActionBarActivity currentActivity, IEnumerable<INode> listNodes)
        {
            currentActivity.ShowSimpleRequest(listNodes);
        }

        /// <summary>
        /// Resolves the tapped node to a link URI or a target node ID, then acts on the first rule
        /// that matches: internal commands, web links, links to other apps, and finally a nav
        /// action that opens the next page.
        /// </summary>
        public static void StartNavigationIntent(INode _node, Activity _activity)
        {

            // Both start empty, and each type block below may set one of them. The blocks are
            // separate ifs, so a later matching type overwrites what an earlier one set.
            string nodeID = string.Empty;
            string linkUri = string.Empty;

            // A geo tag without ClickLinkUri cannot be navigated, and the method returns at once.
            if (_node is Node.GeoTag)
            {
                // lets get the target URI from the click link client action
                if (_node.HasTags() && _node.Tags.ContainsKey("ClickLinkUri"))
                {
                    linkUri = _node.Tags["ClickLinkUri"];
                }
                else
                    return;

            }

            if (_node is Node.Link)
            {
                Node.Link linkNode = _node as Node.Link;
                linkUri = linkNode.Uri;
            }

            if (_node is Node.Media.Image)
            {
                Node.Media.Image mediaImageNode = _node as Node.Media.Image;

                if (!mediaImageNode.LinkUri.StartsWith("part://"))
                {
                    linkUri = mediaImageNode.LinkUri;
                }
                else
                {
                    nodeID = mediaImageNode.LinkUri;
                }
            }

            if (_node is Node.FormControls.Button)
            {
                Node.FormControls.Button buttonNode = _node as Node.FormControls.Button;

                if (!buttonNode.TargetUri.StartsWith("part://"))
                {
                    linkUri = buttonNode.TargetUri;
                }
                else
                {
                    nodeID = buttonNode.TargetUri;
                }
            }

            if (linkUri.StartsWith("galnora://") || linkUri.StartsWith("internal://") || linkUri.StartsWith("http://shortlinks.example"))
            {
                var searchString = new System.Text.StringBuilder(linkUri);
                var lastSeparator = searchString.ToString().LastIndexOf('/');
                nodeID = linkUri.Substring(lastSeparator + 1);

				// The ticket commands open the ticket wallet for the current browser activity's
				// root node, optionally on the active, available or expired tab.
				if (nodeID == "tickets")
				{
					// open ticket list
					CoreApplication app = (CoreApplication)_activity.Application;
					var currentActivity = (ABS_Browser_Activity)app.CurrentActivity;
		
					// navigate
					NavigationProcessor.OpenTicketListActivity(currentActivity, currentActivity.nodeRoot.ID);
					return;
				}
				
				if (nodeID == "tickets_activelist")
				{
					// open ticket list
					CoreApplication app = (CoreApplication)_activity.Application;
					var currentActivity = (ABS_Browser_Activity)app.CurrentActivity;
		
					// navigate
					NavigationProcessor.OpenTicketListActivity(currentActivity, currentActivity.nodeRoot.ID, "active");
					return;
				}
				
				if (nodeID == "tickets_availablelist")
				{
					// open ticket list
					CoreApplication app = (CoreApplication)_activity.Application;
					var currentActivity = (ABS_Browser_Activity)app.CurrentActivity;
		
					// navigate
					NavigationProcessor.OpenTicketListActivity(currentActivity, currentActivity.nodeRoot.ID, "available");
					return;
				}
				
				if (nodeID == "tickets_expiredlist")
				{
					// open ticket list
					CoreApplication app = (CoreApplication)_activity.Application;
					var currentActivity = (ABS_Browser_Activity)app.CurrentActivity;
		
					// navigate
					NavigationProcessor.OpenTicketListActivity(currentActivity, currentActivity.nodeRoot.ID, "expired");
					return;
				}
				// back?id=X splits on '=' into [back?id, X]. X becomes the ID to navigate back to,
				// return-to-root is set, X is dropped from the back-stack removal list, and the
				// current activity finishes. Exceptions in these steps are ignored, and the method
				// returns either way.
				if (nodeID.StartsWith("back?id="))
				{
					try
					{
						var app = (CoreApplication)_activity.Application;
						string[] backComponents = nodeID.Split('=');
						app.NavigateBackToID = backComponents[1];
						app.ReturnToRoot = true;

						if(app.ActivityBrowserIDsToRemoveFromBackStack.Contains(app.NavigateBackToID))
							app.ActivityBrowserIDsToRemoveFromBackStack.Remove(app.NavigateBackToID);

						//close activity
						app.CurrentActivity.Finish();

					}
					catch
					{
					
					}

					return;
				}

				// back only finishes the current browser activity.
				if (nodeID == "back")
				{
					// get current activity
					var app = (CoreApplication)_activity.Application;
					var currentActivity = (ABS_Browser_Activity)app.CurrentActivity;

					// close activity
					currentActivity.Finish();
					return;
				}

				// home sets ReturnToRoot before finishing, so the activities below can unwind to
				// the root.
				if (nodeID == "home")
				{
					// return to root
					CoreApplication app = (CoreApplication)_activity.Application;
					app.ReturnToRoot = true;
				
					// close activity
					var currentActivity = (ABS_Browser_Activity)app.CurrentActivity;
					currentActivity.Finish();
					return;
				}
				
				// activetickets passes "splash" as the node ID. OpenActiveTicketActivity uses it
				// only when it falls back to the ticket wallet.
				if (nodeID == "activetickets")
				{
					// open active ticket view
					CoreApplication app = (CoreApplication)_activity.Application;
					var currentActivity = (ABS_Browser_Activity)app.CurrentActivity;
		
					// navigate
					NavigationProcessor.OpenActiveTicketActivity(currentActivity, "splash");
					return;
				}
			}
			else
			{
				// A web link opens in the in-app WebViewActivity only when Link.HandleExternal is
				// "0". With the tag absent or set to anything else, it goes to the system browser.
				if (linkUri.StartsWith("http://") || linkUri.StartsWith("https://"))
				{
					if (_node.HasTag("Link.HandleExternal") == true && _node.GetTag("Link.HandleExternal") == "0")
					{

						// open in app web browser
						Intent intentWebView = new Intent();
						intentWebView.SetClass(_activity, typeof(WebViewActivity));
						intentWebView.AddFlags(ActivityFlags.NewTask);
						intentWebView.PutExtra("Uri", linkUri);

						// Link.JSRules, when present, is passed on to the web view activity.
						if (_node.HasTag("Link.JSRules"))
						{
							intentWebView.PutExtra("LinkJSRules", _node.Tags["Link.JSRules"]);
						}

						_activity.StartActivity(intentWebView);
						return;
					}
					else
					{

						// open in external browser.
						Intent callBrowser = new Intent(Intent.ActionView, Android.Net.Uri.Parse(linkUri));
						_activity.StartActivity(callBrowser);
						return;
					}

				}
				else
				{
					// other registered app
					if (!string.IsNullOrEmpty(linkUri))
					{
						// Any other non-empty URI is offered to whichever installed app handles
						// it. If starting it throws, as when no app is registered for the scheme,
						// the node's stored children are searched for a link named android
						// (ignoring case) and its URI is tried instead. A second failure is
						// logged, and the method carries on to the query below.
						try
						{
							// open in external browser.
							Intent callBrowser = new Intent();
							callBrowser.SetAction(Intent.ActionView);
							callBrowser.SetData(Android.Net.Uri.Parse(linkUri));
							callBrowser.SetFlags(ActivityFlags.NewTask);

							_activity.StartActivity(callBrowser);
							return;
						}
						catch (Exception ex)
						{
							// attempt to find node with name android and 
							// fire this as a back up browsing method eg. open in external system browser when app not installed.
							var androidVCard = ((CoreApplication)_activity.Application).NodeStore.Children(_node.ID).Where(node => node is Node.Link && node.Name.ToLower() == "android").ToList().FirstOrDefault();
							if (androidVCard != null)
							{
								var androidLink = androidVCard as Node.Link;

								try
								{
									// open in external browser.
									Intent callBrowser = new Intent();
									callBrowser.SetAction(Intent.ActionView);
									callBrowser.SetData(Android.Net.Uri.Parse(androidLink.Uri));
									callBrowser.SetFlags(ActivityFlags.NewTask);

									_activity.StartActivity(callBrowser);
									return;
								}
								catch (Exception ex1)
								{
									Utilities.ConsoleLog(ex1);
								}
							}
						}
					}
				}

			}

			// Reached when no rule above returned. The node's own ID is then the default target.
			if (string.IsNullOrEmpty (nodeID)) {
				nodeID = _node.ID;
			}

			IDictionary<string, string> parameters;

			// A node with an AliasUri is opened through the Alias nav action, which resolves it by
			// the node's own ID rather than by nodeID.
			if (!string.IsNullOrEmpty(_node.AliasUri))
            {
                parameters = new Dictionary<string, string>
            {
                {"InitType", "Alias"},
                {"NodeIDToQuery", _node.ID}
            };

                NavigationProcessor.GetNodeIDForNavAction(parameters, (ICoreActivity)_activity, (string strNodeID) =>
                {
                    _activity.RunOnUiThread(() =>
                    {
                        Intent intent = new Intent();
                        intent.SetClass(_activity, typeof(ABS_Browser_Activity));
                        intent.PutExtra("NodeID", strNodeID);
                        _activity.StartActivity(intent);

                        // The transition is applied right after StartActivity, which is when
                        // Android applies an overridden pending transition.
                        NavigationProcessor.AddStartActivityTransition(_activity, strNodeID);
                    });
                });
            }
            else
            {

            // The default query wraps nodeID as //@ID='id', which the Query case strips back to
            // id. Example: nodeID 42 becomes //@ID='42'.
            parameters = new Dictionary<string, string> {
					{"InitType", "Query"},
					{"Query", "//@ID='" + nodeID + "'"}
				};



                if (_node is Node.Link)
                {
                    Node.Link linkNode = _node as Node.Link;
                    if (linkNode.Uri.StartsWith("part://"))
                    {
                        parameters = new Dictionary<string, string> {
							    {"InitType", "Query"},
							    {"Query", linkNode.Uri}
						    };
                    }

                    // check for navigation action progress caption
                    if (_node.Tags != null && _node.HasTag("Link.ProgressCaption") == true)
                    {
                        parameters["ProgressCaption"] = _node.Tags["Link.ProgressCaption"];
                    }
                }

                if (_node is Node.Media.Image)
                {
                    Node.Media.Image imageNode = _node as Node.Media.Image;
                    if (imageNode.LinkUri.StartsWith("part://"))
                    {
                        parameters = new Dictionary<string, string> {
							{"InitType", "Query"},
							{"Query", imageNode.LinkUri}
						};
                    }
                }

                if (_node is Node.FormControls.Button)
                {
                    Node.FormControls.Button buttonNode = _node as Node.FormControls.Button;
                    if (buttonNode.TargetUri.StartsWith("part://"))
                    {
                        parameters = new Dictionary<string, string> {
							{"InitType", "Query"},
							{"Query", buttonNode.TargetUri}
						};
                    }
                }

                if (_node is Node.GeoTag)
                {
                    if (linkUri.StartsWith("part://"))
                    {
                        parameters = new Dictionary<string, string> {
							{"InitType", "Query"},
							{"Query", linkUri}
						};
                    }

                    // check for navigation action progress caption
                    if (_node.Tags != null && _node.HasTag("Link.ProgressCaption") == true)
                    {
                        parameters["ProgressCaption"] = _node.Tags["Link.ProgressCaption"];
                    }
                }

                // The toast caption is added last, so no replacement above can drop it. Failures
                // while building or starting the nav action are swallowed.
                try
                {

                    // check for navigation action toast caption
                    if (_node.Tags != null && _node.HasTag("Link.ToastCaption") == true)
                    {
                        parameters["ToastCaption"] = _node.Tags["Link.ToastCaption"];
                    }

                    NavigationProcessor.GetNodeIDForNavAction(parameters, (ICoreActivity)_activity, (string strNodeID) =>
                    {
                        // In the cycle hire activity the destination may be handled in place, and
                        // its client actions run whenever it has tags. A Style.Page.ShowInParent
                        // tag renders it inside the current view. A geo tag with back set to "1"
                        // and a non-empty SelectGeoTag stores that ID for the map and finishes the
                        // activity. Both of these return without starting a new activity.
                        if (_activity.GetType() == typeof(CycleHireActivity))
                        {
                            CoreApplication app = (CoreApplication)Android.App.Application.Context;

                            CycleHireActivity cycleHireActiv = (CycleHireActivity)_activity;

                            INode node = cycleHireActiv.NodeStore.NodeWithID(strNodeID);

                            if (node != null)
                            {
                                if (node.HasTags())
                                {
                                    app.HandleClientActions(node, false, false);

                                    if (node.Tags.ContainsKey("Style.Page.ShowInParent"))
                                    {
                                        string childNodeHomeTag = node.Tags["Style.Page.ShowInParent"];
                                        cycleHireActiv.ProcessNodesInContextView(node, childNodeHomeTag);
                                        return;
                                    }
                                } 

                                if (node is Node.GeoTag)
                                {
                                    if (node.HasTags() && node.Tags.ContainsKey("ClientAction.Navigate.Back") && node.Tags["ClientAction.Navigate.Back"] == "1")
                                    {
                                        if (node.HasTags() && node.Tags.ContainsKey("ClientAction.SelectGeoTag") && !string.IsNullOrEmpty(node.Tags["ClientAction.SelectGeoTag"]))
                                        {
                                            // set static viewmodel varible to selected geotag ID
                                            app.geoTagIDToSelectOnMap = node.Tags["ClientAction.SelectGeoTag"];

                                            // close cycle hire activity
                                            cycleHireActiv.Finish();
                                            return;
                                        }
                                    }
                                }
                            }
                        }

                        // Activity.Class on the tapped node, not on the destination, chooses the
                        // activity. cyclehire opens CycleHireActivity as a root; an empty or any
                        // other value opens the browser activity.
                        string activityClass = string.Empty;
                        if (_node.Tags != null && _node.HasTag("Activity.Class") == true)
                        {
                            activityClass = _node.Tags["Activity.Class"];
                        }

                        _activity.RunOnUiThread(() =>
                        {
                            // create new intent
                            Intent intent = new Intent();

                            if (string.IsNullOrEmpty(activityClass))
                            {
                                intent.SetClass(_activity, typeof(ABS_Browser_Activity));
                            }
                            else if (activityClass == "cyclehire")
                            {
                                intent.SetClass(_activity, typeof(CycleHireActivity));
                                intent.PutExtra("IsRoot", true);
                            }
                            else
                            {
                                intent.SetClass(_activity, typeof(ABS_Browser_Activity));
                            }

                            intent.PutExtra("NodeID", strNodeID);
                            _activity.StartActivity(intent);

                            AddStartActivityTransition(_activity, strNodeID);
                        });

                    });
                }
                catch
                {}
            }
        }

        /// <summary>
        /// Looks up the destination node in the application's store and applies the animation pair
        /// for the first Style.Page.Transition tag found, in the order below. No matching tag, no
        /// node, a null activity or an empty ID leaves the default transition, and exceptions are
        /// swallowed.
        /// </summary>
        public static void AddStartActivityTransition(Activity _activity, string strNodeID)
        {
            if (_activity != null && !string.IsNullOrEmpty(strNodeID))
            {
                // apply destination node animations
                try
                {
                    CoreApplication app = (CoreApplication)Application.Context;

                    INode node = app.NodeStore.NodeWithID(strNodeID);

                    if (node != null)
                    {
                        if (node.HasTags() && node.Tags.ContainsKey("Style.Page.Transition.SlideInTop"))
                        {
                            _activity.OverridePendingTransition(Resource.Animation.SlideInTop, Resource.Animation.SlideOutBottom);
                        }
                        else if (node.HasTags() && node.Tags.ContainsKey("Style.Page.Transition.SlideInRight"))
                        {
                            _activity.OverridePendingTransition(Resource.Animation.SlideInRight, Resource.Animation.SlideOutLeft);
                        }
                        else if (node.HasTags() && node.Tags.ContainsKey("Style.Page.Transition.SlideInBottom"))
                        {
                            _activity.OverridePendingTransition(Resource.Animation.SlideInBottom, Resource.Animation.SlideOutTop);
                        }
                        else if (node.HasTags() && node.Tags.ContainsKey("Style.Page.Transition.SlideInLeft"))
                        {
                            _activity.OverridePendingTransition(Resource.Animation.SlideInLeft, Resource.Animation.SlideOutRight);
                        }
                        else if (node.HasTags() && node.Tags.ContainsKey("Style.Page.Transition.SlideOutBottom_Reveal"))
                        {
                            _activity.OverridePendingTransition(Resource.Animation.ToppleShrink, Resource.Animation.SlideOutBottom);
                        }

                    }
                }
                catch
                {}
            }
        }

        /// <summary>
        /// Opens the ticket wallet on a new task and asks it to check for new tickets. The tab
        /// extra is added only when tab is non-empty, so the default leaves the choice of tab to
        /// the wallet.
        /// </summary>
        public static void OpenTicketListActivity(Activity _activity, string _nodeID, string tab = "")
        {
            try
            {
                Intent intentTicketWallet = new Intent();
                intentTicketWallet.SetClass(_activity, typeof(TicketWalletActivity));
                intentTicketWallet.AddFlags(ActivityFlags.NewTask);
                intentTicketWallet.PutExtra("LaunchActivityNodeID", _nodeID);
                // The flag is passed as the string "true", not as a boolean extra, so the
                // receiving activity must read it as a string.
                intentTicketWallet.PutExtra("CheckForNewTickets", "true");
				
				if (!string.IsNullOrEmpty(tab))
				{
					intentTicketWallet.PutExtra("DefaultTab", tab);
				}
				
                _activity.StartActivity(intentTicketWallet);
            }
            catch
            {}
        }

       /// <summary>
       /// Counts vouchers whose Expiry is non-empty and later than now in UTC. Exactly one opens
       /// that ticket directly in a portrait browser activity through a Query nav action. Zero or
       /// several open the ticket wallet with _nodeID as its launch node. Example: expiries in the
       /// past, in the future and empty give one active ticket, so it opens directly.
       /// </summary>
       public static void OpenActiveTicketActivity(Activity _activity, string _nodeID)
        {
            try
            {
                // get tickets
                var tickets = ((CoreApplication)_activity.Application).NodeStore.Tickets();

                List<INode> activeTickets = new List<INode>();

                var nodesWithExpiries = tickets.Where(voucher => !string.IsNullOrEmpty(voucher["Expiry"])).ToList();

                foreach (INode voucher in nodesWithExpiries)
                {
                    // Expiry is parsed with the ToUTCDateTime extension and compared in UTC, so
                    // the device's time zone does not change the result.
                    DateTime expiryDate = voucher["Expiry"].ToUTCDateTime().ToUniversalTime();

                    if (expiryDate > System.DateTime.UtcNow)
                    {
                        // The cast requires each voucher to be a Node. An exception anywhere in
                        // the method is swallowed, and nothing opens.
                        activeTickets.Add((Node)voucher);
                    }
                }


                if (activeTickets.Count == 1)
                {
                    var parameters = new Dictionary<string, string>
                {
                    {"InitType", "Query"},
                    {"Query", "//@ID='" + activeTickets.FirstOrDefault().ID + "'"}
                };

                    NavigationProcessor.GetNodeIDForNavAction(parameters, (ICoreActivity)_activity, (string strNodeID) =>
                    {
                        _activity.RunOnUiThread(() =>
                        {
                            // create new intent
                            Intent intent = new Intent();
                            intent.SetClass(_activity, typeof(ABS_Browser_Activity));
                            intent.PutExtra("NodeID", strNodeID);
                            intent.PutExtra("Orientation", "portrait");
                            _activity.StartActivity(intent);
                        });

                    });
                }
                else
                {
                    Intent intentTicketWallet = new Intent();
                    intentTicketWallet.SetClass(_activity, typeof(TicketWalletActivity));
                    intentTicketWallet.AddFlags(ActivityFlags.NewTask);
                    intentTicketWallet.PutExtra("LaunchActivityNodeID", _nodeID);
                    intentTicketWallet.PutExtra("CheckForNewTickets", "true");
                    _activity.StartActivity(intentTicketWallet);
                }
            }
            catch
            {}
        }


        /// <summary>
        /// Returns at once. A new thread first adds the nodes' image URIs to the prefetch set and
        /// then starts ImagePrefetchService, so the set is filled before the service is asked to
        /// run.
        /// </summary>
        public static void ProcessImagesAndPrefetch(IEnumerable<INode> listNodes, Activity _activityGeneric)
        {
            // init image specific client routines in new thread
            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                // add to prefetch uris
                BrowserViewHelper.AddUriToAppImagePrefetchUriHashSet(listNodes, _activityGeneric);

                // start new intent for service
                Intent intentImageService = new Intent((Context)_activityGeneric, typeof(ImagePrefetchService));
                _activityGeneric.StartService(intentImageService);
            });

            thread.Start();
        }
	}
}
