/*
 * Base for repeating jobs run as a Unity coroutine. After an initial delay the coroutine calls the
 * subclass's TaskToRun, then waits interval seconds, and repeats until stopped. Intervals arrive
 * in milliseconds and are kept as whole seconds. StartTask and StopTask control the coroutine, and
 * ResetInterval restarts a running task at once with the new interval. DisableTask and
 * ReenableTask pause a running task while remembering when it would next have fired.
 */
using Economy;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

namespace Economy {
	internal abstract class PeriodicTask : MonoBehaviour {
		protected string LOG_TAG;                

        protected IEnumerator task;
        private DateTime lastFireTime = DateTime.MinValue;
        private DateTime nextFireTime;

        protected bool isRunning = false;
        private bool isDisabled = false;
        private readonly object taskLock = new object();
        
        public long interval { get; protected set; }

        
        internal PeriodicTask(long interval) {
			LOG_TAG = GetType ().ToString ();
			// Integer division drops the remainder, so 90500 ms becomes 90 seconds.
			this.interval = interval / 1000;            
		}

		/**
         * Stop and start the task - so the next executions happens "interval" from now
         */
		internal void StartTask(long delayBeforeFirst = -1) {
            // Any earlier coroutine is stopped first so two never run together. A delay below 0
            // means waiting one full interval before the first run, and 0 means firing at once.
            StopTask();
            if (interval <= 0) {
                EconomyLog.w(LOG_TAG, "Interval less than 0, not starting");
				return;
			}
			if (delayBeforeFirst < 0) {
				delayBeforeFirst = interval;
			}
			task = Task(delayBeforeFirst);
			StartCoroutine (task);
            isRunning = true;
            EconomyLog.i (LOG_TAG, "Task initialized with interval of " + interval + " seconds");
		}

		internal void StopTask() {
            if (task != null)
            {
                StopCoroutine(task);
                this.task = null;
                EconomyLog.i(LOG_TAG, "Task stopped");
            }
            this.isRunning = false;
        }

        internal void DisableTask()
        {
            lock (this.taskLock)
            {
                // A stopped task stays stopped; only a running one is disabled and re-enabled.
                if (!this.isRunning)
                {
                    return;
                }
                TimeSpan timeSpan = TimeSpan.FromSeconds(interval);
                // The next fire time is one interval after the last run, or one interval from now
                // if the task has never run.
                this.nextFireTime = lastFireTime == DateTime.MinValue ? DateTime.Now.Add(timeSpan) : this.lastFireTime.Add(timeSpan);
                this.StopTask();
                this.isDisabled = true;
                EconomyLog.i(LOG_TAG, "Disabled task that would have fired at " + this.nextFireTime);
            }
        }

        internal void ReenableTask()
        {
            lock (this.taskLock)
            {
                if (this.isDisabled)
                {
                    this.isDisabled = false;
                    DateTime now = DateTime.Now;
                    // Example: with an interval of 600 s and a last run 400 s before re-enabling,
                    // the delay is 200 s. A fire time already passed gives 0, so the task runs
                    // immediately; fractional seconds are truncated.
                    long delay = this.nextFireTime <= now ? 0 : (long)this.nextFireTime.Subtract(now).TotalSeconds;
                    this.StartTask(delay);
                    EconomyLog.i(LOG_TAG, "Reenabled task to fire in " + delay + " seconds");
                }
            }
        }

        internal virtual void ResetInterval(long interval)
        {
            this.interval = interval / 1000;
            if (this.isRunning)
            {
                StopCoroutine(this.task);
                this.StartTask(0);
            }
        }

        private IEnumerator Task(long delay) {
			yield return new WaitForSeconds (delay);
			while (true) {
                lastFireTime = DateTime.Now;
                // A failed run is logged and the timer goes on to the next one.
                try {
                    TaskToRun();
                } catch (Exception e) {
                    EconomyLog.e(LOG_TAG, "Task failed: " + e);
                }
				yield return new WaitForSeconds (interval);
			}
		}

        protected abstract void TaskToRun();      
    }
}
