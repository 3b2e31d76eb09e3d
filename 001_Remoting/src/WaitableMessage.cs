/*
 * Holds a pending reply for a message ID as a task that is completed at most once, by result,
 * error or cancellation, through untyped calls.
 */
using System;
using System.Threading.Tasks;

namespace Remoting
{
    public abstract class WaitableMessageBase
    {
        public int MessageID;

        public abstract void SetResult(object result);
        public abstract void SetException(Exception e);
        public abstract void SetCancelled();
        public abstract bool IsComplete { get; }
    }
    public class WaitableMessage<T> : WaitableMessageBase
    {
        public TaskCompletionSource<T> TaskCompletionSource;

        public override bool IsComplete => TaskCompletionSource.Task.IsCompleted;

        public WaitableMessage(int messageID)
        {
            MessageID = messageID;
            TaskCompletionSource = new TaskCompletionSource<T>();
        }

        public override void SetResult(object result)
        {
            if (TaskCompletionSource.Task.IsCompleted)
                return;
            try
            {
                // The cast to T can fail, for example a string result for an int message, or null
                // for a value type; that failure becomes the task's exception instead of escaping.
                TaskCompletionSource.TrySetResult((T)result);
            }
            catch (Exception e)
            {
                TaskCompletionSource.TrySetException(e);
            }
        }

        public override void SetException(Exception e)
        {
            if (!TaskCompletionSource.Task.IsCompleted)
                TaskCompletionSource.TrySetException(e);
        }

        public override void SetCancelled()
        {
            // Does nothing if the task has already finished.
            TaskCompletionSource.TrySetCanceled();
        }
    }
}
