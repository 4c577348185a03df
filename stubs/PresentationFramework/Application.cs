// Stand-in for WPF's Application under Mono: there is no running application, so Current is null
// and App.GuiInvoke does nothing.
using System;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        public static Application Current => null;

        public Dispatcher Dispatcher => Dispatcher.CurrentDispatcher;

        protected virtual void OnStartup(StartupEventArgs e)
        {
        }
    }

    public class StartupEventArgs : EventArgs
    {
        public string[] Args { get; } = new string[0];
    }
}
