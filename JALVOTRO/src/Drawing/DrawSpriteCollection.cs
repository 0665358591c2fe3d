/*
 * Gathers sprite settings in a reusable array and tracks the smallest and biggest sort key, which
 * only Sort, MergeSort and Clear update. A collection can be sorted, or merged with another sorted
 * one while re-sorting only the overlapping middle. It is finally passed to a DrawBatchLayer,
 * either directly or through thread workers, or handed to a custom callback as vertex arrays.
 */
using System;
using PriraVio.Utility;
using Microsoft.Xna.Framework.Graphics;
using PriraVio.Threading;

namespace JALVOTRO.Drawing
{
    public class DrawSpriteCollection<T, D> where T : struct, IVertexType where D : IDrawTexture
    {
        private DynamicArray<DrawSpriteSettings<T, D>> items;
        private float smallest_sort;
        private float biggest_sort;

        public int Count { get => items.Count; }
        public float Smallest { get => smallest_sort; }
        public float Biggest { get => biggest_sort; }

        public DrawSpriteCollection()
        {
            items = new DynamicArray<DrawSpriteSettings<T, D>>(8);
            items.Populate = true;
            smallest_sort = float.MaxValue;
            biggest_sort = float.MinValue;
        }

        public void Add(D texture, T[] vertices)
        {
            items.Add(new DrawSpriteSettings<T, D>(texture, vertices, 0f));
        }

        public void Add(DrawSpriteSettings<T, D>[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                this.items.Add(items[i]);
            }
        }

        /// <summary>
        /// Get new DrawSettings for speed tweaking.
        /// </summary>
        public DrawSpriteSettings<T, D> GetNext()
        {

            // A new settings object is made when the array is full or the next slot is empty.
            // Otherwise the object already in that slot is handed out again, so callers should set
            // every field.
            if(items.Count >= items.Items.Length || items[items.Count] == null)
            {
                DrawSpriteSettings<T, D> result = new DrawSpriteSettings<T, D>();
                items.Add(result);
                return result;
            }
            return items.GetNext();
        }

        /// <summary>
        /// Merge the other collection into this one.
        /// </summary>
        public void Merge(DrawSpriteCollection<T, D> collection)
        {
            items.AppendEnd(collection.items.Items, collection.items.Count);
        }

        /// <summary>
        /// Merge the other collection into this one and try to sort it at the same time, so
        /// less sorting needs to be done.
        /// </summary>
        public int MergeSort(DrawSpriteCollection<T, D> collection)
        {
            // Index of the last own item before appending; -1 when this collection is empty.
            int middle = items.Count - 1;
            items.AppendEnd(collection.items.Items, collection.items.Count);


            if(middle != -1)
            {
                // Assumes both parts are sorted with current bounds. With own keys 1,3,5 and
                // appended 2,6, the window before 6 is sorted, giving 1,2,3,5,6, and 0 is
                // returned.
                middle = SortMergeEndings(middle, biggest_sort, collection.smallest_sort);
            }
            else
            {
                middle = 0;
            }

            smallest_sort = Min(smallest_sort, collection.smallest_sort);
            biggest_sort = Max(biggest_sort, collection.biggest_sort);

            return middle;
        }

        public void Transfer(DrawBatchLayer<T, D> layer, DrawBatchAddReference thread_reference, ThreadWorkers workers)
        {
            // Skipped when empty because layer.Add reads settings[0].
            if (items.Count > 0)
            {
                layer.Add(items, thread_reference, workers);
            }
        }

        public void Transfer(DrawBatchLayer<T, D> layer)
        {
            if (items.Count > 0)
            {
                layer.Add(items);
            }
        }

        /// <summary>
        /// Transfers the content of the collection into custom system without implemented data, does not compile shader or anything else.
        /// </summary>
        public void Transfer(Action<D, T[]> add)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // A new four-vertex array per sprite, in the vert_lt, vert_rt, vert_lb, vert_rb
                // order the settings constructor reads.
                add(items[i].texture, new T[] { items[i].vert_lt, items[i].vert_rt, items[i].vert_lb, items[i].vert_rb });
            }
        }

        public void Clear()
        {
            items.Clear();
            smallest_sort = float.MaxValue;
            biggest_sort = float.MinValue;
        }

        public void Sort()
        {
            if(items.Count == 0)
            {
                return;
            }

            // Sorts by sort_position through CompareTo, over the used count only.
            Array.Sort(items.Items, 0, items.Count);

            smallest_sort = items[0].sort_position;
            biggest_sort = items.Last.sort_position;
        }

        /// <summary>
        /// Sorts the end of the array, given the middle location and the outlining values and returns the new matching middle position.
        /// </summary>
        private int SortMergeEndings(int middle, float left, float right)
        {

            // Nothing overlaps when every own key is at most the smallest appended one, so nothing
            // moves.
            if(left <= right)
            {
                return middle;
            }


            int left_pos = middle;
            int right_pos = middle + 1;

            // Walks left from the middle while keys exceed right; the loop stops at index 0
            // without checking it.
            for (; left_pos > 0; left_pos--)
            {
                if (items[left_pos].sort_position <= right)
                {
                    break;
                }
            }

            for (; right_pos < items.Count; right_pos++)
            {
                if (items[right_pos].sort_position >= left)
                {
                    break;
                }
            }

            // Only the items between the two stops are sorted: own ones above right and appended
            // ones below left.
            Array.Sort(items.Items, left_pos, right_pos - left_pos);

            return left_pos;

        }

        public DynamicArray<DrawSpriteSettings<T, D>> GetArray()
        {
            return items;
        }

        private float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        private float Max(float a, float b)
        {
            return a > b ? a : b;
        }
    }
}
