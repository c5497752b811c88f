/*
 * Keeps one process-wide stack of cleanup handlers and runs them when the application domain
 * unloads or the process exits. The static constructor creates the lock and then the singleton,
 * whose constructor subscribes one callback to both events. AddHandler pushes under the lock and
 * SingletonDomainUnload enumerates under the same lock, so a registration on another thread waits
 * until a run finishes.
 */
using System;
using System.Collections;
using System.Threading;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;

namespace CrtImplementationDetails {
internal class ModuleUninitializer : Stack
{
    private static object @lock;
    internal static ModuleUninitializer _ModuleUninitializer;
    [SecuritySafeCritical]
    internal void AddHandler(EventHandler handler)
    {
        bool lockTaken = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            RuntimeHelpers.PrepareConstrainedRegions();
            Monitor.Enter(@lock, ref lockTaken);
            // Prepares the delegate in advance so it can be invoked inside a constrained execution
            // region at unload.
            RuntimeHelpers.PrepareDelegate(handler);
            Push(handler);
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(@lock);
            }
        }
    }
    [SecurityCritical]
    static ModuleUninitializer()
    {
        @lock = new object();
        _ModuleUninitializer = new ModuleUninitializer();
    }
    [SecuritySafeCritical]
    private ModuleUninitializer()
    {
        EventHandler handler = new EventHandler(SingletonDomainUnload);
        AppDomain.CurrentDomain.DomainUnload += handler;
        // Nothing here clears the stack, so if both events fire, each handler runs once per event.
        AppDomain.CurrentDomain.ProcessExit += handler;
    }
    [SecurityCritical]
    [PrePrepareMethod]
    private void SingletonDomainUnload(object source, EventArgs arguments)
    {
        bool lockTaken = false;
        IEnumerator enumerator;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            RuntimeHelpers.PrepareConstrainedRegions();
            Monitor.Enter(@lock, ref lockTaken);
            enumerator = GetEnumerator();
            try
            {
                // Stack enumeration yields the most recent push first, so handlers run in reverse
                // order of registration; an exception from one handler skips the rest.
                while (enumerator.MoveNext())
                {
                    ((EventHandler)enumerator.Current).Invoke(source, arguments);
                }
            }
            finally
            {
                IDisposable disposable = (enumerator as IDisposable);
                if (disposable != null)
                {
                    disposable.Dispose();
                }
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
