/*
 * Thread-aware observable list of index/value pairs with linear lookups by index or by value;
 * entries may share an index, so lookups return the first match in list order.
 */
using ValteLin.ViewModel;

namespace ValteLin.Utils
{
    public class IndexList : MtObservableCollection<IndexEntry>
    {
        public IndexList(int maxItems)
        {
            MaxItems = maxItems;
        }

        public int MaxItems { get; private set; }

        public IndexEntry GetByIndex(int index)
        {
            foreach (var entry in this)
            {
                if (entry.Index == index)
                    return entry;
            }
            return null;
        }

        public int CountIndex(int index)
        {
            var cnt = 0;
            foreach (var entry in this)
            {
                if (entry.Index == index)
                    cnt++;
            }
            return cnt;
        }

        public bool ContainsIndex(int index)
        {
            return GetByIndex(index) != null;
        }

        /// <summary>
        /// Matching uses the entry's Value.Equals, so a boxed int 3 matches an int 3 but not a long
        /// 3.
        /// </summary>
        public IndexEntry GetByValue(object value)
        {
            foreach (var entry in this)
            {
                if (entry.Value.Equals(value))
                    return entry;
            }
            return null;
        }

        public bool ContainsValue(object value)
        {
            return GetByValue(value) != null;
        }
    }


    public class IndexEntry : ViewModelBase
    {
        public int Index { get; set; }
        public object Value { get; set; }

        /// <summary>
        /// Index and Value are plain auto-properties that raise nothing when set, so callers use
        /// this after changing them to refresh bindings.
        /// </summary>
        public void FirePropertyChanged()
        {
            OnPropertyChanged("Value");
            OnPropertyChanged("Index");
        }
    }
}
