/*
 * Keeps a parent's children in a growable array whose used slots end at Count, and reparents,
 * reorders and removes them. Transfer appends at the end, which is the top of the draw order. The
 * cursor c is shared with ControlCollection's Update loop, and the operations that shift slots
 * around it step it by one to follow the shift.
 */
using PriraVio.Utility;

namespace JALVOTRO.UI.Control
{
    public class ControlCollectionHandler
    {
        /// <summary>
        /// Index of the child that ControlCollection.Update is currently visiting.
        /// </summary>
        internal int c;
        protected IControl Parent { get; private set; }
        internal IControl[] Items { get; private set; }
        internal IControl Last => Items[Count - 1];
        public int Count { get; private set; }
        public IControl this[int i] => Items[i];
        public ControlCollectionHandler(IControl parent)
        {
            // Starts with room for 8 children.
            Items = new IControl[8];
            Parent = parent;
        }
        public virtual void Transfer(IControl item)
        {
            if (item.Parent != null)
            {
                item.Parent.RemoveItem(item);
            }
            // A full array doubles, e.g. from 8 to 16 slots, and keeps the existing order.
            if (Items.Length == Count)
            {
                IControl[] items = new IControl[Items.Length * 2];
                Items.CopyTo(items, 0);
                Items = items;
            }
            // The child joins this parent's UI, takes this parent and is flagged for a size update
            // before it is appended.
            item.AttachUI(Parent.Ui);
            item.Parent = Parent;
            item.dirty_size = true;
            Items[Count++] = item;
        }
        public virtual bool Remove(IControl item)
        {
            bool remove = false;
            for (int i = 0; i < Count; i++)
            {
                if (Items[i] == item)
                {
                    remove = true;
                    Items[i] = null;
                    // Later children slide down one slot to keep the list contiguous, and a
                    // removal before the cursor moves the cursor back one to follow them.
                    for (int j = i; j < Count - 1; j++)
                    {
                        Items[j] = Items[j + 1];
                    }
                    Count--;
                    if (i < c)
                    {
                        c--;
                    }
                    break;
                }
            }
            if (remove)
            {
                // The removed child loses its parent and is closed.
                item.Parent = null;
                item.Close();
            }
            return remove;
        }
        public virtual void MoveAbove(IControl a, IControl b)
        {
            int a_find = Find(a);
            int b_find = Find(b);
            // Only moves a forward: a missing a, a missing b (index -1), or a already at or above
            // b returns with no change. Otherwise the children in between slide down and a takes
            // b's old slot.
            if (a_find == -1 || a_find >= b_find)
            {
                return;
            }
            for (int i = a_find; i < b_find; i++)
            {
                Items[i] = Items[i + 1];
            }
            Items[b_find] = a;
        }
        /// <summary>
        /// Swaps the two slots, and does nothing if either control is missing.
        /// </summary>
        public virtual void ChangePlaces(IControl a, IControl b)
        {
            int a_find = Find(a);
            int b_find = Find(b);
            if (a_find == -1 || b_find == -1)
            {
                return;
            }
            _ = Items[a_find];
            Items[a_find] = Items[b_find];
            Items[b_find] = a;
        }
        public virtual void MoveToTop(IControl item)
        {
            int index = -1;
            for (int i = 0; i < Count; i++)
            {
                if (Items[i] == item)
                {
                    index = i;
                    break;
                }
            }
            if (index == -1)
            {
                return;
            }
            for (int i = index; i < Count - 1; i++)
            {
                Items[i] = Items[i + 1];
            }
            Items[Count - 1] = item;
            // When the cursor is at or after the moved slot, the following children have slid
            // down, so the cursor steps back one.
            if (c >= index)
            {
                c--;
            }
        }
        public virtual void MoveToBottom(IControl item)
        {
            int index = -1;
            for (int i = 0; i < Count; i++)
            {
                if (Items[i] == item)
                {
                    index = i;
                    break;
                }
            }
            if (index == -1)
            {
                return;
            }
            for (int i = index; i > 0; i--)
            {
                Items[i] = Items[i - 1];
            }
            Items[0] = item;
            // When the cursor is at or before the moved slot, the children in front have shifted
            // up, so the cursor steps forward one.
            if (c <= index)
            {
                c++;
            }
        }
        /// <summary>
        /// Every child loses its parent and is closed, from last to first.
        /// </summary>
        public virtual void Clear()
        {
            for (int i = Count - 1; i >= 0; i--)
            {
                Items[i].Parent = null;
                Items[i].Close();
                Items[i] = null;
            }
            Count = 0;
        }
        public virtual int Find(IControl item)
        {
            for (int i = 0; i < Count; i++)
            {
                if (Items[i] == item)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Enumerates only the first Count slots as they stand at this call.
        /// </summary>
        public ControlEnumerator GetEnumerator() => new(Items, Count);
    }
}
