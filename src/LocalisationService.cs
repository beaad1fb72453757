/*
 * Keeps the current language and locale and a table that maps string keys to text loaded from
 * JSON. The setters store each value both in a field and in the CoreApplication settings. The
 * getters prefer the field and fall back to those settings. LoadLanguageDictionary fills the table
 * from a cached Strings_<lang>.json in the application data folder, or else from the bundled
 * Strings.json asset. GetStringWithKey loads the table lazily and falls back to the asset for each
 * key it lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Android.App;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Android.Bluetooth;
using System.Linq;
using Android.Content;

namespace Core
{
	public class LocalisationService
	{
		/// <summary>
		/// Plain data holder for one language; every member is a string, including Active.
		/// </summary>
		public class Language
		{
			public Language () { }
			public String Name { get; set; }
			public String ISO { get; set; }
			public String Active { get; set; }
			public String Locale { get; set; }
		}

		public string CurrentLanguage;
		public string CurrentLocale;
		/// <summary>
		/// Stays null until LoadLanguageDictionary or GetStringWithKey first builds it.
		/// </summary>
		public System.Collections.Generic.Dictionary<string,string> dictLanguages { get; set;}
		public List<Language> AvailableLanguages = new List<Language> ();

		public LocalisationService()
		{
		}

		public void SetCurrentLanguage(String ISO)
		{
			CurrentLanguage = ISO;
			// The cast requires the Android application context to be the CoreApplication
			// instance.
			CoreApplication dorvalixApps = (CoreApplication)Android.App.Application.Context;
			dorvalixApps.SettingsCurrentLanguage = ISO;
		}

		public void SetCurrentLocale(String Locale)
		{
			CurrentLocale = Locale;
			CoreApplication dorvalixApps = (CoreApplication)Android.App.Application.Context;
			dorvalixApps.SettingsCurrentLocale = Locale;
		}

		public void SetCurrentLanguageAndLocale(string langAndLocale) {
			// Only the length is checked. "en-GB" gives language "en" (characters 0–1) and locale
			// "GB" (characters 3–4), whatever character sits at index 2. Any other length changes
			// nothing and only logs.
			if (langAndLocale.Length == 5) { // expected format is XX-XX
				string lang = langAndLocale.Substring (0, 2);
				SetCurrentLanguage (lang);
				string locale = langAndLocale.Substring (3, 2);
				SetCurrentLocale (locale);
			} else {
				Utilities.ConsoleLog ("SetCurrentLanguageAndLocale failed - string not formatted correctly");
			}
		}

		public string GetCurrentLanguage()
		{
			CoreApplication dorvalixApps = (CoreApplication)Android.App.Application.Context;
			// The field wins over stored settings. Passing the value back through
			// SetCurrentLanguage keeps the field and settings in step. An empty string is returned
			// only when both are empty.
			if (!String.IsNullOrEmpty(CurrentLanguage)) {
				this.SetCurrentLanguage (CurrentLanguage);
				return CurrentLanguage;
			}
			else if (!String.IsNullOrEmpty(dorvalixApps.SettingsCurrentLanguage)) {
				this.SetCurrentLanguage (dorvalixApps.SettingsCurrentLanguage);
				return dorvalixApps.SettingsCurrentLanguage;
			}
			return String.Empty;
		}

		public string GetCurrentLocale()
		{
			CoreApplication dorvalixApps = (CoreApplication)Android.App.Application.Context;
			// Same resolution order as GetCurrentLanguage, applied to the locale.
			if (!String.IsNullOrEmpty(CurrentLocale)) {
				this.SetCurrentLocale (CurrentLocale);
				return CurrentLocale;
			}
			else if (!String.IsNullOrEmpty(dorvalixApps.SettingsCurrentLocale)) {
				this.SetCurrentLocale (dorvalixApps.SettingsCurrentLocale);
				return dorvalixApps.SettingsCurrentLocale;
			}
			return String.Empty;
		}

		public void LoadLanguageDictionary(CoreApplication app) {
			if (dictLanguages == null) {
				dictLanguages = new Dictionary<string, string> ();
			}
			Utilities.ConsoleLog (dictLanguages.Count);
			// Cleared before reloading so entries from a previously loaded language do not survive
			// a switch.
			dictLanguages.Clear ();
			Utilities.ConsoleLog (dictLanguages.Count);
			// Lowercased, so a current language of "FR" looks for Strings_fr.json.
			String lang = app.Localisation.GetCurrentLanguage().ToLowerInvariant();
			if (lang != "") {
				string cachedLocalisationFolder = System.Environment.GetFolderPath (
					                                  System.Environment.SpecialFolder.ApplicationData);
				string localisationPath = System.IO.Path.Combine (
					                          cachedLocalisationFolder, "Strings_" + lang + ".json");
				if (File.Exists (localisationPath)) {
					using (StreamReader inStream = new StreamReader(localisationPath)) {
						string localeText = inStream.ReadToEnd();
						JObject jsonResult = JObject.Parse(localeText);
						foreach (var item in jsonResult) {
							dictLanguages[item.Key] = (string)item.Value;
						}
					}
				} else {
					// With no cached file, or no current language at all, the bundled Strings.json
					// asset fills the table instead.
					Utilities.ConsoleLog (
						"Language {0} file not present. Loading default file: Strings.json", lang);
					LoadDefaultLaguage (app);
				}
			} else {
				LoadDefaultLaguage (app);
			}
		}

		private void LoadDefaultLaguage (CoreApplication app) {
			using (Stream inStream = app.Assets.Open("Strings.json")) {
				using (StreamReader reader = new StreamReader (inStream)) {
					string text = reader.ReadToEnd ();
					JObject jsonResult = JObject.Parse (text);
					foreach (var kv in jsonResult) {
						dictLanguages[kv.Key] = (string)kv.Value;
					}
				}
			}
		}

		public String GetStringWithKey(String key) {
			// A key missing from the table makes every call rescan the bundled asset. An absent or
			// empty value there yields "string not found". Any exception, such as a missing asset
			// or unparsable JSON, yields an empty string.
			try {
				if (dictLanguages == null)
				{
					CoreApplication app = (CoreApplication)Android.App.Application.Context;
					LoadLanguageDictionary (app);
				}
				if (dictLanguages.ContainsKey (key)) {
					return dictLanguages [key];
				}
				else {
					CoreApplication coreApp = (CoreApplication)Android.App.Application.Context;
					string value = String.Empty;
					using (Stream inStream = coreApp.Assets.Open("Strings.json")) {
						using (StreamReader reader = new StreamReader (inStream)) {
							string text = reader.ReadToEnd ();
							JObject jsonResult = JObject.Parse (text);
							foreach (var kv in jsonResult) {
								if (kv.Key == key) {
									value = (string)kv.Value;
								}
							}
						}
					}
					if (String.IsNullOrEmpty (value)){
						value = "string not found";
					}
					return value;
				}
			}
			catch {
				return "";
			}
		}

		public bool LanguageFileExists(string ISO) {
			bool response = false;
			// ISO is not lowercased here, unlike in LoadLanguageDictionary.
			string cachedLocalisationFolder = 
				System.Environment.GetFolderPath (System.Environment.SpecialFolder.ApplicationData);
			string localisationPath = 
				System.IO.Path.Combine(cachedLocalisationFolder, "Strings_" + ISO + ".json");
			if (File.Exists (localisationPath)) {
				response = true;
			}
			return response;
		}

		public string GetHashedCachedTranslation (string ISO) {
			string cachedLocalisationFolder = System.Environment.GetFolderPath (System.Environment.SpecialFolder.ApplicationData);
			string localisationPath = System.IO.Path.Combine (
				                          cachedLocalisationFolder, "Strings_" + ISO + ".json");
			// Stays empty when no cached file exists; otherwise the file's full text goes through
			// Utilities.Security.GetMd5Hash.
			string hashValue = String.Empty;
			if (File.Exists (localisationPath)) {
				using (StreamReader inStream = new StreamReader(localisationPath)) {
					string localeText = inStream.ReadToEnd ();
					hashValue = Utilities.Security.GetMd5Hash (localeText);
				}
			}
			return hashValue;
		}

		public String GetAssetsStringsAsJson() {
			CoreApplication coreApp = (CoreApplication)Android.App.Application.Context;
			string value = String.Empty;
			// Returns the asset's raw JSON text unparsed.
			using (Stream inStream = coreApp.Assets.Open("Strings.json")) {
				using (StreamReader reader = new StreamReader (inStream)) {
					value = reader.ReadToEnd ();
				}
			}
			return value;
		}
	}
}
