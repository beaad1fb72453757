// Stands in for Mono.Android: Android.Content.Intent (action, data, type, categories, flags, explicit class, extras).
using System;
using System.Collections.Generic;
using Android.OS;

namespace Android.Content
{
	[Flags]
	public enum ActivityFlags
	{
		GrantReadUriPermission = 0x00000001,
		ClearTop = 0x04000000,
		NewTask = 0x10000000,
		SingleTop = 0x20000000,
		NoHistory = 0x40000000,
	}

	public partial class Intent
	{
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionPick = "android.intent.action.PICK";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string CategoryDefault = "android.intent.category.DEFAULT";
		public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
		public const string CategoryLauncher = "android.intent.category.LAUNCHER";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraStream = "android.intent.extra.STREAM";
		public const string ExtraEmail = "android.intent.extra.EMAIL";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraIntent = "android.intent.extra.INTENT";
		public const string ExtraTitle = "android.intent.extra.TITLE";

		Bundle extras;
		readonly List<string> categories = new List<string> ();

		public Intent ()
		{
		}

		public Intent (string action)
		{
			Action = action;
		}

		public Intent (string action, Android.Net.Uri uri)
		{
			Action = action;
			Data = uri;
		}

		public Intent (Context packageContext, Type type)
		{
			ComponentType = type;
		}

		public Intent (Intent o)
		{
			Action = o.Action;
			Data = o.Data;
			Type = o.Type;
			Flags = o.Flags;
			ComponentType = o.ComponentType;
			categories.AddRange (o.categories);
			if (o.extras != null)
				extras = new Bundle (o.extras);
		}

		// The explicit target class, when there is one.
		public Type ComponentType { get; set; }

		public string Action { get; set; }

		public Android.Net.Uri Data { get; set; }

		public string DataString {
			get { return Data == null ? null : Data.ToString (); }
		}

		public string Type { get; set; }

		public ActivityFlags Flags { get; set; }

		public ICollection<string> Categories {
			get { return categories.Count == 0 ? null : categories; }
		}

		public Bundle Extras {
			// Extras that exist but hold nothing read as null here; Android's getExtras gives an
			// empty copy once extras have been set.
			get { return extras == null || extras.Map.Count == 0 ? null : new Bundle (extras); }
		}

		Bundle Bag {
			get { return extras ?? (extras = new Bundle ()); }
		}

		public Intent SetClass (Context packageContext, Type type)
		{
			ComponentType = type;
			return this;
		}

		public Intent SetAction (string action)
		{
			Action = action;
			return this;
		}

		public Intent SetData (Android.Net.Uri data)
		{
			Data = data;
			Type = null;
			return this;
		}

		public Intent SetType (string type)
		{
			Type = type;
			Data = null;
			return this;
		}

		public Intent AddCategory (string category)
		{
			if (!categories.Contains (category))
				categories.Add (category);
			return this;
		}

		public bool HasCategory (string category)
		{
			return categories.Contains (category);
		}

		public Intent AddFlags (ActivityFlags flags)
		{
			Flags |= flags;
			return this;
		}

		public Intent SetFlags (ActivityFlags flags)
		{
			Flags = flags;
			return this;
		}

		public Intent PutExtra (string name, string value) { Bag.Map [name] = value; return this; }
		public Intent PutExtra (string name, string [] value) { Bag.Map [name] = value; return this; }
		public Intent PutExtra (string name, bool value) { Bag.Map [name] = value; return this; }
		public Intent PutExtra (string name, int value) { Bag.Map [name] = value; return this; }
		public Intent PutExtra (string name, float value) { Bag.Map [name] = value; return this; }
		public Intent PutExtra (string name, IParcelable value) { Bag.Map [name] = value; return this; }

		public Intent PutParcelableArrayListExtra (string name, IList<IParcelable> value)
		{
			Bag.Map [name] = value == null ? null : new List<IParcelable> (value);
			return this;
		}

		public bool HasExtra (string name)
		{
			return extras != null && extras.Map.ContainsKey (name);
		}

		internal object GetExtra (string name)
		{
			return extras == null ? null : extras.Value (name);
		}

		public string GetStringExtra (string name)
		{
			return GetExtra (name) as string;
		}

		public int GetIntExtra (string name, int defaultValue)
		{
			return GetExtra (name) is int i ? i : defaultValue;
		}

		public float GetFloatExtra (string name, float defaultValue)
		{
			return GetExtra (name) is float f ? f : defaultValue;
		}

		public bool GetBooleanExtra (string name, bool defaultValue)
		{
			return GetExtra (name) is bool b ? b : defaultValue;
		}

		public IParcelable GetParcelableExtra (string name)
		{
			return GetExtra (name) as IParcelable;
		}

		public static Intent CreateChooser (Intent target, string title)
		{
			var chooser = new Intent (ActionChooser);
			chooser.Bag.Map [ExtraIntent] = target;
			chooser.Bag.Map [ExtraTitle] = title;
			return chooser;
		}

		public override string ToString ()
		{
			var parts = new List<string> ();
			if (Action != null)
				parts.Add ("act=" + Action);
			if (categories.Count > 0)
				parts.Add ("cat=[" + string.Join (",", categories) + "]");
			if (Data != null)
				parts.Add ("dat=" + Data);
			if (Type != null)
				parts.Add ("typ=" + Type);
			if (Flags != 0)
				parts.Add ("flg=0x" + ((int) Flags).ToString ("x"));
			if (ComponentType != null)
				parts.Add ("cmp=" + ComponentType.FullName);
			if (extras != null && extras.Map.Count > 0)
				parts.Add ("(has extras)");
			return "Intent { " + string.Join (" ", parts) + " }";
		}
	}
}
