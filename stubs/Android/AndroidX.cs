// Stand-in of the AndroidX libraries (AppCompat, Fragment, ViewPager, Core) and of Google Material's
// TabLayout: only what the app calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using StandIn;

namespace AndroidX.Fragment.App
{
	public class FragmentActivity : Activity
	{
		public FragmentManager SupportFragmentManager { get; }

		public FragmentActivity() { SupportFragmentManager = new FragmentManager(this); }
	}

	public class Fragment : Java.Lang.Object
	{
		internal string Tag;

		public Bundle Arguments { get; set; }
		public FragmentActivity Activity { get; internal set; }

		public virtual void OnCreate(Bundle savedInstanceState) { }

		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
	}

	public class DialogFragment : Fragment
	{
		internal Dialog Dialog;

		public void Show(FragmentTransaction transaction, string tag)
		{
			transaction.Add(this, tag);
			transaction.Commit();
		}

		public void Dismiss()
		{
			Dialog?.Dismiss();
			Activity?.SupportFragmentManager.Fragments.Remove(this);
		}
	}

	public class FragmentManager : Java.Lang.Object
	{
		readonly FragmentActivity activity;
		internal readonly List<Fragment> Fragments = new List<Fragment>();

		internal FragmentManager(FragmentActivity activity) { this.activity = activity; }

		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

		public Fragment FindFragmentByTag(string tag) => Fragments.FirstOrDefault(f => f.Tag == tag);

		/// <summary>
		/// This does nothing and always returns true, unlike AndroidX, which runs the committed
		/// transactions at once. Here they still run only when the posted Commit action runs on the
		/// UI thread.
		/// </summary>
		public bool ExecutePendingTransactions() => true;

		/// <summary>Attaches the fragment: its view goes in the container, or a dialog fragment's in a dialog.</summary>
		internal void Attach(Fragment fragment, int containerViewId, string tag)
		{
			fragment.Activity = activity;
			fragment.Tag = tag;
			Fragments.Add(fragment);
			var container = containerViewId == 0 ? null : activity.FindViewById<ViewGroup>(containerViewId);
			container?.RemoveAllViews();
			// OnCreate is never called here; AndroidX calls it before OnCreateView.
			var view = fragment.OnCreateView(LayoutInflater.From(activity), container, null);
			if (fragment is DialogFragment dialogFragment)
			{
				dialogFragment.Dialog = new Dialog { Owner = activity, View = view };
				dialogFragment.Dialog.Show();
			}
			else if (view != null)
			{
				container.AddView(view);
			}
		}

		internal void Detach(Fragment fragment)
		{
			if (fragment is DialogFragment dialogFragment) dialogFragment.Dismiss();
			Fragments.Remove(fragment);
		}
	}

	/// <summary>Runs its operations when committed.</summary>
	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManager manager;
		readonly List<Action> operations = new List<Action>();

		internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

		FragmentTransaction Add(Action operation)
		{
			operations.Add(operation);
			return this;
		}

		internal FragmentTransaction Add(Fragment fragment, string tag) => Add(() => manager.Attach(fragment, 0, tag));

		/// <summary>
		/// The fragments that were already in the container stay in the manager's list here. Only
		/// their views are cleared. AndroidX removes those fragments.
		/// </summary>
		public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Add(() => manager.Attach(fragment, containerViewId, null));

		public FragmentTransaction Remove(Fragment fragment) => Add(() => manager.Detach(fragment));

		/// <summary>
		/// The name is ignored and nothing is recorded, so Back never reverses this transaction. In
		/// AndroidX the transaction is added to the back stack.
		/// </summary>
		public FragmentTransaction AddToBackStack(string name) => this;

		/// <summary>
		/// This always returns 0. AndroidX returns the back-stack entry id, or a negative number
		/// when AddToBackStack was not called.
		/// </summary>
		public int Commit()
		{
			Device.Ui(() => operations.ForEach(o => o()));
			return 0;
		}
	}
}

namespace AndroidX.AppCompat.App
{
	public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity { }

	public class AlertDialog : Dialog
	{
		public class Builder : AlertBuilder<Builder, AlertDialog>
		{
			public Builder(Context context) : base(context, () => new AlertDialog()) { }
		}
	}
}

namespace AndroidX.AppCompat.Widget
{
	public class AppCompatCheckBox : CheckBox
	{
		public AppCompatCheckBox(Context context) : base(context) { }
	}

	public class AppCompatEditText : EditText
	{
		public AppCompatEditText(Context context) : base(context) { }
	}

	public class AppCompatSpinner : Spinner
	{
		public AppCompatSpinner(Context context) : base(context) { }
	}
}

namespace AndroidX.Core.App
{
	public class NotificationCompat
	{
		public class Builder : Java.Lang.Object
		{
			readonly Notification notification = new Notification();

			public Builder(Context context) { }

			public Builder(Context context, string channelId) { }

			public Builder SetContentTitle(string title)
			{
				notification.Title = title;
				return this;
			}

			public Builder SetContentText(string text)
			{
				notification.Text = text;
				return this;
			}

			/// <summary>
			/// The icon, ongoing flag, priority and auto-cancel are ignored here. Only the title
			/// and text reach the notification.
			/// </summary>
			public Builder SetSmallIcon(int icon) => this;

			public Builder SetOngoing(bool ongoing) => this;

			public Builder SetPriority(int priority) => this;

			public Builder SetAutoCancel(bool autoCancel) => this;

			public Notification Build() => notification;
		}
	}
}

namespace AndroidX.ViewPager.Widget
{
	/// <summary>Shows one page at a time; every page of the adapter is made and kept.</summary>
	public class ViewPager : ViewGroup
	{
		readonly List<IOnPageChangeListener> listeners = new List<IOnPageChangeListener>();
		readonly Dictionary<int, Java.Lang.Object> pages = new Dictionary<int, Java.Lang.Object>();
		PagerAdapter adapter;
		int current;

		public ViewPager(Context context) : base(context) { }

		public int OffscreenPageLimit { get; set; }

		public PagerAdapter Adapter
		{
			get => adapter;
			set
			{
				adapter = value;
				adapter.Pager = this;
				Populate();
			}
		}

		public int CurrentItem
		{
			get => current;
			set
			{
				// An index out of range is ignored here, whereas ViewPager clamps it to the first
				// or last page.
				if (value == current || adapter == null || value < 0 || value >= adapter.Count) return;
				current = value;
				foreach (var listener in listeners.ToList()) listener.OnPageSelected(value);
			}
		}

		public void AddOnPageChangeListener(IOnPageChangeListener listener) => listeners.Add(listener);

		public void RemoveOnPageChangeListener(IOnPageChangeListener listener) => listeners.Remove(listener);

		void Populate()
		{
			for (int i = 0; i < adapter.Count; i++)
			{
				if (!pages.ContainsKey(i)) pages[i] = adapter.InstantiateItem(this, i);
			}
		}

		/// <summary>Pages whose position the adapter no longer knows are destroyed and made again.</summary>
		internal void DataSetChanged()
		{
			foreach (var page in pages.ToList())
			{
				if (adapter.GetItemPosition(page.Value) != PagerAdapter.POSITION_NONE) continue;
				adapter.DestroyItem(this, page.Key, page.Value);
				pages.Remove(page.Key);
			}
			Populate();
		}

		internal string Title(int position) => adapter.GetPageTitleFormatted(position)?.ToString();

		internal override IEnumerable<View> Shown =>
			pages.TryGetValue(current, out var page) ? Children.Where(v => adapter.IsViewFromObject(v, page)) : Enumerable.Empty<View>();

		public interface IOnPageChangeListener
		{
			void OnPageScrollStateChanged(int state);
			void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels);
			void OnPageSelected(int position);
		}
	}

	public abstract class PagerAdapter : Java.Lang.Object
	{
		public const int POSITION_NONE = -2;
		internal ViewPager Pager;

		public abstract int Count { get; }
		public abstract bool IsViewFromObject(View view, Java.Lang.Object @object);
		public virtual int GetItemPosition(Java.Lang.Object @object) => -1;
		public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => null;
		public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) { }
		public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position) => null;

		public void NotifyDataSetChanged() => Pager?.DataSetChanged();
	}
}

namespace Google.Android.Material.Tabs
{
	/// <summary>The pager's page titles as tabs; the selected one follows the pager.</summary>
	public class TabLayout : View
	{
		public const int ModeFixed = 1;
		readonly List<IOnTabSelectedListener> listeners = new List<IOnTabSelectedListener>();
		AndroidX.ViewPager.Widget.ViewPager pager;

		public TabLayout(Context context) : base(context) { }

		public int TabMode { get; set; }

		public void SetupWithViewPager(AndroidX.ViewPager.Widget.ViewPager viewPager) => pager = viewPager;

		public void AddOnTabSelectedListener(IOnTabSelectedListener listener) => listeners.Add(listener);

		/// <summary>The user taps tab N.</summary>
		internal void Select(int position)
		{
			int old = pager.CurrentItem;
			if (position == old)
			{
				foreach (var l in listeners.ToList()) l.OnTabReselected(new Tab(position));
				return;
			}
			foreach (var l in listeners.ToList()) l.OnTabUnselected(new Tab(old));
			pager.CurrentItem = position;
			foreach (var l in listeners.ToList()) l.OnTabSelected(new Tab(position));
		}

		internal override string Describe() => pager?.Adapter == null ? null :
			string.Join(" ", Enumerable.Range(0, pager.Adapter.Count).Select(i => i == pager.CurrentItem ? "[" + pager.Title(i) + "]" : pager.Title(i)));

		public class Tab : Java.Lang.Object
		{
			internal Tab(int position) { Position = position; }
			public int Position { get; }
		}

		public interface IOnTabSelectedListener
		{
			void OnTabReselected(Tab tab);
			void OnTabSelected(Tab tab);
			void OnTabUnselected(Tab tab);
		}
	}
}
