/*
 * Supplies one ScrollViewFragment_v2 per TabNodeGroup to a FragmentPagerAdapter and builds custom
 * tab header views whose text, colour and font come from each group's node tags. Each header made
 * by GetTabView is added to listTabTextViews in call order. UpdateSelectedTabViewTextColour later
 * indexes that list by page position to recolour the headers. Colours land on the right tab only
 * if GetTabView is called once per position, in position order, before any recolouring.
 */
namespace Core
{
    using System;
    using Android.App;
    using Android.Content;
    using Android.Support.V4.App;
    using Android.Views;
    using Android.Widget;
    using Java.Lang;
    using System.Collections.Generic;
    using Android.Graphics;
    using Android.Support.V4.View;

    public class PagerAdapter_v2 : FragmentPagerAdapter
    {
        /// <summary>
        /// Fixed at construction from the list's count, so items added to the list later do not
        /// change Count.
        /// </summary>
        int mNumOfTabs;
        Activity activity;
        List<TabNodeGroup> listTabNodeGroups;
        public List<TabTextView> listTabTextViews = new List<TabTextView>();

        public PagerAdapter_v2(Android.Support.V4.App.FragmentManager fm, List<TabNodeGroup> _listTabNodeGroups, Activity _activity) : base(fm)
        {
            this.mNumOfTabs = _listTabNodeGroups.Count;
            this.listTabNodeGroups = _listTabNodeGroups;
            this.activity = _activity;
        }

        public override Android.Support.V4.App.Fragment GetItem(int position)
        {
            // Builds a new fragment from the group and its index. FragmentPagerAdapter keeps
            // created fragments by position, so this normally runs once per page.
            ScrollViewFragment_v2 fragment = new ScrollViewFragment_v2(listTabNodeGroups[position], position);

            return fragment;
        }

        public override int Count
        {
            get
            {
                return mNumOfTabs;
            }
        }

        public View GetTabView(int position, TabNodeGroup tabNodeGroup)
        {
            // Inflated from the application context with no parent view.
            View view = LayoutInflater.From(Application.Context).Inflate(Resource.Layout.CustomTab, null);
            TextView text = (TextView)view.FindViewById(Resource.Id.textview_custom_tab);
            // The group's name is shown as-is unless it begins with "javascript:". In that case
            // the node is evaluated and the returned node's Name is shown instead.
            string text1 = listTabNodeGroups[position].Name;
            if (listTabNodeGroups[position].Name.StartsWith("javascript:"))
            {
                CoreApplication coreApplication = (CoreApplication)activity.Application;
                INode resultNode = Utilities.EvaluateNodeJavascript(coreApplication, listTabNodeGroups[position].Node);
                text1 = resultNode.Name;
            }
            text.Text = text1;
            // Black is the default, and a Style.Cell.ForegroundColor tag overrides it.
            // Color.ParseColor throws for an unrecognised colour string, and this call is outside
            // the try below.
            text.SetTextColor(Color.Black);
            if (tabNodeGroup.Node.HasTags() && tabNodeGroup.Node.Tags.ContainsKey("Style.Cell.ForegroundColor"))
            {
                text.SetTextColor(Color.ParseColor(tabNodeGroup.Node.Tags["Style.Cell.ForegroundColor"]));
            }
            try
            {
                // The font tag gets ".ttf" appended, so "Heading" looks up "Heading.ttf". A null
                // typeface leaves the current one, and lookup exceptions are swallowed so the tab
                // still renders.
                if (tabNodeGroup.Node.HasTags() && tabNodeGroup.Node.Tags.ContainsKey("Style.Cell.FontName"))
                {
                    try
                    {
                        CoreApplication coreApplication = (CoreApplication)activity.Application;
                        Android.Graphics.Typeface type = coreApplication.GetTypeFace(activity, tabNodeGroup.Node.Tags["Style.Cell.FontName"] + ".ttf");
                        if (type != null)
                        {
                            text.SetTypeface(type, TypefaceStyle.Normal);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            // Records the node ID alongside the TextView so headers can be recoloured later.
            TabTextView tabTextView = new TabTextView
            {
                nodeID = tabNodeGroup.Node.ID,
                textView = text
            };
            listTabTextViews.Add(tabTextView);

            return view;
        }

        public void UpdateSelectedTabViewTextColour(int position)
        {
            string selectedForegroundColour = string.Empty;
            string unselectedForegroundColour = string.Empty;

            // Scans every group, and later groups overwrite earlier values, so the last group
            // carrying each tag sets the colours for all tabs. For example, "#112233" on the first
            // group and "#445566" on the second give a selected colour of "#445566".
            listTabNodeGroups.ForEach(tabNodeGroup =>
            {
                if (tabNodeGroup.Node.HasTags())
                {
                    if (tabNodeGroup.Node.Tags.ContainsKey("Style.Cell.ForegroundColor"))
                        selectedForegroundColour = tabNodeGroup.Node.Tags["Style.Cell.ForegroundColor"];

                    if (tabNodeGroup.Node.Tags.ContainsKey("Style.Cell.ForegroundColor.Unfocussed"))
                        unselectedForegroundColour = tabNodeGroup.Node.Tags["Style.Cell.ForegroundColor.Unfocussed"];
                }
            });

            // Resets every recorded header to the unselected colour, or to black when no group
            // sets one.
            listTabTextViews.ForEach(tabTextView =>
            {
                if (!string.IsNullOrEmpty(unselectedForegroundColour))
                    tabTextView.textView.SetTextColor(Color.ParseColor(unselectedForegroundColour));
                else
                    tabTextView.textView.SetTextColor(Color.Black);
            });

            // Then highlights the chosen tab, falling back to "#EF0000" when no selected colour is
            // tagged. position must be below listTabTextViews.Count, or the index throws
            // ArgumentOutOfRangeException.
            TextView textView = listTabTextViews[position].textView;
            if (!string.IsNullOrEmpty(selectedForegroundColour))
                textView.SetTextColor(Color.ParseColor(selectedForegroundColour));
            else
                textView.SetTextColor(Color.ParseColor("#EF0000"));
        }

        /// <summary>
        /// Pairs a tab header's TextView with the ID of the node it was built from.
        /// </summary>
        public class TabTextView
        {
            public string nodeID { get; set; }
            public TextView textView { get; set;}
        }
    }
}
