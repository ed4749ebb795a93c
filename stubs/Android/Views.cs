// Stand-in of Android.Views: views and view groups as the layout XML builds them, the layout and menu
// inflaters, options menus and the window. Views describe themselves for the device's screen.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.Views
{
	/// <summary>
	/// Views and view groups form a tree through Parent and Children, and lookups, focus and
	/// drawing all walk that tree. Each view becomes text for the device's screen through Describe,
	/// Draw and Row. The inflaters build views and menus from the device's resources.
	/// </summary>
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

	public enum WindowFeatures { NoTitle = 1 }

	[Flags]
	public enum WindowManagerFlags { KeepScreenOn = 128, Fullscreen = 1024 }

	public class View : Java.Lang.Object
	{
		internal string Background;
		internal ViewGroup Parent;
		View focus;

		public View(Context context) { Context = context; }

		public Context Context { get; }
		public int Id { get; set; }
		public object Tag { get; set; }
		public ViewStates Visibility { get; set; }
		public bool Clickable { get; set; } = true;

		public event EventHandler Click;
		public event EventHandler<LongClickEventArgs> LongClick;
		public event EventHandler<FocusChangeEventArgs> FocusChange;

		public void SetBackgroundResource(int resid) => Background = StandIn.Device.Res.Name(resid);

		public T FindViewById<T>(int id) where T : View => (T)Find(v => v.Id == id);

		public View FindViewWithTag(object tag) => Find(v => Equals(v.Tag, tag));

		internal virtual View Find(Predicate<View> match) => match(this) ? this : null;

		View Root => Parent == null ? this : Parent.Root;

		public bool IsFocused => Root.focus == this;

		public bool RequestFocus()
		{
			var root = Root;
			var old = root.focus;
			if (old == this) return true;
			root.focus = this;
			old?.FocusChange?.Invoke(old, new FocusChangeEventArgs(false));
			FocusChange?.Invoke(this, new FocusChangeEventArgs(true));
			return true;
		}

		internal virtual bool PerformClick()
		{
			if (!Clickable || Click == null) return false;
			Click(this, EventArgs.Empty);
			return true;
		}

		internal bool PerformLongClick()
		{
			if (LongClick == null) return false;
			LongClick(this, new LongClickEventArgs(true));
			return true;
		}

		/// <summary>What the screen shows of this view, or null for nothing.</summary>
		internal virtual string Describe() => null;

		internal virtual IEnumerable<View> Shown => Enumerable.Empty<View>();

		/// <summary>Adds this view's lines to the screen: visible views with their id, then their shown children.</summary>
		internal void Draw(List<string> lines, string indent)
		{
			if (Visibility != ViewStates.Visible) return;
			var text = Describe();
			var name = Id != 0 ? StandIn.Device.Res.Name(Id) : null;
			if (text != null || (name != null && Background != null))
			{
				lines.Add(indent + (name != null ? name + ": " : "") + text + (Background != null ? " {" + Background + "}" : ""));
			}
			foreach (var child in Shown.ToList()) child.Draw(lines, indent);
		}

		/// <summary>This view on one line, as a list row: the texts it shows, without ids.</summary>
		internal string Row()
		{
			var parts = new List<string>();
			Collect(this, parts);
			return string.Join(" | ", parts) + (Background != null ? " {" + Background + "}" : "");
		}

		static void Collect(View view, List<string> parts)
		{
			if (view.Visibility != ViewStates.Visible) return;
			var text = view.Describe();
			if (!string.IsNullOrEmpty(text)) parts.Add(text);
			foreach (var child in view.Shown) Collect(child, parts);
		}

		public class LongClickEventArgs : EventArgs
		{
			public LongClickEventArgs(bool handled) { Handled = handled; }
			public bool Handled { get; set; }
		}

		public class FocusChangeEventArgs : EventArgs
		{
			public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; }
			public bool HasFocus { get; }
		}
	}

	public class ViewGroup : View
	{
		internal readonly List<View> Children = new List<View>();

		public ViewGroup(Context context) : base(context) { }

		public void AddView(View child)
		{
			child.Parent = this;
			Children.Add(child);
		}

		public void RemoveView(View child)
		{
			Children.Remove(child);
			if (child != null) child.Parent = null;
		}

		internal void RemoveAllViews() => Children.ToList().ForEach(RemoveView);

		internal override View Find(Predicate<View> match) =>
			match(this) ? this : Children.Select(c => c.Find(match)).FirstOrDefault(v => v != null);

		internal override IEnumerable<View> Shown => Children;
	}

	public class LayoutInflater
	{
		readonly Context context;

		LayoutInflater(Context context) { this.context = context; }

		public static LayoutInflater From(Context context) => new LayoutInflater(context);

		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var view = StandIn.Device.Res.Inflate(resource, context);
			if (root != null && attachToRoot) root.AddView(view);
			// When the view is attached, this stub still returns the inflated view; Android's
			// LayoutInflater returns the root instead.
			return view;
		}
	}

	public interface IMenuItem
	{
		int ItemId { get; }
	}

	public interface IMenu { }

	internal sealed class Menu : IMenu
	{
		internal readonly List<MenuItem> Items = new List<MenuItem>();
	}

	internal sealed class MenuItem : IMenuItem
	{
		public MenuItem(int id, string title)
		{
			ItemId = id;
			Title = title;
		}

		public int ItemId { get; }
		public string Title { get; }
	}

	public class MenuInflater
	{
		public void Inflate(int menuRes, IMenu menu) =>
			((Menu)menu).Items.AddRange(StandIn.Device.Res.Menu(menuRes).Select(i => new MenuItem(i.id, i.title)));
	}

	public class Window
	{
		/// <summary>
		/// This stub ignores the flags, unlike Android, where they change how the window behaves.
		/// </summary>
		public void AddFlags(WindowManagerFlags flags) { }
	}
}
