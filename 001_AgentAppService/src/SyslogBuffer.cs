/*
 * Keeps the most recent syslog events in a thread-safe queue and drops the oldest once the count
 * passes capacity.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using AgentApp.Core;

namespace AgentApp.Service
{
    public class SyslogBuffer
    {
        private readonly int capacity;
        private readonly ConcurrentQueue<SyslogEventInfo> queue = new();

        public SyslogBuffer(int capacity = 500)
        {
            this.capacity = capacity;
        }

        public void Add(SyslogEventInfo syslogEvent)
        {
            queue.Enqueue(syslogEvent);
            // Dequeues from the head, so with capacity 500 the 501st add discards the first event
            // and the newest stay.
            while (queue.Count > capacity && queue.TryDequeue(out _))
            {
            }
        }

        public List<SyslogEventInfo> Snapshot() => queue.ToList();

        public void Clear()
        {
            while (queue.TryDequeue(out _))
            {
            }
        }
    }
}
