/*
 * Sticky service that, on each start, downloads every URI queued in the application's
 * ImagePrefetchUriHashSet into the app's personal folder on a new background thread, then stops
 * itself. It holds a lock on the set for the whole pass, so other code that locks the same set
 * waits until the downloads finish. Every URI it handles leaves the set, whether it was
 * downloaded, already on disk, or failed.
 */
using Android.App;
using Android.Content;
using Android.OS;
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Core
{
    [Service]
    public class ImagePrefetchService : Service
    {
        public ImagePrefetchService() : base()
        {
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            Utilities.ConsoleLog("ImagePrefetchService started");
            GetImages();
            return StartCommandResult.Sticky;
        }

        public void GetImages()
        {
            // Each start creates a fresh thread; overlapping starts run one after another on the
            // lock.
            Thread th = new Thread(() =>
            {
                var app = (CoreApplication)Application;
                lock (app.ImagePrefetchUriHashSet)
                {
                    Utilities.ConsoleLog("ImagePrefetchService: app.ImagePrefetchUriHashSet start count:" + app.ImagePrefetchUriHashSet.Count);
                    var uriDownloaded = new System.Collections.Generic.HashSet<string>();

                    app.ImagePrefetchUriHashSet.ForEach(uri =>
                    {
                        Utilities.ConsoleLog("ImagePrefetchService: getting image:" + uri);
                        String folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                        // The file name is the MD5 of the URI plus ".png", so a given URI always
                        // maps to the same file whatever the image format.
                        string md5FileName = Utilities.Security.GenerateMD5(uri) + ".png";
                        string path = Path.Combine(folder, md5FileName);

                        var file = new FileInfo(path);
                        if (!file.Exists)
                        {
                            try
                            {
                                using (WebClient webClient = new WebClient())
                                {
                                    byte[] bytes = webClient.DownloadData(uri);
                                    File.WriteAllBytes(path, bytes);
                                }
                                uriDownloaded.Add(uri);
                            }
                            catch (Exception)
                            {
                                // A failed download is still removed from the queue, so it is not
                                // retried unless queued again.
                                uriDownloaded.Add(uri);
                            }
                        }
                        else
                        {
                            uriDownloaded.Add(uri);
                        }
                    });

                    // Removal waits until after the pass, so the set stays unchanged while it is
                    // being walked.
                    uriDownloaded.ForEach(uri =>
                    {
                        app.ImagePrefetchUriHashSet.Remove(uri);
                    });
                }

                Utilities.ConsoleLog("ImagePrefetchService: app.ImagePrefetchUriHashSet end count:" + app.ImagePrefetchUriHashSet.Count);
                Utilities.ConsoleLog("ImagePrefetchService: complete");
                // StopSelf without a start id stops the service even if a later start's thread is
                // still waiting; that thread keeps running.
                this.StopSelf();
            });
            th.Start();
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            Utilities.ConsoleLog("ImagePrefetchService stopped");
        }
    }
}
