// Stands in for Mono.Android: Android.App.Dialog (shown dialogs are kept in StandIn.Host.Dialogs).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	public partial class Dialog
	{
		IDialogInterfaceOnCancelListener cancelListener;
		bool created;
		bool dismissed;
		internal Action Dismissed;
		internal string title;
		internal bool cancelable = true;
		internal AlertContent alert;
		internal StandIn.ShownDialog shown;

		public Dialog (Context context)
		{
			Context = context;
		}

		public Context Context { get; private set; }

		public bool IsShowing { get; private set; }

		public virtual void SetTitle (string title)
		{
			this.title = title;
		}

		public void SetCancelable (bool flag)
		{
			cancelable = flag;
		}

		/// <summary>
		/// Ignored here; Android cancels the dialog when this flag is set and the user touches
		/// outside its window.
		/// </summary>
		public void SetCanceledOnTouchOutside (bool cancel)
		{
		}

		public void SetOnCancelListener (IDialogInterfaceOnCancelListener listener)
		{
			cancelListener = listener;
		}

		protected virtual void OnCreate (Bundle savedInstanceState)
		{
		}

		public virtual void Show ()
		{
			if (IsShowing)
				return;
			if (!created) {
				created = true;
				OnCreate (null);
			}
			IsShowing = true;
			dismissed = false;
			StandIn.Host.DialogShown (this);
		}

		public virtual void Hide ()
		{
			IsShowing = false;
			StandIn.Host.DialogGone (this);
		}

		public virtual void Dismiss ()
		{
			IsShowing = false;
			StandIn.Host.DialogGone (this);
			if (dismissed)
				return;
			dismissed = true;
			Dismissed?.Invoke ();
		}

		/// <summary>
		/// Here the listener is called synchronously on every call; Android delivers the cancel
		/// through a posted message, and only if the dialog has not already been canceled.
		/// </summary>
		public virtual void Cancel ()
		{
			if (cancelListener != null)
				cancelListener.OnCancel (this);
			Dismiss ();
		}
	}

	// What an alert dialog shows: message, list items, custom view and up to three buttons.
	internal sealed class AlertContent
	{
		internal sealed class ButtonEntry
		{
			public int Which;
			public string Text;
			public EventHandler<DialogClickEventArgs> Handler;
		}

		public string Message;
		public View View;
		public IListAdapter Items;
		public int CheckedItem = -1;
		public EventHandler<DialogClickEventArgs> ItemHandler;
		public readonly SortedDictionary<int, ButtonEntry> Buttons = new SortedDictionary<int, ButtonEntry> ();

		public void SetButton (int which, string text, EventHandler<DialogClickEventArgs> handler)
		{
			Buttons [which] = new ButtonEntry { Which = which, Text = text, Handler = handler };
		}
	}

	// The builder state shared by Android.App.AlertDialog.Builder and the AppCompat one.
	internal sealed class AlertParams
	{
		public string Title;
		public string Message;
		public View View;
		public bool Cancelable = true;
		public IListAdapter Items;
		public int CheckedItem = -1;
		public EventHandler<DialogClickEventArgs> ItemHandler;
		public readonly List<Tuple<int, string, EventHandler<DialogClickEventArgs>>> Buttons = new List<Tuple<int, string, EventHandler<DialogClickEventArgs>>> ();

		public void Apply (Dialog dialog)
		{
			var content = dialog.alert ?? (dialog.alert = new AlertContent ());
			dialog.title = Title;
			dialog.cancelable = Cancelable;
			content.Message = Message;
			content.View = View;
			content.Items = Items;
			content.CheckedItem = CheckedItem;
			content.ItemHandler = ItemHandler;
			foreach (var b in Buttons)
				content.SetButton (b.Item1, b.Item2, b.Item3);
		}
	}
}
