using System;

namespace DynamicGraph
{
    /// <summary>
    /// A class for maintaining a queue of double values.
    /// </summary>
    public class SlidingArray
    {
        /// <summary>
        /// A fixed-size window with the newest values at the right end. Empty slots on the left
        /// hold NaN.
        /// </summary>
        timestampedDouble[] data;    // used to back arrays
        private int inUse;           // portion of data array that actually has values
        private int size = 0;        // capacity of the window

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="size"></param>
        public SlidingArray(int size)
        {
            this.size = size;
            Clear();
        }
        public timestampedDouble[] AllData { get { return data; } }
        /// <summary>
        /// When full, the backing array itself is returned, not a copy. Otherwise the result is a
        /// copy of the rightmost InUse entries.
        /// </summary>
        public timestampedDouble[] Data { 
            get {
                timestampedDouble[] result = null;
                if (IsFull)
                    result = data;      // just return the entire array
                else
                {
                    result = new timestampedDouble[inUse];  // copy the latest [occupied part of the] array
                    Array.Copy(data, data.Length - inUse, result, 0, inUse);
                }
                return result;
            } }
        public int Size { get { return data.Length; } }
        public int InUse { get { return inUse; } }
        /// <summary>
        /// See whether all slots in data are occupied or only the right most portion is occupied
        /// </summary>
        public bool IsFull { get { return !double.IsNaN(data[0].data); } }
        /// <summary>
        /// Clear the array data
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                data = new timestampedDouble[size];
                for (int i = 0; i < size; i++)
                    data[i] = new timestampedDouble(0,double.NaN);
                inUse = 0;
            }
        }

        /// <summary>
        /// Add an array of data onto the tail of the sliding window
        /// </summary>
        /// <param name="newData"></param>
        public void Add(timestampedDouble[] newData)
        {
            lock (this)         // just prevent mischief
            {
                if (newData != null && newData.Length > 0)
                {
                    // Shifts left and appends. For a window of 5 holding [a b c d e], adding [f g]
                    // gives [c d e f g]. InUse grows by 2 and is capped at 5.
                    if (newData.Length < data.Length)
                    {
                        int shiftsize = data.Length - newData.Length;
                        timestampedDouble[] slide = new timestampedDouble[this.Size];
                        Array.Copy(data, newData.Length, slide, 0, shiftsize);
                        Array.Copy(newData, 0, slide, shiftsize, newData.Length);
                        Array.Copy(slide, data, data.Length);
                        inUse += newData.Length;
                        if (inUse > data.Length)
                            inUse = data.Length;
                    }
                    else
                    {
                        // if new data is bigger than window, just get the tail and fill the complete array
                        Array.Copy(newData, newData.Length - Size, data, 0, Size);
                        // Input equal to the window length also takes this path and replaces every
                        // slot.
                        inUse = data.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Return the last n elements in the array if they are available
        /// </summary>
        /// <param name="n">Elements to return</param>
        /// <returns>Array with last n elements</returns>
        public timestampedDouble[] Tail(int n)
        {
            lock (this)
            {
                if (n <= inUse)
                {
                    int start = data.Length - n;
                    ArraySegment<timestampedDouble> segment = new ArraySegment<timestampedDouble>(data, start, n);
                    timestampedDouble[] tail = new timestampedDouble[segment.Count];
                    Array.Copy(segment.Array, segment.Offset, tail, 0, segment.Count);
                    return tail;
                }
                else
                    throw new DynamicGraphException("Overflow in SlidingArray: Extracting tail of length " + n + " from array of length " + inUse + ".");
            }
        }
    }
}
