/*
 * Shows a node's name in upper case as a section header, styled from the node's cell style and
 * hidden when the node has a Style.Cell.Hide tag. OnCreateView inflates the layout, tags it with a
 * FragmentViewTag and calls SetUpView. UpdateContent swaps in a new node, retags the view and
 * reruns SetUpView on the UI thread.
 */
namespace Core
{
	using System;
	using System.Timers;

	using Android.App;
	using Android.Content;
	using Android.OS;
	using Android.Runtime;
	using Android.Views;
	using Android.Widget;
	using Android.Graphics;
	using Android.Graphics.Drawables;
	using Android.Support.V4.View;
	using Android.Util;
	using Android.Support.V4.App;

    public class Browser_SectionHeader_Fragment : Browser_Base_Fragment
    {
		public CoreApplication app;

		public TextView txtSectionName;

		/// <summary>
		/// Passed to SetContainerStyles; newInstance defaults it to 0 when the caller gives no
		/// width.
		/// </summary>
		private float parentWidthPx;

        public Browser_SectionHeader_Fragment() : base()
        {
        }

        public static Browser_SectionHeader_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0)
        {
            var fragment = new Browser_SectionHeader_Fragment();
            fragment.node = _node;
            fragment.tagName = _tagName;
			fragment.parentWidthPx = _parentWidthPx;

            return fragment;
        }

        public override void OnAttach(Android.App.Activity _activity)
        {
            base.OnAttach(_activity);
            activity = (ABS_Browser_Activity)_activity;
        }

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle bundle)
        {
			app = (CoreApplication)activity.Application;
            fragmentView = inflater.Inflate(Resource.Layout.Browser_Orderable_Option_Header, container, false);
			// Restore State here
			RestoreStateFromBundle(bundle, app);

			if (node != null)
			{
				// This node ID tag is replaced two lines later by the wrapped FragmentViewTag,
				// which is the tag the view keeps.
				fragmentView.Tag = node.ID;
				FragmentViewTag frgTag = new FragmentViewTag(node, tagName);

				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(frgTag);
				SetUpView();
			}
				
            return fragmentView;
        }

		public void SetUpView()
		{
			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (node);
			BrowserViewHelper.SetContainerStyles (activity, cellStyle, fragmentView, node.ID, parentWidthPx);

			bool showContainer = true;

			// The key's presence alone hides the container, whatever its value; HasTags is checked
			// first before Tags is read.
			if (node.HasTags () && node.Tags.ContainsKey ("Style.Cell.Hide"))
			{
				showContainer = false;
			}

			if (!showContainer)
			{
				RelativeLayout layoutOrderableOptionHeaderContainer = fragmentView.FindViewById (Resource.Id.layoutOrderableOptionHeaderContainer) as RelativeLayout;

				if (layoutOrderableOptionHeaderContainer != null)
				{
					layoutOrderableOptionHeaderContainer.Visibility = ViewStates.Gone;
				}
			}
				
			// Text is set even when the container is hidden, so a later update that drops the hide
			// tag shows a current name.
			txtSectionName = fragmentView.FindViewById (Resource.Id.txtViewHeader) as TextView;
			txtSectionName.Text = node.Name.ToUpperInvariant();

			if (!string.IsNullOrEmpty (cellStyle.strStyleCellFontSize)) {
				txtSectionName.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyle.strStyleCellFontSize));
			}
		}

		/// <summary>
		/// Exceptions, such as a null view before OnCreateView has run, are swallowed and leave the
		/// old content shown.
		/// </summary>
		public override void UpdateContent(INode _node)
		{
			try
			{
				node = _node;
				FragmentViewTag frgTag = new FragmentViewTag(node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(frgTag);
               
				activity.RunOnUiThread(() =>
					{
						SetUpView();
					}	
				);
			}
			catch
			{

			}
		}

        public override void OnActivityCreated(Android.OS.Bundle bundle)
        {
            base.OnActivityCreated(bundle);
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
        }

        public override void OnCreateContextMenu(Android.Views.IContextMenu menu, Android.Views.View view, Android.Views.IContextMenuContextMenuInfo menuInfo)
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
