/*
 * Shows a node's text as a styled label inside a browser-style page. OnCreateView evaluates the
 * node's script when it is tagged for it, then calls SetText and SetUpView in that order, because
 * SetUpView renders the text field that SetText fills. SetText picks the text from the tag name: a
 * price from the activity's root purchaseable, the root's description, or the node's own name.
 * SetUpView applies the cell styles, font size, alignment, colour and typeface, then renders
 * Markdown as HTML or shows plain text with tags stripped. UpdateContent and OnResume repeat the
 * SetText then SetUpView pair on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Object = Java.Lang.Object;
using Toolbar = Android.Support.V7.Widget.Toolbar;
using Android.Support.V4.Widget;

using Android.Text;
using Uri = Android.Net.Uri;
using Android.Locations;
using CommonMark;
using System.Globalization;

namespace Core
{
    public class Browser_Label_Fragment : Browser_Base_Fragment
    {
        public CoreApplication app;

        LinearLayout layoutContent;
        TextView txtBrowserLabel;
        
        public string text;

        /// <summary>
        /// Passed on to SetContainerStyles; 0 when the creator gives no width.
        /// </summary>
        private float parentWidthPx;

        public Browser_Label_Fragment()
        {

        }

        public static Browser_Label_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0)
        {
            return new Browser_Label_Fragment()
            {
                node = _node,
                tagName = _tagName,
                parentWidthPx = _parentWidthPx
            };
        }

        public override void OnAttach(Activity _activity)
        {
            base.OnAttach(_activity);
            activity = (ABS_Browser_Activity)_activity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
        {
            app = (CoreApplication)activity.Application;

            fragmentView = inflater.Inflate(Resource.Layout.BrowserLabelFragment, container, false);

            RestoreStateFromBundle(bundle, app);

            if (node != null)
            {
                // Only the exact value "1" triggers evaluation; the flag lets OnResume repeat it
                // on later resumes.
                if(node != null && node.Tags != null && node.Tags.ContainsKey("Node.HasJavascript") && node.Tags["Node.HasJavascript"] == "1")
                {
                    node = Utilities.EvaluateNodeJavascript(app, node, null, 0);
                    hasEvaluatedJavascript = true;
                }

                SetText();

                SetUpView();

                CheckPinning();
                FragmentViewTag tag = new FragmentViewTag(node, tagName);
                fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);

                layoutContent = fragmentView.FindViewById(Resource.Id.layoutNoWidthContent) as LinearLayout;
            }
            
            return fragmentView;
        }

        /// <summary>
        /// The cell styles are rebuilt from the current node on every call, so updated tags take
        /// effect. Any exception stops the rest of the styling silently.
        /// </summary>
        public void SetUpView()
        {
            try
            {
                BrowserViewHelper.CellStyle cellStyles = new BrowserViewHelper.CellStyle(node);

                BrowserViewHelper.SetContainerStyles(activity, cellStyles, fragmentView, node.ID, parentWidthPx);
                // "FitWidth" switches to the auto-resizing text view; any other non-empty value
                // sets the size in sp on the normal label.
                if(cellStyles.strStyleCellFontSize == "FitWidth")
                {
                    txtBrowserLabel = fragmentView.FindViewById(Resource.Id.autoTextView) as Core.Controls.AutoResizeTextView;
                }
                else
                {
                    txtBrowserLabel = fragmentView.FindViewById(Resource.Id.txtBrowserLabel) as TextView;

                    if (!string.IsNullOrEmpty(cellStyles.strStyleCellFontSize))
                    {
                        txtBrowserLabel.SetTextSize(Android.Util.ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(cellStyles.strStyleCellFontSize));
                    }
                }

                // Only the chosen text view is made visible here; the other keeps whatever the
                // layout defines.
                txtBrowserLabel.Visibility = ViewStates.Visible;

                // Any alignment other than left, center or right leaves the gravity unchanged.
                switch (cellStyles.strStyleCellTextAlign)
                {
                    case "left":
                        txtBrowserLabel.Gravity = GravityFlags.Left;
                        break;
                    case "center":
                        txtBrowserLabel.Gravity = GravityFlags.Center;
                        break;
                    case "right":
                        txtBrowserLabel.Gravity = GravityFlags.Right;
                        break;
                    default:
                        break;
                }

                // The cell's own foreground colour overrides the activity body colour; when both
                // are empty the text keeps its default colour.
                string foregroundColor = string.Empty;
                if (!string.IsNullOrEmpty(activity.styleBodyForegroundColor))
                {
                    foregroundColor = activity.styleBodyForegroundColor;
                }
                if (!string.IsNullOrEmpty(cellStyles.strStyleCellForegroundColor))
                {
                    foregroundColor = cellStyles.strStyleCellForegroundColor;
                }
                if (!string.IsNullOrEmpty(foregroundColor))
                {
                    Color newColor = Utilities.GetColorFromHexString(foregroundColor);
                    txtBrowserLabel.SetTextColor(newColor);
                }

                try
                {
                    // The tag value gets ".ttf" appended to form the font file name; a missing
                    // face or a failure leaves the current typeface.
                    if (node.Tags.ContainsKey("Style.Cell.FontName"))
                    {
                        Typeface face = app.GetTypeFace(activity, node.Tags["Style.Cell.FontName"] + ".ttf");
                        if(face != null)
                        {
                            txtBrowserLabel.SetTypeface(face, TypefaceStyle.Normal);
                        }
                    }
                }
                catch
                {
                }

                if (node.Tags.ContainsKey("Style.Cell.TextFormatting") && node.Tags["Style.Cell.TextFormatting"] == "Markdown")
                {
                    // Strips a leading "<p>" (3 chars) and a trailing "</p>\n\n" (6 chars), so
                    // "<p>x</p>\n\n" becomes "x" before Html.FromHtml renders it.
                    string html = CommonMarkConverter.Convert(text);

                    if (html.StartsWith("<p>"))
                    {
                        html = html.Remove(0, 3);
                    }
                    if(html.EndsWith("</p>\n\n"))
                    {
                        html = html.Remove(html.Length - 6, 6);
                    }

                    txtBrowserLabel.TextFormatted = Html.FromHtml(html);                    
                }
                else
                {
                    // Non-Markdown text is cleaned and then has its tags stripped, so markup shows
                    // as plain text.
                    txtBrowserLabel.Text = Utilities.StripTagsCharArray(Utilities.CleanText(text));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The tag is set at once, while text and styling are redone on the UI thread; each step is
        /// skipped when the view or activity is null.
        /// </summary>
        public override void UpdateContent(INode _node)
        {
            try
            {
                node = _node;

                FragmentViewTag tag = new FragmentViewTag(node, tagName);
                if(fragmentView != null)
                {
                    fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);
                }
                if(activity != null)
                {
                    activity.RunOnUiThread(() =>
                    {
                        SetText();
                        SetUpView();
                    });
                }
            }
            catch { }
        }

        public void SetText()
        {
            try
            {
                // Reset first, so a branch that finds nothing leaves an empty label rather than
                // old text.
                text = string.Empty;

                if(tagName.StartsWith("Browser_Label_Fragment_Parent_Price-"))
                {
                    if(activity.nodeRoot != null && activity.nodeRoot is Node.Orderable)
                    {
                        Node.Orderable.Purchaseable node = activity.nodeRoot as Node.Orderable.Purchaseable;

                        string fromString = string.Empty;

                        var descendants = app.NodeStore.Descendants(activity.nodeRoot.ID, "Node.Orderable.Purchaseable");
                        // Adds the "From " prefix when any descendant purchaseable under the root
                        // has a nonzero price.
                        bool isAnythingInGroupFree = descendants.Any(n => (n as Node.Orderable.Purchaseable).Price != 0);

                        if(isAnythingInGroupFree)
                        {
                            fromString = app.Localisation.GetStringWithKey("From") + " ";
                        }

                        text += fromString;


                        try
                        {
                            // "N2" with invariant culture gives two decimals and comma grouping;
                            // for example, 1234.5 becomes "1,234.50" after the currency prefix.
                            text += app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + node.Price.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch (Exception e2)
                        {
                            // When the prefix lookup or formatting fails, the raw price followed
                            // by " GBP" is appended instead.
                            text += node.Price.ToString() + " GBP";
                        }
                    }
                }
                //check if its a node for the description
                else if(tagName.StartsWith("Browser_Label_Fragment_Parent_Desc-"))
                {
                    // An empty root description leaves the text empty.
                    if(!string.IsNullOrEmpty(activity.nodeRoot.Desc))
                    {
                        text = activity.nodeRoot.Desc;
                    }
                }
                else
                {
                    text = node.Name;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// As with the image fragment, the first resume only sets fragmentIsActive; later resumes
        /// re-evaluate from the stored original node and refresh the label.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            try
            {
                if (hasEvaluatedJavascript && fragmentIsActive)
                {
                    INode nodeOriginal = app.NodeStore.NodeWithID(node.ID);
                    node = Utilities.EvaluateNodeJavascript(app, nodeOriginal, null, 0);
                    UpdateContent(node);
                }
            }
            catch
            {
            }

            fragmentIsActive = true;
        }

        public override void OnActivityCreated(Bundle p0)
        {
            base.OnActivityCreated(p0);
        }

    }
}
