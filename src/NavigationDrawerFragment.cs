/*
 * Fills a navigation drawer with the children of one node. Those children are filtered by voucher
 * status, scripted conditions, login state and group type, and each remaining node becomes a child
 * fragment added to a FlowLayout. Lifecycle order matters: OnAttach stores the browser activity,
 * and OnCreate derives the drawer's pixel width and creates the lists. OnCreateView inflates the
 * layout, resolves the node (from the saved "nodeID" when recreated) and applies background
 * styles, and OnActivityCreated drops restored children before adding freshly built ones.
 * UpdateViewData later refreshes the drawer in place by comparing node IDs between
 * listChildNodeData and listChildNodeDataViews.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Android.Util;
using Android.OS;
using Android.Views;
using Android.Content;
using Android.App;
using Android.Widget;

using Android.Support.V4.App;

namespace Core
{
    public class NavigationDrawerFragment : Android.Support.V4.App.Fragment
    {
        public CoreApplication app;
        internal ABS_Browser_Activity activity;

        public View navigationDrawerFragmentView;
        public FlowLayout flowLayoutView = null;
        /// <summary>
        /// Node whose children fill the drawer. It is set by newInstance, or looked up from the
        /// saved ID in OnCreateView after recreation.
        /// </summary>
        public INode drawerNode;

        public string styleBodyBackgroundColor = null;
        public string styleBodyBackgroundImage = null;

        /// <summary>
        /// Unfiltered children of drawerNode as returned by the node store, before any hide rules
        /// are applied.
        /// </summary>
        IEnumerable<INode> listChildren;
        /// <summary>
        /// Filtered nodes in display order. PopulateListChildNodeData only appends to it, so
        /// callers clear it first, as UpdateViewData does.
        /// </summary>
        public List<INode> listChildNodeData;
        /// <summary>
        /// Fragments currently placed in the drawer, one per displayed node, in the order they were
        /// added to the FlowLayout.
        /// </summary>
        public List<Browser_Base_Fragment> listChildNodeDataViews;

        /// <summary>
        /// Nodes found in the last UpdateViewData pass that had no fragment yet.
        /// </summary>
        public List<INode> listRefreshedChildNodesToAdd;
        /// <summary>
        /// Fragments from the last UpdateViewData pass whose node is no longer in the filtered
        /// data.
        /// </summary>
        public List<Browser_Base_Fragment> listRefreshedChildDataViewsToRemove;
        /// <summary>
        /// Fragments from the last UpdateViewData pass whose node is still present and whose
        /// content was refreshed.
        /// </summary>
        public List<Browser_Base_Fragment> listRefreshedChildDataViewsToUpdate;

        /// <summary>
        /// Drawer width in density-independent pixels. DrawerWidthPx is this times the activity
        /// density, e.g. 300 × 2.0 = 600 px, and is passed as the width to most child fragments.
        /// </summary>
        public const float DrawerWidthDp = 300f;
        public float DrawerWidthPx = 0f;


        /// <summary>
        /// The framework recreates fragments through this constructor; drawerNode is then null
        /// until OnCreateView looks it up by saved ID.
        /// </summary>
        public NavigationDrawerFragment() { }

        public static NavigationDrawerFragment newInstance(INode _drawerNode)
        {
            // The node is held only in a field, not in fragment arguments, so after recreation it
            // is recovered solely through the ID stored in OnSaveInstanceState.
            NavigationDrawerFragment navigationDrawerFragment = new NavigationDrawerFragment() { drawerNode = _drawerNode };
            return navigationDrawerFragment;
        }

        public override void OnAttach(Activity _activity)
        {
            base.OnAttach(_activity);
            // The host must be an ABS_Browser_Activity; any other activity makes this cast throw.
            activity = (ABS_Browser_Activity)_activity;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Cached here because OnCreateView uses app to resolve the node after recreation.
            app = (CoreApplication)((Activity)activity).Application;

            // Computed once the activity is known, since the density comes from it; fragments
            // built later all use this value.
            DrawerWidthPx = DrawerWidthDp * activity.activityDensity;

            // Lists already present are kept rather than replaced.
            if (listChildNodeData == null)
            {
                listChildNodeData = new List<INode>();
            }

            if (listChildNodeDataViews == null)
            {
                listChildNodeDataViews = new List<Browser_Base_Fragment>();
            }
        }

        public override void OnSaveInstanceState(Bundle savedInstanceState)
        {
            // Stores the node's ID so OnCreateView can find the node again after the fragment is
            // recreated; drawerNode must be set by this point.
            savedInstanceState.PutString("nodeID", drawerNode.ID);

            base.OnSaveInstanceState(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
        {
            // attachToRoot is false, so the container only supplies layout parameters and the
            // fragment manager attaches the view.
            navigationDrawerFragmentView = (View)inflater.Inflate(Resource.Layout.Activity_Browser_NavigationDrawer, container, false);

            if (drawerNode == null)
            {
                // On recreation the saved bundle carries the ID written in OnSaveInstanceState,
                // and the node store returns the matching node.
                drawerNode = app.NodeStore.NodeWithID(bundle.GetString("nodeID"));
            }

            if (drawerNode != null)
            {
                flowLayoutView = navigationDrawerFragmentView.FindViewById<FlowLayout>(Resource.Id.Browser_NavigationDrawer_FlowLayout);
                // Any exception while styling is swallowed, so the view is still returned, just
                // without the background styles.
                try
                {
                    SetNavDrawerUI();
                }
                catch
                {

                }
            }

            return navigationDrawerFragmentView;
        }

        /// <summary>
        /// Applies the background colour and image named in drawerNode's tags. Both values live in
        /// fields, so when a tag is absent a value from an earlier call stays in effect.
        /// </summary>
        public void SetNavDrawerUI()
        {
            if (drawerNode.Tags.ContainsKey("Style.Body.BackgroundColor"))
            {
                styleBodyBackgroundColor = drawerNode.Tags["Style.Body.BackgroundColor"];
            }
            if (!String.IsNullOrEmpty(styleBodyBackgroundColor))
            {
                // The tag holds a hex colour string, converted to a platform colour before being
                // set as the view background.
                Android.Graphics.Color uiColor = Utilities.GetColorFromHexString(styleBodyBackgroundColor);
                navigationDrawerFragmentView.SetBackgroundColor(uiColor);
            }

            if (drawerNode.Tags.ContainsKey("Style.Body.BackgroundImage"))
            {
                styleBodyBackgroundImage = drawerNode.Tags["Style.Body.BackgroundImage"];
            }
            if (!String.IsNullOrEmpty(styleBodyBackgroundImage))
            {
                // The image is loaded on a task that is started but not awaited, so this method
                // returns before the background image is applied.
                Task taskSetBackgroundImage = new Task(async () => {
                    await BrowserViewHelper.GetActivityBodyBackground(activity, navigationDrawerFragmentView, styleBodyBackgroundImage);
                });
                taskSetBackgroundImage.Start();
            }
        }

        /// <summary>
        /// Called when activity's OnCreate() method has returned.
        /// </summary>
        /// <param name="savedInstanceState"></param>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            if (savedInstanceState != null && this.ChildFragmentManager.Fragments != null)
            {
                //children restored from saved state are replaced by the drawer items rebuilt below
                Android.Support.V4.App.FragmentTransaction restoredTransaction = this.ChildFragmentManager.BeginTransaction();
                // ToList takes a copy of the fragment list before building the removals; the list
                // can contain null slots, which are skipped.
                foreach (Android.Support.V4.App.Fragment restoredFragment in this.ChildFragmentManager.Fragments.ToList())
                {
                    if (restoredFragment != null)
                    {
                        restoredTransaction.Remove(restoredFragment);
                    }
                }
                // Committing with state loss allowed lets this run even after the host's state has
                // been saved.
                restoredTransaction.CommitAllowingStateLoss();
            }

            if (drawerNode != null)
            {
				// Rebuilds the filtered nodes first, then one fragment per node, so the fragment
				// order follows the node order.
				PopulateListChildNodeData();
				listChildNodeDataViews = ReturnChildNodeDataViews(listChildNodeData);
           
                Android.Support.V4.App.FragmentTransaction fragmentTransaction = this.ChildFragmentManager.BeginTransaction();
                listChildNodeDataViews.ForEach(childFragment => {
                    // Every fragment goes into the FlowLayout container under its tagName, in list
                    // order, within a single transaction.
                    fragmentTransaction.Add(flowLayoutView.Id, childFragment, childFragment.tagName);
                });
                fragmentTransaction.CommitAllowingStateLoss();
            }          
        }

        /// <summary>
        /// Walks each child of drawerNode and applies the hide rules in turn; any rule that sets
        /// the flag skips the node. Surviving nodes not tagged as drawer pages are then added, with
        /// groups expanded into their children and voucher nodes kept only for a matching voucher
        /// status.
        /// </summary>
        public void PopulateListChildNodeData()
        {
            CoreApplication app = (CoreApplication)((Activity)this.activity).Application;
            listChildren = app.NodeStore.Children(drawerNode.ID);
            foreach (INode node in listChildren)
            {
                bool _nodeHideControl = false;

                //hide nodes of style voucher if no valid voucher
                if (activity.activityIsVoucher)
                {
                    if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.available && node.Tags != null && node.Tags.ContainsKey("Style.Cell.HideWhenVoucherAvailable"))
                    {
                        _nodeHideControl = true;
					}
                    if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active && node.Tags != null && node.Tags.ContainsKey("Style.Cell.HideWhenVoucherActive"))
                    {
                        _nodeHideControl = true;
					}
                    if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired && node.Tags != null && node.Tags.ContainsKey("Style.Cell.HideWhenVoucherExpired"))
                    {
                        _nodeHideControl = true;
					}
				}
					
				if(node.Tags != null && node.Tags.ContainsKey("Style.Cell.HideIfTrue"))
					{
					string scriptIfConditional = node.Tags["Style.Cell.HideIfTrue"];
					// Runs the tag's text as a script in the app's JavaScript engine. The node is
					// hidden only when the completion value's string form is exactly "True".
					string scriptResult = app.jsEngine.Execute(scriptIfConditional).GetCompletionValue().ToString();
					if (scriptResult == "True")
					{
						_nodeHideControl = true;
					}
				}
					
				if (node.Tags != null && node.Tags.ContainsKey("Style.Cell.HideIfFalse"))
					{
					string scriptIfConditional = node.Tags["Style.Cell.HideIfFalse"];
					string scriptResult = app.jsEngine.Execute(scriptIfConditional).GetCompletionValue().ToString();
					// Here the node is hidden only when the string form is exactly "False"; any
					// other result leaves it visible.
					if (scriptResult == "False")
					{
						_nodeHideControl = true;
					}
				}
					
				// Logged-in state is read as a non-empty RuntimeAuthHeader. HideIfLoggedOut is
				// checked only when HideIfLoggedIn is not true.
				if (node.TagValueIsTrue("Style.Cell.HideIfLoggedIn"))
				{
					if (!String.IsNullOrEmpty(app.RuntimeAuthHeader))
					{
						_nodeHideControl = true;
					}
				}
				else if (node.TagValueIsTrue("Style.Cell.HideIfLoggedOut"))
				{
					if (String.IsNullOrEmpty(app.RuntimeAuthHeader))
					{
						_nodeHideControl = true;
					}
				}

				if (_nodeHideControl)
				{
					continue;
				}

                if (!node.Tags.ContainsKey("Style.Page.Drawer"))//don't show it because it is a drawer node leave, the drawer node being managed by the toggle button
                {
                    if (node.Type == "Node.Group")
                    {
                        // A group without a common child type adds nothing at all, neither itself
                        // nor its children.
                        if (node.CommonChildType != null)
                        {
                            // Group children are fetched from the node store and ordered by
                            // SortOrder, with ties broken by Name.
                            List<INode> _listGroupChildren = ((CoreApplication)((Activity)this.activity).Application).NodeStore.Children(node.ID).OrderBy(delegate(INode objNode) { return objNode.SortOrder; }).ThenBy(delegate(INode objNode) { return objNode.Name; }).ToList();
                            // This flag is never set to true here, so every child passes the
                            // collapse checks below.
                            bool childGroupNodeIsCollapsed = false;

                            //add group nodes children
                            if (node.CommonChildType.StartsWith("Node.Media.Image"))
                            {
                                // Image groups contribute only their children; the group node
                                // itself gets no entry.
                                _listGroupChildren.ForEach(delegate(INode childGroupNode)
                                {
                                    if (!childGroupNodeIsCollapsed)
                                    {
                                        listChildNodeData.Add(childGroupNode);
                                    }
                                });
                            }
                            else if (node.CommonChildType.StartsWith("Node.Orderable"))
                            {
                                //if this prevents the orderables which are options from being included too
                                listChildNodeData.Add(node);
                                // The group is added first, then only children that are orderable
                                // options or orderables; other child types are left out.
                                foreach (Node childGroupNode in _listGroupChildren)
                                {
                                    if (childGroupNode is Node.Orderable.Option)
                                    {
                                        if (!childGroupNodeIsCollapsed)
                                        {
                                            listChildNodeData.Add(childGroupNode);
                                        }
                                    }
                                    else if (childGroupNode is Node.Orderable)
                                    {
                                        if (!childGroupNodeIsCollapsed)
                                        {
                                            listChildNodeData.Add(childGroupNode);
                                        }
                                    }
                                }
                            }
                            else if (node is Core.Node.Data.Dictionary)
                            {
                                // Dictionary groups add just the group node; their children are
                                // not listed here.
                                listChildNodeData.Add(node);
                            }
                            else if (node is Core.Node.Data.Dictionary.KeyValuePair)
                            {
                                listChildNodeData.Add(node);
                            }
                            else
                            {
                                // Other groups add the group node followed by all its children, so
                                // the drawer shows a header and then its items.
                                listChildNodeData.Add(node);
                                _listGroupChildren.ForEach(delegate(INode childGroupNode)
                                {
                                    if (!childGroupNodeIsCollapsed)
                                    {
                                        listChildNodeData.Add(childGroupNode);
                                    }
                                });
                            }
                        }
                    }
                    //voucher nodes
                    else if (node  is Core.Node.Voucher.Activator)
                    {
						// An activator is shown only while a voucher is available.
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.available)
						{
							listChildNodeData.Add(node);
						}                       
                    }
                    else if (node is Core.Node.Voucher.BarCode)
                    {
						// Bar codes and countdowns are shown only while the voucher is active.
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active)
						{
							listChildNodeData.Add(node);
						}                       
                    }
                    else if (node is Core.Node.Voucher.Countdown)
                    {
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active)
						{
							listChildNodeData.Add(node);
						}                   
					}
                    else if (node is Core.Node.Voucher.FlashPass)
                    {
                        // A flash pass is shown while the voucher is active and also after it has
                        // expired.
                        if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired)
                        {
                            listChildNodeData.Add(node);
						}
					}
					else if (node is Core.Node.FormControls.ContextItem)
					{
						 // Context items are kept in the data list, but ReturnChildNodeDataViews
						 // builds no fragment for them.
						 listChildNodeData.Add(node);
					}
                    else
                    {
                        listChildNodeData.Add(node);
                    }
                }
            }
        }
    

        /// <summary>
        /// Maps each node to a fragment by testing its type in a fixed order, where the first match
        /// wins. Orderable.Option is therefore tested before its broader Orderable check. Most tags
        /// are a type prefix plus the node ID, and an empty input gives an empty list.
        /// </summary>
        public List<Browser_Base_Fragment> ReturnChildNodeDataViews(List<INode> _listNodes)
        {
            List<Browser_Base_Fragment> _listChildNodeDataViews = new List<Browser_Base_Fragment>();

            if (_listNodes.Count > 0)
            {
                _listNodes.ForEach(delegate(INode childNode)
                {
                    if (childNode is Node.Media.Image)
                    {
                        string tag = "Browser_Image_Fragment-" + childNode.ID;
                        Browser_Image_Fragment image_Fragment = Browser_Image_Fragment.newInstance(childNode, tag, DrawerWidthPx);
                        _listChildNodeDataViews.Add(image_Fragment);
                    }
                    else if (childNode is Node.FormControls.Label)
                    {
                        string tag = "Browser_Label_Fragment-" + childNode.ID;
                        Browser_Label_Fragment label_Fragment = Browser_Label_Fragment.newInstance(childNode, tag, DrawerWidthPx);
                        _listChildNodeDataViews.Add(label_Fragment);
                    }
                    else if (childNode is Node.FormControls.TextBox)
                    {
                        string tag = "Browser_FormTextBox_Fragment-" + childNode.ID;
                        Browser_FormTextBox_Fragment textBox_Fragment = Browser_FormTextBox_Fragment.newInstance(childNode, tag, DrawerWidthPx);
                        _listChildNodeDataViews.Add(textBox_Fragment);
                    }
                    else if (childNode is Node.FormControls.Button)
                    {

                        // Buttons tagged to hide native widgets are drawn as a basic node fragment
                        // with width 0 instead of a button fragment.
                        if(childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideNativeWidgets"))
                        {
                            string tag = "Browser_Node_Fragment-" + childNode.ID;
                            Browser_Node_Fragment node_Fragment = Browser_Node_Fragment.newInstance(childNode, tag, 0f, true);
                            _listChildNodeDataViews.Add(node_Fragment);
                        }
                        else
                        {
                           string tag = "Browser_FormButton_Fragment-" + childNode.ID;
                            Browser_FormButton_Fragment formButton_Fragment = Browser_FormButton_Fragment.newInstance(childNode, tag, DrawerWidthPx, true);
                            _listChildNodeDataViews.Add(formButton_Fragment); 
                        }

                    }
                    else if (childNode is Node.FormControls.ListBox)
                    {
                        string tag = "Browser_FormListBox_Fragment-" + childNode.ID;
                        Browser_FormListBox_Fragment browser_FormListBox_Fragment = Browser_FormListBox_Fragment.newInstance(childNode, tag, DrawerWidthPx);
                        _listChildNodeDataViews.Add(browser_FormListBox_Fragment);
                    }
                    else if (childNode is Node.FormControls.Toggle)
                    {
                        string tag = "Browser_FormToggle_Fragment-" + childNode.ID;
                        Browser_FormToggle_Fragment formToggle_Fragment = Browser_FormToggle_Fragment.newInstance(childNode, tag, DrawerWidthPx);
                        _listChildNodeDataViews.Add(formToggle_Fragment);
                    }
                    else if (childNode is Node.FormControls.DateTimePicker)
                    {
                        Node.FormControls.DateTimePicker dateTimePickerNode = childNode as Node.FormControls.DateTimePicker;
                        // Only the "Date" and "Time" picker types get a fragment; any other value
                        // adds nothing.
                        switch (dateTimePickerNode.PickerType)
                        {
                            case "Date":
                                {
                                    string tag = "Browser_DatePicker_Fragment-" + childNode.ID;
                                    Browser_DatePicker_Fragment formDatePicker_Fragment = Browser_DatePicker_Fragment.newInstance(childNode, tag, DrawerWidthPx);
                                    _listChildNodeDataViews.Add(formDatePicker_Fragment);
                                }
                                break;
                            case "Time":
                                {
                                    string tag = "Browser_TimePicker_Fragment-" + childNode.ID;
                                    Browser_TimePicker_Fragment formTimePicker_Fragment = Browser_TimePicker_Fragment.newInstance(childNode, tag, DrawerWidthPx);
                                    _listChildNodeDataViews.Add(formTimePicker_Fragment);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    else if (childNode is Node.FormControls.SecureWalletPicker)
                    {
                        string tag = "Browser_FormSecureWalletPicker_Fragment-" + childNode.ID;
                        Browser_FormSecureWalletPicker_Fragment formSecureWalletPicker_Fragment = Browser_FormSecureWalletPicker_Fragment.newInstance(childNode, tag, DrawerWidthPx);
                        _listChildNodeDataViews.Add(formSecureWalletPicker_Fragment);
                    }
                    else if (childNode is Node.Orderable.Option)
                    {
                        // This tag has no node ID, so all option fragments share the same tag.
                        string tag = "Browser_OrderableOption_Fragment";
                        Browser_OrderableOption_Fragment browser_OrderableOption_Fragment = Browser_OrderableOption_Fragment.newInstance(childNode, tag);
                        _listChildNodeDataViews.Add(browser_OrderableOption_Fragment);
                    }
                    else if (childNode is Node.Orderable)
                    {
                        string tag = "Browser_Node_Fragment-" + childNode.ID;
                        Browser_Node_Fragment browser_Node_Fragment = Browser_Node_Fragment.newInstance(childNode,tag, DrawerWidthPx, false);
                        _listChildNodeDataViews.Add(browser_Node_Fragment);
                    }
                    else if (childNode is Node.Data.Dictionary)
                    {
                        string tag = "Browser_DataDictionary_Fragment-" + childNode.ID;
                        Browser_DataDictionary_Fragment browser_DataDictionary_Fragment = Browser_DataDictionary_Fragment.newInstance(childNode, tag);
                        _listChildNodeDataViews.Add(browser_DataDictionary_Fragment);
                    }
                    else if (childNode is Node.Data.Dictionary.KeyValuePair)
                    {
                        string tag = "Browser_DataDictionaryKeyValue_Fragment-" + childNode.ID;
                        Browser_DataDictionaryKeyValue_Fragment browser_DataDictionaryKeyValue_Fragment = Browser_DataDictionaryKeyValue_Fragment.newInstance(childNode, tag, DrawerWidthPx);
                        _listChildNodeDataViews.Add(browser_DataDictionaryKeyValue_Fragment);
                    }
                    else if (childNode is Node.GeoTag)
                    {
                        //handle node.geotag style checks
                        if (childNode.Tags.ContainsKey("Style.Cell.RenderBasic"))
                        {
                            string tag = "Browser_Node_Fragment-" + childNode.ID;
                            Browser_Node_Fragment browser_Node_Fragment = Browser_Node_Fragment.newInstance(childNode, tag, DrawerWidthPx, false);
                            _listChildNodeDataViews.Add(browser_Node_Fragment);

                        }
                        else
                        {
                            string tag = "Browser_GeoTagMap_Fragment-" + childNode.ID;
                            Browser_GeoTagMap_Fragment browser_GeoTagMap_Fragment = Browser_GeoTagMap_Fragment.newInstance(childNode, tag, DrawerWidthPx, null);
                            _listChildNodeDataViews.Add(browser_GeoTagMap_Fragment);
                        }
                    }
                    //voucher nodes
                    else if (childNode is Core.Node.Voucher.Activator)
                    {
                        if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.available)
                        {
							string tag = "NodeVoucherActivatorFragment-" + childNode.ID;
							NodeVoucherActivatorFragment nodeVoucherActivatorFragment = NodeVoucherActivatorFragment.newInstance(childNode, tag);
							_listChildNodeDataViews.Add(nodeVoucherActivatorFragment);
						}                     
                    }
                    else if (childNode is Core.Node.Voucher.BarCode)
                    {
                        if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active)
                        {
							string tag = "NodeVoucherBarCodeFragment-" + childNode.ID;
							NodeVoucherBarCodeFragment nodeVoucherBarCodeFragment = NodeVoucherBarCodeFragment.newInstance(childNode, tag);
							_listChildNodeDataViews.Add(nodeVoucherBarCodeFragment);
							// Active bar code fragments are also recorded on the activity, whose
							// list is created on first use.
							if (activity.listBarCodeFragments == null)
							{
								activity.listBarCodeFragments = new List<NodeVoucherBarCodeFragment>();
							}
							activity.listBarCodeFragments.Add(nodeVoucherBarCodeFragment);
						}                    
                    }
                    else if (childNode is Core.Node.Voucher.Countdown)
                    {
                        if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active)
                        {
							string tag = "NodeVoucherCountdownFragment-" + childNode.ID;
							NodeVoucherCountdownFragment nodeVoucherCountdownFragment = NodeVoucherCountdownFragment.newInstance(childNode, tag, 0f);
							_listChildNodeDataViews.Add(nodeVoucherCountdownFragment);
						}
                    }
                    else if (childNode is Core.Node.Voucher.FlashPass)
                    {
                        if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired)
                        {
							string tag = "NodeVoucherFlashPassFragment-" + childNode.ID;
							NodeVoucherFlashPassFragment nodeVoucherFlashPassFragment = NodeVoucherFlashPassFragment.newInstance(childNode, tag);
							_listChildNodeDataViews.Add(nodeVoucherFlashPassFragment);
						}
					}
					else if (childNode.Type == "Node.Group")
					{
						string tag = "Browser_SectionHeader_Fragment-" + childNode.ID;
						Browser_SectionHeader_Fragment sectionHeader_Fragment = Browser_SectionHeader_Fragment.newInstance(childNode, tag, 0f);
						_listChildNodeDataViews.Add(sectionHeader_Fragment);
					}
					else if (childNode is Node.FormControls.ContextItem)
					{
					}
                    else
                    {
                        string tag = "Browser_Node_Fragment-" + childNode.ID;
                        Browser_Node_Fragment browser_Node_Fragment = Browser_Node_Fragment.newInstance(childNode, tag, DrawerWidthPx, false);
                        _listChildNodeDataViews.Add(browser_Node_Fragment);
                    }
                });
            }

            return _listChildNodeDataViews;
        }

        /// <summary>
        /// Refreshes the drawer without rebuilding it by matching fragments to nodes through their
        /// IDs. For example, with fragments for nodes A and B and fresh data B and C, B is updated
        /// in place, C is added and A is removed, all in one transaction.
        /// </summary>
        public void UpdateViewData()
        {
            listChildNodeData.Clear();
            this.PopulateListChildNodeData();

            //look and update any children which are already in the list of children
            listRefreshedChildDataViewsToUpdate = new List<Browser_Base_Fragment>();
            // Replaces the list created on the line above; a fragment counts as an update when its
            // node ID still appears in the fresh data.
            listRefreshedChildDataViewsToUpdate = listChildNodeDataViews.Where(n => listChildNodeData.Any(n2 => n2.ID == n.node.ID)).ToList();
            if (listRefreshedChildDataViewsToUpdate.Count > 0)
            {
                listRefreshedChildDataViewsToUpdate.ForEach(childFragment => {
                    //fetch a new node instance, as the c# object for the node remains the same, only it's properties mutate
                    INode updatedNode = activity.NodeStore.NodeWithID(childFragment.node.ID);
                    childFragment.UpdateContent(updatedNode);
                });
            }

            //add any new nodes to the drawer
            listRefreshedChildNodesToAdd = listChildNodeData.Where(n => !listChildNodeDataViews.Any(n2 => n2.node.ID == n.ID)).ToList();
            List<Browser_Base_Fragment> _listRefreshedChildDataViewsToAdd = ReturnChildNodeDataViews(listRefreshedChildNodesToAdd);

            // Union compares fragments by reference, and the new fragments are separate objects,
            // so they are simply appended.
            listChildNodeDataViews = listChildNodeDataViews.Union(_listRefreshedChildDataViewsToAdd).ToList();

            Android.Support.V4.App.FragmentTransaction fragmentTransaction = this.ChildFragmentManager.BeginTransaction();
            _listRefreshedChildDataViewsToAdd.ForEach(childFragment => {
                fragmentTransaction.Add(flowLayoutView.Id, childFragment, childFragment.tagName);
                fragmentTransaction.SetTransition(Android.Support.V4.App.FragmentTransaction.TransitFragmentFade);
			});
            Utilities.ConsoleLog("items to ADD: " + _listRefreshedChildDataViewsToAdd.Count());

            //remove any nodes to be removed from the drawer
            listRefreshedChildDataViewsToRemove = listChildNodeDataViews.Where(n => !listChildNodeData.Any(n2 => n2.ID == n.node.ID)).ToList();
            listRefreshedChildDataViewsToRemove.ForEach(childFragment => {
                fragmentTransaction.Remove(childFragment);
                fragmentTransaction.SetTransition(Android.Support.V4.App.FragmentTransaction.TransitFragmentFade);
			});
            Utilities.ConsoleLog("items to REMOVE: " + listRefreshedChildDataViewsToRemove.Count());

            //check if the activity is finishing before committing changes to the drawer fragment
            //prevents IllegalStateException caused by trying to perform a fragment transaction after the activity has finished
            if (!activity.IsFinishing)
            {
                // When the activity is finishing, nothing is committed, yet the lists below are
                // still updated.
                fragmentTransaction.CommitAllowingStateLoss();
            }

            // IDs are collected first so that every fragment carrying a removed node's ID is
            // dropped from the list.
            HashSet<string> nodeIDToRemove = new HashSet<string>(listRefreshedChildDataViewsToRemove.Select(f => f.node.ID));
            listChildNodeDataViews.RemoveAll(f => nodeIDToRemove.Contains(f.node.ID));

            // When only existing fragments changed, no transaction alters the layout, so the
            // FlowLayout is asked on the UI thread to lay out again for the new content.
            if (listRefreshedChildDataViewsToUpdate.Count > 0 && listRefreshedChildNodesToAdd.Count == 0 && listRefreshedChildDataViewsToRemove.Count == 0)
            {
                activity.RunOnUiThread(() =>
                {
                    flowLayoutView.RequestLayout();
                });
            }
        }

        /// <summary>
        /// This and the lifecycle overrides below only defer to the base class.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();
        }

        public override void OnPause()
        {
            base.OnPause();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
