// Stands in for the Android support library: Android.Support.V7.App.AppCompatDialog, AlertDialog and its Builder.
using System;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.Support.V7.App
{
	public partial class AppCompatDialog
	{
		public AppCompatDialog (Context context) : base (context)
		{
		}

	}

	public partial class AlertDialog
	{
		protected AlertDialog (Context context) : base (context)
		{
			alert = new AlertContent ();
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

			public Builder SetCancelable (bool cancelable)
			{
				p.Cancelable = cancelable;
				return this;
			}

			/// <summary>
			/// The four spacing values are ignored in this stub.
			/// </summary>
			public Builder SetView (View view, int viewSpacingLeft, int viewSpacingTop, int viewSpacingRight, int viewSpacingBottom)
			{
				p.View = view;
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

			public Builder SetSingleChoiceItems (IListAdapter adapter, int checkedItem, EventHandler<DialogClickEventArgs> handler)
			{
				p.Items = adapter;
				p.CheckedItem = checkedItem;
				p.ItemHandler = handler;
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
