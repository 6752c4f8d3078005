// Stand-in for the maker's brirelio.Next library: only the members that src/ calls.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace brirelio.Next.Threading.Tasks
{
    /// <summary>
    /// Each work item gets a thread of its own, since the receivers' loops block while they run.
    /// </summary>
    public static class TaskHelper
    {
        public static Task Run(Action action)
            => Task.Factory.StartNew(action, CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);

        public static Task Run(Func<Task> function)
            => Task.Factory.StartNew(function, CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
    }
}
