using System;
using System.Collections.Generic;

namespace JalroLin.Core.Runtime
{
    /// <summary>
    /// Backing store for parked read results: the text is kept here under an id and a
    /// consumer pages it back later.
    /// Bounded two ways: a TTL, so an id does not live forever, and LRU capacity so a chatty
    /// client cannot walk the process size up.
    /// </summary>
    public sealed class ToolResultStore
    {
        public const int DefaultCapacity = 32;
        public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(60);

        private sealed class Entry
        {
            public string Id, Tool, Text;
            public DateTime CreatedUtc;
        }

        private readonly int _capacity;
        private readonly TimeSpan _ttl;
        private readonly LinkedList<Entry> _lru = new LinkedList<Entry>();
        private readonly Dictionary<string, LinkedListNode<Entry>> _map = new Dictionary<string, LinkedListNode<Entry>>(StringComparer.Ordinal);
        private readonly object _gate = new object();
        public Func<DateTime> UtcNow = () => DateTime.UtcNow;

        public ToolResultStore(int capacity = DefaultCapacity, TimeSpan? ttl = null)
        {
            _capacity = Math.Max(1, capacity);
            _ttl = ttl ?? DefaultTtl;
        }

        public int Count
        {
            get { lock (_gate) return _map.Count; }
        }

        /// <summary>Parks a text under a fresh 12-hex id.</summary>
        public string Put(string tool, string text)
        {
            // 12 hex characters from a new GUID. No collision check is made.
            var id = Guid.NewGuid().ToString("N").Substring(0, 12);
            lock (_gate)
            {
                var node = _lru.AddFirst(new Entry { Id = id, Tool = tool, Text = text, CreatedUtc = UtcNow() });
                _map[id] = node;
                // Adding past capacity evicts the least recently used entries. With capacity 32,
                // the 33rd Put drops the oldest one.
                while (_map.Count > _capacity)
                {
                    var oldest = _lru.Last;
                    _lru.RemoveLast();
                    _map.Remove(oldest.Value.Id);
                }
            }
            return id;
        }

        /// <summary>Looks up a parked text. A hit refreshes its LRU position (paging keeps it alive).</summary>
        public bool TryGet(string id, out string tool, out string text)
        {
            tool = null; text = null;
            if (string.IsNullOrEmpty(id)) return false;
            lock (_gate)
            {
                if (!_map.TryGetValue(id, out var node)) return false;
                // The TTL counts from Put, not from the last read. Paging keeps an entry's LRU
                // position fresh but does not extend its lifetime.
                if (UtcNow() - node.Value.CreatedUtc > _ttl)
                {
                    _lru.Remove(node);
                    _map.Remove(id);
                    return false;
                }
                _lru.Remove(node);
                _lru.AddFirst(node);
                tool = node.Value.Tool;
                text = node.Value.Text;
                return true;
            }
        }
    }
}
