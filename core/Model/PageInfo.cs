using System.Collections.Generic;

namespace VELNORA.Model
{
    /// <summary>
    /// One page of a list and the count of the whole list.
    /// </summary>
    public class PageInfo<T>
    {
        public PageInfo(IEnumerable<T> page, long totalItemsCount)
        {
            this.Page = page;
            this.TotalItemsCount = totalItemsCount;
        }

        public IEnumerable<T> Page { get; private set; }
        public long TotalItemsCount { get; private set; }
    }
}
