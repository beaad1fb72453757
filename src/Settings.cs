/*
 * Persists app state on an Android device in two ways: single string values in the default shared
 * preferences, and whole collections written with BinaryFormatter to fixed file names under the
 * ApplicationData folder. Each collection has a Serialize method that deletes the old file, makes
 * sure the folder exists and writes a new one. Its matching DeSerialize method returns an empty
 * collection when the file is missing or cannot be read. Activated tickets also get a copy in a
 * hidden folder on external storage; the reader falls back to that copy when the internal file is
 * absent or fails, and converts the older flat dictionary shape on the way. GetSetting likewise
 * falls back to a separate preferences XML file and copies any value it finds into the default
 * preferences.
 */
using System;
using Android.Content;
using System.Xml.Linq;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Android.OS;
using System.Xml.XPath;
using Android.Runtime;
using Newtonsoft.Json;
using System.Runtime.Serialization.Formatters.Binary;
using Android.Net.Wifi;
using Android.Views.Animations;
using Android.Support.V4.View;
using Android.Media;
using static Core.CoreApplication;

namespace Core
{
	public static class Settings
	{
		internal static string sharedSecret = "YOUR_SHARED_SECRET"; 

		/// <summary>
		/// Despite the .xml suffix on some names, every one of these files is written by
		/// BinaryFormatter, so the content is binary; each name only has to match between a
		/// Serialize method and its DeSerialize counterpart.
		/// </summary>
		private const string cstrLogFile = "hit_log.xml";
        private const string cstrActivatedTicketsFile = "activated_tickets.xml";
        private const string cstrTicketOpenDTsFile = "ticket_open_dts";
        private const string cstrTicketLastDisplayedFile = "ticket_last_opened";
        private const string cstrTicketTimeoutsFile = "ticket_timeouts";
        private const string cstrServiceBookmarks = "service_bookmarks.xml";
        private const string cstrVouchersTimeTampered = "vouchers_timetampered.xml";

        /// <summary>
        /// The folder is appended to the external storage root as a plain string rather than with
        /// Path.Combine, so it needs both the leading and the trailing slash; the leading dot makes
        /// it a hidden directory in normal listings.
        /// </summary>
        private const string cstrExternalActivatedTicketsFolder = "/.storage/";
        private const string cstrExternalActivatedTicketsFile = "atl.txt";

        private const string cstrCachedRegisteredRegionEventsFile = "registeredregions";
        private const string cstrAlertNotificationsFile = "alert_notifications.xml";

		/// <summary>
		/// Stores a string under a key in the default shared preferences; Commit writes
		/// synchronously, and its success result is not checked.
		/// </summary>
		public static void SaveSetting(Context context, string name, string value)
		{
			using (var MyPrefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context))
			{
				using (var PrefEdit = MyPrefs.Edit())
				{
					// The removal and the put go through one editor and a single Commit, so the
					// key ends up holding the new value after one write.
					PrefEdit.Remove(name);
					PrefEdit.PutString(name, value);
					PrefEdit.Commit();
				}
			}
		}

        /// <summary>
        /// Removes a single key from the default shared preferences and commits at once; it does
        /// the same work as RemoveSetting further down.
        /// </summary>
        public static void ClearSetting(Context context, string name)
        {
            using (var MyPrefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context))
            {
                using (var PrefEdit = MyPrefs.Edit())
                {
                    PrefEdit.Remove(name);
                    PrefEdit.Commit();
                }
            }
        }

        /// <summary>
        /// Wipes every key in the default shared preferences, including the user and auth values
        /// from SaveUserSettings and any values GetSetting copied in from the fallback file; the
        /// serialized collection files are not touched.
        /// </summary>
        public static void ClearAllSettings(Context context)
        {
            using (var MyPrefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context))
            {
                using (var PrefEdit = MyPrefs.Edit())
                {
                    PrefEdit.Clear();
                    PrefEdit.Commit();
                }
            }
        }

        /// <summary>
        /// Replaces the log file with the given list. The old file is deleted before the write, so
        /// if the write then fails, no log file remains and DeSerializeLogItem returns an empty
        /// list.
        /// </summary>
        public static void SerializeLogItem(Context context, List<LogItem> logItems)
        {         
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrLogFile);

            if (File.Exists(filePath))
                File.Delete(filePath);

            if (!Directory.Exists(rootPath))
                Directory.CreateDirectory(rootPath);
            
            // Only IOException is caught here; any other exception thrown while opening or
            // serializing reaches the caller.
            try
            {
                using (Stream stream = File.Open(filePath, FileMode.Create))
                {
                    BinaryFormatter bformatter = new BinaryFormatter();
                    bformatter.Serialize(stream, logItems);
                }
            }
            catch (IOException ioex)
            {
                Utilities.ConsoleLog("Logitems serialisation failed");
            }
        }

        /// <summary>
        /// Reads the log list back. A truncated file, a file holding another type, or any other
        /// read error is logged, the file is deleted and an empty list is returned, so the next
        /// save starts from a clean file.
        /// </summary>
        public static List<LogItem> DeSerializeLogItem(Context context)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrLogFile);

            if (File.Exists(filePath))
            {
                try
                {
                    using (Stream stream = File.Open(filePath, FileMode.Open))
                    {
                        BinaryFormatter bformatter = new BinaryFormatter();

                        // The cast throws InvalidCastException when the stream holds anything
                        // other than a List<LogItem>, which sends control to the catch below.
                        List<LogItem> logItems = (List<LogItem>)bformatter.Deserialize(stream);
                        return logItems;
                    }
                }
                catch (Exception e)
                {
                    Utilities.ConsoleLog("DeSerializeLogItem had a problem: " + e.Message);
                    File.Delete(filePath);
                    Utilities.ConsoleLog("Corrupted log removed.");
                }
            }

            return new List<LogItem>();
        }

        /// <summary>
        /// Writes the activated tickets, keyed by ticket id with a string map per ticket, to
        /// internal storage first and then copies that file to external storage as a backup.
        /// </summary>
        public static void SerializeActivatedTickets(Context context, Dictionary<string, Dictionary<string, string>> activatedTickets)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrActivatedTicketsFile);

            if (File.Exists(filePath))
                File.Delete(filePath);

            if (!Directory.Exists(rootPath))
                Directory.CreateDirectory(rootPath);

            try
            {
                using (Stream stream = File.Open(filePath, FileMode.Create))
                {
                    BinaryFormatter bformatter = new BinaryFormatter();
                    bformatter.Serialize(stream, activatedTickets);
                }
            }
            catch
            {
                // Any failure of the internal write returns before the external step, so the
                // backup keeps its previous content instead of receiving a copy of a failed file.
                return;
            }

            // The backup is written only while external storage is mounted, and any error on the
            // external side is ignored, so the method still completes normally after a good
            // internal write.
            if (Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted))
            {
                var externalfolder = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath + cstrExternalActivatedTicketsFolder;
                var externalfile = Path.Combine(externalfolder, cstrExternalActivatedTicketsFile);

                try
                {
                    if (File.Exists(externalfile))
                        File.Delete(externalfile);

                    if (!Directory.Exists(externalfolder))
                        Directory.CreateDirectory(externalfolder);

                    // This copies the internal file byte for byte, so the backup holds the same
                    // BinaryFormatter stream that the reader parses later.
                    File.Copy(filePath, externalfile, true);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Looks for the tickets in three places in order: the internal file, then the external
        /// backup, and finally an empty dictionary. A successful internal read returns at once and
        /// never touches the backup.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> DeSerializeActivatedTickets(Context context)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrActivatedTicketsFile);

            if (File.Exists(filePath))
            {
                try
                {
                    using (Stream stream = File.Open(filePath, FileMode.Open))
                    {
                        BinaryFormatter bformatter = new BinaryFormatter();

                        var deserialized = bformatter.Deserialize(stream);

                        // Two stored shapes are accepted: the nested dictionary is returned as it
                        // is, and anything else is treated as the older flat map from ticket id to
                        // a single value.
                        if (deserialized is Dictionary<string, Dictionary<string, string>>)
                            return deserialized as Dictionary<string, Dictionary<string, string>>;

                        // The as cast gives null for any type other than the flat string
                        // dictionary.
                        var activatedTickets_OldFormat = deserialized as Dictionary<string, string>;

                        var activatedTickets_Upgraded = new Dictionary<string, Dictionary<string, string>>();

                        //Upgrade from old format
                        activatedTickets_OldFormat.ForEach(i =>
                            {
                                // Each flat entry becomes a nested map holding the old value under
                                // todt and the key again under ticketid; for example, "A" → "x"
                                // becomes "A" → { todt: "x", ticketid: "A" }. The keys come from a
                                // dictionary, so Add cannot meet a duplicate.
                                activatedTickets_Upgraded.Add(i.Key, new Dictionary<string, string> { { "todt", i.Value }, { "ticketid", i.Key } });
                            }
                        );

                        return activatedTickets_Upgraded;
                    }
                }
                catch (Exception ex)
                {
                    // After logging, control falls through to the external backup instead of
                    // returning, so a broken internal file can still be recovered from the copy.
                    Utilities.ConsoleLog(ex);
                }
            }

            //Last attempt: Reading activate ticket list from external storage
            if (Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted))
            {
                try
                {
                    var externalfolder = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath + cstrExternalActivatedTicketsFolder;
                    var externalfile = Path.Combine(externalfolder, cstrExternalActivatedTicketsFile);

                    if (File.Exists(externalfile))
                    {
                        using (Stream stream = File.Open(externalfile, FileMode.Open))
                        {
                            BinaryFormatter bformatter = new BinaryFormatter();
                            // Only this external read installs the binder; the internal read above
                            // deserializes without one.
                            bformatter.Binder = new ActivatedTicketsBinder();

                            var deserialized = bformatter.Deserialize(stream);

                            if (deserialized is Dictionary<string, Dictionary<string, string>>)
                                return deserialized as Dictionary<string, Dictionary<string, string>>;

                            var activatedTickets_OldFormat = deserialized as Dictionary<string, string>;

                            var activatedTickets_Upgraded = new Dictionary<string, Dictionary<string, string>>();

                            //Upgrade from old format
                            activatedTickets_OldFormat.ForEach(i =>
                                {
                                    activatedTickets_Upgraded.Add(i.Key, new Dictionary<string, string> { { "todt", i.Value }, { "ticketid", i.Key } });
                                }
                            );

                            return activatedTickets_Upgraded;
                        }
                    }

                    // External storage is mounted but holds no backup file, so there are no
                    // activated tickets to return.
                    return new Dictionary<string, Dictionary<string, string>>();
                }
                catch (Exception ex)
                {
                    Utilities.ConsoleLog(ex);
                    // Any failure while reading the backup, including a type refused by the
                    // binder, gives an empty dictionary; the backup file is left where it is.
                    return new Dictionary<string, Dictionary<string, string>>();
                }
            }

            // Reached when the internal read failed or found no file and external storage is not
            // mounted.
            return new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Saves the per-ticket open data with the same delete, ensure-folder and write steps as
        /// the other serializers, and logs whether the write succeeded.
        /// </summary>
        public static void SerializeTicketOpenDTs(Context context, Dictionary<string, Dictionary<string, string>> ticketOpenDTs)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrTicketOpenDTsFile);

            if (File.Exists(filePath))
                File.Delete(filePath);

            if (!Directory.Exists(rootPath))
                Directory.CreateDirectory(rootPath);

            try
            {
                using (Stream stream = File.Open(filePath, FileMode.Create))
                {
                    BinaryFormatter bformatter = new BinaryFormatter();
                    bformatter.Serialize(stream, ticketOpenDTs);
                }

                Utilities.ConsoleLog("TicketOpenDTs serialisation succeeded!");
            }
            catch (IOException ioex)
            {
                Utilities.ConsoleLog("TicketOpenDTs serialisation failed");
            }
        }

        /// <summary>
        /// The whole body, path lookup included, sits inside a bare catch, so any failure, such as
        /// a wrong type or a truncated stream, returns an empty dictionary and leaves the file on
        /// disk for the next save to replace.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> DeSerializeTicketOpenDTs(Context context)
        {
            try
            {
                string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string filePath = Path.Combine(rootPath, cstrTicketOpenDTsFile);

                if (File.Exists(filePath))
                {
                    using (Stream stream = File.Open(filePath, FileMode.Open))
                    {
                        BinaryFormatter bformatter = new BinaryFormatter();

                        Dictionary<string, Dictionary<string, string>> ticketOpenDTs = (Dictionary<string, Dictionary<string, string>>)bformatter.Deserialize(stream);
                        return ticketOpenDTs;
                    }
                }

                return new Dictionary<string, Dictionary<string, string>>();
            }
            catch
            {
                return new Dictionary<string, Dictionary<string, string>>();
            }
        }

        /// <summary>
        /// Unlike the sibling serializers, the delete and folder creation sit inside the try, so an
        /// IOException while removing the old file is logged instead of reaching the caller.
        /// </summary>
        public static void SerializeTicketsLastDisplayed(Context context, Dictionary<string, string> ticketOpenDTs)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrTicketLastDisplayedFile);

            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);

                if (!Directory.Exists(rootPath))
                    Directory.CreateDirectory(rootPath);
                
                using (Stream stream = File.Open(filePath, FileMode.Create))
                {
                    BinaryFormatter bformatter = new BinaryFormatter();
                    bformatter.Serialize(stream, ticketOpenDTs);
                }

                Utilities.ConsoleLog("TicketsLastDisplayed serialisation succeeded!");
            }
            catch (IOException ioex)
            {
                Utilities.ConsoleLog("TicketsLastDisplayed serialisation failed");
            }
        }

        /// <summary>
        /// Reads the flat ticket-to-string map back; a missing file or any read or cast failure
        /// gives an empty dictionary, and the file is not deleted.
        /// </summary>
        public static Dictionary<string, string> DeSerializeTicketsLastDisplayed(Context context)
        {
            try
            {
                string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string filePath = Path.Combine(rootPath, cstrTicketLastDisplayedFile);

                if (File.Exists(filePath))
                {
                    using (Stream stream = File.Open(filePath, FileMode.Open))
                    {
                        BinaryFormatter bformatter = new BinaryFormatter();

                        var ticketOpenDTs = (Dictionary<string, string>)bformatter.Deserialize(stream);
                        return ticketOpenDTs;
                    }
                }

                return new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Saves the per-ticket timeout maps; only IOException is caught, so any other error during
        /// the write reaches the caller.
        /// </summary>
        public static void SerializeTicketTimeouts(Context context, Dictionary<string,Dictionary<string, string>> ticketTimeouts)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrTicketTimeoutsFile);

            if (File.Exists(filePath))
                File.Delete(filePath);

            if (!Directory.Exists(rootPath))
                Directory.CreateDirectory(rootPath);

            try
            {
                using (Stream stream = File.Open(filePath, FileMode.Create))
                {
                    BinaryFormatter bformatter = new BinaryFormatter();
                    bformatter.Serialize(stream, ticketTimeouts);
                }

                Utilities.ConsoleLog("TicketTimeouts serialisation succeeded!");
            }
            catch (IOException ioex)
            {
                Utilities.ConsoleLog("TicketTimeouts serialisation failed");
            }

        }

        /// <summary>
        /// On a read or cast failure the message is logged and an empty dictionary is returned, but
        /// the file stays in place until the next SerializeTicketTimeouts replaces it.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> DeSerializeTicketTimeouts(Context context)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrTicketTimeoutsFile);

            if (File.Exists(filePath))
            {
                try
                {
                    using (Stream stream = File.Open(filePath, FileMode.Open))
                    {
                        BinaryFormatter bformatter = new BinaryFormatter();

                        var ticketTimeouts = (Dictionary<string, Dictionary<string, string>>)bformatter.Deserialize(stream);
                        return ticketTimeouts;
                    }
                }
                catch (Exception e)
                {
                    Utilities.ConsoleLog("DeSerializeTicketTimeouts had a problem: " + e.Message);
                }
            }

            return new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Saves the bookmark list with the same delete, ensure-folder and write pattern; a failed
        /// write leaves no bookmark file behind.
        /// </summary>
        public static void SerializeServiceBookmarks(Context context, List<string> serviceBookmarks)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrServiceBookmarks);

            if (File.Exists(filePath))
                File.Delete(filePath);

            if (!Directory.Exists(rootPath))
                Directory.CreateDirectory(rootPath);

            try
            {
                using (Stream stream = File.Open(filePath, FileMode.Create))
                {
                    BinaryFormatter bformatter = new BinaryFormatter();
                    bformatter.Serialize(stream, serviceBookmarks);
                }
            }
            catch (IOException ioex)
            {
                Utilities.ConsoleLog("SerializeServiceBookmarks serialisation failed");
            }
        }

        /// <summary>
        /// A bookmark file that cannot be read back as List&lt;string&gt; is deleted after logging,
        /// so the caller gets an empty list and the next save begins clean.
        /// </summary>
        public static List<string> DeSerializeServiceBookmarks(Context context)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrServiceBookmarks);

            if (File.Exists(filePath))
            {
                try
                {
                    using (Stream stream = File.Open(filePath, FileMode.Open))
                    {
                        BinaryFormatter bformatter = new BinaryFormatter();
                       
                        List<string> serviceBookmarks = (List<string>)bformatter.Deserialize(stream);
                        return serviceBookmarks;
                    }
                }
                catch (Exception e)
                {
                    Utilities.ConsoleLog("DeSerializeServiceBookmarks had a problem: " + e.Message);
                    File.Delete(filePath);
                }
            }

            return new List<string>();
        }

        /// <summary>
        /// The reader casts to List&lt;string&gt;, so the file only reads back if the object passed
        /// here is a List&lt;string&gt; at runtime. With any other IList implementation,
        /// DeSerializeVouchersTimeTampered deletes the file and returns an empty list.
        /// </summary>
        public static void SerializeVouchersTimeTampered(Context context, IList<string> vouchersTimeTampered)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrVouchersTimeTampered);

            if (File.Exists(filePath))
                File.Delete(filePath);

            if (!Directory.Exists(rootPath))
                Directory.CreateDirectory(rootPath);

            try
            {
                using (Stream stream = File.Open(filePath, FileMode.Create))
                {
                    BinaryFormatter bformatter = new BinaryFormatter();
                    bformatter.Serialize(stream, vouchersTimeTampered);
                }
            }
            catch (IOException ioex)
            {
                Utilities.ConsoleLog("SerializeVouchersTimeTampered serialisation failed");
            }
        }

        /// <summary>
        /// Reads the voucher list back; on any failure it logs the error, deletes the file and
        /// returns an empty list.
        /// </summary>
        public static List<string> DeSerializeVouchersTimeTampered(Context context)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrVouchersTimeTampered);

            if (File.Exists(filePath))
            {
                try
                {
                    using (Stream stream = File.Open(filePath, FileMode.Open))
                    {
                        BinaryFormatter bformatter = new BinaryFormatter();

                        List<string> serviceBookmarks = (List<string>)bformatter.Deserialize(stream);
                        return serviceBookmarks;
                    }
                }
                catch (Exception e)
                {
                    Utilities.ConsoleLog("DeSerializeVouchersTimeTampered had a problem: " + e.Message);
                    File.Delete(filePath);
                }
            }

            return new List<string>();
        }

		/// <summary>
		/// Returns a preference value, or an empty string when the key is absent from both sources
		/// or any step throws.
		/// </summary>
		public static string GetSetting(Context context, string name)
		{
			try
			{
				using (var MyPrefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context))
				{
					// Missing keys default to an empty string, so a key stored with an empty value
					// is treated as missing and also triggers the fallback lookup.
					string stringSetting = MyPrefs.GetString(name, string.Empty);

					//if shared prefs does not contain setting, try to read it from configuration file. This is mainly to support configured appserver url.
					if (string.IsNullOrEmpty(stringSetting))
					{
						// The personal folder path ends in /files, and removing that gives the
						// app's data directory; for example, /data/data/app/files becomes
						// /data/data/app/shared_prefs/titanium.xml. Replace removes every /files
						// in the path, not only the last one.
						string filepath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal).Replace("/files", "") + "/shared_prefs/titanium.xml";
						if (File.Exists(filepath))
						{
							var xdoc = XElement.Load(filepath);
							// This matches <string> elements with the requested name attribute
							// anywhere in the document, and only the first match is used.
							var settings = xdoc.Descendants("string").Where(item => (string)item.Attribute("name") == name);
							if (settings.Count() > 0)
							{
								stringSetting = settings.First().Value;
								// Copying the value into the default preferences lets later calls
								// find it there without reading the XML file again.
								SaveSetting(context, name, stringSetting);
							}
						}
					}

                    return stringSetting;
				}
			}
			catch (Exception e)
			{
				// A failed XML load or a preferences error gives the same empty string as a
				// missing key, so callers cannot tell the two apart.
				return string.Empty;
			}
		}

		/// <summary>
		/// Removes one key and commits; its effect is identical to ClearSetting.
		/// </summary>
		public static void RemoveSetting(Context context, string name)
		{
			using (var MyPrefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context))
			{
				using (var PrefEdit = MyPrefs.Edit())
				{
					PrefEdit.Remove(name);
					PrefEdit.Commit();
				}
			}
		}

		/// <summary>
		/// Only the first node is read, and First throws InvalidOperationException on an empty
		/// sequence before anything is saved. Each SaveSetting commits on its own, so an exception
		/// partway through leaves the earlier keys already stored.
		/// </summary>
		public static void SaveUserSettings(Context context, IEnumerable<INode> nodes)
		{
			var userName = nodes.First().Name;
			var email = nodes.First()["Email"];
			var userID = nodes.First().ID;
			var authToken = nodes.First()["AuthToken"];
			var contentRoot = nodes.First()["ContentRoot"];

			// The auth header is built from the user id and token before any saving, then stored
			// next to them so later code can read it as a setting.
			var authHeader = Utilities.Security.GenerateAuthHeader(userID, authToken);

			Settings.SaveSetting(context, "UserName", userName);

			Settings.SaveSetting(context, "Email", email);
			Settings.SaveSetting(context, "UserID", userID);
			Settings.SaveSetting(context, "AuthToken", authToken);
			Settings.SaveSetting(context, "AuthHeader", authHeader);
			Settings.SaveSetting(context, "ContentRoot", contentRoot);
		}

        /// <summary>
        /// Saves the cached region-event map in the same way as the other serializers and logs the
        /// outcome; only IOException is caught.
        /// </summary>
        public static void SerializeCachedRegisteredRegionEvents(Context context, Dictionary<string, string> cachedRegisteredRegionEvents)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrCachedRegisteredRegionEventsFile);

            if (File.Exists(filePath))
                File.Delete(filePath);

            if (!Directory.Exists(rootPath))
                Directory.CreateDirectory(rootPath);

            try
            {
                using (Stream stream = File.Open(filePath, FileMode.Create))
                {
                    BinaryFormatter bformatter = new BinaryFormatter();
                    bformatter.Serialize(stream, cachedRegisteredRegionEvents);
                }

                Utilities.ConsoleLog("CachedRegisteredRegionEvents serialisation succeeded!");
            }
            catch (IOException ioex)
            {
                Utilities.ConsoleLog("CachedRegisteredRegionEvents serialisation failed");
            }
        }

        /// <summary>
        /// Reads the region-event map back; a missing file or any failure gives an empty
        /// dictionary, and the file is left on disk.
        /// </summary>
        public static Dictionary<string, string> DeSerializeCachedRegisteredRegionEvents(Context context)
        {
            try
            {
                string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string filePath = Path.Combine(rootPath, cstrCachedRegisteredRegionEventsFile);

                if (File.Exists(filePath))
                {
                    using (Stream stream = File.Open(filePath, FileMode.Open))
                    {
                        BinaryFormatter bformatter = new BinaryFormatter();

                        var cachedRegisteredRegionEvents = (Dictionary<string, string>)bformatter.Deserialize(stream);
                        return cachedRegisteredRegionEvents;
                    }
                }

                return new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Saves the timed alerts; each TimedAlert in the list has to be serializable by
        /// BinaryFormatter, and only an IOException from the write is caught and logged.
        /// </summary>
        public static void SerializeAlertNotifications(Context context, List<TimedAlert> alerts)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrAlertNotificationsFile);

            if (File.Exists(filePath))
                File.Delete(filePath);

            if (!Directory.Exists(rootPath))
                Directory.CreateDirectory(rootPath);

            try
            {
                using (Stream stream = File.Open(filePath, FileMode.Create))
                {
                    BinaryFormatter bformatter = new BinaryFormatter();
                    bformatter.Serialize(stream, alerts);
                }

                Utilities.ConsoleLog("SerializeAlertNotifications serialisation succeeded!");
            }
            catch (IOException ioex)
            {
                Utilities.ConsoleLog("SerializeAlertNotifications serialisation failed");
            }

        }

        /// <summary>
        /// On a read or cast failure it logs the message and returns an empty list without deleting
        /// the file, so the same file is tried again on the next call.
        /// </summary>
        public static List<TimedAlert> DeSerializeAlertNotifications(Context context)
        {
            string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(rootPath, cstrAlertNotificationsFile);

            if (File.Exists(filePath))
            {
                try
                {
                    using (Stream stream = File.Open(filePath, FileMode.Open))
                    {
                        BinaryFormatter bformatter = new BinaryFormatter();

                        List<TimedAlert> serviceBookmarks = (List<TimedAlert>)bformatter.Deserialize(stream);
                        return serviceBookmarks;
                    }
                }
                catch (Exception e)
                {
                    Utilities.ConsoleLog("DeSerializeAlertNotifications had a problem: " + e.Message);
                }
            }

            return new List<TimedAlert>();
        }

        // The external backup can be written by other apps, so only the activated-ticket lists and what they hold are read from it.
        class ActivatedTicketsBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Resolves each type named in the stream and returns it only if it, or its element
            /// type for an array, is one of the two ticket dictionary shapes, their KeyValuePair
            /// entry types, or a string equality comparer from the core library assembly.
            /// Dictionaries serialize their entries as KeyValuePair arrays together with their
            /// comparer, so all of these appear in a valid backup.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = System.Reflection.Assembly.Load(assemblyName).GetType(typeName);
                // GetType returns null for a name that is not in the loaded assembly, and a null
                // type fails every test below and reaches the throw.
                var elementType = type != null && type.IsArray ? type.GetElementType() : type;

                if (elementType == typeof(Dictionary<string, Dictionary<string, string>>) || elementType == typeof(Dictionary<string, string>) ||
                    elementType == typeof(KeyValuePair<string, Dictionary<string, string>>) || elementType == typeof(KeyValuePair<string, string>) ||
                    (elementType != null && elementType.Assembly == typeof(string).Assembly && typeof(IEqualityComparer<string>).IsAssignableFrom(elementType)))
                {
                    return type;
                }

                // The exception stops Deserialize; DeSerializeActivatedTickets catches it, logs it
                // and returns an empty dictionary.
                throw new System.Runtime.Serialization.SerializationException("Unexpected type in activated tickets backup: " + typeName);
            }
        }
    }
}
