using System;
using System.Linq;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// Circular buffer that does not provide thread safety but appears not to need it as all operations are sequential and disjoint.
    /// </summary>
    public class CircularBuffer
    {
        private byte[] buffer;
        private UInt16 head, tail;

        public UInt16 Capacity
        {
            get
            {
                // Even though the buffer is sized with the assumption that all entries are available, that defeats the empty/full checks so we leave between.
                return (UInt16)(this.buffer.Length - 1);
            }
        }

        public UInt16 Available
        {
            get
            {
                if (this.head < this.tail)
                {
                    return (UInt16)((this.tail - this.head) - 1);
                }

                return (UInt16)((Capacity - this.head) + this.tail - 1);
            }
        }

        public UInt16 Count
        {
            get
            {
                if (this.head < this.tail)
                {
                    return (UInt16)(this.Capacity - this.tail + this.head);
                }
                else
                {
                    return (UInt16)(this.head - this.tail);
                }
            }
        }
        
        #region Public Methods
        public CircularBuffer(UInt16 capacity)
        {
            // One slot more than the requested capacity is allocated, so a full buffer never has
            // head equal to tail.
            this.buffer = new byte[capacity + 1];
            this.Reset();
        }

        public void Reset()
        {
            this.head = this.tail = 0;
        }

        public void AddRange(byte[] data)
        {
            if (data.Length > UInt16.MaxValue)
            {
                throw new InsufficientMemoryException("The length of data is too large to fit in the queue.");
            }

            AddRange(data, (UInt16)data.Length);
        }

        public void AddRange(byte[] data, UInt16 count)
        {
            if (count > this.Available)
            {
                throw new InsufficientMemoryException("Not enough room in the buffer for the new data.");
            }

            if (count > data.Length)
            {
                throw new ArgumentException("The count is greater than the number of bytes in the buffer.");
            }

            if (count == 0)
            {
                return;
            }

            // Writes only reach index Capacity - 1, so the last array slot stays unused.
            int spaceAvailableAtEnd = Capacity - head;
            if (count <= spaceAvailableAtEnd)
            {
                // Fits directly into the array, just advance the head
                Array.Copy(data, 0, buffer, head, count);
                // When the write ends exactly at Capacity, AdvanceCounter moves head back to 0.
                AdvanceCounter(ref this.head, count);
            }
            else
            {
                // Put what we can into the end of the array and the rest to the beginning
                int wrapByteCount = count - spaceAvailableAtEnd;
                Array.Copy(data, 0, buffer, head, spaceAvailableAtEnd);
                Array.Copy(data, spaceAvailableAtEnd, buffer, 0, wrapByteCount);
                // With Capacity 10, head 8 and 5 bytes, 2 bytes go at the end and 3 at the start,
                // leaving head at 3.
                head = (UInt16)wrapByteCount;
            }
        }

        public byte Peek()
        {
            if (Count == 0)
            {
                throw new InsufficientMemoryException("No bytes available in the queue.");
            }

            return buffer[tail];
        }

        public byte[] Peek(UInt16 count)
        {
            return InternalPeek(count, false);
        }

        public byte[] Get(UInt16 count)
        {
            return InternalPeek(count, true);
        }

        public void Remove()
        {
            InternalPeek(1, true);
        }

        public void Remove(UInt16 count)
        {
            InternalPeek(count, true);
        }

        #endregion

        #region Private Methods

        private byte[] InternalPeek(UInt16 count, Boolean advanceQueue = false)
        {
            if (Count < count)
            {
                throw new InsufficientMemoryException("Not enough bytes available in the queue.");
            }

            byte[] output = new byte[count];

            // Reads wrap at Capacity, the same limit writes use, so both sides agree on the array
            // layout.
            int spaceAvailableAtEnd = Capacity - tail;
            if (count <= spaceAvailableAtEnd)
            {
                // Fits directly into the array, just advance the tail
                Array.Copy(buffer, tail, output, 0, count);
                if (advanceQueue)
                {
                    AdvanceCounter(ref this.tail, count);
                }
            }
            else
            {
                // Put what we can into the end of the array and the rest to the beginning
                int wrapByteCount = count - spaceAvailableAtEnd;
                Array.Copy(buffer, tail, output, 0, spaceAvailableAtEnd);
                Array.Copy(buffer, 0, output, spaceAvailableAtEnd, wrapByteCount);
                if (advanceQueue)
                {
                    // Only a read that advances the queue moves tail; Peek leaves it in place.
                    tail = (UInt16)wrapByteCount;
                }
            }

            return output;
        }

        private void AdvanceCounter(ref UInt16 counter, UInt16 count)
        {
            // "count" is already checked for availability - move the position and copy the bytes
            counter += count;

            // Wraps to 0 rather than taking the remainder, which is right only when counter lands
            // exactly on Capacity.
            if (counter >= this.Capacity)
            {
                // wrapped around the end - restart from the beginning
                counter = 0;
            }
        }
        #endregion
    }
}
