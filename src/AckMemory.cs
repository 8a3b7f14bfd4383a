using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// <summary>The newest acks by command id, so a resent command gets its stored ack back. Thread-safe;
    /// past the capacity the oldest ack is forgotten.</summary>
    internal sealed class AckMemory
    {
        readonly int capacity;
        readonly Dictionary<string, string> acks = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly Queue<string> order = new Queue<string>();   // ids, oldest first

        public AckMemory(int capacity) { this.capacity = capacity; }

        /// <summary>The stored ack, else null.</summary>
        public string Get(string cmdId)
        {
            string ack;
            lock (acks) return acks.TryGetValue(cmdId, out ack) ? ack : null;
        }

        public void Put(string cmdId, string ack)
        {
            lock (acks)
            {
                if (!acks.ContainsKey(cmdId)) order.Enqueue(cmdId);
                acks[cmdId] = ack;
                while (order.Count > capacity) acks.Remove(order.Dequeue());
            }
        }
    }
}
