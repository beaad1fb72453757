/*
 * Task scheduler that runs queued tasks in arrival order on thread-pool workers, never more
 * workers at once than the given limit. QueueTask starts a worker only while fewer are running,
 * and each worker takes tasks from the shared list until it finds the list empty, then retires.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core
{
	public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
	{
		readonly LinkedList<Task> tasks = new LinkedList<Task> ();
		readonly int maxDegreeOfParallelism;
		int runners = 0;

		public LimitedConcurrencyLevelTaskScheduler (int maxDegreeOfParallelism)
		{
			// A zero or negative limit becomes 1, so one worker can always run.
			this.maxDegreeOfParallelism = Math.Max (1, maxDegreeOfParallelism);
		}

		public override int MaximumConcurrencyLevel {
			get { return maxDegreeOfParallelism; }
		}

		protected override void QueueTask (Task task)
		{
			lock (tasks) {
				tasks.AddLast (task);
				if (runners < maxDegreeOfParallelism) {
					runners++;
					ThreadPool.QueueUserWorkItem (_ => RunQueuedTasks ());
				}
			}
		}

		void RunQueuedTasks ()
		{
			while (true) {
				Task task;
				lock (tasks) {
					// The empty check and the drop in runners happen under the same lock as
					// QueueTask, so a task added at that moment is either taken here or starts a
					// new worker.
					if (tasks.Count == 0) {
						runners--;
						return;
					}
					task = tasks.First.Value;
					tasks.RemoveFirst ();
				}
				TryExecuteTask (task);
			}
		}

		protected override bool TryExecuteTaskInline (Task task, bool taskWasPreviouslyQueued)
		{
			return false;
		}

		protected override bool TryDequeue (Task task)
		{
			lock (tasks) {
				return tasks.Remove (task);
			}
		}

		protected override IEnumerable<Task> GetScheduledTasks ()
		{
			lock (tasks) {
				return new List<Task> (tasks);
			}
		}
	}
}
