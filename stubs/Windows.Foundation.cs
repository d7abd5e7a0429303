// Stand-in for the Windows Runtime's Windows.Foundation: only the members that FenviRix calls.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Completed = 1,
        Error = 3
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void AsyncOperationCompletedHandler<TResult>(AsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    /// <summary>
    /// An operation that runs on the thread pool; it can be awaited or given a Completed handler.
    /// </summary>
    public sealed class AsyncOperation<TResult>
    {
        private readonly Task<TResult> task;

        internal AsyncOperation(Func<TResult> work)
        {
            task = Task.Run(work);
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            set { task.ContinueWith(t => value(this, t.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed)); }
        }

        public TResult GetResults()
        {
            return task.Result;
        }

        public TaskAwaiter<TResult> GetAwaiter()
        {
            return task.GetAwaiter();
        }
    }
}
