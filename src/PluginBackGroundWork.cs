/*
 * Runs queued background work and timed work on one dedicated thread, taking the lowest priority
 * value first. Callers get the single PluginBackGroundWork from GetInstance, then push work with
 * AddTask or AddTimer, each of which wakes the scheduler through a shared AutoResetEvent.
 * RemoveTask cancels work only lazily: it records the item in a shared set, and the scheduler
 * drops any dequeued item found there. A built-in repeating timer clears marks in that set once
 * they are older than five minutes. BackgroundWorkClose sets a volatile flag and keeps signalling
 * the event until the thread exits.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LoginQueryTicketPrinting
{
    /// <summary>
    /// PriorityQueue is a min-heap, so the task with the smaller Priority value is dequeued and
    /// runs first. DoWork receives DoWorkArgv on the scheduler thread, and whatever it returns is
    /// passed to DoWorkComplete on the same thread.
    /// </summary>
    internal abstract class BackgroundTask<T> : IComparable<BackgroundTask<T>>, IBackground where T : IComparable<T>
    {
        private T _priority;

        public abstract object DoWork(object argv);

        /// <summary>
        /// Values below default(T) throw. For int this means negatives are rejected and 0 is the
        /// highest priority. For DateTime the default is MinValue, so no due time is ever rejected.
        /// </summary>
        public T Priority { get => _priority; set {
                if (value.CompareTo(default(T)) < 0)
                {
                    throw new ArgumentException("优先级值必须为正值，且最高优先级为最小值，从最小值开始从高到低");
                }
                _priority = value;
            } }

        /// <summary>
        /// Reduces the comparison to -1, 0 or 1. `other` must not be null, because its field is
        /// read directly.
        /// </summary>
        public virtual int CompareTo(BackgroundTask<T> other)
        {
            if (this._priority.CompareTo(other._priority) < 0)
            {
                return -1;
            }else if (this._priority.CompareTo(other._priority) == 0)
            {
                return 0;
            }
            return 1;
        }

        public object DoWorkArgv { get; set; }
        public System.Windows.Window DispatcherOwner { get; set; }

        /// <summary>
        /// RemoveTask stamps this value, and AutoRemoveEmpiredItem reads it to decide when a
        /// removal mark has expired.
        /// </summary>
        public virtual DateTime InsertTime { get; set; }

        public virtual void DoWorkComplete(object argv)
        {
        }
    }

    /// <summary>
    /// Priority holds the due time here. A timer whose Repeated flag is set is put back into the
    /// queue after each run, due PeriodSpan after that run finished.
    /// </summary>
    abstract class BackgroundTimerTask : BackgroundTask<DateTime>
    {
        public bool Repeated
        {
            get;set;
        }

        public TimeSpan PeriodSpan
        {
            get;set;
        }
    }

    /// <summary>
    /// argv must be the HashSet that the scheduler uses for removal marks. It locks that same set
    /// object, as RemoveTask and DoScheduler do. For example, a mark stamped at 10:00 is removed on
    /// the first run after 10:05.
    /// </summary>
    class AutoRemoveEmpiredItem : BackgroundTimerTask
    {
        public override object DoWork(object argv)
        {
            HashSet<IBackground> set = argv as HashSet<IBackground>;
            
            lock (set)
            {
                set.RemoveWhere(ibg => ibg.InsertTime.AddMinutes(5) < DateTime.Now);
            }
            return null;
        }
    }

    class PluginBackGroundWork
    {
        PriorityQueue<BackgroundTask<int>> _background_tasks;
        PriorityQueue<BackgroundTimerTask> _background_timers;
        AutoResetEvent _auto_reset_event;
        Thread _scheduler;
        HashSet<IBackground> _delete_set;

        /// <summary>
        /// Marked volatile so the scheduler thread sees the close request without taking a lock.
        /// </summary>
        volatile bool _thread_close_flag;

        static PluginBackGroundWork _plugin_background_worker;

        PluginBackGroundWork()
        {
        }

        /// <summary>
        /// The first call builds the queues and the event, schedules the cleanup timer for five
        /// minutes later, and starts the scheduler thread. Later calls return that same instance.
        /// </summary>
        public static PluginBackGroundWork GetInstance()
        {
            if (_plugin_background_worker == null)
            {
                _plugin_background_worker = new PluginBackGroundWork()
                {
                    _background_tasks = new PriorityQueue<BackgroundTask<int>>(),
                    _background_timers = new PriorityQueue<BackgroundTimerTask>(),
                    _auto_reset_event = new AutoResetEvent(false),
                    _delete_set = new HashSet<IBackground>()
                };
                _plugin_background_worker._thread_close_flag = false;

                AutoRemoveEmpiredItem delete_task = new AutoRemoveEmpiredItem() {
                    Repeated = true,
                    PeriodSpan = TimeSpan.FromMinutes(5),
                    Priority = DateTime.Now.AddMinutes(5),DoWorkArgv=_plugin_background_worker._delete_set};


                // The cleanup timer repeats and is never removed here, so the timer queue always
                // holds at least this entry. DoScheduler relies on that when it peeks the queue to
                // compute its wait.
                _plugin_background_worker._background_timers.Enqueue(delete_task);

                _plugin_background_worker._scheduler = new Thread(_plugin_background_worker.DoScheduler);
                _plugin_background_worker._scheduler.Start();
            }
            return _plugin_background_worker;
        }

        /// <summary>
        /// The scheduler checks the flag only when the task queue is empty, so tasks already queued
        /// still run before it exits. A single Set can be used up while DoWork is running or
        /// cleared by the scheduler's Reset. For that reason the signal is repeated every second
        /// until Join succeeds, and this call blocks until the thread has ended.
        /// </summary>
        public void BackgroundWorkClose()
        {

            _plugin_background_worker._thread_close_flag = true;
            do
            {
                _auto_reset_event.Set();
            } while (!_plugin_background_worker._scheduler.Join(TimeSpan.FromMilliseconds(1000)));
        }

        /// <summary>
        /// Set wakes the scheduler from a timer wait, so the new task runs right away instead of
        /// after the next due timer.
        /// </summary>
        public void AddTask(BackgroundTask<int> task)
        {

            lock (_background_tasks)
            {
                _background_tasks.Enqueue(task);
            }
            _auto_reset_event.Set();
        }

        public void AddTimer(BackgroundTimerTask timer)
        {

            lock (_background_timers)
            {
                _background_timers.Enqueue(timer);
            }
            _auto_reset_event.Set();
        }

        /// <summary>
        /// The task stays in its queue and is only marked; the scheduler discards it when it
        /// reaches the front. Once a mark is more than five minutes old the cleanup timer purges
        /// it, and a task still queued after that runs normally.
        /// </summary>
        public void RemoveTask(IBackground task)
        {
            task.InsertTime = DateTime.Now;
            lock (_delete_set)
            {
                _delete_set.Add(task);
            }
            _auto_reset_event.Set();
        }

        /// <summary>
        /// Each pass runs at most one timer whose due time is strictly before now, then at most one
        /// task. Both run outside every lock, so DoWork may call AddTask or AddTimer without
        /// deadlock.
        /// </summary>
        void DoScheduler()
        {
            while (true)
            {
                BackgroundTimerTask timer = null;
                lock (_background_timers)
                {
                    if (_background_timers.Count() !=0
                        && _background_timers.Peek().Priority < DateTime.Now)
                    {
                        timer = _background_timers.Dequeue();
                    }
                }

                // When no timer was due, `timer` is null; HashSet accepts null in Contains, so
                // this check simply finds nothing.
                lock (_delete_set)
                {
                    if (_delete_set.Contains(timer))
                    {
                        _delete_set.Remove(timer);
                        timer = null;
                    }
                }

                if (timer!=null)
                {
                    object argv = timer.DoWork(timer.DoWorkArgv);
                    timer.DoWorkComplete(argv);
                    if (timer.Repeated)
                    {
                        // The next due time counts from when this run completed, so a slow DoWork
                        // pushes later runs back. With a five-minute period, a run that ends at
                        // 10:07 is next due at 10:12.
                        timer.Priority = DateTime.Now + timer.PeriodSpan;
                        lock (_background_timers)
                        {
                            _background_timers.Enqueue(timer);
                        }
                    }
                }

                BackgroundTask<int> task = null;

                lock (_background_tasks)
                {
                    if (_background_tasks.Count() != 0)
                    {
                        task = _background_tasks.Dequeue();
                    }
                }
                lock (_delete_set)
                {
                    if (_delete_set.Contains(task))
                    {
                        _delete_set.Remove(task);
                        task = null;
                    }
                }
                
                if (task != null)
                {
                    object argv = task.DoWork(task.DoWorkArgv);
                    task.DoWorkComplete(argv);
                }

                // A zero wait means the loop starts its next pass at once. That happens when tasks
                // are still queued or when the earliest timer is already due.
                TimeSpan wait_time = TimeSpan.Zero;
                lock (_background_tasks)
                {
                    if (_background_tasks.Count() == 0)
                    {
                        lock (_background_timers)
                        {
                            // The close flag is honoured only here, once the task queue has been
                            // found empty and while both queue locks are held.
                            if (_thread_close_flag)
                            {
                                break;
                            }
                            DateTime timer_priority = _background_timers.Peek().Priority, now = DateTime.Now;

                            if (timer_priority > now)
                            {
                                // Reset happens while both queue locks are held. AddTask and
                                // AddTimer enqueue under those locks before they call Set, so any
                                // new work after this check signals after the Reset and ends the
                                // wait early. For example, with a timer due in 3 s the thread
                                // sleeps 3 s unless new work arrives.
                                _auto_reset_event.Reset();
                                wait_time = timer_priority - now;
                            }
                        }
                    }
                }
                if (wait_time != TimeSpan.Zero)
                {
                    _auto_reset_event.WaitOne(wait_time);
                }
            }
        }
    }
}
