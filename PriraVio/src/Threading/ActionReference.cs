/*
 * Wraps an action so that it runs at most once across threads. A monitor held on the instance
 * marks a run in progress, and a null action marks it finished.
 */
using System;
using System.Threading;

namespace PriraVio.Threading
{
	public class ActionReference
	{
		Action action;
		public bool In_progress
		{
			get
			{
				if (!Monitor.TryEnter(this))
					return true;
				Monitor.Exit(this);
				return false;
			}
		}
		public bool Finished { get => action == null; }

		public ActionReference(Action action)
		{
			this.action = action;
		}

		public void Invoke()
		{
			if (Monitor.TryEnter(this))
			{
				try
				{
					action?.Invoke();
				}
				finally
				{
					action = null;
					Monitor.Exit(this);
				}
			}
		}
		public void Complete(Action wait_action)
		{
			Invoke();
			// If another thread is running the action, this waits in 10 ms lock attempts, calling
			// wait_action between them, until that run ends.
			while (!Monitor.TryEnter(this, 10))
			{
				if (wait_action != null)
					wait_action();
			}
			Monitor.Exit(this);
		}
		public void WaitForComplete()
		{
			while (!Finished)
				Thread.Sleep(0);
		}
		public void WaitForComplete(Action wait_action)
		{
			while (!Finished)
				wait_action();
		}
	}
}
