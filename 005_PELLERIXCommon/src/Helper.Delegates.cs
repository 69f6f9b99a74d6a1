using System;
using System.ComponentModel;
using System.Reflection;

namespace PELLERIX.Common
{
    public static partial class Helper
    {
        /// <summary>
        /// Calls an event handler on the thread its target belongs to: a Windows Forms control
        /// (ISynchronizeInvoke) through Invoke when required, a WPF object through its Dispatcher
        /// (found by reflection, this library does not reference WPF), anything else directly.
        /// </summary>
        public static void callDelegate(Delegate d, object[] _params)
        {
            ISynchronizeInvoke sync = d.Target as ISynchronizeInvoke;
            object dispatcher = d.Target == null ? null : d.Target.GetType().GetProperty("Dispatcher")?.GetValue(d.Target);
            MethodInfo dispatcherInvoke = dispatcher?.GetType().GetMethod("Invoke", new Type[] { typeof(Delegate), typeof(object[]) });

            if (sync != null && sync.InvokeRequired)
                sync.Invoke(d, _params);
            else if (sync == null && dispatcherInvoke != null)
                dispatcherInvoke.Invoke(dispatcher, new object[] { d, _params });
            else
                d.DynamicInvoke(_params);
        }
    }
}
