// Stand-in of the user in front of the phone: starts the device and turns each command line (a tap,
// typing, a scanner code, a GPS fix, ...) into what the phone would do, then prints the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace StandIn
{
	public sealed class Session
	{
		Session() { }

		/// <summary>Boots the device on its data folder and launches the app's main activity.</summary>
		public static Session Start(string dataDir, Assembly app)
		{
			AppDomain.CurrentDomain.UnhandledException += (s, e) => Console.WriteLine("!! the app has crashed: " + e.ExceptionObject);
			Device.Boot(dataDir, app);
			Device.Main.Invoke(Device.Launch);
			Settle();
			return new Session();
		}

		public bool Ended => Device.Ended;

		public string Execute(string line)
		{
			line = line.TrimStart().TrimEnd('\r', '\n');
			int space = line.IndexOf(' ');
			string command = space < 0 ? line.Trim() : line.Substring(0, space), arg = space < 0 ? "" : line.Substring(space + 1);
			// What the user types keeps its spaces (a space may end a barcode); the rest is trimmed.
			if (command != "type") arg = arg.Trim();
			string error = null;
			if (Device.Ended) return "(the app has ended)";
			switch (command)
			{
				case "sleep":
					Thread.Sleep(int.Parse(arg));
					break;
				case "wait":
					return Wait(arg);
				case "quit":
					Device.Exit();
					return "(the app has ended)";
				default:
					Device.Main.Invoke(() => error = Run(command, arg));
					break;
			}
			Settle();
			return (error != null ? "!! " + error + "\n" : "") + Render();
		}

		static string Render()
		{
			string screen = "(the app has ended)";
			Device.Main.Invoke(() => screen = Screen.Render());
			return screen;
		}

		/// <summary>Lets the app finish what the command set going (work posted to the main thread or queued on the pool), as a user takes a moment between two actions.</summary>
		static void Settle()
		{
			var end = DateTime.Now.AddSeconds(2);
			for (int calm = 0; calm < 3 && DateTime.Now < end && !Device.Ended;)
			{
				Device.Main.Invoke(() => { });
				Thread.Sleep(15);
				calm = Device.Main.Idle && ThreadPool.PendingWorkItemCount == 0 ? calm + 1 : 0;
			}
		}

		static string Wait(string text)
		{
			var end = DateTime.Now.AddSeconds(10);
			while (DateTime.Now < end && !Device.Ended)
			{
				Settle();
				var screen = Render();
				if (screen.Contains(text)) return screen;
				Thread.Sleep(50);
			}
			return "!! \"" + text + "\" not shown after 10 s\n" + Render();
		}

		static Android.App.Dialog TopDialog => Device.Dialogs.LastOrDefault(d => d.Owner == Device.Top);

		/// <summary>The views the user can reach: the open dialog's, else the top activity's shown views.</summary>
		static IEnumerable<View> Reachable()
		{
			var root = TopDialog != null ? TopDialog.View : Device.Top?.Content;
			return root == null ? Enumerable.Empty<View>() : ShownViews(root);
		}

		static IEnumerable<View> ShownViews(View view)
		{
			if (view.Visibility != ViewStates.Visible) yield break;
			yield return view;
			foreach (var child in view.Shown.ToList())
			{
				foreach (var v in ShownViews(child)) yield return v;
			}
		}

		/// <summary>A view by its id, else a text view showing exactly that text.</summary>
		static View Find(string name)
		{
			int id = Device.Res.Id(name);
			return Reachable().FirstOrDefault(v => id != 0 && v.Id == id) ?? Reachable().FirstOrDefault(v => v is TextView t && t.Text == name);
		}

		static T Find<T>(string name) where T : View => Find(name) as T ?? throw new ArgumentException("no " + typeof(T).Name + " " + name);

		static (string name, int number) NameAndNumber(string arg)
		{
			int space = arg.LastIndexOf(' ');
			return (arg.Substring(0, space), int.Parse(arg.Substring(space + 1)));
		}

		static string Run(string command, string arg)
		{
			try
			{
				return Do(command, arg);
			}
			catch (ArgumentException e)
			{
				return e.Message;
			}
		}

		/// <summary>Runs on the main thread, as the phone delivers input there; returns what went wrong, if anything.</summary>
		static string Do(string command, string arg)
		{
			var dialog = TopDialog;
			switch (command)
			{
				case "screen":
				case "menu" when arg.Length == 0:
					return null;
				case "launch":
					Device.Launch();
					return null;
				case "allow":
				case "deny":
					if (Device.Prompt == null) return "no permission prompt";
					Device.AnswerPrompt(command == "allow");
					return null;
				case "back":
					if (Device.Prompt != null) Device.AnswerPrompt(false);
					else if (dialog != null)
					{
						if (dialog.Alert?.Cancelable == false) return "this dialog can't be cancelled";
						dialog.Dismiss();
					}
					else Device.Top?.OnBackPressed();
					return null;
				case "tap":
					var button = dialog?.Alert?.Buttons.FirstOrDefault(b => b.text == arg);
					if (button?.text != null)
					{
						button.Value.handler?.Invoke(dialog, new DialogClickEventArgs(button.Value.which));
						dialog.Dismiss();
						return null;
					}
					var view = Find(arg);
					if (view != null) return view.PerformClick() ? null : arg + " does not respond to a tap";
					var link = Reachable().OfType<TextView>().Select(t => t.LinkFor(arg)).FirstOrDefault(l => l != null);
					if (link == null) return "nothing to tap named " + arg;
					Device.Top.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(link)));
					return null;
				case "longtap":
					return Find<View>(arg).PerformLongClick() ? null : arg + " does not respond to a long tap";
				case "type":
					int space = arg.IndexOf(' ');
					// The new text replaces the field's content in one assignment, not key by key
					// as a keyboard would type it on Android.
					Find<TextView>(space < 0 ? arg : arg.Substring(0, space)).Text = space < 0 ? "" : arg.Substring(space + 1);
					return null;
				case "check":
					Find<CompoundButton>(arg).PerformClick();
					return null;
				case "select":
					var (spinner, choice) = NameAndNumber(arg);
					Find<Spinner>(spinner).SetSelection(choice);
					return null;
				case "item":
				case "longitem":
					var (list, row) = NameAndNumber(arg);
					return Find<AdapterView>(list).PerformItemClick(row, command == "longitem") ? null : "no row " + row;
				case "tab":
					var tabs = Reachable().OfType<Google.Android.Material.Tabs.TabLayout>().FirstOrDefault();
					if (tabs == null) return "no tabs";
					tabs.Select(int.Parse(arg));
					return null;
				case "menu":
					var item = Device.Top?.Menu?.Items.FirstOrDefault(i => i.Title == arg);
					if (item == null) return "no menu item " + arg;
					Device.Top.OnOptionsItemSelected(item);
					return null;
				case "choose":
					if (dialog?.Alert?.Items == null) return "no list to choose from";
					dialog.Alert.Checked = int.Parse(arg);
					dialog.Alert.ItemClick?.Invoke(dialog, new DialogClickEventArgs(dialog.Alert.Checked));
					return null;
				case "network":
				case "location":
					Device.Switch(command, arg == "on");
					return null;
				case "gps":
					if (!Device.IsOn("location")) return "location is off";
					var fix = arg.Split(' ');
					Android.Locations.LocationManager.Instance.Fix(double.Parse(fix[0], CultureInfo.InvariantCulture), double.Parse(fix[1], CultureInfo.InvariantCulture));
					return null;
				case "camera":
					if (!System.IO.File.Exists(arg)) return "no image " + arg;
					if (Device.Top is CameraAppActivity cameraApp)
					{
						cameraApp.Take(arg);
						return null;
					}
					var scanner = (Device.Top as AndroidX.Fragment.App.FragmentActivity)?.SupportFragmentManager.Fragments.OfType<ZXing.Mobile.ZXingScannerFragment>().FirstOrDefault(f => f.Scanning);
					if (scanner == null) return "the camera is not in use";
					scanner.See(arg);
					return null;
				case "sign":
					var pad = Reachable().OfType<Xamarin.Controls.SignaturePadView>().FirstOrDefault() ?? throw new ArgumentException("no signature pad");
					pad.Strokes.Add(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries)
						.Select(p => p.Split(',')).Select(p => new SkiaSharp.SKPoint(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture))).ToList());
					return null;
				case "bluetooth":
					Android.Bluetooth.BluetoothAdapter.DefaultAdapter.Switch(arg == "on");
					return null;
				case "bt-device":
					int mac = arg.LastIndexOf(' ');
					Android.Bluetooth.BluetoothAdapter.InRange[arg.Substring(mac + 1)] = arg.Substring(0, mac);
					return null;
				case "scanner":
					return Android.Bluetooth.BluetoothAdapter.Connected?.Send(arg + "\r\n") == true ? null : "no scanner connected";
				default:
					return "unknown command " + command;
			}
		}
	}
}
