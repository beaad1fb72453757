// Stands in for Mono.Android: Android.Content.PM.PackageManager, PackageInfo and ApplicationInfo for the one installed app.
using System;

namespace Android.Content.PM
{
	public partial class PackageManager : Java.Lang.Object
	{
		public bool HasSystemFeature (string name)
		{
			return StandIn.Host.SystemFeatures.Contains (name);
		}

		public PackageInfo GetPackageInfo (string packageName, PackageInfoFlags flags)
		{
			if (packageName != StandIn.Host.PackageName)
				throw new NameNotFoundException (packageName);
			// Flags are ignored: only name and version are filled, where Android also fills
			// activities or meta-data when the flags ask for them.
			return new PackageInfo {
				PackageName = packageName,
				VersionName = StandIn.Host.VersionName,
				VersionCode = StandIn.Host.VersionCode,
			};
		}

		public ApplicationInfo GetApplicationInfo (string packageName, PackageInfoFlags flags)
		{
			if (packageName != StandIn.Host.PackageName)
				throw new NameNotFoundException (packageName);
			return new ApplicationInfo { PackageName = packageName };
		}

		public string GetApplicationLabel (ApplicationInfo info)
		{
			return StandIn.Host.ApplicationLabel;
		}

		public string GetInstallerPackageName (string packageName)
		{
			return StandIn.Host.InstallerPackageName;
		}

		public partial class NameNotFoundException : Java.Lang.Exception
		{
			readonly string name;

			public NameNotFoundException (string name)
			{
				this.name = name;
			}

			public override string Message {
				get { return name; }
			}
		}
	}

	public partial class PackageInfo : Java.Lang.Object
	{
		public string PackageName { get; set; }
		public string VersionName { get; set; }
		public int VersionCode { get; set; }
	}

	public partial class ApplicationInfo : Java.Lang.Object
	{
		public string PackageName { get; set; }
	}
}
