// Stand-in of Android.App: activities and their lifecycle (run by the stand-in device), services,
// the application context, alert dialogs and foreground notifications.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using StandIn;

namespace Android.App
{
	public enum Result { Canceled = 0, Ok = -1 }

	public enum StartCommandResult { Sticky = 1 }

	[Flags]
	public enum StartCommandFlags { None = 0 }

	public enum NotificationImportance { Min = 1 }

	public enum NotificationPriority { Default = 0 }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public string Theme { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public LaunchMode LaunchMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public string Label { get; set; }
	}

	public class Application : ContextWrapper
	{
		public static Context Context => Device.Application;
	}

	public class Activity : ContextWrapper
	{
		internal bool Started, Resumed, Stopped, Destroyed;
		internal Activity Caller;
		internal int RequestCode = -1;
		internal Result ResultCode = Result.Canceled;
		internal Intent ResultData;
		internal ActivityAttribute Attr = new ActivityAttribute();
		internal View Content;
		internal Views.Menu Menu;

		public Intent Intent { get; set; }
		public bool IsFinishing { get; internal set; }
		public Window Window { get; } = new Window();
		public ScreenOrientation RequestedOrientation { get; set; }
		public MenuInflater MenuInflater { get; } = new MenuInflater();
		public LayoutInflater LayoutInflater => LayoutInflater.From(this);

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnRestart() { }
		protected virtual void OnStart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnNewIntent(Intent intent) { }
		protected virtual void OnSaveInstanceState(Bundle outState) { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
		public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
		public virtual void OnBackPressed() => Finish();

		public void SetContentView(int layoutResID) => Content = Device.Res.Inflate(layoutResID, this);

		public T FindViewById<T>(int id) where T : View => Content?.FindViewById<T>(id);

		public void Finish() => Device.Finish(this);

		public void StartActivityForResult(Intent intent, int requestCode) => Device.StartActivity(intent, this, requestCode);

		public void SetResult(Result resultCode, Intent data)
		{
			ResultCode = resultCode;
			ResultData = data;
		}

		/// <summary>
		/// nonRoot is ignored and true is always returned. Android returns false when nonRoot is
		/// false and the activity is not the root of its task.
		/// </summary>
		public bool MoveTaskToBack(bool nonRoot)
		{
			Device.Ui(Device.MoveTaskToBack);
			return true;
		}

		public void FinishAffinity() => Device.FinishAffinity();

		public void RunOnUiThread(Action action) => Device.Ui(action);

		public bool RequestWindowFeature(WindowFeatures featureId) => true;

		public void RequestPermissions(string[] permissions, int requestCode) => Device.RequestPermissions(this, permissions, requestCode);

		internal string Label => Device.Res.Text(Attr.Label);

		/// <summary>What a system screen shows besides its views.</summary>
		internal virtual string Describe() => null;

		// The lifecycle as the device runs it.

		internal void PerformCreate() => OnCreate(null);

		internal void PerformStart()
		{
			if (Started) return;
			if (Stopped) OnRestart();
			OnStart();
			Started = true;
			Stopped = false;
		}

		internal void PerformResume()
		{
			if (Resumed) return;
			PerformStart();
			OnResume();
			Resumed = true;
			if (Menu == null)
			{
				Menu = new Views.Menu();
				OnCreateOptionsMenu(Menu);
			}
		}

		internal void PerformPause()
		{
			if (!Resumed) return;
			Resumed = false;
			OnPause();
		}

		internal void PerformStop()
		{
			PerformPause();
			if (!Started) return;
			Started = false;
			Stopped = true;
			OnStop();
		}

		internal void PerformDestroy()
		{
			PerformStop();
			if (Destroyed) return;
			Destroyed = true;
			OnDestroy();
		}

		internal void NewIntent(Intent intent) => OnNewIntent(intent);

		internal void DeliverResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
	}

	public abstract class Service : ContextWrapper
	{
		int notificationId = -1;

		public virtual void OnCreate() { }
		public abstract IBinder OnBind(Intent intent);
		public virtual void OnRebind(Intent intent) { }
		public virtual bool OnUnbind(Intent intent) => false;
		public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
		public virtual void OnTaskRemoved(Intent rootIntent) { }
		public virtual void OnDestroy() { }

		public void StartForeground(int id, Notification notification)
		{
			notificationId = id;
			lock (Device.Notifications) Device.Notifications[id] = notification.Title + ": " + notification.Text;
		}

		/// <summary>
		/// The notification is always removed here. With false, Android leaves it shown after the
		/// service leaves the foreground.
		/// </summary>
		public void StopForeground(bool removeNotification)
		{
			lock (Device.Notifications) Device.Notifications.Remove(notificationId);
		}

		public void StopSelf() => Device.StopSelf(this);
	}

	public class Notification : Java.Lang.Object
	{
		internal string Title, Text;
	}

	public class NotificationChannel : Java.Lang.Object
	{
		public NotificationChannel(string id, string name, NotificationImportance importance) { }
	}

	public class NotificationManager : Java.Lang.Object
	{
		internal static readonly NotificationManager Instance = new NotificationManager();

		/// <summary>
		/// Channels are not recorded, and the NotificationChannel constructor ignores its
		/// arguments, so the id, name and importance have no effect.
		/// </summary>
		public void CreateNotificationChannel(NotificationChannel channel) { }
	}

	/// <summary>A window over the activity that made it; the device shows it and taps its buttons.</summary>
	public class Dialog : Java.Lang.Object
	{
		internal Activity Owner;
		internal AlertContent Alert;
		internal View View;

		public void Show() => Device.Show(this);

		public void Dismiss() => Device.Dismiss(this);
	}

	public class AlertDialog : Dialog
	{
		public class Builder : AlertBuilder<Builder, AlertDialog>
		{
			public Builder(Context context) : base(context, () => new AlertDialog()) { }
		}
	}
}
