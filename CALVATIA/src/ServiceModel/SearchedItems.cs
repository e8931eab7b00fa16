namespace CALVATIA.ServiceModel
{
    /// <summary>
    /// One page of a search: Count is every match, Offset the page's start and Limit the rows
    /// it holds.
    /// </summary>
    public class SearchedItems<T>
    {
        public SearchedItems(T[] items, int count = 0, int offset = 0, int limit = 0)
        {
            Items = items;
            Count = count;
            Offset = offset;
            Limit = limit;
        }

        public T[] Items { get; }

        public int Count { get; }

        public int Offset { get; }

        public int Limit { get; }
    }
}
