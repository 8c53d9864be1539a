using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DICOMCommon
{
    /// <summary>
    /// Task handling Class:
    /// 1. TaskFactory
    ///     1.1 StartNew - run background thread
    /// 2. Task
    /// </summary>
    public class TaskFactory
    {
        /// <summary>
        /// Internal, so instances come only from Task.Factory.
        /// </summary>
        internal TaskFactory() { }
        public Task StartNew(Action action)
        {
            Task t = new Task(action, true);
            t.Start();
            return t;
        }
        /// <summary>
        /// Same as StartNew: both create a background thread.
        /// </summary>
        public Task StartNewBackgroud(Action action)
        {
            Task t = new Task(action, true);
            t.Start();
            return t;
        }
    }

    /// <summary>
    /// Minimal task on a dedicated thread. Each continuation added before the action ends runs on
    /// the same thread, after the action and in the order added; one added later starts at once
    /// on a background thread of its own.
    /// </summary>
    public class Task
    {
        private Thread _t;
        private Action _action;
        private List<Action<Task>> _continuation;
        private readonly object _lock = new object();
        private bool _ended;
        //==========================================================
        private void Run() 
        {
            // If the action throws, the continuations are skipped and the exception ends the
            // thread.
            _action.Invoke();
            // Once the flag is set, ContinueWith adds nothing more to the list.
            lock (_lock)
                _ended = true;
            if (_continuation != null) 
            {
                foreach (Action<Task> action in _continuation) 
                    action.Invoke(this);
            }
        }
        //==========================================================
        internal void Start() 
        {
            _t.Start();
        }
        //==========================================================
        internal Task(Action action, bool IsBackground) 
        {
            _action = action;
            _t = new Thread(new ThreadStart(Run));
            if (IsBackground) 
                _t.IsBackground = true;
        }
        //==========================================================
        public static TaskFactory Factory 
        {
            // Each access returns a new factory, which holds no state.
            get { return new TaskFactory(); }
        }
        //==========================================================
        public Task ContinueWith(Action<Task> continuationAction) 
        {
            lock (_lock)
            {
                if (!_ended)
                {
                    if (_continuation == null) 
                        _continuation = new List<Action<Task>>();
                    _continuation.Add(continuationAction);
                    return this;
                }
            }
            new Task(() => continuationAction.Invoke(this), true).Start();
            // Returns this same task, not a new one, so chained calls all attach to one thread.
            return this;
        }
        //==========================================================
        public void Abort(int milisec) 
        {
            // Waits up to milisec for a normal finish and calls Thread.Abort only if the thread is
            // still running after that.
            if (_t.IsAlive)
            {
                _t.Join(milisec);
                if (_t.IsAlive)
                    _t.Abort();
            }
        }
    }
}
