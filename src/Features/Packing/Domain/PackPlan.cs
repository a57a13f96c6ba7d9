/*
 * Splits a request across sources and checks the totals with plain int arrays. Allocate fills
 * sources greedily in array order. Covers and its helper ReachesWanted answer whether the sources
 * could meet the request at all. Shortfall measures how much of the request the recorded takes
 * left unmet. None of the methods keep state, so they can be called in any order.
 */
using global::System;
using global::CargoToGo.Core;

namespace CargoToGo.Features.Packing.Domain {
    // Pure math, no game types: given how much each source holds and how much we want out
    // of them, how much should each one give. Kept as plain ints so the settle rules can be
    // reasoned about on their own.
    internal static class PackPlan {
        // How much to take from each source in turn, stopping when there's enough overall.
        // Returns an array as long as 'available'; entries can be 0.
        internal static int[] Allocate(int[] available, int wanted) {
            if (RuleLog.IsOn()) RuleLog.Every("PackPlan.Allocate", RuleLog.StatusSeconds, "PackPlan.Allocate(available=" + available + ", wanted=" + wanted + ")");
            if (available == null) {
                int[] none = new int[0];
                if (RuleLog.IsOn()) RuleLog.Every("PackPlan.Allocate:16", RuleLog.StatusSeconds, "PackPlan.Allocate: returns " + none + " (line 16)");
                return none;
            }
            // The result is always as long as the input, so callers can pair each entry with its
            // source by index; sources never reached stay 0.
            int[] result = new int[available.Length];
            int left = wanted;
            // Greedy in array order: earlier sources are drained first. For available [5, -2, 10]
            // and wanted 8, the result is [5, 0, 3]. A zero or negative wanted skips the loop
            // entirely and gives all zeros.
            for (int i = 0; i < available.Length && left > 0; i++) {
                // Negative holdings are treated as empty, so a bad count never adds to what is
                // left to take.
                int take = Math.Min(left, Math.Max(0, available[i]));
                result[i] = take;
                left -= take;
            }
            if (RuleLog.IsOn()) RuleLog.Every("PackPlan.Allocate:26", RuleLog.StatusSeconds, "PackPlan.Allocate: returns " + result + " (line 26)");
            return result;
        }

        // Whether the sources together hold at least 'wanted'. Nothing wanted is always covered.
        internal static bool Covers(int[] available, int wanted) {
            if (RuleLog.IsOn()) RuleLog.Every("PackPlan.Covers", RuleLog.StatusSeconds, "PackPlan.Covers(available=" + available + ", wanted=" + wanted + ")");
            // A null source list covers only a request of zero or less; otherwise the sum decides.
            bool result = wanted <= 0 || (available != null && ReachesWanted(available, wanted));
            if (RuleLog.IsOn()) RuleLog.Every("PackPlan.Covers:result", RuleLog.StatusSeconds, "PackPlan.Covers: returns " + result + " - inputs (available=" + available + ", wanted=" + wanted + ", nothing wanted " + (wanted <= 0) + ", no sources " + (available == null) + ")");
            return result;
        }

        // Sums the positive amounts of the sources and compares against the request.
        private static bool ReachesWanted(int[] available, int wanted) {
            // Summing into a long keeps many large holdings from overflowing before the
            // comparison.
            long total = 0;
            foreach (int held in available) if (held > 0) total += held;
            bool result = total >= wanted;
            if (RuleLog.IsOn()) RuleLog.Every("PackPlan.ReachesWanted", RuleLog.StatusSeconds, "PackPlan.ReachesWanted: returns " + result + " - sum " + total + ", wanted " + wanted + ", sources " + available.Length);
            return result;
        }

        // How many units of the request didn't come back moved - what went back in intact.
        // Never negative, even if the accounting says more came back than went out.
        internal static int Shortfall(int wanted, int[] took) {
            if (RuleLog.IsOn()) RuleLog.Every("PackPlan.Shortfall", RuleLog.StatusSeconds, "PackPlan.Shortfall(wanted=" + wanted + ", took=" + took + ")");
            long done = 0;
            // A null list counts as nothing taken, and negative records are ignored rather than
            // subtracted.
            if (took != null) foreach (int recorded in took) if (recorded > 0) done += recorded;
            // The subtraction runs in long and is floored at 0. The result can never exceed
            // wanted, so the cast back to int cannot overflow. For example, wanted 10 with took
            // [4, 3] gives 3.
            int result = (int)Math.Max(0L, wanted - done);
            if (RuleLog.IsOn()) RuleLog.Every("PackPlan.Shortfall:52", RuleLog.StatusSeconds, "PackPlan.Shortfall: returns " + result + " (line 52)");
            return result;
        }
    }
}
