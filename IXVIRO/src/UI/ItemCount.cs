namespace IXVIRO.UI
{
    /// <summary>
    /// An item with a running count, for tallying items in a list before sorting them by count.
    /// </summary>
    public class ItemCount<T>
    {
        public T Item { get; private set; }
        public int count;

        public ItemCount(T item, int count)
        {
            Item = item;
            this.count = count;
        }
    }
}
