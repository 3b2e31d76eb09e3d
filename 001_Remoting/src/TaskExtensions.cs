/*
 * Reads Task<T>.Result from a Task whose T is unknown at compile time, caching one reflection
 * getter per concrete task type.
 */
using System;
using System.Threading.Tasks;

namespace Remoting
{
    public static class TaskExtensions
    {
        static System.Collections.Generic.Dictionary<Type, GetResultFromTaskDelegate> GetTaskDelegates = new System.Collections.Generic.Dictionary<Type, GetResultFromTaskDelegate>();

        public static object GetResult(this Task task)
        {
            GetResultFromTaskDelegate method;
            if (GetTaskDelegates.TryGetValue(task.GetType(), out method))
                return method(task);

            // Reading Result waits for the task to finish.
            method = new GetResultFromTaskDelegate(task.GetType().GetProperty("Result").GetValue);
            GetTaskDelegates[task.GetType()] = method;
            return method(task);
        }

        delegate object GetResultFromTaskDelegate(Task task);
    }
}
