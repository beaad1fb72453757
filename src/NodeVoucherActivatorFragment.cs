/*
 * Shows a voucher activation page. OnCreateView inflates the layout, styles it from the node and
 * tags the view with that node. OnActivityCreated then looks up the node's parent voucher; when
 * that voucher has a positive Lifetime, it labels the activate button and passes clicks to the
 * host activity's ActivateVoucher. The app field is set in OnCreateView and read in the later
 * callbacks, so the framework must call OnCreateView before OnActivityCreated. If wiring the
 * button fails, a dialog offers to close the activity.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Content;
using Android.Graphics;
using Newtonsoft;
using Newtonsoft.Json;
using Android.Util;

namespace Core
{
    public class NodeVoucherActivatorFragment : Browser_Base_Fragment
    {
        public CoreApplication app;
        public Node.Voucher voucherNode;
        public Button btnActivateTicket;
        public NodeVoucherActivatorFragment() : base()
        {

        }

        /// <summary>
        /// The object initializer sets the base class's node and tagName, so OnCreateView has them
        /// without constructor arguments.
        /// </summary>
        public static NodeVoucherActivatorFragment newInstance(INode _node, string _tagName)
        {
            return new NodeVoucherActivatorFragment
            {
                node = _node,
                tagName = _tagName
            };
        }

        public override void OnAttach(Android.App.Activity _activity)
        {
            base.OnAttach(_activity);
            // Kept as the browser activity type so ActivateVoucher and the styling helpers can be
            // reached later; any other activity type throws InvalidCastException here.
            activity = (ABS_Browser_Activity)_activity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
        {
            app = (CoreApplication)Activity.Application;
            fragmentView = inflater.Inflate(Resource.Layout.Browser_Page_Voucher_Activator, container, false);

            RestoreStateFromBundle(bundle, app);

            // With no node, the inflated layout is returned without styling or a tag.
            if (node != null)
            {
                SetUpView();

                var viewTag = new FragmentViewTag(node, tagName);
                // View.Tag holds only Java objects, so the tag record is wrapped; this lets the
                // view be matched back to its node and tag name.
                fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(viewTag);
            }

            return fragmentView;

        }

        public override void OnActivityCreated(Bundle p0)
        {
            base.OnActivityCreated(p0);

            try
            {
                // The voucher is the parent of this page's node; the as cast gives null for any
                // other node type, which leaves the button untouched.
                voucherNode = ((CoreApplication)Activity.Application).NodeStore.NodeWithID(node.ParentID) as Node.Voucher;

                if (voucherNode != null)
                {
                    // A Lifetime of zero or less leaves the button with its layout text and no
                    // click handler.
                    if (voucherNode.Lifetime > 0)
                    {
                        btnActivateTicket = fragmentView.FindViewById<Button>(Resource.Id.btnActivateTicket);
                        btnActivateTicket.Text = app.Localisation.GetStringWithKey("ActivateNow");
                        btnActivateTicket.Click += ((sender, e) =>
                        {
                            // The handler reads the voucherNode field at click time, so a voucher
                            // found later by UpdateContent is the one activated.
                            activity.ActivateVoucher(voucherNode, app, activity);
                        });
                    }
                }
            }
            catch (Exception _ex)
            {
                Utilities.ConsoleLog(_ex.ToString());

                AlertDialog.Builder alert = new AlertDialog.Builder(activity);
                alert.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
                alert.SetMessage(app.Localisation.GetStringWithKey("VoucherActivatorError"));

                // OK sets ResetTicketsOnResume before finishing the activity, while Close only
                // dismisses the dialog and stays on the page.
                alert.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), (btn, de) => { app.ResetTicketsOnResume = true; Activity.Finish(); });
                alert.SetNegativeButton(app.Localisation.GetStringWithKey("Close"), delegate(object btn, DialogClickEventArgs de) { ((AlertDialog)btn).Dismiss(); });
                alert.Show();
            }
        }

        public void SetUpView()
        {

            var cellStyle = new BrowserViewHelper.CellStyle(node);
            BrowserViewHelper.SetContainerStyles(activity, cellStyle, fragmentView, node.ID);

        }

        /// <summary>
        /// Swaps in a new node and looks up its voucher and tag again; restyling is posted to the
        /// UI thread, so view changes happen there whichever thread calls this. Any exception is
        /// swallowed.
        /// </summary>
        public override void UpdateContent(INode _node)
        {
            try
            {
                node = _node;
                voucherNode = ((CoreApplication)Activity.Application).NodeStore.NodeWithID(node.ParentID) as Node.Voucher;

                var viewTag = new FragmentViewTag(node, tagName);
                fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(viewTag);

                Activity.RunOnUiThread(() =>
                {
                    SetUpView();

                });
            }
            catch { }
         }

       

        public override void OnDestroyView()
        {
            base.OnDestroyView();
        }

        public override void OnCreateContextMenu(IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
        {
            base.OnCreateContextMenu(menu, view, menuInfo);
        }

        public override void OnPause()
        {
            base.OnPause();
        }

        public override void OnResume()
        {
            base.OnResume();
        }
    }
}
