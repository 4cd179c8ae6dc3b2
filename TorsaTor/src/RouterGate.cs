using System;
using System.Collections.Generic;
using System.Threading;

namespace TorsaTor
{
    // One in-flight operation per router + a minimum gap between operations, so fast or repeated
    // taps / refreshes don't pound the router API.
    public static class RouterGate
    {
        class Slot
        {
            public bool Busy;
            public long LastStartUtcMs;
        }

        static readonly object gate = new object();
        static readonly Dictionary<string, Slot> slots = new Dictionary<string, Slot>();

        static Slot For(string key)
        {
            Slot s;
            if (!slots.TryGetValue(key, out s)) { s = new Slot(); slots[key] = s; }
            return s;
        }

        static long NowMs() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }

        // True if the caller may start now (and is recorded as started); false if an operation is already
        // running OR one started inside the rate-limit window. The caller MUST pair a true return with End().
        public static bool TryBegin(string key, int minGapMs)
        {
            lock (gate)
            {
                Slot s = For(key);
                // A busy slot blocks even when minGapMs is 0, so there is at most one operation
                // per key.
                if (s.Busy) return false;
                long now = NowMs();
                // The gap is measured from the last start, not the last end. LastStartUtcMs 0
                // marks a key that has never run, so its first call is never throttled.
                if (minGapMs > 0 && s.LastStartUtcMs > 0 && (now - s.LastStartUtcMs) < minGapMs) return false;
                s.Busy = true;
                // The start time is recorded only on success, so a rejected call does not push the
                // window forward.
                s.LastStartUtcMs = now;
                return true;
            }
        }

        public static void End(string key)
        {
            // End on a key that never began simply creates an idle slot.
            lock (gate) { Slot s = For(key); s.Busy = false; }
        }

        public static bool Busy(string key)
        {
            lock (gate) { return For(key).Busy; }
        }

        // Convenience for synchronous work: begin → run → end (end is unconditional). Returns false,
        // without running, when a re-entrant / too-soon call is rejected.
        public static bool Run(string key, int minGapMs, Action work)
        {
            if (!TryBegin(key, minGapMs)) return false;
            try { work(); return true; }
            finally { End(key); }
        }

        // Fire-and-forget variant: runs on the thread pool so the caller never blocks on the network.
        // Exceptions are swallowed.
        public static bool RunBackground(string key, int minGapMs, Action work)
        {
            if (!TryBegin(key, minGapMs)) return false;
            // End runs in the worker's finally, so the slot is freed even when work throws.
            ThreadPool.QueueUserWorkItem(delegate(object sender)
            {
                try { work(); }
                catch { }
                finally { End(key); }
            });
            return true;
        }
    }
}
