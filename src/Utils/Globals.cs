/*
 * WPF helpers that search visual and logical trees for descendants of a given type and test
 * whether an element's bounds reach inside a container. The class also attaches a Win32 console
 * and resets Console's cached output and error writers.
 */
using System;
using System.Windows; // Point
using System.Reflection; // FieldInfo
using System.Diagnostics; // Trace
using System.Windows.Media;
using System.Windows.Controls; // ScrollViewer, Expander
using System.Collections.Generic; // IEnumerable

namespace ValteLin.Utils
{
    internal class Globals
    {
        #region Win32 Api

        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        public static extern bool AllocConsole();

        #endregion

        /// <summary>
        /// Depth-first search: each child is tested and then its whole subtree is searched before
        /// the next sibling, so the first match in that order is returned, or null when there is
        /// none.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    var child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T) return (T) child;
                    var childItem = FindVisualChild<T>(child);
                    if (childItem != null) return childItem;
                }
            }
            return null;
        }


        /// <summary>
        /// Lazily yields every matching descendant in depth-first order; logical children that are
        /// not DependencyObjects, such as plain strings, never match and their recursion yields
        /// nothing.
        /// </summary>
        public static IEnumerable<T> FindLogicalChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                foreach (var child in LogicalTreeHelper.GetChildren(depObj))
                {
                    if (child != null && child is T)
                    {
                        yield return (T) child;
                    }

                    foreach (var childOfChild in FindLogicalChildren<T>(child as DependencyObject))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        public static bool IsUserVisible(FrameworkElement element, FrameworkElement container)
        {
            if (element == null)
                return false;

            if (!element.IsVisible)
                return false;

            // TransformToAncestor throws unless container is an ancestor of element.
            Rect rectElement = element.TransformToAncestor(container)
                .TransformBounds(new Rect(0.0, 0.0, element.ActualWidth, element.ActualHeight));

            Rect rectContainer = new Rect(0.0, 0.0, container.ActualWidth, container.ActualHeight);

            // Only two corners are tested: an element at (-10,-10) sized 20×20 counts as visible
            // because its bottom-right corner (10,10) lies inside the container.
            return rectContainer.Contains(rectElement.TopLeft) || rectContainer.Contains(rectElement.BottomRight);
        }

        public static void InvalidateOutAndError()
        {
            Type type = typeof(Console);

            FieldInfo outField =
                type.GetField("_out", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo errorField =
                type.GetField("_error", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo initializeStdOutErrorMethod =
                type.GetMethod("InitializeStdOutError", BindingFlags.NonPublic | BindingFlags.Static);

            Debug.Assert(outField != null);
            Debug.Assert(errorField != null);
            Debug.Assert(initializeStdOutErrorMethod != null);

            // Nulling Console's private cached writers and then invoking its private initializer
            // makes Console set up Out and Error again; this depends on those private members
            // existing, which the asserts check only in debug builds.
            outField.SetValue(null, null);
            errorField.SetValue(null, null);
            initializeStdOutErrorMethod.Invoke(null, new object[] {true});
        }
    }
}
