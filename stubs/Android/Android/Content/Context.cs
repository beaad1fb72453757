// Stands in for Mono.Android: Android.Content.Context; every context of the one app shares the host's state (StandIn.Host).
using System;
using Android.Content.PM;
using Android.Content.Res;
using Android.Runtime;

namespace Android.Content
{
	public partial class Context
	{
		public const string ActivityService = "activity";
		public const string AlarmService = "alarm";
		public const string AudioService = "audio";
		public const string ConnectivityService = "connectivity";
		public const string LayoutInflaterService = "layout_inflater";
		public const string LocationService = "location";
		public const string NotificationService = "notification";
		public const string VibratorService = "vibrator";

		public Context ()
		{
		}

		public Context (IntPtr javaReference, JniHandleOwnership transfer)
			: base (javaReference, transfer)
		{
		}

		public virtual Context ApplicationContext {
			get { return StandIn.Host.Application; }
		}

		public virtual string PackageName {
			get { return StandIn.Host.PackageName; }
		}

		public virtual Java.IO.File CacheDir {
			get { return new Java.IO.File (StandIn.Host.CachePath); }
		}

		public virtual PackageManager PackageManager {
			get { return StandIn.Host.PackageManagerInstance; }
		}

		public virtual ContentResolver ContentResolver {
			get { return StandIn.Host.ContentResolverInstance; }
		}

		public virtual Resources Resources {
			get { return StandIn.Host.Resources; }
		}

		public virtual AssetManager Assets {
			get { return Resources.Assets; }
		}

		Android.Content.Res.Resources.Theme theme;

		public virtual Android.Content.Res.Resources.Theme Theme {
			get { return theme ?? (theme = Resources.NewTheme ()); }
		}

		public virtual void SetTheme (int resid)
		{
			Theme.ApplyStyle (resid, true);
		}

		public string GetString (int resId)
		{
			return Resources.GetString (resId);
		}

		public string GetString (int resId, params Java.Lang.Object [] formatArgs)
		{
			return Resources.GetString (resId, formatArgs);
		}

		public virtual Java.Lang.Object GetSystemService (string name)
		{
			return StandIn.Host.GetSystemService (this, name);
		}

		public virtual void StartActivity (Intent intent)
		{
			StandIn.Host.StartActivity (this, intent, -1, null);
		}

		public virtual void StartActivity (Intent intent, Android.OS.Bundle options)
		{
			// The options bundle is ignored; Android applies the launch options it carries.
			StandIn.Host.StartActivity (this, intent, -1, null);
		}

		public void StartActivity (Type type)
		{
			StartActivity (new Intent (this, type));
		}

		public virtual ComponentName StartService (Intent service)
		{
			return StandIn.Host.StartService (service);
		}

		public virtual bool StopService (Intent service)
		{
			return StandIn.Host.StopService (service);
		}

		public virtual void SendBroadcast (Intent intent)
		{
			StandIn.Host.SendBroadcast (this, intent);
		}
	}

	public partial class ContextWrapper
	{
		public ContextWrapper ()
		{
		}

		public ContextWrapper (Context @base)
		{
			// The base is only stored and calls still go to the shared host, whereas Android's
			// ContextWrapper forwards each call to its base.
			BaseContext = @base;
		}

		public Context BaseContext { get; private set; }

		public ContextWrapper (IntPtr javaReference, JniHandleOwnership transfer)
			: base (javaReference, transfer)
		{
		}
	}

	public partial class ComponentName : Java.Lang.Object
	{
		public ComponentName (Context pkg, Type cls)
		{
			// The package comes from the host, not from the pkg argument as on Android.
			PackageName = StandIn.Host.PackageName;
			ClassName = Java.Lang.Class.FromType (cls).Name;
		}

		public string PackageName { get; }

		public string ClassName { get; }

		public override string ToString ()
		{
			return "ComponentInfo{" + PackageName + "/" + ClassName + "}";
		}
	}

	public abstract partial class BroadcastReceiver
	{
		public abstract void OnReceive (Context context, Intent intent);
	}
}
