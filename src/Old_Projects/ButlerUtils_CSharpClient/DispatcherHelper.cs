/*
 * Implements the dispatcher helper for a process that has no UI message loop: each Invoke variant
 * runs the action inline on the calling thread and ignores priority and timeout. InvokeLocked adds
 * real mutual exclusion through named system mutexes, one per lock name, shared across the
 * process.
 */
using ALNEVIO.JaldaVia.Framework.Infrastructure.Threading;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace ALNEVIO.JaldaVia.Framework
{
#pragma warning disable CS0612 // Type or member is obsolete
    public class DispatcherHelper : IDispatcherHelper
    {
        /// <summary>
        /// One Mutex per lock name, created on first use and kept for the life of the process;
        /// locking the dictionary itself guards access to it.
        /// </summary>
        private static Dictionary<string, System.Threading.Mutex> lockDict = new Dictionary<string, System.Threading.Mutex>();

        public void Invoke(Action action)
        {
            action();
        }

        public void Invoke(Action action, DispatcherPriority priority)
        {
            action();
        }

        public void InvokeSynchronized(Action action, int timeout = 60000)
        {
            ALNEVIO.JaldaVia.Framework.UI.Model.Environment.Current.Log.Information("InvokeSynchronized Butler", "ReportRenderService");
            action();
            ALNEVIO.JaldaVia.Framework.UI.Model.Environment.Current.Log.Information("InvokeSynchronized Butler Done", "ReportRenderService");
        }

        public void InvokeSynchronized(Action action, DispatcherPriority priority, int timeout = 60000)
        {
            action();
        }

        public bool RunningInGuiThread()
        {
            // Requires a WPF Application in the process.
            return Application.Current.Dispatcher.CheckAccess();
        }

        public void InvokeLocked(Action action, string lockString, int timeout = 0, Action timedOut = null)
        {
            System.Threading.Mutex mutex = null;

            lock (lockDict)
            {
                if (lockDict.ContainsKey(lockString))
                    mutex = lockDict[lockString];
                else
                {
                    // A named Mutex is an operating-system object, so code in other processes that
                    // uses the same name is serialized as well.
                    mutex = new System.Threading.Mutex(false, lockString);
                    lockDict.Add(lockString, mutex);
                }
            }
            // A timeout of 0 waits without limit; any other value is a wait in milliseconds.
            var isMine = (timeout == 0 ? mutex.WaitOne() : mutex.WaitOne(timeout));
            if (isMine)
            {
                try
                {
                    // Exceptions from the action are swallowed, and the finally block releases the
                    // mutex either way.
                    action();
                }
                catch { }
                finally { mutex.ReleaseMutex(); }
            }
            else
            {
                if (timedOut != null) timedOut();
                Console.WriteLine("Fail");
            }
        }
    }
#pragma warning restore CS0612 // Type or member is obsolete
}
