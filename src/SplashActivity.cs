/*
 * Runs the app's launch screen. On creation it sets up crash reporting, optional location updates,
 * display metrics, a server ping and check-in, and ticket bookkeeping, then asks the server for
 * the available languages. Whichever way that request ends, SetUpLanguageSupport picks a language
 * from settings, from the device culture or from a picker dialog, loads its dictionary and calls
 * ConfigureStartUp. ConfigureStartUp goes to login, goes straight to a content root, or fetches
 * brand content whose callbacks check for a deep link before navigating. NavigateToRootNode
 * resolves a node ID, starts the activity for it and finishes this one, while the
 * AuthHeaderIsEmpty flag and the shared ProgressDialog carry state between these steps.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Core.GeoLocation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Android.Support.V7.App;
using Xamarin;
using Android.Locations;

namespace Core
{
    /// <summary>
    /// Declared as the launcher entry point with no history, so it is not kept in the back stack
    /// once another activity starts. It is also registered for VIEW intents with the custom data
    /// scheme, so such links open here and are later read by HasLaunchIntent.
    /// </summary>
    [Activity(
        MainLauncher = true,
        NoHistory = true,
        ClearTaskOnLaunch = true,
        Theme = "@style/Theme.Splash",
        ScreenOrientation = ScreenOrientation.Portrait)]
    [IntentFilter ( 
        new []{ Android.Content.Intent.ActionView },
        Categories = new [] { Android.Content.Intent.CategoryBrowsable, Android.Content.Intent.CategoryDefault },
        DataScheme = "c3gne" )]    
    public class SplashActivity : Base_ActionBarActivity, ICoreActivity
    {
        // Set only when location services are enabled in OnCreate; OnPause checks it for null
        // before pausing updates.
        public LocationManager locationManager;
        // Created right after locationManager in OnCreate; it stays null while location services
        // are disabled.
        public GeoLocationListener locationListener = null;
        public const int GPSTimer = 30000;        // time between location updates - in milliseconds
        public const int GPSMinDistance = 50;    // minimum distance from previous update to trigger a location update - in meters

        // Assigned in OnCreate from the Application object; HasLaunchIntent reads its NodeStore
        // through this field rather than casting Application again.
        private CoreApplication app = null;
        // Captured once in OnCreate from RuntimeAuthHeader; ConfigureStartUp and
        // OnBrandRootComplete combine it with RequireLoginAtLaunch to decide whether the login
        // screen comes first.
        private bool AuthHeaderIsEmpty = false;

        // Single progress dialog created in OnCreate, reused by every ShowProgress overload,
        // HideProgress and the language picker, and dismissed in OnDestroy.
        private ProgressDialog pd = null;
        bool _activityIsPaused = false;

        // Casts Application on every access, so this activity and the application object share one
        // node store.
        public NodeStore NodeStore
        {
            get
            {
                return (((CoreApplication)this.Application).NodeStore);
            }
        }

        // Always returns null; this activity keeps no bitmap cache of its own.
        public IDictionary<string, Bitmap> BitmapCache
        {
            get
            {
                return null;
            }
        }

        public String activityRefTrackingID
        {
            get;
            set;
        }

        public bool activityIsPaused
        {
            get
            {
                return _activityIsPaused;
            }
            set
            {
                _activityIsPaused = value;
            }
        }

        // This and the three size properties below are filled by GetMetrics during OnCreate and
        // are zero before that call.
        public float activityWidthPx
        {
            get;
            set;
        }

        public float activityDensity
        {
            get;
            set;
        }

        public float activityWidthDp
        {
            get;
            set;
        }

        public float activityHeightDp
        {
            get;
            set;
        }

        #region ICoreActivity
        // Starts everything at launch in a fixed order: immersive UI, crash reporting, location,
        // progress dialog, metrics, then the network requests and ticket cleanup. OnCreate itself
        // never navigates; navigation follows only from the language request's callbacks.
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
                        
            // Only devices for which HasSoftKeys reports true get the immersive layout that hides
            // the navigation bar.
            if (HasSoftKeys ())
            {
                HideSystemUI();
            }

            app = (CoreApplication)this.Application;

            // Crash reporting is set up only when an API key is configured, and any exception
            // during setup is swallowed so startup continues.
            if (!String.IsNullOrEmpty(app.XamarinInsightsAPIKey))
            {
                try
                {
                    // Attached before Initialize is called. Reports flagged as startup crashes are
                    // purged, and Wait blocks the thread raising the event until the purge
                    // finishes.
                    Insights.HasPendingCrashReport += (sender, isStartupCrash) =>
                    {
                        if (isStartupCrash)
                        {
                            Insights.PurgePendingCrashReports().Wait();
                        }
                    };

                    Xamarin.Insights.Initialize(app.XamarinInsightsAPIKey, this.ApplicationContext, false);

                    // Users with a stored UserID are identified by that ID and their stored Email;
                    // without one the session is labelled as a guest.
                    if (!String.IsNullOrEmpty(Settings.GetSetting(global::Android.App.Application.Context, "UserID")))
                    {
                        Insights.Identify("User", new Dictionary<string, string>()
                            {
                                { "description", Settings.GetSetting(global::Android.App.Application.Context, "UserID") },
                                { "email", Settings.GetSetting(global::Android.App.Application.Context, "Email") }
                            });
                    }
                    else
                    {
                        Insights.Identify("User", new Dictionary<string, string>()
                            {
                             {"name", "Guest User"}
                            });
                    }
                }
                catch { }
            }

            // GPS
            try
            {
                // Location tracking is optional and uses the configured interval. Any failure
                // creating the manager or listener is swallowed so the splash still loads without
                // location.
                if (app.EnableLocationServices)
                {
                    locationManager = GetSystemService(Context.LocationService) as LocationManager;
                    locationListener = new GeoLocationListener(locationManager, this, app.LocationInterval, 10);
                }
            }
            catch { }

            // Created once here; nothing in this class recreates it, so later show and hide calls
            // all act on this instance.
            pd = new ProgressDialog(this);

            GetMetrics();

            // Both ping handlers are empty, so the ping's outcome has no effect on startup.
            Core.Communications.Ping(
                this,
                OnPingComplete,
                OnPingFailure);

            // Not awaited; startup continues without waiting for the check-in to finish.
            Core.Communications.CheckInAsync(this, true, false);

            // Language setup, and through it all navigation, starts only when this request ends.
            // Success and failure both call SetUpLanguageSupport, and the returned language count
            // is ignored.
            Core.Communications.GetAvailableLanguages(this, availableLanguageCount => 
            {
                SetUpLanguageSupport();
            }, (ex) => 
            {
                SetUpLanguageSupport();
            });

            // Recorded at launch, before any login can happen, so later steps know whether an auth
            // header existed when the app started.
            if (string.IsNullOrEmpty(app.RuntimeAuthHeader))
            {
                AuthHeaderIsEmpty = true;
            }

            app.CurrentActivity = this;

            // clean up ticketsLastDisplayed dictionary - not currently called on graph update

            ThreadPool.QueueUserWorkItem(o => ((CoreApplication)this.Application).NodeStore.ExpireActivatedTickets(app));

            // The expiry job queued just above runs on a pool thread and may overlap this read.
            // The current ticket IDs are collected, every TicketsLastDisplayed entry whose key is
            // not among them is removed, and the pruned dictionary is saved. Example: tickets A
            // and B with entries for A and C leave only the entry for A.
            var tickets = ((CoreApplication)this.Application).NodeStore.Tickets();

            List<string> listTicketIDs = new List<string>();
            tickets.ForEach(t => listTicketIDs.Add(t.ID));

            app.TicketsLastDisplayed.RemoveAll(item => !(listTicketIDs.Contains(item.Key)));

            Settings.SerializeTicketsLastDisplayed(this, app.TicketsLastDisplayed);

            // Voucher auto-activation runs last, after the ticket bookkeeping has been saved.
            Utilities.AutoActivateVouchers(app);
        }

        // Combines stable layout, layout behind the navigation bar, fullscreen layout and hidden
        // navigation. Content then draws edge to edge, and the layout does not shift when the
        // system bars reappear.
        void HideSystemUI ()
        {
            var decorView = Window.DecorView;
            var uiOptions = (int)SystemUiFlags.LayoutStable;
            uiOptions |= (int)SystemUiFlags.LayoutHideNavigation;            
            uiOptions |= (int)SystemUiFlags.LayoutFullscreen;
            uiOptions |= (int)SystemUiFlags.HideNavigation;
            decorView.SystemUiVisibility = (StatusBarVisibility)uiOptions;
        }

        // Declared async void, so OnCreate's callbacks start it without waiting for it. Every path
        // that completes successfully ends in ConfigureStartUp, either directly or from a fetch or
        // picker callback. A failed fetch or an empty language list stops startup with a toast.
        private async void SetUpLanguageSupport()
        {
            var app = (CoreApplication)this.Application;

            // Apps without language support are fixed to English with a GB locale and go straight
            // to ConfigureStartUp. This path returns before the device language is recorded.
            if (!app.LanguageSupport)
            {
                app.Localisation.SetCurrentLanguage("en");
                app.Localisation.SetCurrentLocale("gb");
                app.Localisation.LoadLanguageDictionary(app);
                this.ConfigureStartUp();
                return;
            }

            var deviceLanguage = System.Globalization.CultureInfo.CurrentUICulture;

            // If the device culture changed since the last launch, content built for the old
            // language is discarded. Brand content and the chosen language are cleared, all nodes
            // are deleted and the empty store is saved, which forces the branch below to choose a
            // language again. Example: a stored "en-gb" with device culture "fr-FR" (lowercased to
            // "fr-fr") triggers this; an empty stored value on first run does not.
            if (!string.IsNullOrEmpty(app.SettingsLastDeviceLanguageAndLocale) && app.SettingsLastDeviceLanguageAndLocale != deviceLanguage.ToString().ToLowerInvariant())
            {
                app.BrandContent = string.Empty;
                app.SettingsCurrentLanguage = string.Empty;

                this.NodeStore.DeleteAllNodes(true);
                await this.NodeStore.SaveToCache();
            }

            if (string.IsNullOrEmpty(app.SettingsCurrentLanguage))
            {
                // Sets the full lowercased culture name as a default first; a later language
                // choice may replace it.
                app.Localisation.SetCurrentLanguageAndLocale(deviceLanguage.ToString().ToLowerInvariant());

                if (app.Localisation.AvailableLanguages.Count > 0)
                {
                    // prompt for language
                    var matchingDeviceLang = app.Localisation.AvailableLanguages.Where(lang => lang.ISO == deviceLanguage.ToString().Substring(0, 2)).FirstOrDefault();

                    // A match compares only the first two characters of the culture name, so
                    // "de-AT" matches a language with ISO "de". With a match, resources for that
                    // code are fetched and startup continues in the success callback. On failure
                    // only a toast appears and startup does not continue. Without a match the user
                    // picks from a list.
                    if (matchingDeviceLang != null)
                    {
                        var strAssetsJson = app.Localisation.GetAssetsStringsAsJson();
                        var deviceLanguage2 = deviceLanguage.ToString().Substring(0, 2);
                        Communications.GetLocalisedResources(this, strAssetsJson, deviceLanguage2, str =>
                        {
                            app.Localisation.SetCurrentLanguage(matchingDeviceLang.ISO);
                            app.Localisation.SetCurrentLocale(matchingDeviceLang.Locale);
                            app.Localisation.LoadLanguageDictionary(app);
                            this.ConfigureStartUp();
                        }, str =>
                        {
                            // Posted through RunOnUiThread because the thread the failure callback
                            // runs on is not known here.
                            RunOnUiThread(() => { Toast.MakeText(this, "Failed to set language - please contact customer services", ToastLength.Long).Show(); });
                        });
                    }
                    else
                    {
                        this.ShowLanguagePicker();
                    }
                }
                else
                {
                    // error - there are no languages?
                    Toast.MakeText(this, "No languages were found for this app - please contact customer services", ToastLength.Long).Show();
                }
            }
            else
            {
                // A language already saved in settings is reused without any network call.
                app.Localisation.SetCurrentLanguage(app.SettingsCurrentLanguage);
                app.Localisation.SetCurrentLocale(app.SettingsCurrentLocale);
                app.Localisation.LoadLanguageDictionary(app);
                this.ConfigureStartUp();
            }

            // Recorded on every path except the no-language-support return, even while a fetch or
            // picker choice is still pending. The next launch compares the device culture against
            // this value.
            app.SettingsLastDeviceLanguageAndLocale = deviceLanguage.ToString().ToLowerInvariant();
        }

        // Lists language names in AvailableLanguages order, so the clicked index maps straight
        // back to that list in LanguageDialogClicked; item 0 starts selected. The dialog is built
        // on the UI thread since this can be reached from a network callback.
        private void ShowLanguagePicker()
        {
            CoreApplication app = (CoreApplication)this.Application;

            RunOnUiThread(() =>
            {
                var ad = new ArrayAdapter<String>(this, Android.Resource.Layout.SimpleListItem1, app.Localisation.AvailableLanguages.Select(l => l.Name).ToArray());

                var dialog = new Android.Support.V7.App.AlertDialog.Builder(this);
                dialog.SetSingleChoiceItems(ad, 0, this.LanguageDialogClicked);
                dialog.Show();
            });
        }

        // Choosing the language that is already current does nothing. Otherwise the new language
        // and locale are set and a spinner is shown. When connected, resources for that language
        // are fetched before ConfigureStartUp runs. When connecting or offline only a toast
        // appears, and startup waits for another choice.
        private void LanguageDialogClicked(object sender, DialogClickEventArgs e)
        {
            CoreApplication app = (CoreApplication)this.Application;

            // e.Which is the position in the list built from AvailableLanguages, so it indexes
            // that same list directly.
            var language = app.Localisation.AvailableLanguages[e.Which];

            if (language.ISO == app.Localisation.CurrentLanguage)
            {
                return;
            }

            // save to settings and reload content
            app.Localisation.SetCurrentLanguage(language.ISO);
            app.Localisation.SetCurrentLocale(language.Locale);

            RunOnUiThread(() =>
            {
                pd.Indeterminate = true;
                pd.SetProgressStyle(ProgressDialogStyle.Spinner);
                pd.Show();
            });

            if (Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connected)
            {
                string strAssetsJson = string.Empty;
                strAssetsJson = app.Localisation.GetAssetsStringsAsJson();

                Communications.GetLocalisedResources(this, strAssetsJson, language.ISO, str =>
                {
                    app.Localisation.LoadLanguageDictionary(app);
                    this.ConfigureStartUp();
                    }, str =>
                    {
                        RunOnUiThread(() => { Toast.MakeText(this, "Failed to set language - please contact customer services", ToastLength.Long).Show(); });
                    });
            }
            else if (Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connecting)
            {
                Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
            }
            else
            {
                Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
            }
        }

        // Stops location updates while the splash is not in the foreground. Any exception is
        // swallowed so base.OnPause is still reached.
        protected override void OnPause()
        {
            try
            {
                if (locationManager != null)
                {
                    locationListener.PauseListening(locationManager, locationListener);
                }
            }
            catch { }

            base.OnPause();           
        }

        public void OnPingComplete()
        {
            // not needed
        }

        public void OnPingFailure()
        {
            // not needed
        }

        // The launcher package shows generic content. Login comes first when it is required and no
        // auth header existed at launch; otherwise the root from the ContentRoot setting opens.
        // Any other package name goes through GetBrandContent.
        private void ConfigureStartUp()
        {
            if (Android.App.Application.Context.PackageName == "net.galnora.core")
            {
                var app = (CoreApplication)this.Application;
                // we're on the "launcher app" so check for login config
                if (app.RequireLoginAtLaunch && AuthHeaderIsEmpty)
                {
                    StartActivity(typeof(ABS_Login_Activity));
                    this.Finish();
                }
                else
                {
                    NavigateToRootNode("Root", Settings.GetSetting(this, "ContentRoot"));
                }
            }
            else
            {
                // We need to pull down the brand
                GetBrandContent();
            }
        }

        // Chooses how to obtain the brand root. A particular marker value in BrandContent clears
        // the node cache and refetches. An empty value with server login required fetches through
        // a login form, and an empty value otherwise fetches normally. A stored value whose node
        // is already in the store completes at once with no network call, while one whose node is
        // missing is refetched.
        public void GetBrandContent()
        {
            var app = (CoreApplication)this.Application;

            if (app.BrandContent == "lchs_root")
            {
                this.RunOnUiThread(() => { Toast.MakeText(this, "Updating content", ToastLength.Short).Show(); });
                app.NodeStore.ClearCache();
                Core.Communications.GetBrandContent(OnBrandRootComplete, OnBrandRootFailed, Android.App.Application.Context.PackageName, app, this);
                return;
            }

            // check if we need to log in as a guest user to get content
            if (app.RequireServerLoginAtLaunch && string.IsNullOrEmpty(app.BrandContent))
            {
                Core.Communications.GetBrandContentWithServerLogin(OnServerAuthenticationRequiredComplete, OnBrandRootFailed, Android.App.Application.Context.PackageName);
            }
            else
            {
                if (string.IsNullOrEmpty(app.BrandContent))
                {
                    Core.Communications.GetBrandContent(OnBrandRootComplete, OnBrandRootFailed, Android.App.Application.Context.PackageName, app, this);
                }
                else
                {
                    var node = app.NodeStore.NodeWithID(app.BrandContent);

                    if (node != null)
                    {
                        OnBrandRootComplete();
                    }
                    else
                    {
                        Core.Communications.GetBrandContent(OnBrandRootComplete, OnBrandRootFailed, Android.App.Application.Context.PackageName, app, this);
                    }
                }
            }
        }

        // Marks the app as in a server launch login, with a fresh tracker list. It builds the form
        // URL from the application's package name, adds the returned nodes to the store and
        // navigates to the first one. Add is awaited so that node is in the store before
        // NavigateToRootNode looks it up.
        public async void OnServerAuthenticationRequiredComplete()
        {
            var app = (CoreApplication)this.Application;

            app.ServerLaunchLoginActivityTracker = new List<ICoreActivity>();
            app.ServerLaunchLogin = true;

            string localRootUrl = "Galnora/ClientSupport/GetAuthenticationForm?AppBrand=" + ((CoreApplication)Android.App.Application.Context).PackageName;

            var rootnodes = Communications.GetServerLaunchLogin(this, localRootUrl);

            await app.NodeStore.Add(rootnodes, true, false, false, true);
            this.NavigateToRootNode("Root", rootnodes.First().ID);
        }



        // The login check mirrors ConfigureStartUp. A deep link acted on by HasLaunchIntent takes
        // the place of the brand root, so the root opens only when no link was handled.
        public void OnBrandRootComplete()
        {
            var app = (CoreApplication)this.Application;
            // check for login
            if (app.RequireLoginAtLaunch && AuthHeaderIsEmpty)
            {
                StartActivity(typeof(ABS_Login_Activity));
                this.Finish();
            }
            else
            {
                if (!HasLaunchIntent())
                {
                    NavigateToRootNode("Root", app.BrandContent);
                }
            }
        }

        // Shows a title and message with no buttons and does not finish the activity, so the user
        // stays on the splash. Nothing is shown once the activity is finishing.
        public void OnBrandRootFailed()
        {
            CoreApplication app = (CoreApplication)Android.App.Application.Context;

            RunOnUiThread(() =>
            {
                if (!this.IsFinishing)
                {
                    var dialog = new Android.Support.V7.App.AlertDialog.Builder(this);
                    dialog.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
                    dialog.SetMessage(app.Localisation.GetStringWithKey("CouldNotGetBrandRootID"));
                    dialog.Show();
                }
            });
        }

        private bool HasLaunchIntent()
        {
            var intent = this.Intent;

            if (intent != null && intent.Action == Android.Content.Intent.ActionView)
            {
                // handle URL - may call an activity directly
                var url = intent.DataString;
                if (url.Contains("://"))
                {
                    string strContent = url.Substring(url.IndexOf("://") + 3);

                    // get content part of url
                    string[] arrContent = strContent.Split(new char[] { '/' });

                    string strContentPart1 = arrContent[0];
                    string strContentPart2 = string.Empty;

                    if (arrContent.Length > 1)
                    {
                        strContentPart2 = arrContent[1];
                    }

                    // A "home" link, a ticket ID not in the store, or a URL without "://" falls
                    // through to false, so the caller opens the brand root instead.
                    if (strContentPart1.ToLower() == "tickets")
                    {
                        if (!string.IsNullOrEmpty(strContentPart2))
                        {
                            // open ticket detail page with ID
                            INode ticketNode = app.NodeStore.NodeWithID(strContentPart2);

                            if (ticketNode != null)
                            {
                                NavigationProcessor.StartNavigationIntent(ticketNode, this);
                                return true;
                            }
                        }
                        else
                        {
                            // open ticket list page
                            NavigationProcessor.OpenTicketListActivity(this, "splash", string.Empty);
                            return true;
                        }
                    }
                    else if (strContentPart1.ToLower() == "activetickets")
                    {
                        NavigationProcessor.OpenActiveTicketActivity(this, "splash");
                        return true;
                    }
                    else
                    {
                        if (strContentPart1.ToLower() != "home")
                        {
                            // open barcode page
                            var intentData = new Dictionary<string, string> {
                                {"InitType", "AppLink"},
                                {"URL", url},
                                {"ContextNodeID", string.Empty},
                                {"ProgressCaption", "Please wait a moment"}
                            };

                            Core.Utilities.ConsoleLog("Handling URL intent with barcode processor: " + url);

                            // Its callback does nothing here, and true is returned as soon as the
                            // request is made.
                            NavigationProcessor.GetNodeIDForNavAction(
                                intentData,
                                this,
                                strNodeID =>
                            {
                            });

                            return true;
                        }
                    }
                }
            }

            return false;
        }

        // Passes the init type and query to NavigationProcessor to resolve a node ID, then opens
        // the target activity on the UI thread and finishes the splash. Callers pass "Root" with
        // either the ContentRoot setting, a brand content ID or a newly added node's ID.
        protected void NavigateToRootNode(string putExtraInitType, string putExtraQuery)
        {
            var intentData = new Dictionary<string, string> {
                {"InitType", putExtraInitType},
                {"Query", putExtraQuery},
            };

            NavigationProcessor.GetNodeIDForNavAction(
                intentData,
                this,
                strNodeID =>
            {
                var rootNode = NodeStore.NodeWithID(strNodeID);

                // Only a node tagged "Activity.Class" with value "cyclehire" opens
                // CycleHireActivity. A node missing from the store, without tags, or with any
                // other value opens the browser activity with the same ID.
                if (rootNode != null && rootNode.HasTags() == true && rootNode.Tags.ContainsKey("Activity.Class"))
                {
                    RunOnUiThread(() =>
                    {
                        Intent targetIntent = new Intent();

                        if (rootNode.Tags["Activity.Class"] == "cyclehire")
                        {
                            targetIntent.SetClass(this, typeof(CycleHireActivity));
                        }
                        else
                        {
                            targetIntent.SetClass(this, typeof(ABS_Browser_Activity));
                        }

                        targetIntent.AddFlags(ActivityFlags.NewTask);
                        // Both branches pass the same NodeID and IsRoot extras and differ only in
                        // the target class.
                        targetIntent.PutExtra("NodeID", strNodeID);
                        targetIntent.PutExtra("IsRoot", true);

                        StartActivity(targetIntent);
                        Finish();
                    });
                }
                else
                {
                    RunOnUiThread(() =>
                    {
                        Intent targetIntent = new Intent();
                        targetIntent.SetClass(this, typeof(ABS_Browser_Activity));
                        targetIntent.AddFlags(ActivityFlags.NewTask);
                        targetIntent.PutExtra("NodeID", strNodeID);
                        targetIntent.PutExtra("IsRoot", true);

                        StartActivity(targetIntent);
                        Finish();
                    });
                }
            });
        }

        // With finish left true, pressing OK also closes this activity. Nothing is queued once the
        // activity is finishing.
        public void ShowDialog(string title, string msg, bool finish = true)
        {
            CoreApplication app = (CoreApplication)Android.App.Application.Context;

            if (!this.IsFinishing)
            {
                RunOnUiThread(() =>
                {
                    var dialog = new Android.Support.V7.App.AlertDialog.Builder(this);
                    dialog.SetTitle(title);
                    dialog.SetMessage(msg);
                    dialog.SetNeutralButton(app.Localisation.GetStringWithKey("OK"), (sender, e) =>
                    {
                        ((Android.Support.V7.App.AlertDialog)sender).Dismiss();
                        if (finish)
                        {
                            Finish();
                        }
                    });
                    dialog.Show();
                });
            }
        }

        // Posted via RunOnUiThread, so callers on any thread can use it.
        public void ShowToast(string msg)
        {
            RunOnUiThread(() => { Toast.MakeText(this, msg, ToastLength.Long).Show(); });
        }

        public bool activityCreated
        { get; set; }        
        
        // Uses the localised "PleaseWait" string as the title argument and stays cancelable,
        // through the overload chain below.
        public void ShowProgress(String Message)
        {
            var app = (CoreApplication)Android.App.Application.Context;
            this.ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"));
        }

        public void ShowProgress(String Message, bool IsCancelable)
        {
            var app = (CoreApplication)Android.App.Application.Context;
            this.ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"), IsCancelable);
        }

        // Defaults to cancelable.
        public void ShowProgress(String Message, String Title)
        {
            this.ShowProgress(Message, Title, true);
        } 
        
        // Cancelability also decides whether a touch outside the dialog closes it. Nothing is
        // queued once the activity is finishing.
        public void ShowProgress(String Message, String Title, bool IsCancelable)
        {           
            if (!this.IsFinishing)
            {
                RunOnUiThread(() =>
                {
                    pd.SetMessage(Message);
                    pd.Indeterminate = true;
                    pd.SetCancelable(IsCancelable);
                    pd.SetCanceledOnTouchOutside(IsCancelable);
                    pd.Show();
                });
            }
        }

        // Dismiss runs whether or not the dialog was showing.
        public void HideProgress()
        {
            RunOnUiThread(() =>
            {
                if (pd.IsShowing)
                {
                    pd.Hide();
                }

                pd.Dismiss();
            });
        }

        // These session and view hooks have empty bodies; the splash takes no action for them.
        public void SessionReset()
        {
        }

        public void ShowSessionReset(bool emptySessionResetDisplayMsg)
        {
        }

        public void SessionResetVouchers ()
        {
            // not used
        }

        public void SessionExpireVouchers ( string voucherIDs )
        {            
            // not used
        }

        public void ShowBlockingDialog ( string msg )
        {
            // not used
        }

        public void HideBlockingDialog ()
        {
            // not used
        }

        public void ShowBlockWarningDialog( string msg )
        {
            // not used
        }

        public void RefreshView()
        {

        }

        protected override void OnSaveInstanceState(Bundle savedInstanceState)
        {
            base.OnSaveInstanceState(savedInstanceState);            
        }

        public void FinishActivity()
        {
            Finish();
        }

        // Converts the default display's pixel size to density-independent units by dividing by
        // the density. Example: 1080 by 1920 pixels at density 3.0 gives 360 by 640 dp, and
        // activityWidthPx stays 1080. Density comes from the resources' metrics, the pixel sizes
        // from the display.
        public void GetMetrics()
        {
            Display disp = WindowManager.DefaultDisplay;
            DisplayMetrics outMetrics = new DisplayMetrics();
            disp.GetMetrics(outMetrics);

            activityDensity = Resources.DisplayMetrics.Density;

            activityHeightDp = outMetrics.HeightPixels / activityDensity;
            activityWidthDp = outMetrics.WidthPixels / activityDensity;
            activityWidthPx = outMetrics.WidthPixels;
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        // Dismisses the shared dialog so it does not outlive the activity; any exception from
        // dismissal is ignored.
        protected override void OnDestroy()
        {
            base.OnDestroy();

            try
            {
                if (pd != null)
                {
                    pd.Dismiss();
                }
            }
            catch { }
        }
        #endregion
    }
}
