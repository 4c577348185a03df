/*
 * Observable collection whose change notifications are raised on the UI thread of the first
 * subscriber that is bound to a dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Threading;

namespace ValteLin.ViewModel
{
    /// <summary>
    ///     Extension to avoid exceptions while using notification if the collection is changed from a thread other than the UI
    ///     thread
    /// </summary>
    public class MtObservableCollection<T> : ObservableCollection<T>
    {
        public object Owner { get; set; }

        /// <summary>
        /// Redeclaring the event keeps subscribers in this class's own handler list, which
        /// OnCollectionChanged walks itself.
        /// </summary>
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            try
            {
                var collectionChanged = CollectionChanged;
                if (collectionChanged != null)
                {
                    // The dispatcher comes from the first handler whose target is a
                    // DispatcherObject, such as a WPF control; handlers without such a target do
                    // not affect the choice.
                    var dispatcher = collectionChanged.GetInvocationList()
                        .Cast<NotifyCollectionChangedEventHandler>()
                        .Select(nh => new {nh, dpo = nh.Target as DispatcherObject})
                        .Where(a => a.dpo != null)
                        .Select(a => a.dpo.Dispatcher)
                        .FirstOrDefault();

                    if (dispatcher != null && !dispatcher.CheckAccess())
                    {
                        // When called from another thread, the call is marshalled synchronously at
                        // DataBind priority and re-enters this method, which then takes the direct
                        // branch.
                        dispatcher.Invoke(DispatcherPriority.DataBind, new Action(() => OnCollectionChanged(e)));
                    }
                    else
                    {
                        foreach (NotifyCollectionChangedEventHandler nh in collectionChanged.GetInvocationList())
                            nh.Invoke(this, e);
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
