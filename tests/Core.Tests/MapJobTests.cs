using System;
using System.Globalization;
using System.Linq;
using Android.Gms.Maps;
using Launcher;
using StandIn;
using Xunit;

namespace Core.Tests
{
	// Maps, cycle hire and the background jobs around location: the map stand-in (Host.Maps) is read and tapped as a person would.
	[Collection ("app")]
	public class MapJobTests
	{
		/// <summary>
		/// Shared by every test in the "app" collection, so state left by one test is seen by the
		/// next unless AtRoot and the finally blocks reset it.
		/// </summary>
		readonly AppFixture app;
		readonly Phone phone;

		public MapJobTests (AppFixture app)
		{
			this.app = app;
			phone = app.Phone;
		}

		/// <summary>
		/// Takes the same lock as the other Host.Maps reads here and returns the map added last,
		/// which is the one the screen just opened; Last throws if no map exists yet.
		/// </summary>
		static GoogleMap NewestMap ()
		{
			lock (Host.Maps)
				return Host.Maps.Last ();
		}

		/// <summary>
		/// Reads titles on the UI thread and joins them with ", " in the map's own marker order, so
		/// the expected strings also fix that order.
		/// </summary>
		static string Markers (GoogleMap map)
		{
			return Host.RunOnUi (() => string.Join (", ", map.Markers.Select (m => m.Title)));
		}

		[Fact]
		public void PlacesMapOpensTheInfoWindowLinkAndReloadsOnPan ()
		{
			// Starts from the root screen so pages left open by an earlier test do not change
			// which map is newest.
			app.AtRoot ();
			phone.Run ("tap Places nearby");
			var map = NewestMap ();
			Assert.Equal ("Central station, City museum, Regent's Park", Markers (map));
			var museum = map.Markers.First (m => m.Title == "City museum");
			// Clicking the marker opens its info window, and clicking that window follows its link
			// to the museum page checked next.
			map.ClickMarker (museum);
			Assert.True (museum.IsInfoWindowShown);
			map.ClickInfoWindow (museum);
			string screen = phone.Run ("screen");
			Assert.Contains ("\"Information\"", screen);
			Assert.Contains ("\"Ticket office\"", screen);
			phone.Run ("back");
			// Panning to a tighter view makes the page reload its places; the wait gives the
			// reload time to toast and to cut the markers down to one.
			map.MoveCameraTo (51.5194, -0.127, 16);
			screen = phone.Run ("wait 500");
			Assert.Contains ("toast: Updating places", screen);
			Assert.Equal ("City museum", Markers (map));
			Assert.StartsWith ("default:", map.Markers.Single ().Icon.Source);
			app.AtRoot ();
			phone.Run ("menu up");
			GoogleMap drawerMap, depotMap;
			// Both maps belong to the top activity; the first added is used as the depot map and
			// the last as the drawer map.
			lock (Host.Maps) {
				drawerMap = Host.Maps.Last (m => m.Fragment.Activity == Host.TopActivity);
				depotMap = Host.Maps.First (m => m.Fragment.Activity == Host.TopActivity);
			}
			// The final argument is a precision of 4 decimal places, so 51.54 must match to four
			// places.
			Assert.Equal (51.54, depotMap.CameraPosition.Target.Latitude, 4);
			// View calls must run on the UI thread; a Down event at (10, 10) goes to the frame's
			// last child before the drawer map is panned.
			Host.RunOnUi (() => {
				var frame = (Android.Views.ViewGroup) drawerMap.Fragment.ParentFragment.View.FindViewById (Resource.Id.map_BrowserGeoTagMapFrame);
				frame.GetChildAt (frame.ChildCount - 1).DispatchTouchEvent (Android.Views.MotionEvent.Obtain (0, 0, Android.Views.MotionEventActions.Down, 10, 10, 0));
			});
			drawerMap.MoveCameraTo (51.5194, -0.127, 16);
			phone.Run ("wait 500");
			Assert.Equal ("City museum", Markers (drawerMap));
			Assert.Equal ("default:120", drawerMap.Markers.Single ().Icon.Source);
			// Tapping an empty spot on the drawer map opens MapActivity, whose own map becomes the
			// newest one.
			drawerMap.ClickMap (51.53, -0.125);
			screen = phone.Run ("wait 500");
			Assert.StartsWith ("== MapActivity", screen);
			Assert.Contains ("\"Stations map\"", screen);
			Assert.Equal ("Stations map, Central station, City museum", Markers (NewestMap ()));
			// German uses a decimal comma, so the anchor and marker checks below also run under a
			// culture that formats numbers differently.
			Host.RunOnUi (() => CultureInfo.CurrentCulture = new CultureInfo ("de-DE"));
			try {
				NewestMap ().MoveCameraTo (51.5194, -0.127, 16);
				phone.Run ("wait 500");
				Assert.Equal (0.75f, NewestMap ().Markers.Single ().AnchorV);
				app.AtRoot ();
				phone.Run ("tap Places nearby");
				phone.Run ("tap Station exits");
			} finally {
				Host.RunOnUi (() => CultureInfo.CurrentCulture = new CultureInfo ("en-GB"));
			}
			// Opening Station exits adds a pin map and then an exits map, so they are the last two
			// entries; Count - 2 needs at least two maps.
			GoogleMap pinMap, exitsMap;
			lock (Host.Maps) {
				pinMap = Host.Maps [Host.Maps.Count - 2];
				exitsMap = Host.Maps.Last ();
			}
			Assert.Equal (51.532, pinMap.CameraPosition.Target.Latitude, 4);
			Assert.Equal ("North exit, South exit", Markers (exitsMap));
			Assert.All (exitsMap.Markers, m => Assert.Equal ("default:120", m.Icon.Source));
			Assert.All (exitsMap.Markers, m => Assert.Equal (0.75f, m.AnchorV));
		}

		[Fact]
		public void BusStopsMapGroupsStopsIntoClustersThatOpenOnTap ()
		{
			app.AtRoot ();
			phone.Run ("tap Places nearby");
			phone.Run ("tap Bus stops");
			var map = NewestMap ();
			// Cluster markers carry the snippet "system:cluster" and a title holding their stop
			// count, so the titles add up to the 56 stops.
			var clusters = map.Markers.Where (m => m.Snippet == "system:cluster").ToList ();
			Assert.NotEmpty (clusters);
			Assert.Equal (56, clusters.Sum (c => int.Parse (c.Title)));
			Assert.Contains (map.Markers, m => m.Title == "Night bus terminus");
			var cluster = clusters.Last ();
			// Tapping a cluster swaps it for its stops: the number of "Bus stop" markers equals
			// the cluster's count and its marker id disappears.
			map.ClickMarker (cluster);
			phone.Run ("wait 500");
			Assert.Equal (int.Parse (cluster.Title), map.Markers.Count (m => m.Title.StartsWith ("Bus stop ")));
			Assert.DoesNotContain (map.Markers, m => m.Id == cluster.Id);
			map.ClickMarker (clusters.First ());
			phone.Run ("wait 500");
			Assert.Equal (int.Parse (cluster.Title) + int.Parse (clusters.First ().Title), map.Markers.Count (m => m.Title.StartsWith ("Bus stop ")));
			// After Bus stop 56 and then 55 are tapped, the last one tapped is expected as
			// default:240 and the earlier one as default:120.
			map.ClickMarker (map.Markers.First (m => m.Title == "Bus stop 56"));
			map.ClickMarker (map.Markers.First (m => m.Title == "Bus stop 55"));
			phone.Run ("wait 500");
			Assert.Equal ("default:120", map.Markers.First (m => m.Title == "Bus stop 56").Icon.Source);
			Assert.Equal ("default:240", map.Markers.First (m => m.Title == "Bus stop 55").Icon.Source);
		}

		[Fact]
		public void LocationFixGivesDirectionsAndCentresTheCycleHireMap ()
		{
			app.AtRoot ();
			// Sets the fix that the directions link and the relocate button then read.
			phone.Run ("location 51.5250 -0.1300");
			phone.Run ("tap Places nearby");
			phone.Run ("tap btnGeoTagNavigate");
			lock (Host.ExternalIntents)
				Assert.Contains ("saddr=51.525,-0.13&", Host.ExternalIntents.Last ().ToString ());
			app.AtRoot ();
			phone.Run ("tap Cycle hire");
			var map = NewestMap ();
			phone.Run ("tap btnRelocateMe");
			Assert.Equal (51.525, map.CameraPosition.Target.Latitude, 4);
			Assert.Equal (-0.13, map.CameraPosition.Target.Longitude, 4);
		}

		[Fact]
		public void CycleHireShowsStationsOnMapAndTabsWithContextViewRefreshSearchAndNavigate ()
		{
			app.AtRoot ();
			phone.Run ("location 51.5200 -0.1300");
			string screen = phone.Run ("tap Cycle hire");
			Assert.StartsWith ("== CycleHireActivity", screen);
			Assert.Contains ("\"Nearby\"", screen);
			Assert.Contains ("\"Favourites\"", screen);
			Assert.Contains ("km, 3 bikes, 17 spaces\"", screen);
			var map = NewestMap ();
			Assert.Equal (3, map.Markers.Count);
			Assert.StartsWith ("default:", map.Markers.First (m => m.Title == "King's Cross").Icon.Source);
			// Kept so the map height can be compared later under fr-FR.
			int height = Host.RunOnUi (() => map.Fragment.View.LayoutParameters.Height);
			screen = phone.Run ("tap Euston Square");
			Assert.Contains ("\"3 bikes available\"", screen);
			screen = phone.Run ("back");
			Assert.DoesNotContain ("\"3 bikes available\"", screen);
			phone.Run ("tap Favourites");
			// The Favourites tab does not list Euston Square, so the tap finds nothing to press.
			Assert.StartsWith ("error: nothing shown", phone.Run ("tap Euston Square"));
			phone.Run ("tap Nearby");
			// Moving to the station's own coordinates and refreshing makes its distance read 0.0
			// km.
			phone.Run ("location 51.5257 -0.1359");
			screen = phone.Run ("menu refresh listings");
			Assert.Contains ("\"0.0 km, 3 bikes, 17 spaces\"", screen);
			map.ClickMarker (map.Markers.First (m => m.Title == "Euston Square"));
			screen = phone.Run ("wait 500");
			Assert.Contains ("\"3 bikes available\"", screen);
			phone.Run ("tap btnNavigate");
			lock (Host.ExternalIntents)
				Assert.EndsWith ("saddr=51.5257,-0.1359&daddr=51.5257,-0.1359 }", Host.ExternalIntents.Last ().ToString ());
			phone.Run ("back");
			// Text typed into the search field is submitted by the search menu item; the results
			// page is closed with back before the next search.
			phone.Run ("type Search stations russ");
			screen = phone.Run ("menu search");
			Assert.Contains ("Stations matching \"russ\"", screen);
			Assert.Contains ("\"Russell Square\"", screen);
			Assert.DoesNotContain ("\"Euston Square\"", screen);
			phone.Run ("back");
			phone.Run ("type Search stations eus");
			screen = phone.Run ("menu search");
			Assert.Contains ("\"Euston Square\"", screen);
			Assert.DoesNotContain ("\"Russell Square\"", screen);
			screen = phone.Run ("tap Euston Square");
			// Tapping a result leaves the results page and opens the station page.
			Assert.DoesNotContain ("Stations matching", screen);
			Assert.Contains ("\"3 bikes available\"", screen);
			// In a language with a decimal comma the map keeps its height and shows its stations.
			app.AtRoot ();
			Host.RunOnUi (() => CultureInfo.CurrentCulture = new CultureInfo ("fr-FR"));
			try {
				phone.Run ("tap Cycle hire");
				map = NewestMap ();
				Assert.Equal (3, map.Markers.Count);
				Assert.Equal (height, Host.RunOnUi (() => map.Fragment.View.LayoutParameters.Height));
			} finally {
				Host.RunOnUi (() => CultureInfo.CurrentCulture = new CultureInfo ("en-GB"));
			}
		}

		[Fact]
		public void GeofenceAndBeaconEntriesPostNotificationsThatOpenTheirPages ()
		{
			app.AtRoot ();
			// Starts outside the region so the next fix counts as an entry and posts the welcome
			// notification.
			phone.Run ("location 51.40 -0.10");
			string screen = phone.Run ("location 51.5308 -0.1238");
			Assert.Contains ("notification: Welcome to King's Cross", screen);
			screen = phone.Run ("notification Welcome to King's Cross");
			Assert.Contains ("\"King's Cross\"", screen);
			Assert.Contains ("\"12 bikes available\"", screen);
			Assert.Contains ("#btnGeoTagNavigate", screen);
			app.AtRoot ();
			phone.Run ("location 51.40 -0.10");
			screen = phone.Run ("beacon f7826da6-4fa2-4e98-8024-bc5b71e0893e 100 3");
			// The beacon notice may not appear at once, so the test waits a further 6000 ms a
			// single time before asserting.
			if (!screen.Contains ("notification: You are at gate 3"))
				screen = phone.Run ("wait 6000");
			Assert.Contains ("notification: You are at gate 3", screen);
			screen = phone.Run ("notification You are at gate 3");
			Assert.Contains ("\"Buy tickets\"", screen);
			// Stops the simulated beacon so later tests run without it.
			phone.Run ("beacon none");
		}

		[Fact]
		public void RegionEventCachedOfflineIsResentWhenOnline ()
		{
			// The application object is cast to read its cache of unsent region events.
			var core = (CoreApplication) Android.App.Application.Context;
			app.AtRoot ();
			// Entering the region before going offline means the next fix is an exit, which is
			// cached because it cannot be sent.
			phone.Run ("location 51.5308 -0.1238");
			phone.Run ("offline");
			try {
				string screen = phone.Run ("location 51.40 -0.10");
				Assert.Contains ("transitioned: exit", screen);
				Assert.NotEmpty (core.CachedRegisterRegionEvents);
			} finally {
				phone.Run ("online");
			}
			// Polls at most 80 times, 1000 ms apart, and stops as soon as the cache empties after
			// going back online.
			for (int i = 0; i < 80 && core.CachedRegisterRegionEvents.Count > 0; i++)
				phone.Run ("wait 1000");
			Assert.Empty (core.CachedRegisterRegionEvents);
		}

		[Fact]
		public void TimedAlertBecomesANotificationAndATextOpensTheShop ()
		{
			app.AtRoot ();
			phone.Run ("tap Account and session");
			string screen = phone.Run ("tap Remind me in a minute");
			Assert.Contains ("We will remind you at", screen);
			phone.Run ("dialog OK");
			Alarm alarm;
			lock (Host.Alarms)
				alarm = Host.Alarms.Last ();
			// Fires the recorded alarm on the UI thread instead of waiting out the minute.
			Host.RunOnUi (alarm.Fire);
			screen = phone.Run ("screen");
			Assert.Contains ("notification: Galnora Travel | Your bus leaves soon.", screen);
			phone.Run ("tap Open the shop when a GALNORA text arrives");
			phone.Run ("dialog OK");
			// A text starting with the keyword that was just enabled opens the shop page checked
			// below.
			Host.ReceiveSms ("+447700900999", "GALNORA sale today");
			screen = phone.Run ("screen");
			Assert.Contains ("\"Buy tickets\"", screen);
			Assert.Contains ("\"Single journey\"", screen);
		}
	}
}
