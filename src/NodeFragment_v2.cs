/*
 * Builds a text cell for a node: an optional icon on the left, then either a single title label or
 * a vertical stack of title and subtitle, all placed in the base class's inner layout. Styling
 * comes from the node's tags, which are read once into local strings and then applied to whichever
 * layout branch runs. The title text is then replaced with either Markdown rendered to HTML or
 * cleaned plain text, and an optional font from the application is applied to it. Clicks on the
 * root view go to Navigate_Click even when building the cell throws.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content;
using CommonMark;
using Android.Text;
using Newtonsoft.Json;

using Xamarin.Auth;
using System.Threading.Tasks;

namespace Core
{
    public class NodeFragment_v2 : BaseFragment_v2
    {
        public NodeFragment_v2() { }

        //fragment instance
        public static NodeFragment_v2 newInstance(INode node, float parentRowWidth, int nodePercentageWidth)
        {
            // Configures the fragment through fields inherited from BaseFragment_v2; no arguments
            // bundle is set.
            NodeFragment_v2 frag = new NodeFragment_v2();
            frag.node = node;
            frag.rowWidth = parentRowWidth;
            frag.nodePercentageWidth = nodePercentageWidth;
            return frag;
        }

        public override void OnSaveInstanceState(Bundle savedInstanceState)
        {
            base.OnSaveInstanceState(savedInstanceState);
        }

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
        {
            View view = InitialiseBaseLayout(inflater, container, bundle);

            try
            {
                bool hasLeftImage = false;
                // The icon view is always created and added so the label rules can refer to its
                // id; it is hidden only when tags exist but none names an icon.
                ImageView imgLeft = new ImageView(this.Context);
                imgLeft.Id = View.GenerateViewId();

                // An empty string marks a style tag as absent; each check below uses IsNullOrEmpty
                // or compares against a literal.
                string textAlign = string.Empty, foregroundColor = string.Empty;
                string fontSizePx = string.Empty;
                string subtitleFontSizeInDips = string.Empty, subtitleForegroundColor = string.Empty;
               
                int iconWidth = 0, iconHeight = 0;

                int leftImageId = 0;

                imgLeft.Id = View.GenerateViewId();
                leftImageId = imgLeft.Id;
                imgLeft.SetScaleType(ImageView.ScaleType.FitCenter);
                ((ViewGroup)this.layoutInner).AddView(imgLeft);

                if (node.HasTags())
                {
                    if (node.Tags.ContainsKey("Style.Icon"))
                    {
                        hasLeftImage = true;

                        // we need to specify the height for some images, like svgs, but not for jpg, png.
                        int iconWidthDip, iconHeightDip;
                        // Both W and H must be present and parse as integers, otherwise the icon
                        // falls back to a 50dp square. Dips become pixels by multiplying by
                        // density and adding 0.5 before truncation, so 24dp at density 2.0 gives
                        // 48.5 and then 48 px.
                        if (node.Tags.ContainsKey("Style.Icon.W") && node.Tags.ContainsKey("Style.Icon.H")
                            && int.TryParse(node.Tags["Style.Icon.W"], out iconWidthDip) && int.TryParse(node.Tags["Style.Icon.H"], out iconHeightDip))
                        {
                            iconWidth = (int)(iconWidthDip * Context.Resources.DisplayMetrics.Density + 0.5f);
                            iconHeight = (int)(iconHeightDip * Context.Resources.DisplayMetrics.Density + 0.5f);
                        }
                        else
                        {
                            // 50dp
                            iconWidth = (int)(50 * Context.Resources.DisplayMetrics.Density + 0.5f);
                            iconHeight = iconWidth;
                        }

                        imgLeft.LayoutParameters.Width = iconWidth;
                        imgLeft.LayoutParameters.Height = iconHeight;

                        // The icon is fetched on a started task with the computed pixel size;
                        // OnCreateView does not wait for it.
                        Task t = new Task(async delegate { await BrowserViewHelper.GetImageViewImage(this.baseActivity, imgLeft, node.Tags["Style.Icon"], iconWidth, iconHeight, true); });
                        t.Start();
                    }
                    else
                    {
                        imgLeft.Visibility = ViewStates.Gone;
                    }

                    // Tag values are stored as given; only "right" and "center" are recognised for
                    // alignment later.
                    if (node.Tags.ContainsKey("Style.Cell.TextAlign"))
                    {
                        textAlign = node.Tags["Style.Cell.TextAlign"];
                    }

                    if (node.Tags.ContainsKey("Style.Cell.ForegroundColor"))
                    {
                        foregroundColor = node.Tags["Style.Cell.ForegroundColor"];
                    }
                    
                    if (node.Tags.ContainsKey("Style.Cell.FontSize"))
                    {
                        fontSizePx = node.Tags["Style.Cell.FontSize"];
                    }

                    if (node.Tags.ContainsKey("Style.Cell.Subtitle.FontSize"))
                    {
                        subtitleFontSizeInDips = node.Tags["Style.Cell.Subtitle.FontSize"];
                    }

                    if (node.Tags.ContainsKey("Style.Cell.Subtitle.ForegroundColor"))
                    {
                        subtitleForegroundColor = node.Tags["Style.Cell.Subtitle.ForegroundColor"];
                    }
                }

                bool hasSubtitle = !string.IsNullOrEmpty(this.node.Subtitle);

                TextView lbl;

                // no subtitle
                if (!hasSubtitle)
                {
                    // no subtitle
                    lbl = new TextView(this.Context);
                    lbl.Text = node.Name;
                    // The label wraps its width and fills the height, so CenterVertical gravity
                    // centers the text within the row.
                    RelativeLayout.LayoutParams lblParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
                    lbl.Gravity = GravityFlags.CenterVertical;

                    // add formattings
                    if (textAlign == "right")
                    {
                        lbl.Gravity = GravityFlags.Right;
                        lblParams.AddRule(LayoutRules.AlignParentRight);
                    }

                    if (textAlign == "center")
                    {
                        lbl.Gravity = GravityFlags.Center;
                        lblParams.AddRule(LayoutRules.CenterInParent);
                    }

                    // With an icon, the label starts to the right of it, using the id generated
                    // above.
                    if (hasLeftImage)
                    {
                        lblParams.AddRule(LayoutRules.RightOf, imgLeft.Id);
                    }

                    lbl.LayoutParameters = lblParams;
                    ((ViewGroup)this.layoutInner).AddView(lbl);

                    if (!string.IsNullOrEmpty(foregroundColor))
                    {
                        // ParseColor accepts Android color strings such as "#RRGGBB". An
                        // unparsable value throws into the outer catch, which leaves the remaining
                        // styling unapplied.
                        lbl.SetTextColor(Android.Graphics.Color.ParseColor(foregroundColor));
                    }

                    if (!string.IsNullOrEmpty(fontSizePx))
                    {
                        // The tag string goes through SetFontSizeInSp, and the result is applied
                        // in sp units.
                        lbl.SetTextSize(Android.Util.ComplexUnitType.Sp, SetFontSizeInSp(fontSizePx));
                    }
                }
                else
                {
                    // with subtitle
                    LinearLayout layoutVertLinear = new LinearLayout(this.Context);
                    layoutVertLinear.Orientation = Orientation.Vertical;
                    // In the subtitle case the alignment and icon rules go on this container,
                    // which fills the width and is centered vertically. The two TextViews inside
                    // get no gravity of their own.
                    RelativeLayout.LayoutParams layoutVertLinearParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

                    layoutVertLinearParams.AddRule(LayoutRules.CenterVertical);

                    if (hasLeftImage)
                    {
                        layoutVertLinearParams.AddRule(LayoutRules.RightOf, imgLeft.Id);
                    }
                    
                    if (!string.IsNullOrEmpty(textAlign))
                    {
                        if (textAlign == "right")
                        {
                            layoutVertLinearParams.AddRule(LayoutRules.AlignParentRight);
                        }

                        if (textAlign == "center")
                        {
                            layoutVertLinearParams.AddRule(LayoutRules.CenterInParent);
                        }
                    }

                    layoutVertLinear.LayoutParameters = layoutVertLinearParams;

                    ((ViewGroup)this.layoutInner).AddView(layoutVertLinear);

                    lbl = new TextView(this.Context);
                    lbl.Text = node.Name;
                    var txtSubtitle = new TextView(this.Context);
                    txtSubtitle.Text = node.Subtitle;
                    layoutVertLinear.AddView(lbl);
                    layoutVertLinear.AddView(txtSubtitle);

                    // The foreground color is applied to both lines first, so a subtitle-specific
                    // color, set next, overrides it for the subtitle only.
                    if (!string.IsNullOrEmpty(foregroundColor))
                    {
                        lbl.SetTextColor(Android.Graphics.Color.ParseColor(foregroundColor));
                        txtSubtitle.SetTextColor(Android.Graphics.Color.ParseColor(foregroundColor));
                    }

                    if (!string.IsNullOrEmpty(subtitleForegroundColor))
                    {
                        txtSubtitle.SetTextColor(Android.Graphics.Color.ParseColor(subtitleForegroundColor));
                    }

                    if (!string.IsNullOrEmpty(fontSizePx))
                    {
                        lbl.SetTextSize(Android.Util.ComplexUnitType.Sp, SetFontSizeInSp(fontSizePx));
                    }

                    // Without a subtitle size tag, the subtitle is set to 12sp.
                    if (!string.IsNullOrEmpty(subtitleFontSizeInDips))
                    {
                        txtSubtitle.SetTextSize(Android.Util.ComplexUnitType.Sp, SetFontSizeInSp(subtitleFontSizeInDips));
                    }
                    else
                    {
                        // default to smaller subtitle font size
                        txtSubtitle.SetTextSize(Android.Util.ComplexUnitType.Sp, 12);
                    }

                    // subtitle specific change marginTop - only used in this case
                    if (node.Tags != null && node.Tags.ContainsKey("Style.Cell.Subtitle.MarginTop"))
                    {
                        // A value that fails to parse leaves marginTopDip at 0, and 0 skips the
                        // margin, so only nonzero integers, negative ones included, change it.
                        int marginTopDip = 0;

                        if (Int32.TryParse(node.Tags["Style.Cell.Subtitle.MarginTop"], out marginTopDip))
                        { }

                        if (marginTopDip != 0)
                        {
                            float scale = Resources.DisplayMetrics.Density;
                            // Unlike the icon sizes, this conversion truncates without adding 0.5,
                            // so 5dp at density 2.625 gives 13.125 and then 13 px.
                            int marginTopPx = (int)(marginTopDip * scale);
                            // The cast holds because txtSubtitle was added to a LinearLayout
                            // without explicit parameters, which gave it LinearLayout parameters.
                            LinearLayout.LayoutParams paramsSubtitleMargin = (LinearLayout.LayoutParams)txtSubtitle.LayoutParameters;
                            paramsSubtitleMargin.SetMargins(0, marginTopPx, 0, 0);
                            txtSubtitle.LayoutParameters = paramsSubtitleMargin;
                        }
                    }

                }

                // Overwrites the text assigned from node.Name in either layout branch.
                if (lbl != null)
                {
                    // formatted text
                    if (node.Tags != null && node.Tags.ContainsKey("Style.Cell.TextFormatting")
                        && node.Tags["Style.Cell.TextFormatting"] == "Markdown")
                    {
                        // Markdown is converted to HTML and the outer paragraph wrapper is
                        // trimmed: a leading "<p>" (3 characters) and a trailing closing tag
                        // followed by two newlines (6 characters). An output of <p>Hi</p> plus two
                        // newlines therefore becomes Hi before Html.FromHtml renders it. Inner
                        // paragraphs stay as they are.
                        string htmlTxt = CommonMarkConverter.Convert(node.Name);

                        if (htmlTxt.StartsWith("<p>"))
                        {
                            htmlTxt = htmlTxt.Remove(0, 3);
                        }

                        if (htmlTxt.EndsWith("</p>\n\n"))
                        {
                            htmlTxt = htmlTxt.Remove(htmlTxt.Length - 6, 6);
                        }

                        lbl.TextFormatted = Html.FromHtml(htmlTxt);

                    }
                    else
                    {
                        // Otherwise the name is passed through Utilities.CleanText and then
                        // StripTagsCharArray before being shown as plain text.
                        lbl.Text = Utilities.StripTagsCharArray(Utilities.CleanText(node.Name));
                    }
                }

                //Font Name
                // Get from memory or append font name and create new one
                if (node.HasTags() && node.Tags.ContainsKey("Style.Cell.FontName"))
                {
                    try
                    {
                        // The font file name is the tag value plus ".ttf". A null typeface leaves
                        // the default font, and the font is applied to the title label only, not
                        // the subtitle. Any failure here is caught locally, so the click handler
                        // below is still attached.
                        var app = (CoreApplication)this.Activity.Application;
                        var fontFace = app.GetTypeFace(this.Activity, node.Tags["Style.Cell.FontName"] + ".ttf");
                        if (fontFace != null)
                        {
                            lbl.SetTypeface(fontFace, Android.Graphics.TypefaceStyle.Normal);
                        }
                    }
                    catch
                    { }
                    
                }

                // The handler is attached on both the normal and the exception path, so the cell
                // responds to clicks even if styling failed part way.
                view.Click += Navigate_Click;
            }
            catch (Exception ex)
            {
                Android.Util.Log.Error("NodeFragment_v2", ex.ToString());
                view.Click += Navigate_Click;
            }

            return view;
        }
    }
}
