/*
 * Builds one orderable option group as a vertical list: a header row with the option's name and a
 * choice-rule label, then one checkbox row per orderable child node, each with its name and, for
 * purchaseable items, a price. GetOptionChoiceType turns the option's minimum and maximum choices
 * into a rule, which decides which rows start checked and how each click is handled. Each checkbox
 * carries a wrapped item tag whose isChecked flag and timestamp mirror the box, and the code
 * changes them only through the two static helpers. Click handlers read those tags across all rows
 * to count checked rows and pick the oldest one, while the rule and limits ride on the list
 * layout's own tag.
 */
namespace Core
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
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

    /// <summary>
    /// Create through newInstance so node and tagName are set; with a null node OnCreateView
    /// returns the bare inflated layout with no rows.
    /// </summary>
    public class Browser_OrderableOption_Fragment : Browser_Base_Fragment
    {
		/// <summary>
		/// Assigned in OnCreateView from the host activity; price labels, localisation, the node
		/// store and font lookup all go through it.
		/// </summary>
		public CoreApplication app;

        public Browser_OrderableOption_Fragment() : base()
        {
        }

        public static Browser_OrderableOption_Fragment newInstance(INode _node, string _tagName)
        {
            var fragment = new Browser_OrderableOption_Fragment();
            fragment.node = _node;
            fragment.tagName = _tagName;
            return fragment;
        }

        /// <summary>
        /// The cast throws if the host is not an ABS_Browser_Activity, and OnCreateView depends on
        /// this field being set first.
        /// </summary>
        public override void OnAttach(Android.App.Activity _activity)
        {
            base.OnAttach(_activity);
            activity = (ABS_Browser_Activity)_activity;
        }

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle bundle)
        {
			app = (CoreApplication)activity.Application;
            fragmentView = inflater.Inflate(Resource.Layout.Browser_Orderable_Option_Fragment, container, false);
            // Restore State here
            RestoreStateFromBundle(bundle, app);

            if (node != null)
            {
                LinearLayout layoutBrowserOrderableOption = fragmentView.FindViewById(Resource.Id.layoutBrowserOrderableOption) as LinearLayout;
                // A node that is not an Option gives null here, and the MinimumChoices read on the
                // next line then throws.
                Node.Orderable.Option nodeOption = node as Node.Orderable.Option;

                // The result is a two-slot array: slot 0 is the choice type and slot 1 the label
                // text appended to the header.
                object[] objOptionChoiceType = GetOptionChoiceType(nodeOption.MinimumChoices, nodeOption.MaximumChoices);
                OrderableOptions.OptionChoiceType choiceType = (OrderableOptions.OptionChoiceType)objOptionChoiceType[0];
                string strLabel = objOptionChoiceType[1].ToString();

                // The group tag stores the rule and limits on the list layout, so each click
                // handler can read them back from the view rather than from local variables.
                OrderableOptions.ChkOptionGroupTag chkOptionGroupTag = new OrderableOptions.ChkOptionGroupTag();
                chkOptionGroupTag.node = nodeOption;
                chkOptionGroupTag.choiceType = choiceType;
                chkOptionGroupTag.minChoices = nodeOption.MinimumChoices;
                chkOptionGroupTag.maxChoices = nodeOption.MaximumChoices;
                layoutBrowserOrderableOption.Tag = new Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionGroupTag>(chkOptionGroupTag);

                // The "header" tag keeps this row out of the click handler's row list, which only
                // collects children tagged "checkboxrow".
                LinearLayout layoutBrowserOrderbleOptionHeader = inflater.Inflate(Resource.Layout.Browser_Orderable_Option_Header, null) as LinearLayout;
                layoutBrowserOrderbleOptionHeader.Tag = (Java.Lang.Object)"header";

                TextView txtViewHeader = layoutBrowserOrderbleOptionHeader.FindViewById (Resource.Id.txtViewHeader) as TextView;
                txtViewHeader.Text = (nodeOption.Name + " - " + strLabel);
                layoutBrowserOrderableOption.AddView (layoutBrowserOrderbleOptionHeader);

				// A missing or failing font is ignored and the header keeps its layout font.
				try
				{
					if (nodeOption.Tags.ContainsKey ("Style.Cell.FontName"))
					{
						Typeface typeFaceCell = app.GetTypeFace (activity, nodeOption.Tags ["Style.Cell.FontName"] + ".ttf");
						if (typeFaceCell != null) {
							txtViewHeader.SetTypeface (typeFaceCell, Android.Graphics.TypefaceStyle.Normal);
						}
					}
				}
				catch (Exception e) { }

                // Only Node.Orderable children become rows, ordered by SortOrder and then by Name
                // for ties; an option with no such children shows just the header.
                List<INode> arrOptionItemNodes = app.NodeStore.Children(nodeOption.ID).Where(node => node is Node.Orderable).OrderBy(node => node.SortOrder).ThenBy(node => node.Name).ToList();

                // Counts rows in display order, so the initial-check rules below mark the first
                // rows of the sorted list.
                int rowIndex = 0;
                arrOptionItemNodes.ForEach((INode nodeOptionItem) =>
                    {
                        Node.Orderable nodeOrderableOptionItem = nodeOptionItem as Node.Orderable;
                        LinearLayout layoutCheckboxOptionItem = inflater.Inflate(Resource.Layout.Browser_Orderable_OptionItem_Checkbox, null) as LinearLayout;
                        BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (nodeOrderableOptionItem);
                        BrowserViewHelper.SetContainerStyles (activity, cellStyle, layoutCheckboxOptionItem, nodeOrderableOptionItem.ID);

                        layoutCheckboxOptionItem.Tag = (Java.Lang.Object)"checkboxrow";
                        TextView txtCheckboxOrderableOptionItemName = layoutCheckboxOptionItem.FindViewById(Resource.Id.txtCheckboxOrderableOption) as TextView;
                        CheckBox chkCheckboxOrderableOptionItem = layoutCheckboxOptionItem.FindViewById(Resource.Id.chkCheckboxOrderableOption) as CheckBox;

						// The cell's own foreground colour wins over the activity's body colour;
						// when both are empty the layout's text colour stays.
						string strFontColour = string.Empty;

						if (!string.IsNullOrEmpty(activity.styleBodyForegroundColor))
						{
							strFontColour = activity.styleBodyForegroundColor;
						}

						if (!string.IsNullOrEmpty(cellStyle.strStyleCellForegroundColor))
						{
							strFontColour = cellStyle.strStyleCellForegroundColor;
						}

						if (!string.IsNullOrEmpty(strFontColour))
						{
							Color colorStyleBodyForeground = Utilities.GetColorFromHexString (strFontColour);
							txtCheckboxOrderableOptionItemName.SetTextColor(colorStyleBodyForeground);
						}

                        txtCheckboxOrderableOptionItemName.Text = nodeOptionItem.Name;

                        if (nodeOptionItem is Node.Orderable.Purchaseable)
                        {
                            Node.Orderable.Purchaseable nodePurchaseableOrderableOptionItem = nodeOptionItem as Node.Orderable.Purchaseable;
                            double itemPrice = nodePurchaseableOrderableOptionItem.Price;
                            // With SuppressRelativePriceDisplay the activity's price is added so
                            // the row shows a total rather than a difference; for example 0.50
                            // with an activity price of 4.00 shows 4.50.
                            if (app.SuppressRelativePriceDisplay)
                            {
                                itemPrice = nodePurchaseableOrderableOptionItem.Price + activity.activityPrice;
                            }
                            // The sign is split off so the currency prefix sits after it: -1.5
                            // becomes "-" plus the prefix plus "1.50".
                            string priceLabel = itemPrice < 0 ? "-" : ""; if (itemPrice < 0) { itemPrice = itemPrice * -1; }
                            try
                            {
                                // The amount always uses two decimals and invariant culture; if
                                // the localisation lookup throws, the label falls back to the
                                // default number format with a " GBP" suffix.
                                priceLabel = priceLabel + app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + itemPrice.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch (Exception err)
                            {
                                priceLabel = priceLabel + itemPrice.ToString() + " GBP";
                            }
                            txtCheckboxOrderableOptionItemName.Text = txtCheckboxOrderableOptionItemName.Text + " (" + priceLabel + ")";
                        }

						try
						{
							if (nodeOptionItem.Tags.ContainsKey ("Style.Cell.FontName"))
							{
								Typeface typeFaceCell = app.GetTypeFace (activity, nodeOptionItem.Tags ["Style.Cell.FontName"] + ".ttf");
								if (typeFaceCell != null) {
									txtCheckboxOrderableOptionItemName.SetTypeface (typeFaceCell, Android.Graphics.TypefaceStyle.Normal);
								}
							}
						}
						catch { }

                        // Each checkbox gets its own item tag; the helpers below keep its
                        // isChecked and timestamp in step with the box.
                        OrderableOptions.ChkOptionItemTag chkOptionItemTag = new OrderableOptions.ChkOptionItemTag();
                        chkOptionItemTag.node = nodeOrderableOptionItem;
                        chkCheckboxOrderableOptionItem.Tag = new Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>(chkOptionItemTag);

                    // Sets the starting state per rule: one-only checks row 0, optional starts all
                    // clear, and both mandatory rules pre-check the first MinimumChoices rows, so
                    // with a minimum of 2 rows 0 and 1 start checked.
                    switch (choiceType)
                    {
                        case OrderableOptions.OptionChoiceType.mand_one_only:
                            if (rowIndex == 0)
                            {
                                //set first checkbox as checked
                                SetCheckBoxOptionItem_ToChecked(chkCheckboxOrderableOptionItem);
                            }
                            else
                            {
                                //set rest as unchecked
                                SetCheckBoxOptionItem_ToUnchecked(chkCheckboxOrderableOptionItem);
                            }
                            break;
                        case OrderableOptions.OptionChoiceType.opt_to_max:
                            //set as unchecked
                            SetCheckBoxOptionItem_ToUnchecked(chkCheckboxOrderableOptionItem);
                            break;
                        case OrderableOptions.OptionChoiceType.mand_min_to_max:
                            //set min number ids as checked
                            if (rowIndex < nodeOption.MinimumChoices)
                            {
                                SetCheckBoxOptionItem_ToChecked(chkCheckboxOrderableOptionItem);
                            }
                            else
                            {
                                SetCheckBoxOptionItem_ToUnchecked(chkCheckboxOrderableOptionItem);
                            }
                            break;
                        case OrderableOptions.OptionChoiceType.mand_singlevalue:
                            //set min number ids as checked
                            if (rowIndex < nodeOption.MinimumChoices)
                            {
                                SetCheckBoxOptionItem_ToChecked(chkCheckboxOrderableOptionItem);
                            }
                            else
                            {
                                SetCheckBoxOptionItem_ToUnchecked(chkCheckboxOrderableOptionItem);
                            }
                            break;
                        default:
                            break;
                    }

                    layoutBrowserOrderableOption.AddView (layoutCheckboxOptionItem);

                        // Android has already toggled the box when Click fires, so the handler
                        // treats the item tag's isChecked as the state before the click and then
                        // sets the final state explicitly through the helpers.
                        chkCheckboxOrderableOptionItem.Click += delegate (object sender, EventArgs e)
                        {
                            CheckBox clickedOptionCheckbox = (CheckBox)sender;
                            OrderableOptions.ChkOptionItemTag clickedOptionItemCheckboxTag = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)clickedOptionCheckbox.Tag).Value;

                            LinearLayout layoutBrowserOrderabelOption = layoutBrowserOrderableOption;
                            OrderableOptions.ChkOptionGroupTag optionChkOptionGroupTag = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionGroupTag>)layoutBrowserOrderabelOption.Tag).Value;
                            // Get all the rows
                        List<LinearLayout> arrOptionRows = new List<LinearLayout>();
                        for (int i = 0; i < layoutBrowserOrderableOption.ChildCount; i++)
                        {
                            LinearLayout foobar = (LinearLayout)layoutBrowserOrderableOption.GetChildAt(i);
                            if (foobar.Tag.ToString() == "checkboxrow")
                            {
                                arrOptionRows.Add(foobar);
                            }
                        }

                        // Find out how many are currently checked
                        int numberOfRowsChecked = 0;
                        // Counts checked rows from the tags, so the clicked row is still counted
                        // with its pre-click state; any row whose tag can't be read is left out of
                        // the count.
                        foreach (LinearLayout rowLayout in arrOptionRows)
                        {
                            try
                            {
                                CheckBox foo = rowLayout.FindViewById(Resource.Id.chkCheckboxOrderableOption) as CheckBox;
                                OrderableOptions.ChkOptionItemTag currentChecboxtag = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)foo.Tag).Value;
                                if(currentChecboxtag.isChecked)
                                {
                                    numberOfRowsChecked += 1;
                                }
                                Utilities.ConsoleLog (foo.GetType());
                            }
                            catch (Exception bar)
                            {

                            }
                        }

                            switch(chkOptionGroupTag.choiceType)
                            {
                                // Every row is cleared and the clicked one checked again, so
                                // exactly one stays checked even when an already-checked box is
                                // clicked.
                                case OrderableOptions.OptionChoiceType.mand_one_only:
                                    //clear everything
                                    //set what was just clicked to checked
                                    try
                                    {
                                        foreach (LinearLayout rowLayout in arrOptionRows)
                                        {
                                            CheckBox foo = rowLayout.FindViewById(Resource.Id.chkCheckboxOrderableOption) as CheckBox;
                                            SetCheckBoxOptionItem_ToUnchecked(foo);
                                            SetCheckBoxOptionItem_ToChecked(chkCheckboxOrderableOptionItem);
                                        }
                                    }
                                    catch(Exception foobar)
                                    {

                                    }

                                    break;
                                case OrderableOptions.OptionChoiceType.opt_to_max:
                                    // A maximum of 0 means no limit here, so the click simply
                                    // flips the row's state.
                                    if(chkOptionGroupTag.maxChoices == 0)
                                    {
                                        if (clickedOptionItemCheckboxTag.isChecked)
                                        {
                                            SetCheckBoxOptionItem_ToUnchecked(chkCheckboxOrderableOptionItem);
                                        }
                                        else
                                        {
                                            SetCheckBoxOptionItem_ToChecked (chkCheckboxOrderableOptionItem);
                                        }
                                    }
                                    else
                                    {
                                        if (!clickedOptionItemCheckboxTag.isChecked)
                                        {
                                            // Set To checked if the number of items already checked is less than the maximum
                                            if ((numberOfRowsChecked + 1) <= chkOptionGroupTag.maxChoices)
                                            {
                                                SetCheckBoxOptionItem_ToChecked (chkCheckboxOrderableOptionItem);
                                            }
                                            else
                                            {
                                                SetCheckBoxOptionItem_ToUnchecked (chkCheckboxOrderableOptionItem);
                                            }
                                        }
                                        else
                                        {
                                            SetCheckBoxOptionItem_ToUnchecked (chkCheckboxOrderableOptionItem);
                                        }
                                    }
                                    break;
                                case OrderableOptions.OptionChoiceType.mand_min_to_max:
                                    if (!clickedOptionItemCheckboxTag.isChecked)
                                    {
                                        // Set To checked if the number of items already checked is less than the maximum
                                        if ((numberOfRowsChecked + 1) <= chkOptionGroupTag.maxChoices)
                                        {
                                            SetCheckBoxOptionItem_ToChecked(chkCheckboxOrderableOptionItem);
                                        }
                                        else
                                        {
                                            SetCheckBoxOptionItem_ToUnchecked(chkCheckboxOrderableOptionItem);
                                        }
                                    }
                                    else
                                    {
                                        // Set to unchecked if it will not go below the minimum
                                        if ((numberOfRowsChecked - 1) >= chkOptionGroupTag.minChoices)
                                        {
                                            SetCheckBoxOptionItem_ToUnchecked(chkCheckboxOrderableOptionItem);
                                        }
                                        else
                                        {
                                            SetCheckBoxOptionItem_ToChecked(chkCheckboxOrderableOptionItem);
                                        }
                                    }
                                    break;
                                case OrderableOptions.OptionChoiceType.mand_singlevalue:
                                    // Checking a new row when the count is fixed drops the oldest
                                    // checked row, found by the smallest timestamp; for example,
                                    // with A stamped at 100 and B at 200, clicking C unchecks A
                                    // and leaves B and C.
                                    if (!clickedOptionItemCheckboxTag.isChecked)
                                    {
                                        // Get the earliest checked row
                                        TimeSpan timeSinceMidnight = DateTime.Now - DateTime.Today;
                                        double minTimecheckedms = timeSinceMidnight.TotalMilliseconds;
                                        int minTimecheckI = 0;
                                        int i = 0;
                                        // The index counts checked rows only, and the second loop
                                        // counts the same way, so both loops refer to the same
                                        // row.
                                        foreach (LinearLayout rowLayout in arrOptionRows)
                                        {
                                            CheckBox currentoptioncheckboxTag = rowLayout.FindViewById(Resource.Id.chkCheckboxOrderableOption) as CheckBox;
                                             OrderableOptions.ChkOptionItemTag currentChecboxtag = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)currentoptioncheckboxTag.Tag).Value;

                                            if (currentChecboxtag.isChecked)
                                            {
                                                if (currentChecboxtag.msSinceMidnight < minTimecheckedms)
                                                {
                                                    minTimecheckedms = currentChecboxtag.msSinceMidnight;
                                                    minTimecheckI = i;
                                                }
                                                i++;
                                            }
                                        }

                                        // Set the earliest to unchecked
                                        int z = 0;
                                        foreach (LinearLayout rowLayout in arrOptionRows)
                                        {
                                            CheckBox currentoptioncheckboxTag = rowLayout.FindViewById(Resource.Id.chkCheckboxOrderableOption) as CheckBox;
                                            OrderableOptions.ChkOptionItemTag currentChecboxtag = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)currentoptioncheckboxTag.Tag).Value;
                                        

                                            if (currentChecboxtag.isChecked)
                                            {
                                                if (minTimecheckI == z)
                                                {
                                                    SetCheckBoxOptionItem_ToUnchecked(currentoptioncheckboxTag);
                                                }
                                                z++;
                                            }
                                        }
                                    }

                                    // Runs for both branches, so clicking an already-checked row
                                    // keeps it checked and only renews its timestamp.
                                    SetCheckBoxOptionItem_ToChecked(chkCheckboxOrderableOptionItem);
                                    break;
                                default:
                                    break;
                            }

                        };

                        // Incremented once per row inside the ForEach, so each row's initial state
                        // uses its own position.
                        rowIndex += 1;
                    }
                );
            }

            return fragmentView;
        }

        /// <summary>
        /// Updates the box, the tag's isChecked flag and its timestamp together; the timestamp is
        /// milliseconds since local midnight.
        /// </summary>
        static private void SetCheckBoxOptionItem_ToChecked(CheckBox _checkboxOrderableOption)
        {
            _checkboxOrderableOption.Checked = true;
            OrderableOptions.ChkOptionItemTag chkOptionItemTag = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)_checkboxOrderableOption.Tag).Value;
            chkOptionItemTag.isChecked = true;
            TimeSpan timeSinceMidnight = DateTime.Now - DateTime.Today;
            double msSinceMidnight = timeSinceMidnight.TotalMilliseconds;
            chkOptionItemTag.msSinceMidnight = msSinceMidnight;
        }

        /// <summary>
        /// Also stamps the time, so a row's timestamp records its last change of either kind.
        /// </summary>
        static private void SetCheckBoxOptionItem_ToUnchecked(CheckBox _checkboxOrderableOption)
        {
            _checkboxOrderableOption.Checked = false;
            OrderableOptions.ChkOptionItemTag chkOptionItemTag = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)_checkboxOrderableOption.Tag).Value;
            chkOptionItemTag.isChecked = false;
            TimeSpan timeSinceMidnight = DateTime.Now - DateTime.Today;
            double msSinceMidnight = timeSinceMidnight.TotalMilliseconds;
            chkOptionItemTag.msSinceMidnight = msSinceMidnight;
        }

        /// <summary>
        /// Maps limits to a rule and label in order: (1,1) is one-only, (0,0) optional with no cap,
        /// (0,n) optional up to n, (m,n) with 0&lt;m&lt;n a range, and (m,m) a fixed count. Pairs
        /// that match none, such as a minimum above the maximum or a negative minimum, return the
        /// enum's default value and an empty label.
        /// </summary>
        static public object[] GetOptionChoiceType(int _minChoices, int _maxChoices)
        {
            string strLabel = string.Empty;
            OrderableOptions.OptionChoiceType choiceType = default(OrderableOptions.OptionChoiceType);
            if (_minChoices == 1 && _maxChoices == 1)
            {
                strLabel = " (only one option)";
                choiceType = OrderableOptions.OptionChoiceType.mand_one_only;
            }
            else if (_minChoices == 0 && _maxChoices == 0)
            {
                strLabel = " (optional)";
                choiceType = OrderableOptions.OptionChoiceType.opt_to_max;
            }
            else if (_minChoices == 0)
            {
                strLabel = " (up to " + _maxChoices + ")";
                choiceType = OrderableOptions.OptionChoiceType.opt_to_max;
            }
            else if (_minChoices > 0 && _minChoices < _maxChoices)
            {
                strLabel = " (" + _minChoices + " to " + _maxChoices + ")";
                choiceType = OrderableOptions.OptionChoiceType.mand_min_to_max;
            }
            else if (_minChoices > 0 && _minChoices == _maxChoices)
            {
                strLabel = " (you must select " + _minChoices + ")";
                choiceType = OrderableOptions.OptionChoiceType.mand_singlevalue;
            }

            return new object[] { choiceType, strLabel };
        }

        /// <summary>
        /// Left empty, so a node update does not rebuild this fragment's rows.
        /// </summary>
        public override void UpdateContent(INode _node)
        {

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
