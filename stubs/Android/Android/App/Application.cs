// Stands in for Mono.Android: Android.App.Application; the one instance the host creates is the global Application.Context.
using System;
using Android.Runtime;

namespace Android.App
{
	public partial class Application
	{
		public Application ()
		{
			StandIn.Host.AttachApplication (this);
		}

		public Application (IntPtr javaReference, JniHandleOwnership transfer)
			: base (javaReference, transfer)
		{
			StandIn.Host.AttachApplication (this);
		}

		public static Android.Content.Context Context {
			get { return StandIn.Host.Application; }
		}

		public virtual void OnCreate ()
		{
		}
	}
}
