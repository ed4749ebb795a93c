// Stand-in of Android.Widget: the widgets the app's layouts hold, adapters and their views, toasts.
// Taps, typing and checks come from the device's commands; each widget says what the screen shows.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Java.Lang;

namespace Android.Widget
{
	/// <summary>
	/// Widgets keep their state in plain fields and show it through Describe, which Draw and Row
	/// read. Device commands reach the widgets through PerformClick, PerformItemClick and the Text
	/// setter. Adapter views ask their adapter for every row each time they are described, so the
	/// rows follow the data without a refresh.
	/// </summary>
	public enum ToastLength { Short = 0, Long = 1 }

	public class Toast : Java.Lang.Object
	{
		readonly string text;
		readonly ToastLength duration;

		Toast(string text, ToastLength duration)
		{
			this.text = text;
			this.duration = duration;
		}

		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);

		public void Show() => StandIn.Device.Toast(text, duration == ToastLength.Long);
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
	}

	public class TextView : View
	{
		string text = string.Empty;
		ICharSequence formatted;

		public TextView(Context context) : base(context) { }

		public string Text
		{
			get => text;
			set
			{
				text = value ?? string.Empty;
				formatted = null;
				AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(null));
			}
		}

		public ICharSequence TextFormatted
		{
			get => formatted ?? new Java.Lang.String(text);
			// Only the Text setter raises AfterTextChanged in this stub; Android's TextView tells
			// its text watchers about every text change, formatted text included.
			set
			{
				formatted = value;
				text = value?.ToString() ?? string.Empty;
			}
		}

		public string Hint { get; set; }
		public IMovementMethod MovementMethod { get; set; }
		public InputTypes InputType { get; set; }
		internal Color TextColor;

		public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

		public void SetTextColor(Color color) => TextColor = color;

		/// <summary>The link of that text, when the view shows links that can be followed.</summary>
		internal string LinkFor(string linkText) =>
			MovementMethod is LinkMovementMethod && formatted is Spanned spanned && spanned.Links.TryGetValue(linkText, out var url) ? url : null;

		internal override string Describe() =>
			"\"" + text + "\"" + (formatted is Spanned s && s.Links.Count > 0 ? " links: " + string.Join(", ", s.Links.Keys.Select(k => "[" + k + "]")) : "");
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { }

		internal override string Describe() => base.Describe() + (Text.Length == 0 && Hint != null ? " (" + Hint + ")" : "");
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { }

		internal override string Describe() => "[" + Text + "]" + (Clickable ? "" : " (disabled)");
	}

	public class CompoundButton : Button
	{
		bool isChecked;

		public CompoundButton(Context context) : base(context) { }

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public bool Checked
		{
			get => isChecked;
			set
			{
				if (isChecked == value) return;
				isChecked = value;
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}

		internal override bool PerformClick()
		{
			if (!Clickable) return false;
			Checked = !Checked;
			base.PerformClick();
			return true;
		}

		internal override string Describe() => (Checked ? "[x] " : "[ ] ") + Text;

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
			public bool IsChecked { get; }
		}
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context) : base(context) { }
	}

	public class ImageView : View
	{
		string image;
		Color? filter;

		public ImageView(Context context) : base(context) { }

		public enum ScaleType { CenterCrop }

		public void SetImageResource(int resId) => image = StandIn.Device.Res.Name(resId);

		public void SetImageBitmap(Bitmap bm) => image = bm == null ? null : "image " + bm.Width + "x" + bm.Height;

		public void SetColorFilter(Color color, PorterDuff.Mode mode) => filter = color;

		public void ClearColorFilter() => filter = null;

		/// <summary>
		/// Scale type and view bounds are ignored in this stub, while Android uses them to lay out
		/// and scale the image.
		/// </summary>
		public void SetScaleType(ScaleType scaleType) { }

		public void SetAdjustViewBounds(bool adjustViewBounds) { }

		internal override string Describe() =>
			(image ?? "no image") + (filter is Color c ? " tinted " + c : "");
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context) { }

		internal override string Describe() => "[" + base.Describe() + "]" + (Clickable ? "" : " (disabled)");
	}

	public class AdapterView : ViewGroup
	{
		public AdapterView(Context context) : base(context) { }

		public BaseAdapter Adapter { get; set; }

		public event EventHandler<ItemClickEventArgs> ItemClick;
		public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

		internal bool PerformItemClick(int position, bool longClick)
		{
			if (Adapter == null || position < 0 || position >= Adapter.Count) return false;
			// The row view is passed as null here; Android hands the listeners the view of the
			// clicked row.
			if (longClick) ItemLongClick?.Invoke(this, new ItemLongClickEventArgs(true, this, null, position, position));
			else ItemClick?.Invoke(this, new ItemClickEventArgs(this, null, position, position));
			return true;
		}

		/// <summary>Each row as its adapter gives it.</summary>
		internal IEnumerable<string> Rows()
		{
			for (int i = 0; Adapter != null && i < Adapter.Count; i++)
			{
				yield return i + ": " + (Adapter.GetView(i, null, this)?.Row() ?? "");
			}
		}

		internal override string Describe() => (Adapter?.Count ?? 0) + " rows" + string.Concat(Rows().Select(r => "\n    " + r));

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
			{
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class ItemLongClickEventArgs : EventArgs
		{
			public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id)
			{
				Handled = handled;
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public bool Handled { get; set; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}
	}

	public class ListView : AdapterView
	{
		public ListView(Context context) : base(context) { }
	}

	public class GridView : AdapterView
	{
		public GridView(Context context) : base(context) { }
	}

	public class Spinner : AdapterView
	{
		public Spinner(Context context) : base(context) { }

		public int SelectedItemPosition { get; private set; }

		public void SetSelection(int position) => SelectedItemPosition = position;

		internal override string Describe() =>
			Adapter == null || SelectedItemPosition >= Adapter.Count ? "no choice"
				: Adapter.GetView(SelectedItemPosition, null, this).Row() + " (choice " + SelectedItemPosition + " of " + Adapter.Count + ")";
	}

	public abstract class BaseAdapter : Java.Lang.Object
	{
		public abstract int Count { get; }
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);

		/// <summary>The views read their adapter each time the screen is drawn, so there is nothing to refresh.</summary>
		public void NotifyDataSetChanged() { }
	}

	public abstract class BaseAdapter<T> : BaseAdapter
	{
		public abstract T this[int position] { get; }
	}

	public class ArrayAdapter : BaseAdapter
	{
		readonly Context context;
		readonly int resource;
		readonly List<object> items = new List<object>();

		public ArrayAdapter(Context context, int resource, IEnumerable<object> objects)
		{
			this.context = context;
			this.resource = resource;
			items.AddRange(objects);
		}

		public override int Count => items.Count;

		public void Add(object item) => items.Add(item);

		public void Clear() => items.Clear();

		/// <summary>
		/// The drop-down resource is ignored in this stub; Android uses it for the rows of the open
		/// list.
		/// </summary>
		public void SetDropDownViewResource(int resource) { }

		public override long GetItemId(int position) => position;

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var view = (TextView)(convertView ?? StandIn.Device.Res.Inflate(resource, context));
			view.Text = items[position].ToString();
			return view;
		}
	}

	public class ArrayAdapter<T> : ArrayAdapter
	{
		public ArrayAdapter(Context context, int textViewResourceId) : base(context, textViewResourceId, new object[0]) { }

		public ArrayAdapter(Context context, int textViewResourceId, T[] objects) : base(context, textViewResourceId, objects.Cast<object>()) { }
	}
}
