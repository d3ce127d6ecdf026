/*
 * Runs queued jobs one at a time on a single background thread, which the first added job starts.
 * Adding a key that is already waiting moves its job to the front instead of queuing it again. A
 * job's exception is traced, and the thread moves on to the next job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Dazzle.DB;

namespace Dazzle.Model {
	/// <summary>
	/// Jobs run in turn on one background thread.
	/// </summary>
	public class BackgroundJobList {
		public static readonly BackgroundJobList Instance = new BackgroundJobList();

		private readonly LinkedList<KeyValuePair<string, Action>> queue = new LinkedList<KeyValuePair<string, Action>>();
		private Thread thread;

		/// <summary>
		/// Moves the job of an already queued key to the front, else queues the job.
		/// </summary>
		public void AddToLowPriorityQueueOrReorder(string key, Action job) {
			lock (queue) {
				LinkedListNode<KeyValuePair<string, Action>> node = queue.First;
				while (node != null && node.Value.Key != key) {
					node = node.Next;
				}
				if (node != null) {
					queue.Remove(node);
					// The waiting entry keeps its original action and the new one is dropped.
					// Adding ("icon1", B) while ("icon1", A) waits makes A run next.
					queue.AddFirst(node);
				} else {
					queue.AddLast(new KeyValuePair<string, Action>(key, job));
				}
				if (thread == null) {
					thread = new Thread(Run) { IsBackground = true, Name = "BackgroundJobList" };
					thread.Start();
				}
				Monitor.Pulse(queue);
			}
		}

		private void Run() {
			while (true) {
				KeyValuePair<string, Action> job;
				lock (queue) {
					while (queue.Count == 0) {
						Monitor.Wait(queue);
					}
					job = queue.First.Value;
					queue.RemoveFirst();
				}
				try {
					job.Value();
				} catch (Exception e) {
					Tracer.Misc.Error(e, "Background job {0} failed", job.Key);
				}
			}
		}
	}
}
