/*
 * Keeps one process-wide stack of cleanup handlers and runs them when the current application
 * domain unloads or the process exits. The static constructor creates the shared lock and the
 * single instance. The private constructor subscribes one handler to both shutdown events.
 * AddHandler pushes delegates under the lock, and SingletonDomainUnload later walks the stack
 * under the same lock and invokes each handler with the event's source and arguments.
 */
namespace CrtImplementationDetails
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Threading;

    internal class ModuleUninitializer : Stack
    {
        internal static ModuleUninitializer _ModuleUninitializer;
        /// <summary>
        /// Serializes AddHandler against SingletonDomainUnload, so no handler is pushed while the
        /// stack is being enumerated.
        /// </summary>
        private static object @lock;

        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // The same delegate instance is attached to both events, so either event runs the
            // whole stack.
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // Marks the following try/finally as a constrained execution region, so the finally
            // block that releases the lock is prepared ahead and still runs under resource
            // pressure during unload.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // The ref overload sets lockTaken only once the monitor is actually held, so the
                // finally exits only a lock that was entered.
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the handler ahead of time, so it can run at unload without needing
                // compilation then.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [PrePrepareMethod, SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // Stack enumeration starts at the top, so the last registered handler runs first.
                // An exception from a handler stops the remaining ones, but the finally still
                // releases the lock.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}
