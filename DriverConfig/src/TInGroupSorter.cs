using System.Collections.Generic;

namespace DriverConfig
{
    /// <summary>
    /// Сортировка устройств группы по порядку в группе
    /// </summary>
    public class TInGroupSorter : IComparer<TDeviceNodeData>
    {
        public int Compare(TDeviceNodeData x, TDeviceNodeData y)
        {
            return x.IndexInGroup.CompareTo(y.IndexInGroup);
        }
    }
}
