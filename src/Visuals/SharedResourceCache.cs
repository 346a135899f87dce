/*
 * Keeps disposable values under string keys and hands out leases on them. A value with no lease
 * left turns idle and stays cached for the next Acquire; once idle bytes pass the budget or idle
 * entries the limit, the longest-idle values are dropped and disposed. Each value is measured
 * once, when it is cached. Clear drops every entry: idle values are disposed at once, leased ones
 * when their last lease ends. Used on the Unity main thread only, so nothing is locked.
 */
using System;
using System.Collections.Generic;

namespace VanillaBarrelPlus.Visuals;

internal sealed class SharedResourceCache<T>(long idleBudgetBytes, int idleEntryLimit, Func<T, long> measure)
    where T : class, IDisposable
{
    private readonly Dictionary<string, Entry> _entries = new();
    /// <summary>
    /// Idle entries in the order they turned idle, so the first is the longest idle.
    /// </summary>
    private readonly LinkedList<Entry> _idle = new();

    internal long RetainedBytes { get; private set; }
    internal long IdleBytes { get; private set; }

    /// <summary>
    /// Calls factory only when nothing is cached under key. A null from it gives a null lease and
    /// caches nothing.
    /// </summary>
    internal Lease Acquire(string key, Func<T> factory)
    {
        if (_entries.TryGetValue(key, out Entry entry)) return Take(entry);
        T value = factory();
        if (value == null) return null;
        entry = new Entry(key, value, measure(value));
        _entries.Add(key, entry);
        RetainedBytes += entry.Bytes;
        return Take(entry);
    }

    internal Lease TryAcquire(string key) => _entries.TryGetValue(key, out Entry entry) ? Take(entry) : null;

    internal void Clear()
    {
        foreach (Entry entry in _idle) entry.Value.Dispose();
        _idle.Clear();
        _entries.Clear();
        RetainedBytes = 0;
        IdleBytes = 0;
    }

    private Lease Take(Entry entry)
    {
        if (entry.IdleNode != null)
        {
            _idle.Remove(entry.IdleNode);
            entry.IdleNode = null;
            IdleBytes -= entry.Bytes;
        }
        entry.Leases++;
        return new Lease(entry.Value, () => Release(entry));
    }

    /// <summary>
    /// An entry that Clear dropped is no longer the one under its key, so its value is disposed
    /// with its last lease instead of turning idle.
    /// </summary>
    private void Release(Entry entry)
    {
        if (--entry.Leases > 0) return;
        if (!_entries.TryGetValue(entry.Key, out Entry current) || current != entry)
        {
            entry.Value.Dispose();
            return;
        }
        entry.IdleNode = _idle.AddLast(entry);
        IdleBytes += entry.Bytes;
        while (_idle.Count > 0 && (IdleBytes > idleBudgetBytes || _idle.Count > idleEntryLimit))
        {
            Entry oldest = _idle.First.Value;
            _idle.RemoveFirst();
            _entries.Remove(oldest.Key);
            RetainedBytes -= oldest.Bytes;
            IdleBytes -= oldest.Bytes;
            oldest.Value.Dispose();
        }
    }

    private sealed class Entry(string key, T value, long bytes)
    {
        internal readonly string Key = key;
        internal readonly T Value = value;
        internal readonly long Bytes = bytes;
        internal int Leases;
        /// <summary>
        /// Set while the entry is idle, so Take can unlink it without searching.
        /// </summary>
        internal LinkedListNode<Entry> IdleNode;
    }

    /// <summary>
    /// Dispose releases the hold only the first time; later calls do nothing.
    /// </summary>
    internal sealed class Lease(T value, Action release) : IDisposable
    {
        private Action _release = release;

        internal T Value { get; } = value;

        public void Dispose()
        {
            Action release = _release;
            _release = null;
            release?.Invoke();
        }
    }
}
