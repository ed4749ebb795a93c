// Stand-in of Android's main looper: one UI thread that runs every posted action in order, with a
// SynchronizationContext that posts to it, so an await begun on the UI thread resumes there.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace StandIn
{
	internal sealed class MainThread : SynchronizationContext
	{
		readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		readonly Thread thread;

		public MainThread()
		{
			thread = new Thread(Loop) { IsBackground = true, Name = "main" };
			thread.Start();
		}

		void Loop()
		{
			SetSynchronizationContext(this);
			// An exception that escapes app code here ends the process, as on Android.
			foreach (var action in queue.GetConsumingEnumerable()) action();
		}

		public bool IsCurrent => Thread.CurrentThread == thread;

		public bool Idle => queue.Count == 0;

		public void Post(Action action)
		{
			try
			{
				queue.Add(action);
			}
			catch (InvalidOperationException)
			{
				// The app has ended: nothing runs any more.
			}
		}

		/// <summary>Runs the action on the main thread and waits for it.</summary>
		public void Invoke(Action action)
		{
			if (IsCurrent)
			{
				action();
				return;
			}
			using var done = new ManualResetEventSlim();
			Post(() =>
			{
				try { action(); }
				finally { done.Set(); }
			});
			while (!done.Wait(100) && !queue.IsAddingCompleted) { }
		}

		public void Stop() => queue.CompleteAdding();

		public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

		public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

		public override SynchronizationContext CreateCopy() => this;
	}
}
