/*
 * Takes a snapshot of timestamp, frame, thread id and per-generation GC collection counts, but
 * only when the logger has debug logging enabled, and otherwise stays inert. Finish records the
 * end values and returns the struct. Complete writes a single debug line with the elapsed
 * milliseconds and GC deltas. Finish must run before Complete, or the end fields stay zero and
 * totalMs is computed from 0 minus start.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Almanac.Runtime
{
    /// <summary>Measures elapsed ticks, frames and GC collections and logs them at debug level.</summary>
    internal struct StallTiming
    {
        /// <summary>
        /// Null means timing is disabled, and Enabled reads this field.
        /// </summary>
        private readonly CyribexLog log;
        private readonly long start;
        private readonly int frame;
        private readonly int thread;
        private readonly int gc0;
        private readonly int gc1;
        private readonly int gc2;
        private long end;
        private int endFrame;
        private int deltaGc0;
        private int deltaGc1;
        private int deltaGc2;

        internal bool Enabled => log != null;

        internal StallTiming(CyribexLog logger)
        {
            // A struct constructor must assign every field before it uses an instance member, and
            // Enabled is one. The zeros are then replaced below when enabled.
            start = 0L; frame = 0; thread = 0;
            gc0 = 0; gc1 = 0; gc2 = 0;
            end = 0L;
            endFrame = deltaGc0 = deltaGc1 = deltaGc2 = 0;
            // The logger is kept only when debug logging is enabled, so a disabled instance costs
            // no clock or GC reads.
            log = logger != null && logger.IsEnabled(LogSeverity.Debug) ? logger : null;
            start = Enabled ? Stopwatch.GetTimestamp() : 0L;
            frame = Enabled ? Time.frameCount : 0;
            thread = Enabled ? Thread.CurrentThread.ManagedThreadId : 0;
            gc0 = Enabled ? GC.CollectionCount(0) : 0;
            gc1 = Enabled ? GC.CollectionCount(1) : 0;
            gc2 = Enabled ? GC.CollectionCount(2) : 0;
        }

        internal static string Ms(long ticks)
        {
            // Converts ticks to milliseconds with three decimals using the invariant culture. For
            // example, 25,000 ticks at a frequency of 10,000,000 gives "2.500".
            return (ticks * 1000d / Stopwatch.Frequency).ToString("0.000", CultureInfo.InvariantCulture);
        }

        internal StallTiming Finish()
        {
            if (Enabled)
            {
                end = Stopwatch.GetTimestamp();
                endFrame = Time.frameCount;
                // Counts how many collections of each generation happened between construction and
                // Finish.
                deltaGc0 = GC.CollectionCount(0) - gc0;
                deltaGc1 = GC.CollectionCount(1) - gc1;
                deltaGc2 = GC.CollectionCount(2) - gc2;
            }
            return this;
        }

        internal void Complete(string name, string details)
        {
            if (!Enabled) return;
            // Logging failures are swallowed so timing can never throw into the caller.
            try
            {
                log.Debug("StallTiming " + name + " frame=" + frame + " endFrame=" + endFrame + " thread=" + thread +
                    " startTicks=" + start + " endTicks=" + end + " totalMs=" + Ms(end - start) +
                    " gc=" + deltaGc0 + "/" + deltaGc1 + "/" + deltaGc2 + " " + details);
            }
            catch { }
        }
    }
}
