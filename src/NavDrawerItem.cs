/*
 * Holds a title, a subtitle and an icon drawable, set from the constructor and changeable
 * afterwards through the properties.
 */
using Android.Graphics.Drawables;

namespace Core 
{ 
    public class NavDrawerItem 
    { 
        public NavDrawerItem(string _strTitle,string _strSubTitle,Drawable _icon)
        {
            strTitle = _strTitle;
            strSubTitle = _strSubTitle;
            icon = _icon;
        }
        public string strTitle { set; get; } 
        public string strSubTitle { set; get;} 
        public Drawable icon { set; get; } 
    } 
}
