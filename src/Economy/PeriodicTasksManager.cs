/*
 * Deactivating and Reactivating Tasks are a bit weird.
 * 
 * For Deactivating: TaskA has a grace period of xx minutes. 
 *  If TaskA has 5 minutes left and TaskB causes TaskA to be deactivated, then TaskA still has 5 minutes "left" when TaskB is reactivating.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Economy {
	/// <summary>
	/// A process-wide registry that holds at most one task of each concrete type, and passes start,
	/// stop, disable and re-enable calls to each task in the order they were added.
	/// </summary>
	internal class PeriodicTasksManager {
		private static PeriodicTasksManager instance;
		private List<PeriodicTask> periodicTasksCollection;

		private static readonly object singletonLock = new object();
		private PeriodicTasksManager() {
			periodicTasksCollection = new List<PeriodicTask>();		
		}
		internal static PeriodicTasksManager GetInstance() {
			lock (singletonLock) {
				if (instance == null) {
					instance = new PeriodicTasksManager ();
				}
				
				return instance;
			}
		}

		internal void OnDestroy()
		{
			// This only forgets the tasks and does not stop their coroutines. Call StopTasks first
			// if they should stop running.
			periodicTasksCollection.Clear ();
		}

		internal void AddTask(PeriodicTask task) {
            //Ensure that the same task is not added twice
            foreach (PeriodicTask currentTask in periodicTasksCollection) 
            {
                // The check tests whether the new task is an instance of an existing task's type.
                // Because every task class shown is sealed, this means one task per type, and a
                // later task of the same type is silently ignored.
                if (currentTask.GetType().IsInstanceOfType(task))
                {
                    return;
                } 
            }                
			periodicTasksCollection.Add (task);
		}

		internal void StartTasks() {
			foreach (PeriodicTask currentTask in periodicTasksCollection)
			{
				// With -1, every task waits one full interval before its first run.
				currentTask.StartTask(-1);
			}     
		}

		internal void StopTasks() {
			foreach (PeriodicTask currentTask in periodicTasksCollection)
			{
                currentTask.StopTask();
            }
		}

        internal void DisableTasks()
        {
            foreach (PeriodicTask currentTask in periodicTasksCollection)
            {
                currentTask.DisableTask();
            }
        }

        internal void ReenableTasks()
        {
            foreach (PeriodicTask currentTask in periodicTasksCollection)
            {
                currentTask.ReenableTask();
            }
        }
    }
}
