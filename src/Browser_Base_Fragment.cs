/*
 * Shared base for the browser fragments: it holds the node and tag name each fragment renders,
 * saves them to and restores them from the instance-state bundle, and tags the root view with a
 * FragmentViewTag whenever it is assigned. Subclasses set activity in OnAttach, assign
 * fragmentView while creating their view, and call RestoreStateFromBundle before using node. The
 * helpers reach the fragment tagged "list" in the activity, or a CoreListFragment ancestor, to
 * trigger re-evaluation, report pinned heights and toggle collapse groups.
 */
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Newtonsoft.Json.Linq;

namespace Core
{
	public abstract class Browser_Base_Fragment : Fragment
	{
		/// <summary>
		/// Assigned by each subclass's OnAttach; every helper here dereferences it, so they must
		/// not run before attach.
		/// </summary>
		internal ABS_Browser_Activity activity;
		private View _fragmentView;
		public INode node;
		public string tagName;
		public bool isPinnedToTop = false;
		public bool isPinnedToBottom = false;
		public bool hasEvaluatedJavascript = false;

		public bool fragmentIsActive = false;

		public View fragmentView 
		{
			get 
			{
				return _fragmentView;
			}
			set
			{
				// The setter tags with whatever node and tagName hold at that moment, so a view
				// assigned before the bundle is restored carries only the preset values.
				_fragmentView = value;

				// Fragment Tag Allows Stored Views To Be Restored Without Re-Evaluating JS
				FragmentViewTag viewTag = new FragmentViewTag (this.node, this.tagName);
				_fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (viewTag);
			}
		} 

		public override void OnSaveInstanceState (Bundle savedInstanceState)
		{
			if (this.node != null) {
				savedInstanceState.PutString ("nodeID", this.node.ID);
				// The node's JSON tag is saved too, so RestoreStateFromBundle can rebuild the node
				// when its ID is no longer in the NodeStore.
				if (this.node.HasTags () && this.node.Tags.ContainsKey ("nodeJSON")) {
					savedInstanceState.PutString ("nodeJSON", this.node.Tags ["nodeJSON"]);
				}
			}

			if (!string.IsNullOrEmpty (this.tagName)) {
				savedInstanceState.PutString ("tagName", this.tagName);
			}
			base.OnSaveInstanceState (savedInstanceState);
		}

		public void RestoreStateFromBundle(Bundle bundle, CoreApplication app)
		{
			// Try Get Node By Node ID
			if(this.node == null) {
				try { 
					// An exception from the lookup is swallowed and falls through to the JSON path
					// below with node still null.
					this.node = app.NodeStore.NodeWithID (bundle.GetString ("nodeID")); 
				}
				catch { }

				// Create Node From JSON
				if (this.node == null) {
					string nodeJSON = bundle.GetString ("nodeJSON");
					try {
						JObject nodeJSONObject = JObject.Parse (nodeJSON);
						// If parsing or NodeFactory fails, node stays null and the subclasses skip
						// their setup.
						this.node = NodeFactory.GetNode (nodeJSONObject);
					}
					catch { }
				}
			}

			if (this.tagName == null) {
				this.tagName = bundle.GetString ("tagName");
			}
		}

		public abstract void UpdateContent (INode node); 

		public void ReevaluateJavascriptContentOnChange() {
			try {
				CoreListFragment frag = (CoreListFragment)this.activity.SupportFragmentManager.FindFragmentByTag ("list");
				if (frag != null) {
					frag.ReevaluateChildContent ();
				}
			} catch { }
		}

		#region Pinning
		public void CheckPinning()
		{
			try { 
				if (isPinnedToTop) 
				{ 
					MeasurePinToTopHeight (); 
				}

				if (isPinnedToBottom) 
				{ 
					MeasurePinToBottomHeight (); 
				}
			}
			catch { }
		}

		public void MeasurePinToTopHeight()
		{
			// The height is only known after layout, so a one-shot global layout listener reports
			// it once and then removes itself; without the removal it would report again on every
			// layout pass.
			try { 
				GlobalLayoutListener gll = null;
				gll = new GlobalLayoutListener (delegate {

					CoreListFragment listFragment = (CoreListFragment)this.activity.SupportFragmentManager.FindFragmentByTag ("list");
					if (listFragment != null) {
						listFragment.OnMeasuredPinToTopHeight (this.fragmentView.Height, this);
					}

					this.fragmentView.ViewTreeObserver.RemoveGlobalOnLayoutListener (gll);
				});
				this.fragmentView.ViewTreeObserver.AddOnGlobalLayoutListener (gll);
			}
			catch { }
		}

		public void MeasurePinToBottomHeight()
		{
			try { 
				GlobalLayoutListener gll = null;
				gll = new GlobalLayoutListener (delegate {

					CoreListFragment listFragment = (CoreListFragment)this.activity.SupportFragmentManager.FindFragmentByTag ("list");
					if (listFragment != null) {
						listFragment.OnMeasuredPinToBottomHeight (this.fragmentView.Height, this);
					}

					this.fragmentView.ViewTreeObserver.RemoveGlobalOnLayoutListener (gll);
				});
				this.fragmentView.ViewTreeObserver.AddOnGlobalLayoutListener (gll);
			}
			catch { }
		}
		#endregion

		#region Collapsing
		public void AddCollapseTrigger(string setID)
		{
			CoreListFragment frag;
			try {
				// If the parent is not a CoreListFragment the cast throws and the grandparent is
				// tried instead; a null parent also falls back to the grandparent.
				frag = (CoreListFragment)this.ParentFragment;
			}
			catch {
				frag = (CoreListFragment)this.ParentFragment.ParentFragment;
			}
			if (frag == null) {
				frag = (CoreListFragment)this.ParentFragment.ParentFragment;
			}

			// Only set IDs already in collapseGroupState are toggled; a new value of false hides
			// the set's default visible items and true shows them.
			if (frag != null && this.activity.collapseGroupState.ContainsKey (setID)) {

				this.activity.collapseGroupState [setID] = !this.activity.collapseGroupState [setID];

				if (!this.activity.collapseGroupState [setID]) {
					frag.HideDefaultVisibleItems (setID);
				} else {
					frag.ShowDefaultVisibleItems (setID);
				}
			}
		}
		#endregion
	}
}
