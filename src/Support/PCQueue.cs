using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A producer-consumer queue served by its own thread: each item is handed to onDequeued in
    /// order, and a handler that throws is reported through onException.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        public event Action<T> onDequeued;
        public event Action<string, Exception> onException;

        private readonly string asName;
        private readonly BlockingCollection<T> apItems;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            asName  = name;
            apItems = new BlockingCollection<T>(capacity);

            new Thread(aoServe) { Name = name, Priority = priority, IsBackground = true }.Start();
        }

        /// <summary>
        /// False when the queue is full or disposed.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            try
            {
                return apItems.TryAdd(item);
            }
            catch (InvalidOperationException)
            { return false; } // disposed
        }
        private void aoServe()
        {
            foreach (var leItem in apItems.GetConsumingEnumerable())
            {
                try
                {
                    onDequeued?.Invoke(leItem);
                }
                catch (Exception e)
                { onException?.Invoke("PCQueue " + asName, e); }
            }
        }
        public void Dispose()
        {
            apItems.CompleteAdding();
        }
    }
}
