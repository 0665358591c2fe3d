/*
 * Steps through the first count slots of a control array, which it holds by reference without
 * copying.
 */
using System.Collections;

namespace JALVOTRO.UI.Control
{
    public class ControlEnumerator : IEnumerator<IControl>
    {
        IControl[] items;
        /// <summary>
        /// Starts before the first slot; MoveNext moves onto it.
        /// </summary>
        int current = -1;
        int count;
        public IControl Current => items[current];
        object IEnumerator.Current => items[current];
        public ControlEnumerator(IControl[] items, int count)
        {
            this.items = items;
            this.count = count;
        }
        public void Dispose()
        {
            items = null;
        }
        public bool MoveNext()
        {
            return ++current < count;
        }
        public void Reset()
        {
            current = -1;
        }
    }
}
