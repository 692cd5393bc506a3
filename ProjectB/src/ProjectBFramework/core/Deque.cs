/*
 * Stores up to Capacity items in a circular array. m_head is the array slot of the front item,
 * m_count the number of items in use, and logical index i maps to slot (m_head + i) mod capacity.
 * Pushing onto a full deque evicts from the opposite end, so the newest item is kept. Popped or
 * evicted slots are reset to default.
 */
using System;

namespace ProjectB
{
    /// <summary>
    /// Fixed-capacity ring buffer; when full, pushing drops the element at the other end.
    /// </summary>
    public class Deque<T>
    {
        private readonly T[] m_items;
        private int m_head;
        private int m_count;

        public Deque(int capacity)
        {
            // A capacity below 1 becomes 1, so the modulo in Slot never divides by zero.
            m_items = new T[Math.Max(1, capacity)];
        }

        public int Count
        {
            get { return m_count; }
        }

        public int Capacity
        {
            get { return m_items.Length; }
        }

        private int Slot(int i)
        {
            return (m_head + i) % m_items.Length;
        }

        public T this[int i]
        {
            get
            {
                // Casting to uint turns a negative i into a large value, so one comparison rejects
                // both i < 0 and i >= Count.
                if ((uint)i >= (uint)m_count)
                {
                    throw new IndexOutOfRangeException();
                }
                return m_items[Slot(i)];
            }
            set
            {
                if ((uint)i >= (uint)m_count)
                {
                    throw new IndexOutOfRangeException();
                }
                m_items[Slot(i)] = value;
            }
        }

        public void PushBack(T item)
        {
            if (m_count == m_items.Length)
            {
                // PopFront advances m_head, so Slot(m_count) then lands on the slot just freed.
                // Example: capacity 3 holding a, b, c with head 0; a is dropped, head becomes 1
                // and count 2, and the new item goes to slot (1 + 2) % 3 = 0.
                PopFront();
            }
            m_items[Slot(m_count)] = item;
            m_count++;
        }

        public void PushFront(T item)
        {
            if (m_count == m_items.Length)
            {
                // Full: the back item is dropped instead, and its slot becomes the new head below.
                m_items[Slot(m_count - 1)] = default(T);
                m_count--;
            }
            // Adding Length before the remainder keeps the result non-negative: head 0 with
            // capacity 4 becomes 3.
            m_head = (m_head + m_items.Length - 1) % m_items.Length;
            m_items[m_head] = item;
            m_count++;
        }

        public T PopFront()
        {
            if (m_count == 0)
            {
                throw new InvalidOperationException("Deque is empty");
            }
            T item = m_items[m_head];
            m_items[m_head] = default(T);
            m_head = (m_head + 1) % m_items.Length;
            m_count--;
            return item;
        }

        public T PeekFront()
        {
            return this[0];
        }

        public T PeekBack()
        {
            // On an empty deque this asks for index -1, which the indexer rejects with
            // IndexOutOfRangeException.
            return this[m_count - 1];
        }

        /// <summary>The i-th element counted from the front.</summary>
        public T PeekFromFront(int i)
        {
            return this[i];
        }

        public void Clear()
        {
            Array.Clear(m_items, 0, m_items.Length);
            m_head = 0;
            m_count = 0;
        }
    }
}
