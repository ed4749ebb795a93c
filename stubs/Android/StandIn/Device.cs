// Stand-in of the phone that runs the app: its data folder and settings, the main (UI) thread, the
// activity stack, services, broadcasts, dialogs, toasts, notifications and the permission prompt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace StandIn
{
	public static class Device
	{
		public static string DataDir { get; private set; }
		public static bool Ended { get; private set; }
		internal static MainThread Main;
		internal static AppResources Res;
		internal static Store Settings, Preferences, SecureStorage;
		internal static Application Application;
		internal static readonly List<Activity> Stack = new List<Activity>();
		internal static readonly List<Dialog> Dialogs = new List<Dialog>();
		internal static readonly List<(string line, DateTime until)> Events = new List<(string, DateTime)>();
		internal static readonly SortedDictionary<int, string> Notifications = new SortedDictionary<int, string>();
		internal static PermissionPrompt Prompt;
		internal static bool InBackground;
		static readonly Dictionary<Type, ServiceRecord> services = new Dictionary<Type, ServiceRecord>();
		static readonly List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();

		/// <summary>Starts the phone on its data folder (made if missing) with the app's assembly.</summary>
		public static void Boot(string dataDir, Assembly app)
		{
			DataDir = Path.GetFullPath(dataDir);
			// The app's internal folder is Environment.SpecialFolder.Personal, which .NET on Linux takes as $HOME/Documents.
			Directory.CreateDirectory(Path.Combine(DataDir, "Documents"));
			System.Environment.SetEnvironmentVariable("HOME", DataDir);
			var fr = CultureInfo.GetCultureInfo("fr-FR");
			CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = fr;
			CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = fr;
			Settings = new Store(Path.Combine(DataDir, "device.json"));
			Preferences = new Store(Path.Combine(DataDir, "preferences.json"));
			SecureStorage = new Store(Path.Combine(DataDir, "securestorage.json"));
			Res = new AppResources(app);
			Main = new MainThread();
			Application = new Application();
		}

		internal static string FilesDir(string name) => Directory.CreateDirectory(Path.Combine(DataDir, name)).FullName;

		internal static bool IsOn(string setting) => Settings.Get(setting) != "off";

		internal static void Switch(string setting, bool on) => Settings.Set(setting, on ? "on" : "off");

		/// <summary>Runs now when on the main thread, else posts to it.</summary>
		internal static void Ui(Action action)
		{
			if (Main.IsCurrent) action();
			else Main.Post(action);
		}

		internal static Activity Top => Stack.Count > 0 ? Stack[Stack.Count - 1] : null;

		internal static void Exit()
		{
			Ended = true;
			Main.Stop();
		}

		// Activities

		internal static void StartActivity(Intent intent, Context from, int requestCode) =>
			Main.Post(() => DoStart(intent, from as Activity ?? Top, requestCode));

		internal static void Launch()
		{
			InBackground = false;
			if (Top != null)
			{
				Top.PerformStart();
				Top.PerformResume();
				return;
			}
			var main = Res.App.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			DoStart(new Intent(Application, main), null, -1);
		}

		static void DoStart(Intent intent, Activity from, int requestCode)
		{
			if (Ended) return;
			var type = intent.Component ?? SystemApps.For(intent);
			if (type == null) return;
			var attr = type.GetCustomAttribute<ActivityAttribute>() ?? new ActivityAttribute();
			var top = Top;
			var existing = attr.LaunchMode == LaunchMode.SingleTask ? Stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing)
				: attr.LaunchMode == LaunchMode.SingleTop && top?.GetType() == type && !top.IsFinishing ? top : null;
			if (existing != null)
			{
				top.PerformPause();
				var above = Stack.Skip(Stack.IndexOf(existing) + 1).Reverse().ToList();
				above.ForEach(a => a.IsFinishing = true);
				existing.Intent = intent;
				existing.NewIntent(intent);
				existing.PerformStart();
				existing.PerformResume();
				foreach (var a in above) Destroy(a);
				return;
			}
			var activity = (Activity)Activator.CreateInstance(type);
			activity.Intent = intent;
			activity.Caller = from;
			activity.RequestCode = requestCode;
			activity.Attr = attr;
			top?.PerformPause();
			Stack.Add(activity);
			activity.PerformCreate();
			// An activity that finishes in OnCreate never shows; its posted finish removes it.
			if (activity.IsFinishing) return;
			activity.PerformStart();
			activity.PerformResume();
			if (top != null && Stack.Contains(top))
			{
				top.PerformStop();
				if (top.Attr.NoHistory && !top.IsFinishing)
				{
					top.IsFinishing = true;
					Destroy(top);
				}
			}
		}

		internal static void Finish(Activity activity)
		{
			activity.IsFinishing = true;
			Main.Post(() =>
			{
				if (!Stack.Contains(activity)) return;
				bool wasTop = activity == Top;
				activity.PerformPause();
				Stack.Remove(activity);
				if (activity.RequestCode >= 0 && activity.Caller != null && Stack.Contains(activity.Caller))
				{
					activity.Caller.DeliverResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
				}
				if (wasTop && Top != null && !InBackground)
				{
					Top.PerformStart();
					Top.PerformResume();
				}
				Destroy(activity);
			});
		}

		static void Destroy(Activity activity)
		{
			Stack.Remove(activity);
			activity.PerformDestroy();
			Dialogs.RemoveAll(d => d.Owner == activity);
		}

		internal static void MoveTaskToBack()
		{
			InBackground = true;
			Top?.PerformStop();
		}

		internal static void FinishAffinity()
		{
			foreach (var a in Stack.ToList()) Finish(a);
		}

		// Permissions

		internal static Permission CheckPermission(string permission) =>
			Settings.Get("permission " + permission) == "granted" ? Permission.Granted : Permission.Denied;

		internal static void RequestPermissions(Activity activity, string[] permissions, int code) => Ui(() =>
		{
			// A request made while a prompt is open is dropped with no callback; Android instead
			// answers it at once with empty results.
			if (Prompt != null) return;
			Prompt = new PermissionPrompt(activity, permissions, code);
			activity.PerformPause();
		});

		internal static void AnswerPrompt(bool allow)
		{
			var prompt = Prompt;
			Prompt = null;
			if (allow)
			{
				// Allow grants every requested permission at once, background location included,
				// whereas Android 11 asks per permission and grants background location only from
				// the settings page.
				foreach (var p in prompt.Permissions) Settings.Set("permission " + p, "granted");
			}
			var results = prompt.Permissions.Select(p => allow ? Permission.Granted : Permission.Denied).ToArray();
			prompt.Activity.OnRequestPermissionsResult(prompt.Code, prompt.Permissions, results);
			if (prompt.Activity == Top && !prompt.Activity.IsFinishing) prompt.Activity.PerformResume();
		}

		// Dialogs, toasts, notifications

		internal static void Show(Dialog dialog) => Ui(() =>
		{
			Dialogs.Remove(dialog);
			Dialogs.Add(dialog);
		});

		internal static void Dismiss(Dialog dialog) => Ui(() => Dialogs.Remove(dialog));

		internal static void Toast(string text, bool longer) => Event("toast: " + text, longer ? 3500 : 2000);

		/// <summary>Something the screen shows for a while: a toast, a beep.</summary>
		internal static void Event(string line, int milliseconds)
		{
			lock (Events) Events.Add((line, DateTime.Now.AddMilliseconds(milliseconds)));
		}

		// Services

		sealed class ServiceRecord
		{
			public Android.App.Service Service;
			public bool Started;
			public Android.OS.IBinder Binder;
			public readonly List<IServiceConnection> Connections = new List<IServiceConnection>();
		}

		static ServiceRecord Record(Intent intent)
		{
			if (!services.TryGetValue(intent.Component, out var record))
			{
				record = new ServiceRecord { Service = (Android.App.Service)Activator.CreateInstance(intent.Component) };
				services[intent.Component] = record;
				record.Service.OnCreate();
			}
			return record;
		}

		internal static void StartService(Intent intent) => Main.Post(() =>
		{
			var record = Record(intent);
			record.Started = true;
			// The start id is always 1, whereas Android gives each start a new, increasing id.
			record.Service.OnStartCommand(intent, 0, 1);
		});

		internal static void BindService(Intent intent, IServiceConnection connection) => Main.Post(() =>
		{
			var record = Record(intent);
			if (record.Connections.Contains(connection)) return;
			record.Connections.Add(connection);
			record.Binder ??= record.Service.OnBind(intent);
			connection.OnServiceConnected(new ComponentName(Application, intent.Component), record.Binder);
		});

		internal static void UnbindService(IServiceConnection connection)
		{
			var record = services.Values.FirstOrDefault(r => r.Connections.Contains(connection))
				?? throw new ArgumentException("Service not registered");
			record.Connections.Remove(connection);
			if (record.Connections.Count == 0)
			{
				// OnUnbind gets null here; Android passes the intent the service was bound with.
				record.Service.OnUnbind(null);
				StopIfUnused(record);
			}
		}

		internal static void StopSelf(Android.App.Service service) => Ui(() =>
		{
			var record = services.Values.FirstOrDefault(r => r.Service == service);
			if (record == null) return;
			record.Started = false;
			StopIfUnused(record);
		});

		static void StopIfUnused(ServiceRecord record)
		{
			if (record.Started || record.Connections.Count > 0) return;
			services.Remove(record.Service.GetType());
			record.Service.StopForeground(true);
			record.Service.OnDestroy();
		}

		// Broadcasts

		internal static void RegisterReceiver(Context context, BroadcastReceiver receiver, IntentFilter filter)
		{
			lock (receivers) receivers.Add((receiver, filter, context));
		}

		internal static void UnregisterReceiver(BroadcastReceiver receiver)
		{
			lock (receivers) receivers.RemoveAll(r => r.receiver == receiver);
		}

		internal static void SendBroadcast(Intent intent)
		{
			List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> matching;
			// Receivers match on action alone; Android also checks the filter's categories, its
			// data and every action it lists.
			lock (receivers) matching = receivers.Where(r => r.filter.Action == intent.Action).ToList();
			foreach (var r in matching) Main.Post(() => r.receiver.OnReceive(r.context, intent));
		}
	}

	internal sealed class PermissionPrompt
	{
		public readonly Activity Activity;
		public readonly string[] Permissions;
		public readonly int Code;

		public PermissionPrompt(Activity activity, string[] permissions, int code)
		{
			Activity = activity;
			Permissions = permissions;
			Code = code;
		}
	}
}
