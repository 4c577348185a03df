/*
 * Resource dictionary class whose wheel handler marks mouse-wheel events handled, ending their
 * routing to later handlers.
 */
using System.Windows;
using System.Windows.Input;

namespace ValteLin.Styles
{
    public class ControlStyles : ResourceDictionary
    {
        protected void MouseWheelSuppression(object sender, MouseWheelEventArgs ev)
        {
            ev.Handled = true;
        }
    }
}
