// Stand-in for the maker's core task helpers: the Callback extension, which runs for every completion state
// (faulted and canceled included), at once when the task has already completed.
using System;
using System.Threading.Tasks;

namespace Wellezo.Core.Tasks
{
	public static class TaskExtensions
	{
		public static void Callback<T>(this Task<T> task, Action<Task<T>> callback)
		{
			task.ContinueWith(callback, TaskContinuationOptions.ExecuteSynchronously);
		}
	}
}
