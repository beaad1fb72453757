// Stands in for Mono.Android: Android.Runtime.ResourceDesignerAttribute (names the Resource class of an app assembly).
using System;

namespace Android.Runtime
{
	[AttributeUsage (AttributeTargets.Assembly)]
	public sealed class ResourceDesignerAttribute : Attribute
	{
		public ResourceDesignerAttribute (string fullName)
		{
			FullName = fullName;
		}

		public string FullName { get; set; }

		public bool IsApplication { get; set; }
	}
}
