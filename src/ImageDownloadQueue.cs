/*
 * Maps an image URL to a PNG file path in the app data folder. If that file already exists, the
 * path is returned; otherwise a download may be scheduled. Queue records pending URLs in listJobs
 * under a lock and runs the work through a task factory backed by a
 * LimitedConcurrencyLevelTaskScheduler created with 4. After DownloadImage returns, the URL is
 * removed and a broadcast carrying the URL and file path is sent. Queue returns null whenever the
 * file is not yet present, so callers learn of a finished download from that broadcast.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;

namespace Core
{
    public class ImageDownloadQueue
    {
        /// <summary>
        /// URLs whose download is scheduled but not yet finished; only read or changed inside the
        /// syncQueue lock, so a pending URL is never scheduled twice.
        /// </summary>
        List<string> listJobs;
        LimitedConcurrencyLevelTaskScheduler scheduler;
        TaskFactory taskFactory;
        CoreApplication parentApp;
        string appCachePath;

        public ImageDownloadQueue(CoreApplication _parentApp)
        {
            listJobs = new List<string>();
            scheduler = new LimitedConcurrencyLevelTaskScheduler(4);
            taskFactory = new TaskFactory(scheduler);
            parentApp = _parentApp;
            appCachePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// Static, so one lock is shared by every instance; it guards listJobs between Queue and
        /// the download tasks.
        /// </summary>
        static object syncQueue = new object();

        /// <summary>
        /// Returns the cached file path only when the file exists; every other path, including a
        /// duplicate request, returns null.
        /// </summary>
        internal string Queue(ABS_Browser_Activity _activity, string URL)
        {
            // check to see if this is cached
            string strCacheFile = GenerateCachedFilePath(URL, appCachePath);

            if (File.Exists(strCacheFile)) {
                // this file is cached so return it
                return strCacheFile;
            } else {

                if (Utilities.DeviceIsConnected(_activity) == Utilities.DeviceConnectionStatus.Connected)
                {
                    lock (syncQueue)
                    {
                        if (listJobs.Contains(URL))
                        {
                            Utilities.ConsoleLog(URL + " already in image download queue");
                            return null;
                        }
                        listJobs.Add(URL);
                        Utilities.ConsoleLog("Added " + URL + " to image download queue");
                    }


                    // not cached, so schedule job
                    taskFactory.StartNew(() =>
                    {
                        DownloadImage(URL, strCacheFile, appCachePath);
                        // Removing the URL after the attempt lets a later Queue call schedule it
                        // again if no file was written.
                        lock (syncQueue)
                        {
                            listJobs.Remove(URL);
                        }

                        // send broadcast to let everyone know that we downloaded it
                        Intent i = new Intent("net.galnora.qualanex.ImageDownloaded");
                        i.PutExtra("URL", URL);
                        i.PutExtra("CachedFile", strCacheFile);
                        parentApp.SendBroadcast(i);
                    });
                }

                return null;
            }

        }

        /// <summary>
        /// The MD5 of the URL plus ".png" gives the same URL the same file name every time,
        /// whatever characters it contains.
        /// </summary>
        private string GenerateCachedFilePath(string URL, string CachePath)
        {
            string fileName = Utilities.Security.GenerateMD5(URL) + ".png";
            return Path.Combine(CachePath, fileName);
        }

        private void DownloadImage(string URL, string CacheFile, string CachePath)
        {
            try
            {
                // download the file
                byte[] picture = Communications.DownloadFile(URL);

                // write to cache
                if (!File.Exists(CacheFile)) {

                    // convert image to bitmap
                    Bitmap image = BitmapFactory.DecodeByteArray(picture, 0, picture.Length);

                    // create cache directory
                    if (!Directory.Exists(CachePath))
                    {
                        Directory.CreateDirectory(CachePath);
                    }

                    // open file stream
                    using (var stream = new FileStream(CacheFile, FileMode.Create))
                    {
                        // write to filestream
                        image.Compress(Bitmap.CompressFormat.Png, 100, stream);
                        stream.Flush();
                        stream.Close();
                    }
                }



            }
            catch (Exception e)
            {
                // Failures are only logged; nothing is returned to the caller.
                Utilities.ConsoleLog("Error downloading image '" + URL + "': " + e.Message);
            }
        
        }
    }
}
