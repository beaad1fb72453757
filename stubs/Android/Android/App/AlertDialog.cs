// Stands in for Mono.Android: Android.App.AlertDialog and its Builder.
using System;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	public partial class AlertDialog
	{
		protected AlertDialog (Context context) : base (context)
		{
			alert = new AlertContent ();
		}

		public virtual void SetMessage (string message)
		{
			alert.Message = message;
		}

		public void SetButton (int whichButton, string text, EventHandler<DialogClickEventArgs> handler)
		{
			alert.SetButton (whichButton, text, handler);
		}

		public partial class Builder : Java.Lang.Object
		{
			readonly AlertParams p = new AlertParams ();

			public Builder (Context context)
			{
				Context = context;
			}

			public Context Context { get; private set; }

			public Builder SetTitle (string title)
			{
				p.Title = title;
				return this;
			}

			public Builder SetMessage (string message)
			{
				p.Message = message;
				return this;
			}

			public Builder SetPositiveButton (string text, EventHandler<DialogClickEventArgs> handler)
			{
				p.Buttons.Add (Tuple.Create ((int) DialogButtonType.Positive, text, handler));
				return this;
			}

			public Builder SetNegativeButton (string text, EventHandler<DialogClickEventArgs> handler)
			{
				p.Buttons.Add (Tuple.Create ((int) DialogButtonType.Negative, text, handler));
				return this;
			}

			public Builder SetNeutralButton (string text, EventHandler<DialogClickEventArgs> handler)
			{
				p.Buttons.Add (Tuple.Create ((int) DialogButtonType.Neutral, text, handler));
				return this;
			}

			public virtual AlertDialog Create ()
			{
				var dialog = new AlertDialog (Context);
				p.Apply (dialog);
				return dialog;
			}

			public virtual AlertDialog Show ()
			{
				var dialog = Create ();
				dialog.Show ();
				return dialog;
			}
		}
	}
}
