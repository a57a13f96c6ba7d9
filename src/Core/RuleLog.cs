/*
 * Gates debug logging behind a sink and a debug switch, both set from outside, and throttles
 * repeated lines per key. Every keeps the last write time of each key against one stopwatch, under
 * a lock, and writes only when enough time has passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CargoToGo.Core
{
    /// <summary>
    /// The one place the hot paths write their rule log: behind the debug
    /// setting, nothing written when it is off.
    /// </summary>
    public static class RuleLog
    {
        /// <summary>Seconds between two status lines of one thing.</summary>
        internal const double StatusSeconds = 2.0;
        private const double MillisecondsPerSecond = 1000.0;
        private static readonly Dictionary<string, long> LastWritten = new Dictionary<string, long>();
        /// <summary>
        /// One clock is started with the class, so write times are comparable across keys.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Where the lines go.</summary>
        public static Action<string> Sink { get; set; }
        /// <summary>Whether the debug setting is on.</summary>
        public static Func<bool> DebugOn { get; set; }

        /// <summary>True when a line would be written: a sink, the setting on - the cost to guard a heavy line with.</summary>
        public static bool On { get { return Sink != null && DebugOn != null && DebugOn(); } }

        /// <summary>True when a line would be written.</summary>
        public static bool IsOn()
        {
            return On;
        }

        /// <summary>Every call.</summary>
        public static void Verbose(string message)
        {
            if (On) Sink(message);
        }

        /// <summary>
        /// At most one line per key per <paramref name="seconds"/>. Returns
        /// whether the line went out, so a rate counter can count what was
        /// actually written.
        /// </summary>
        public static bool Every(string key, double seconds, string message)
        {
            // When logging is off, no timestamp is stored, so the first line for a key after
            // switching on always goes out.
            if (!On) return false;
            var now = Clock.ElapsedMilliseconds;
            lock (LastWritten)
            {
                long last;
                // With seconds 2 and the last write at 1000 ms, a call at 2500 ms is dropped and
                // one at 3000 ms goes out.
                if (LastWritten.TryGetValue(key, out last) && now - last < seconds * MillisecondsPerSecond) return false;
                LastWritten[key] = now;
            }
            Sink(message);
            return true;
        }
    }
}
