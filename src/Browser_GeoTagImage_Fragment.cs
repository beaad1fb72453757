/*
 * Shows a geotag node as a static road-map image centred on its latitude and longitude, with a
 * button that opens directions from the device's last known location to that point. OnCreateView
 * inflates the layout and calls SetUpView. SetUpView styles the container, finds the image and
 * button, sizes the image to the inner width at a 2:1 ratio and loads the map on a background
 * task. The button handler reads nodeGeoTag when clicked, so it targets a node swapped in by
 * UpdateContent. When no location is known, it offers to open the system location settings.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Android.Graphics;
using System.Threading.Tasks;
using Core.GeoLocation;
using Newtonsoft.Json.Converters;

namespace Core
{
	public class Browser_GeoTagImage_Fragment : Browser_Base_Fragment
	{
		
        public CoreApplication app;

		public Node.GeoTag nodeGeoTag;

		public ImageView imgView;

		public Button btnNavigate;

		private float parentWidthPx = 0;	

		public static Browser_GeoTagImage_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0)
		{
			return new Browser_GeoTagImage_Fragment() { node = _node, tagName = _tagName, parentWidthPx = _parentWidthPx };	
		}

		public override void OnAttach(Android.App.Activity _activity)
		{
			base.OnAttach(_activity);
			activity = (ABS_Browser_Activity)_activity;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
            app = (CoreApplication)((Activity)activity).Application;

			fragmentView = inflater.Inflate(Resource.Layout.layout_geotag_image, container, false);
			RestoreStateFromBundle(bundle, app);

			if (node != null)
			{
				nodeGeoTag = node as Node.GeoTag;
				// SetUpView must run before the Click wiring below, because it is what assigns
				// btnNavigate.
				SetUpView();

				btnNavigate.Click += delegate 
				{                    
                    //navigation click........
                    try
                    {
                        // Any exception in this handler is caught below and ignored, so a failing
                        // tap shows nothing.
                        var location = GeoLocationListener.GetLastKnownLocation();
                        if (location != null)
                        {
                            // InvariantCulture keeps a dot as the decimal separator in the
                            // coordinates whatever the device locale, e.g. 52.5 rather than 52,5.
                            string uri = string.Format(System.Globalization.CultureInfo.InvariantCulture, "http://maps.google.com/maps?saddr={0},{1}&daddr={2},{3}", location.Latitude, location.Longitude, nodeGeoTag.Lat, nodeGeoTag.Long);
                            // ActionView lets the system pick which installed app handles the
                            // directions URI.
                            Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri));
                            activity.StartActivity(intent);    
                        }
                        else
                        {
                            // With no last known location, the dialog's positive button opens the
                            // location settings and the negative one just closes it.
                            AlertDialog.Builder alert = new AlertDialog.Builder(activity);
                            alert.SetTitle(app.Localisation.GetStringWithKey("Information"));
                            alert.SetMessage(app.Localisation.GetStringWithKey("LocationCannotBeEstablished"));
                            alert.SetPositiveButton(app.Localisation.GetStringWithKey("OpenSettings"), (s, ea) =>
                            {
                                //to open the location setting of the UI
                                Intent intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                                activity.StartActivity(intent);

                                (s as AlertDialog).Dismiss();

                            });
                            alert.SetNegativeButton(app.Localisation.GetStringWithKey("Cancel"), (s, ea) =>
                            {
                                (s as AlertDialog).Dismiss();

                            });

                            alert.Show();
                        }
                    }
                    catch (Exception)
                    {

                    }
				};

				var tag = new FragmentViewTag(node, tagName);
                this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
			}

			return fragmentView;
		}

		public void SetUpView()
		{
			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (node);
			// The returned inner width in pixels sizes both the image view and the fetched map
			// image.
			var innerWidthPx = BrowserViewHelper.SetContainerStyles (activity, cellStyle, fragmentView, node.ID, parentWidthPx);	

			imgView = fragmentView.FindViewById(Resource.Id.imageView_geoTag) as ImageView;
			btnNavigate = fragmentView.FindViewById(Resource.Id.button_geoTag_navigate) as Button;

			// The marker label is the first character of the node name, or empty when there is no
			// name.
			string label = string.IsNullOrEmpty(nodeGeoTag.Name) ? "" : nodeGeoTag.Name.Substring(0,1);
			string strUri = string.Format(System.Globalization.CultureInfo.InvariantCulture, "http://maps.google.com/maps/api/staticmap?center={0},{1}&zoom=16&size=320x160&maptype=roadmap&mobile=true&markers=color:green|label:{2}|{0},{1}&sensor=false&shadow=false", nodeGeoTag.Lat, nodeGeoTag.Long, label);

			imgView.LayoutParameters.Width = innerWidthPx;
			// Height is half the width, e.g. 640 px wide gives 320 px high, the same 2:1 ratio as
			// the 320x160 size in the map URI.
			imgView.LayoutParameters.Height = innerWidthPx / 2;
			// The download runs off the UI thread, so SetUpView returns before the map is shown.
			var task = new Task(async () =>
				{
				await BrowserViewHelper.GetImageViewImage (activity, imgView, strUri, innerWidthPx, 0, false);
				});

			task.Start();

		}

		/// <summary>
		/// Replaces the node and view tag, then re-runs SetUpView on the UI thread, which fetches
		/// the map for the new coordinates; the Click handler is not wired again.
		/// </summary>
		public override void UpdateContent(INode _node)
		{
			try 
			{ 
				node = _node;	
				nodeGeoTag = node as Node.GeoTag;

				var tag = new FragmentViewTag(node, tagName);
	            this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);

	 			activity.RunOnUiThread(() =>
	 			{
					this.SetUpView();
	 			});
			} 
			catch
			 { 
			}  
		}

		public override void OnActivityCreated(Bundle bundle)
		{
			base.OnActivityCreated(bundle);
		}
	
		public override void OnDestroyView()
        {
            base.OnDestroyView();
        }

		public override void OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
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
