/*
 * Generic list kept in ascending CompareTo order, searched by binary lower_bound and upper_bound.
 * Insert places each element at its lower_bound position, which keeps the order and puts a new
 * element before any equal ones. Find uses the same search to locate the first equal element.
 * Elements are read only by index or enumeration, since there is no setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DownloadAgent
{
    [Serializable()]
    internal class SortedArray<T> : IEnumerable<T> where T : IComparable<T>
    {
        List<T> buffer;

        public SortedArray()
        {
            buffer = new List<T>();
        }

        /// <summary>
        /// Copies the other array's list, so later inserts or erases on either array do not affect
        /// the other.
        /// </summary>
        public SortedArray(SortedArray<T> r)
        {
            buffer = new List<T>(r.buffer);
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < buffer.Count; i++) yield return buffer[i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        public int Count
        {
            get
            {
                return (buffer.Count);
            }
        }

        public T this[int index]
        {
            get { return buffer[index]; }
        }

        /// <summary>
        /// Returns the index of the first element not less than elem: 0 for an empty array, and
        /// Count when every element is smaller. For example, for [1,3,5] and 3 the search narrows
        /// to index 1, and for 6 it returns 3.
        /// </summary>
        public int lower_bound(T elem)
        {
            int start = 0;
            int end = buffer.Count - 1;

            while (start <= end)
            {
                int middle = (start + end) / 2;
                if (buffer[middle].CompareTo(elem) < 0)
                {
                    start = middle + 1;
                }
                else
                {
                    if (start == end)
                    {
                        break;
                    }
                    end = middle;
                }
            }

            return start;
        }

        /// <summary>
        /// Same search but with &lt;=, so it returns the first index whose element is greater than
        /// elem; for [1,3,3,5] and 3 it returns 3.
        /// </summary>
        public int upper_bound(T elem)
        {
            int start = 0;
            int end = buffer.Count - 1;

            while (start <= end)
            {
                int middle = (start + end) / 2;
                if (buffer[middle].CompareTo(elem) <= 0)
                {
                    start = middle + 1;
                }
                else
                {
                    if (start == end) break;
                    end = middle;
                }
            }

            return start;
        }

        public void Clear()
        {
            buffer.Clear();
        }

        public int Insert(T elem)
        {
            int i = lower_bound(elem);
            buffer.Insert(i, elem);
            return i;
        }
        public void Erase(int index)
        {
            buffer.RemoveAt(index);
        }

        /// <summary>
        /// Removes the half-open index span [from, to), so to is one past the last removed index.
        /// </summary>
        public void Erase(int from, int to)
        {
            buffer.RemoveRange(from, to - from);
        }

        /// <summary>
        /// Returns -1 when the element is absent; with duplicates it returns the lowest matching
        /// index.
        /// </summary>
        public int Find(T elem)
        {
            int i = lower_bound(elem);
            if (i < buffer.Count)
            {
                if (buffer[i].CompareTo(elem) == 0)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
