namespace Calvarex.ObdeNo.DaldaTix
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// A queue of work that a connection manager's worker runs one item per pass.
	/// </summary>
	public interface IActionQueue
	{
		bool ActionQueued { get; }

		/// <summary>
		/// Whether the item about to run (or, right after PerformNextAction, the item that ran)
		/// marks the manager busy.
		/// </summary>
		bool MarkAsBusy { get; }

		void PerformNextAction();
	}

	/// <summary>
	/// A thread-safe FIFO of items handed one at a time to an action; busy decides per item
	/// whether running it marks the manager busy (every item does when none is given).
	/// </summary>
	public class ActionQueue<T> : IActionQueue
	{
		private readonly Queue<T> mQueue = new Queue<T>();
		private readonly Action<T> mAction;
		private readonly Func<T, bool> mBusy;
		private bool mPerformed;
		private T mLast;

		public ActionQueue(Action<T> action) : this(action, item => true)
		{
		}

		public ActionQueue(Action<T> action, Func<T, bool> busy)
		{
			mAction = action;
			mBusy = busy;
		}

		public void Enqueue(T item)
		{
			lock (mQueue)
			{
				mQueue.Enqueue(item);
			}
		}

		public void Clear()
		{
			lock (mQueue)
			{
				mQueue.Clear();
			}
		}

		public bool ActionQueued
		{
			get
			{
				lock (mQueue)
				{
					mPerformed = false;
					return mQueue.Count > 0;
				}
			}
		}

		public bool MarkAsBusy
		{
			get
			{
				lock (mQueue)
				{
					if (mPerformed)
					{
						return mBusy(mLast);
					}
					return mQueue.Count > 0 && mBusy(mQueue.Peek());
				}
			}
		}

		public void PerformNextAction()
		{
			T item;
			lock (mQueue)
			{
				if (mQueue.Count == 0)
				{
					return;
				}
				item = mQueue.Dequeue();
				mLast = item;
				mPerformed = true;
			}
			mAction(item);
		}
	}
}
