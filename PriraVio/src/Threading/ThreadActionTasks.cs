/*
 * Queues ActionReference items in an array between the indices current and last, guarded by a lock
 * on the instance. Add appends, doubling the array when full, and may wake one worker from
 * ThreadWorkers; PerformAction takes the front item and runs it on the calling thread. While an
 * item runs, alive counts it and alive_ids holds the running thread's id, which Flush uses to wait
 * for work on other threads. When the queue drains, both indices return to zero so the array is
 * reused from its start.
 */
using System;
using System.Diagnostics;
using System.Threading;
using PriraVio.Utility;

namespace PriraVio.Threading
{
	public class ThreadActionTasks
	{
		ThreadWorkers workers;
		ActionReference[] requests;
		Stopwatch watch;
		int current;
		int last;
		public LockInt alive;
		GrowArray<int> alive_ids;

		public bool Empty { get { lock (this) return Count == 0 && (current >= last || requests[current] == null); } }
		public int Count { get => last - current; }

		public ThreadActionTasks(ThreadWorkers workers = null)
		{
			this.workers = workers;

			requests = new ActionReference[64];
			current = last = 0;
			alive = new LockInt();

			watch = new Stopwatch();
			alive_ids = new GrowArray<int>(8);
		}

		public ActionReference Add(Action action, bool invoke_thread = true)
		{
			ActionReference reference;

			lock (this)
			{
				// If task needs more space, we ensure it.
				if (last >= requests.Length)
				{
					ActionReference[] temp = new ActionReference[requests.Length * 2];
					requests.CopyTo(temp, 0);
					requests = temp;
				}
				reference = new ActionReference(action);
				requests[last++] = reference;
			}
			
			// If we have workers that waits for tasks, we awake one to do this task.
			if (workers != null && invoke_thread)
			{
				// In power-saving mode, a worker is woken only while at most one thread is in
				// progress.
				if (!workers.power_saving || workers.Threads_in_progress <= 1)
					workers.Run(1);
			}
			return reference;
		}
		public void Add(ActionReference action)
		{
			lock (this)
			{
				// If task needs more space, we ensure it.
				if (last >= requests.Length)
				{
					ActionReference[] temp = new ActionReference[requests.Length * 2];
					requests.CopyTo(temp, 0);
					requests = temp;
				}
				requests[last++] = action;
			}

			// If we have workers that waits for tasks, we awake one to do this task.
			if (workers != null)
			{
				if (!workers.power_saving || workers.Threads_in_progress <= 1)
					workers.Run(1);
			}
		}
		public void PerformAction()
		{
			// We run only if we have tasks to run.
			if (Empty)
				return;

			// This is counted before the dequeue, so a waiting Flush sees this thread as busy from
			// the moment it may hold an item.
			alive.Increment(1);
			ActionReference action = null;
			lock (this)
			{
				action = requests[current];
				requests[current] = null;
				current = Math.Min(current + 1, last);

				if (current == last || requests[current] == null)
				{
					current = 0;
					last = 0;
				}
			}

			if (action != null)
			{
				lock (alive_ids)
					alive_ids.Add(Thread.CurrentThread.ManagedThreadId);
				try
				{
					action.Invoke();
				}
				finally
				{
					lock (alive_ids)
						alive_ids.Remove(t => t == Thread.CurrentThread.ManagedThreadId);
					alive.Increment(-1);
				}
				return;
			}
			alive.Increment(-1);
		}

		/// <summary>
		/// Returns 1 when the calling thread is itself inside a task from this queue. Without this,
		/// Flush called from a task would wait for its own count in alive.
		/// </summary>
		int GetOffset()
		{
			lock (alive_ids)
			{
				for (int i = 0; i < alive_ids.Count; i++)
				{
					if (alive_ids[i] == Thread.CurrentThread.ManagedThreadId)
						return 1;
				}
			}
			return 0;
		}
		public void Flush(bool wait_until_finish, int offset = 0, Action sleep_action = null)
		{
			workers?.Run(-1);
			while (!Empty)
				PerformAction();

			if (!wait_until_finish)
				return;

			offset += GetOffset();
			while (alive.Value > offset || !Empty)
			{
				if (sleep_action != null)
					sleep_action();

				Thread.Sleep(0);
			}
		}
		public void Flush(int miliseconds)
		{
			if (miliseconds <= 0)
				return;

			workers?.Run(-1);
			watch.Start();
			while (watch.ElapsedMilliseconds < miliseconds && !Empty)
				PerformAction();

			watch.Stop();
			watch.Reset();
		}
		public void Flush(int miliseconds, int min)
		{
			if (miliseconds <= 0)
				return;

			workers?.Run(-1);
			watch.Start();
			// Keeps looping for at least min milliseconds even when the queue is empty, and never
			// past miliseconds.
			while (watch.ElapsedMilliseconds < miliseconds && (watch.ElapsedMilliseconds < min || !Empty))
				PerformAction();

			watch.Stop();
			watch.Reset();
		}

		public void Transfer(ThreadActionTasks tasks)
		{
			lock (this)
			{
				while (current < last)
				{
					tasks.Add(requests[current]);
					current++;
				}
				current = last = 0;
			}
		}
		public void Clear()
		{
			// Dropped entries are never invoked, so their ActionReference stays unfinished.
			lock (this)
				current = last = 0;
		}
	}
}
