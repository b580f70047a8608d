using System.Collections.ObjectModel;

namespace DortaRa.RxEx
{
    /// <summary>
    /// A list that tells its observers of each change (INotifyCollectionChanged).
    /// </summary>
    public class RxList<T> : ObservableCollection<T>
    {
    }
}
