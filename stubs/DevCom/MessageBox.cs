// Stand-in for the WPF toolkit's message box: it hands on to the system's.
using System.Windows;

namespace Xceed.Wpf.Toolkit
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button)
        {
            return System.Windows.MessageBox.Show(owner, messageText, caption, button);
        }
    }
}
