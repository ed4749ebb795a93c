// Stand-in of the alert dialog builders (Android.App.AlertDialog.Builder and AndroidX's): what they
// collect, and what the device does when the user taps a button or picks an item.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Views;

namespace StandIn
{
	internal sealed class AlertContent
	{
		public string Title, Message;
		public string[] Items;
		public int Checked = -1;
		public EventHandler<DialogClickEventArgs> ItemClick;
		public readonly List<(string text, int which, EventHandler<DialogClickEventArgs> handler)> Buttons = new List<(string, int, EventHandler<DialogClickEventArgs>)>();
		public bool Cancelable = true;
	}

	public abstract class AlertBuilder<TBuilder, TDialog> : Java.Lang.Object where TBuilder : AlertBuilder<TBuilder, TDialog> where TDialog : Dialog
	{
		readonly Context context;
		readonly Func<TDialog> create;
		readonly AlertContent content = new AlertContent();
		View view;

		internal AlertBuilder(Context context, Func<TDialog> create)
		{
			this.context = context;
			this.create = create;
		}

		TBuilder Set(Action action)
		{
			action();
			return (TBuilder)this;
		}

		public TBuilder SetTitle(string title) => Set(() => content.Title = title);

		public TBuilder SetMessage(string message) => Set(() => content.Message = message);

		public TBuilder SetMessage(int messageId) => Set(() => content.Message = Device.Res.GetString(messageId));

		public TBuilder SetCancelable(bool cancelable) => Set(() => content.Cancelable = cancelable);

		public TBuilder SetView(View view) => Set(() => this.view = view);

		public TBuilder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler) => Set(() =>
		{
			content.Items = items;
			content.Checked = checkedItem;
			content.ItemClick = handler;
		});

		/// <summary>
		/// Each call adds a button, so setting one kind twice shows two, whereas Android keeps only
		/// the last text and handler per kind.
		/// </summary>
		public TBuilder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(() => content.Buttons.Add((text, -1, handler)));

		public TBuilder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(() => content.Buttons.Add((text, -3, handler)));

		public TBuilder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(() => content.Buttons.Add((text, -2, handler)));

		public TDialog Create()
		{
			var dialog = create();
			dialog.Owner = context as Activity ?? Device.Top;
			dialog.Alert = content;
			dialog.View = view;
			return dialog;
		}

		public TDialog Show()
		{
			var dialog = Create();
			dialog.Show();
			return dialog;
		}
	}
}
