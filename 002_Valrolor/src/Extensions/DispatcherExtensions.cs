using System;
using System.Windows.Threading;

namespace Valrolor.Extensions;

public static class DispatcherExtensions
{
    /// <summary>Queues the action on the dispatcher's thread without waiting for it.</summary>
    public static void BeginInvokeOnUIThread(this Dispatcher dispatcher, Action action) => dispatcher.BeginInvoke(action);
}
