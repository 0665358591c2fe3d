/*
 * A growable array searched with the Same and Smaller delegates the caller supplies. Add appends
 * and can move the new item toward the front, Contains searches from the end with Same, and Last
 * and GetLast read or pop the tail. Clear only resets Count.
 */
namespace PriraVio.Utility
{
    public class Hash <T>
    {
        private T[] nodes;
        public int Count
        {
            get;
            private set;
        }
        public readonly Func<T, T, bool> Same;
        public readonly Func<T, T, bool> Smaller;

        public T Last
        {
            get
            {
                return nodes[Count - 1];
            }
        }

        public Hash(Func<T, T, bool> same, Func<T, T, bool> smaller)
        {
            nodes = new T[16];
            Same = same;
            Smaller = smaller;
        }

        public void Add(T node, bool sort)
        {
            // Full storage doubles, starting from 16 slots.
            if(nodes.Length == Count)
            {
                T[] new_nodes = new T[nodes.Length * 2];
                nodes.CopyTo(new_nodes, 0);
                nodes = new_nodes;
            }

            nodes[Count++] = node;

            // With sort, the new item swaps leftward until it is Smaller than its left neighbour
            // and moves ahead of equal items. When every Add sorts, items run from largest to
            // smallest and GetLast pops the smallest: with Smaller as a < b, adding 1, 3, 2 gives
            // 3, 2, 1.
            if (sort)
            {
                for (int i = Count - 1; i > 0; i--)
                {
                    if (Smaller(nodes[i], nodes[i - 1]))
                    {
                        return;
                    }
                    nodes[i] = nodes[i - 1];
                    nodes[i - 1] = node;
                }
            }
        }

        public bool Contains(T node)
        {
            for (int i = Count - 1; i >= 0; i--)
            {
                if (Same(node, nodes[i]))
                {
                    return true;
                }
            }
            return false;
        }

        public T GetLast()
        {
            T node = nodes[Count - 1];
            Count--;
            return node;
        }

        public void Clear()
        {
            Count = 0;
        }
    }
}
