/*
 * Shows a data dictionary node as a title row with one child
 * Browser_DataDictionaryKeyValue_Fragment for each key/value child. OnCreateView restores the node
 * and sets the title. It then queries the NodeStore for the node's KeyValuePair children, sorted
 * by SortOrder then Name, and adds one child fragment per node into this fragment's own root view.
 * UpdateContent resets the title on the UI thread and calls UpdateKeyValuePairs, which removes
 * every tracked child fragment and adds a fresh set in one transaction. The two lists are filled
 * only when a node was found in OnCreateView.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;

using Newtonsoft.Json.Linq;

namespace Core
{
	public class Browser_DataDictionary_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		public Browser_DataDictionary_Fragment ()
		{
			
		}

		/// <summary>
		/// Child fragments currently added through ChildFragmentManager, in display order;
		/// UpdateKeyValuePairs removes exactly these, so it needs the list that OnCreateView
		/// creates.
		/// </summary>
		List<Browser_Base_Fragment> listChildKeyValueFragments; 
		/// <summary>
		/// The node's KeyValuePair children, rebuilt from the NodeStore on every create and update.
		/// </summary>
		List<INode> listChildKeyValueNodes;

		public static Browser_DataDictionary_Fragment newInstance(INode _node, string _tagName)
		{
			Browser_DataDictionary_Fragment myFragment = new Browser_DataDictionary_Fragment() { node = _node, tagName = _tagName };
			return myFragment;
		}


		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			this.activity = (ABS_Browser_Activity)_activity;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			// Set Activity App
			this.app =  (CoreApplication)this.activity.Application;
			this.fragmentView = inflater.Inflate(Resource.Layout.BrowserDataDictionaryFragment, container, false);

			// Try Restore From Bundle
			this.RestoreStateFromBundle (bundle, app);

			// Set Fragment Data 
			if (this.node != null) 
			{
				SetUpView ();

				// Sort Child Nodes
				this.listChildKeyValueFragments = new List<Browser_Base_Fragment> ();
				// Children of other types are dropped; Name breaks ties in SortOrder, so two pairs
				// with SortOrder 1 named "b" and "a" show "a" first.
				this.listChildKeyValueNodes = ((CoreApplication)this.activity.Application).NodeStore.Children (this.node.ID).Where (node => node is Node.Data.Dictionary.KeyValuePair).OrderBy (node => node.SortOrder).ThenBy (node => node.Name).ToList ();

				this.listChildKeyValueNodes.ForEach (delegate(INode _childNode) {

					// Build Fragment Instances/Tags
					string tag = "Browser_DataDictionaryKeyValue_Fragment-" + _childNode.ID;
					// The tag is stable for each child node ID, which lets the lookup below find a
					// fragment left over from an earlier view, such as one the fragment manager
					// restored.
					Browser_DataDictionaryKeyValue_Fragment fragment = Browser_DataDictionaryKeyValue_Fragment.newInstance (_childNode, tag);

					// Add To List Of Fragments
					this.listChildKeyValueFragments.Add (fragment);
				});

				// Add Child Fragments
				Android.Support.V4.App.FragmentTransaction fragmentTransaction = this.ChildFragmentManager.BeginTransaction ();
				this.listChildKeyValueFragments.ForEach (delegate(Browser_Base_Fragment childFragment) {

					Android.Support.V4.App.Fragment existingFragment = this.ChildFragmentManager.FindFragmentByTag (childFragment.tagName);
					if (existingFragment != null) {
						// Removing an older fragment with the same tag in the same transaction
						// keeps a pair from showing twice after recreation.
						fragmentTransaction.Remove (existingFragment);
					}
					// Children go into this fragment's root view, found by its ID, in list order,
					// so sort order decides the on-screen order; no parent width is passed, so the
					// key/value fragments style with 0.
					fragmentTransaction.Add (this.fragmentView.Id, childFragment, childFragment.tagName);
				});
				// Commit is asynchronous, so the children are attached after OnCreateView returns.
				fragmentTransaction.Commit ();

				// Check Pinning Status
				this.CheckPinning ();

				// Fragment Tag Allows Stored Views To Be Restored Without Re-Evaluating JS
				FragmentViewTag viewTag = new FragmentViewTag (this.node, this.tagName);
				this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (viewTag);
			}

			// Continue Rendering View
			return fragmentView;
		}

		public void SetUpView() 
		{
			// Setup Parent View
			bool hasParentTitleView = true;
			// Any value under Style.Cell.Hide hides the whole title row; the title text below is
			// still set.
			if (this.node.HasTags() && this.node.Tags.ContainsKey("Style.Cell.Hide"))
			{    
				hasParentTitleView = false;
			}            

			if(!hasParentTitleView)
			{
				RelativeLayout layoutParent = this.fragmentView.FindViewById(Resource.Id.layoutParent) as RelativeLayout;
				if(layoutParent != null)
				{
					layoutParent.Visibility = ViewStates.Gone;
				}
			}

			TextView txtViewTitle = this.fragmentView.FindViewById(Resource.Id.txtViewTitle) as TextView;
			txtViewTitle.Text = this.node.Name;

			try {
				// A missing font or null Tags is caught here and keeps the default typeface.
				if (this.node.Tags.ContainsKey ("Style.Cell.FontName")) {
					Typeface typeFaceCell = this.app.GetTypeFace (this.activity, this.node.Tags["Style.Cell.FontName"] + ".ttf");
					if (typeFaceCell != null) {
						txtViewTitle.SetTypeface (typeFaceCell, TypefaceStyle.Normal);
					}
				}
			} catch {}
		}


		// Data Dictionary Specific View Update Code
		public void UpdateKeyValuePairs()
		{
			// Sort Child Nodes
			this.listChildKeyValueNodes = ((CoreApplication)this.activity.Application).NodeStore.Children (this.node.ID).Where (node => node is Node.Data.Dictionary.KeyValuePair).OrderBy (node => node.SortOrder).ThenBy (node => node.Name).ToList ();

			// Remove Current Child Fragments
			Android.Support.V4.App.FragmentTransaction updateFragmentTransaction = this.ChildFragmentManager.BeginTransaction ();
			// Removal and re-adding share one transaction, so the old set is replaced by the new
			// one in a single commit.
			listChildKeyValueFragments.ForEach (delegate(Browser_Base_Fragment childFragment) {

				updateFragmentTransaction.Remove (childFragment);
			});
			this.listChildKeyValueFragments.Clear ();

			// Add New Child Fragment
			this.listChildKeyValueNodes.ForEach (delegate(INode _childNode) {

				// Build Fragment Instances/Tags
				string tag = "Browser_DataDictionaryKeyValue_Fragment-" + _childNode.ID;
				Browser_DataDictionaryKeyValue_Fragment fragment = Browser_DataDictionaryKeyValue_Fragment.newInstance (_childNode, tag);

				// Add To List Of Fragments
				this.listChildKeyValueFragments.Add (fragment);
			});

			// Add Child Fragments
			this.listChildKeyValueFragments.ForEach (delegate(Browser_Base_Fragment childFragment) {

				updateFragmentTransaction.Add (this.fragmentView.Id, childFragment, childFragment.tagName);
			});
			updateFragmentTransaction.Commit ();
		}

		public override void UpdateContent (INode _node)
		{
			// Update Data Object
			try { 
				this.node = _node;

				// Fragment Tag Allows Stored Views To Be Restored Without Re-Evaluating JS
				FragmentViewTag viewTag = new FragmentViewTag (this.node, this.tagName);
				this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (viewTag);


				// Refresh UI
				this.activity.RunOnUiThread (delegate {

					this.SetUpView ();
					// Runs after SetUpView, so the title shows the new node before the children
					// are rebuilt from its ID.
					this.UpdateKeyValuePairs ();

				});
			} catch { }
		}

		#region Fragment Lifecycle Overrides
		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);
		}

		public override void OnDestroyView ()
		{
			base.OnDestroyView ();
		}

		public override void OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
		{
			base.OnCreateContextMenu (menu, view, menuInfo);
		}

		public override void OnPause ()
		{
			base.OnPause ();
		}

		public override void OnResume ()
		{
			base.OnResume ();
		}
		#endregion

	}
}
