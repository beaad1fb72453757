// Stands in for the Android support library: Android.Support.V4.App.LoaderManager (each loader loads off the UI
// thread and its result reaches OnLoadFinished on the UI thread, while it is still the loader for its id).
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Content;

namespace Android.Support.V4.App
{
	public partial class LoaderManager : Java.Lang.Object
	{
		readonly Fragment owner;
		readonly Dictionary<int, KeyValuePair<Loader, ILoaderCallbacks>> loaders = new Dictionary<int, KeyValuePair<Loader, ILoaderCallbacks>> ();
		readonly List<int> waiting = new List<int> ();

		internal LoaderManager (Fragment owner)
		{
			this.owner = owner;
		}

		public Loader RestartLoader (int id, Bundle args, ILoaderCallbacks callback)
		{
			KeyValuePair<Loader, ILoaderCallbacks> old;
			if (loaders.TryGetValue (id, out old))
				old.Value.OnLoaderReset (old.Key);
			var loader = callback.OnCreateLoader (id, args);
			if (loader == null)
				return null;
			loader.Id = id;
			loaders [id] = new KeyValuePair<Loader, ILoaderCallbacks> (loader, callback);
			if (((StandIn.IHostedFragment) owner).Record.State >= StandIn.FragmentStates.Started)
				Load (id);
			else if (!waiting.Contains (id))
				waiting.Add (id);
			return loader;
		}

		internal void Start ()
		{
			var ids = waiting.ToArray ();
			waiting.Clear ();
			foreach (var id in ids)
				Load (id);
		}

		internal void Destroy ()
		{
			// OnLoaderReset is called for every loader, even one that never delivered data; the
			// support library resets only loaders that have delivered data.
			foreach (var entry in loaders.Values)
				entry.Value.OnLoaderReset (entry.Key);
			loaders.Clear ();
			waiting.Clear ();
		}

		void Load (int id)
		{
			KeyValuePair<Loader, ILoaderCallbacks> entry;
			if (!loaders.TryGetValue (id, out entry))
				return;
			var loader = entry.Key;
			Task.Run (() => {
				Java.Lang.Object data = loader.LoadInBackground ();
				Looper.MainLooper.Post (() => {
					KeyValuePair<Loader, ILoaderCallbacks> current;
					if (loaders.TryGetValue (id, out current) && current.Key == loader)
						current.Value.OnLoadFinished (loader, data);
				});
			});
		}

		public interface ILoaderCallbacks : IJavaObject
		{
			Loader OnCreateLoader (int id, Bundle args);
			void OnLoadFinished (Loader loader, Java.Lang.Object data);
			void OnLoaderReset (Loader loader);
		}
	}
}
