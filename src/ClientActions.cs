/*
 * Holds client navigation flags and a last ticket download time. The time is kept in Settings
 * under one key, so it outlasts each instance. The constructor clears the flags and stores a start
 * time when none is saved yet.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;

namespace Core
{
    public class ClientActions
    {

        public bool ResetToLoginScreen { get; set; }
        public bool ReplaceRoot { get; set; }
        public bool ReturnToRootAndRefresh { get; set; }
        public string SessionDisplayMsg = string.Empty;

        public DateTime LastTicketDownloadTimeStamp
        {
            get
            {
                try
                {
                    // Any failure while reading or parsing the stored text drops into the catch,
                    // so callers get DateTime.MinValue instead of an exception.
                    DateTime utc = Settings.GetSetting(Application.Context, "LastTicketDownloadTimeStamp").ToUTCDateTime().ToUniversalTime();
                    return utc;
                }
                catch {
                    return DateTime.MinValue;
                }
            }
            set
            {
                // The "u" format writes sortable text such as 1970-01-01 00:00:00Z, which the
                // getter reads back.
                Settings.SaveSetting(Application.Context, "LastTicketDownloadTimeStamp", value.ToString("u"));
            }
        }

        public ClientActions()
        {
            ResetToLoginScreen = false;
            ReplaceRoot = false;
            ReturnToRootAndRefresh = false;

            // Check if we already have one stored

            string existingTime = Settings.GetSetting(Application.Context, "LastTicketDownloadTimeStamp");

            // If not, we set the time to January 1, 1970 GMT

            if (string.IsNullOrEmpty(existingTime)) LastTicketDownloadTimeStamp = new DateTime(1970, 1, 1, 0 , 0 , 0 , DateTimeKind.Utc);

            // Starts false like the other flags.
            VoucherListSessionReset = false;
        }

        public bool VoucherListSessionReset { get; set; }
    }
}
