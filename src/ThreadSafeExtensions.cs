/*
 * Runs an action synchronously on a WPF control's dispatcher thread, blocking until it finishes.
 */
using System;
using System.Windows.Controls;

namespace GC.DAQ
{
    internal static class ThreadSafeExtensions
    {
        public static void SynchronizedInvoke(this Control sync, Action action)
        {
            sync.Dispatcher.Invoke(action);
        }
    }
}
