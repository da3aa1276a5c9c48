using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;

/// <summary>
/// <para>
/// Serializes in-process work keyed by an order guid. Entries are reference
/// counted and removed once no caller holds or waits for them.
/// </para>
/// </summary>
public static class KlarnaOrderLock
{
    private sealed class KlarnaOrderLockEntry
    {
        public readonly System.Threading.SemaphoreSlim Gate = new System.Threading.SemaphoreSlim(1, 1);
        public int RefCount;
    }

    private static readonly Dictionary<Guid, KlarnaOrderLockEntry> Locks = new Dictionary<Guid, KlarnaOrderLockEntry>();
    private static readonly object Registry = new object();

    /// <summary>
    /// Acquires the lock for <paramref name="orderGuid"/>, waiting at most
    /// <paramref name="timeoutMs"/>. On timeout the returned handle has
    /// Entered == false.
    /// </summary>
    public static async Task<Handle> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        KlarnaOrderLockEntry entry;
        lock (Registry)
        {
            if (!Locks.TryGetValue(orderGuid, out entry))
            {
                entry = new KlarnaOrderLockEntry();
                Locks[orderGuid] = entry;
            }
            entry.RefCount++;
        }

        bool entered;
        try { entered = await entry.Gate.WaitAsync(timeoutMs); }
        catch { Release(orderGuid, entry, false); throw; }

        return new Handle(orderGuid, entry, entered);
    }

    private static void Release(Guid orderGuid, KlarnaOrderLockEntry entry, bool entered)
    {
        if (entered) entry.Gate.Release();
        lock (Registry)
        {
            entry.RefCount--;
            if (entry.RefCount <= 0 && Locks.TryGetValue(orderGuid, out var cur) && ReferenceEquals(cur, entry))
                Locks.Remove(orderGuid);
        }
    }

    public sealed class Handle : IDisposable
    {
        private readonly Guid _orderGuid;
        private readonly KlarnaOrderLockEntry _entry;
        private bool _done;

        internal Handle(Guid orderGuid, object entry, bool entered)
        { _orderGuid = orderGuid; _entry = (KlarnaOrderLockEntry)entry; Entered = entered; }

        public bool Entered { get; }

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            Release(_orderGuid, _entry, Entered);
        }
    }
}
