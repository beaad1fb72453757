/*
 * Sticky service that, on each start, sends the application's cached region events to the server
 * on a thread pool task and stops itself. Holding the lock on CachedRegisterRegionEvents, it posts
 * each event's JSON fields in the cache's enumeration order. It keeps the key of each event the
 * server answers with "OK", and stops at the first empty or other reply. Acknowledged events are
 * then removed and the remaining cache is written out through Settings, so unsent events wait for
 * the next start.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Core
{
    [Service]
    public class SendCachedRegisterRegionEventsService : Service
    {
        public SendCachedRegisterRegionEventsService() : base()
        {
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            Utilities.ConsoleLog("SendCachedRegisterRegionEventsService started");
            Task.Run(() => ProcessCachedRegisteredRegionEvents());
            return StartCommandResult.Sticky;
        }

        public void ProcessCachedRegisteredRegionEvents()
        {
            var app = (CoreApplication)Application;

            lock (app.CachedRegisterRegionEvents)
            {
                Utilities.ConsoleLog("SendCachedRegisterRegionEventsService: app.CachedRegisterRegionEvents start count:" + app.CachedRegisterRegionEvents.Count);

                var itemsToBeDeleted = new List<string>();
                var stopSendingFurtherItems = false;
                // After a failed send the loop breaks, leaving that event and all later ones
                // untouched in the cache.
                foreach (var item in app.CachedRegisterRegionEvents)
                {
                    if (stopSendingFurtherItems)
                    {
                        break;
                    }

                    // Each cached value is a JSON object of string fields, sent as the request
                    // parameters.
                    var registerRegion = JsonConvert.DeserializeObject<Dictionary<string, string>>(item.Value);
                    var url = string.Format("Galnora/ClientSupport/RegisterRegionEvent");
                    var result = Communications.PerformRequest(app, url, registerRegion);
                    if (!string.IsNullOrEmpty(result))
                    {
                        var nodes = NodeFactory.FromJson(result);
                        // Only the Name of the first returned node is checked, so the reply must
                        // contain at least one node.
                        if (nodes.First().Name == "OK")
                        {
                            itemsToBeDeleted.Add(item.Key);
                        }
                        else
                        {
                            stopSendingFurtherItems = true;
                        }
                    }
                    else
                    {
                        stopSendingFurtherItems = true;
                    }
                }

                // Keys are removed after the loop, so the cache is not changed while it is being
                // enumerated.
                itemsToBeDeleted.ForEach(id =>
                    app.CachedRegisterRegionEvents.Remove(id)
                );

                // Saving is queued on another task rather than awaited, so it can run after this
                // method has released the lock.
                Task.Run(() =>
                    {
                        Settings.SerializeCachedRegisteredRegionEvents(app, app.CachedRegisterRegionEvents);
                    }
                );
            }

            Utilities.ConsoleLog("SendCachedRegisterRegionEventsService: app.CachedRegisterRegionEvents end count:" + app.CachedRegisterRegionEvents.Count);
            Utilities.ConsoleLog("SendCachedRegisterRegionEventsService: complete");
            // Stops the service once this pass is done; a later start runs a fresh pass.
            this.StopSelf();
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            Utilities.ConsoleLog("SendCachedRegisterRegionEventsService stopped");
        }
    }
}
