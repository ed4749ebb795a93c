// Stand-in of the phone's screen: prints what the user sees (the top activity's label and views, its
// menu and dialogs, the permission prompt, new toasts and beeps, notifications).
using System.Collections.Generic;
using System.Linq;
using Android.App;

namespace StandIn
{
	internal static class Screen
	{
		/// <summary>Runs on the main thread.</summary>
		public static string Render()
		{
			var lines = new List<string>();
			var top = Device.Top;
			if (Device.Ended) lines.Add("(the app has ended)");
			else if (top == null || Device.InBackground) lines.Add("== home screen ==");
			else
			{
				lines.Add("== " + top.Label + " ==");
				if (top.Describe() is string text) lines.Add(text);
				top.Content?.Draw(lines, "");
				if (top.Menu?.Items.Count > 0) lines.Add("menu: " + string.Join(" | ", top.Menu.Items.Select(i => i.Title)));
				foreach (var dialog in Device.Dialogs.Where(d => d.Owner == top)) Draw(dialog, lines);
				if (Device.Prompt != null)
				{
					lines.Add("-- Autoriser " + Device.Res.AppLabel + " : " + string.Join(", ", Device.Prompt.Permissions.Select(p => p.Substring(p.LastIndexOf('.') + 1))) + " ? (allow / deny) --");
				}
			}
			lock (Device.Events)
			{
				Device.Events.RemoveAll(e => e.until < System.DateTime.Now);
				lines.AddRange(Device.Events.Select(e => e.line));
			}
			lock (Device.Notifications)
			{
				if (Device.Notifications.Count > 0) lines.Add("notifications: " + string.Join(" | ", Device.Notifications.Values));
			}
			return string.Join("\n", lines);
		}

		static void Draw(Dialog dialog, List<string> lines)
		{
			var alert = dialog.Alert;
			lines.Add("-- dialog" + (string.IsNullOrEmpty(alert?.Title) ? "" : ": " + alert.Title) + " --");
			if (alert?.Message != null) lines.Add(alert.Message);
			if (alert?.Items != null) lines.Add(string.Join(" | ", alert.Items.Select((item, i) => i + (i == alert.Checked ? " (x) " : " ( ) ") + item)));
			dialog.View?.Draw(lines, "  ");
			if (alert?.Buttons.Count > 0) lines.Add(string.Join(" ", alert.Buttons.Select(b => "[" + b.text + "]")));
		}
	}
}
