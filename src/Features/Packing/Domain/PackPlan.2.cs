using System;

namespace CargoToGo.Features.Packing.Domain
{
  /// <summary>
  /// Pure math of spreading a wanted amount over available stacks, in array order.
  /// </summary>
  internal static class PackPlan
  {
    /// <summary>
    /// How much to take from each index given what is available: in array order, each index drained before the next
    /// is used (wanted beyond what is available = take everything). Never more than what each index has; an empty
    /// result when there is no array.
    /// </summary>
    internal static int[] Allocate(int[] available, int wanted)
    {
      if (available == null)
      {
        return new int[0];
      }

      var took = new int[available.Length];
      // Example: available {3, 5, 2} and wanted 6 give {3, 3, 0}. Negative counts are taken as 0,
      // and a wanted of 0 or less leaves every entry at 0.
      for (int to = wanted, i = 0; i < available.Length && to > 0; i++)
      {
        int give = Math.Min(to, Math.Max(0, available[i]));
        took[i] = give;
        to -= give;
      }

      return took;
    }

    /// <summary>Whether what is there covers the wanted amount.</summary>
    internal static bool Covers(int[] available, int wanted)
    {
      if (wanted <= 0) return true;
      if (available == null) return false;
      // Summed as long so that many large stacks cannot overflow before reaching wanted.
      long have = 0;
      foreach (int v in available)
      {
        if (v > 0) have += v;
        if (have >= wanted) return true;
      }

      return false;
    }

    /// <summary>How much of the wanted amount those taken numbers don't cover (0 when they cover it).</summary>
    internal static int Shortfall(int wanted, int[] took)
    {
      long got = 0;
      if (took != null)
      {
        foreach (int v in took)
        {
          if (v > 0) got += v;
        }
      }

      // Example: wanted 6 with took {2} gives 4; with took {3, 3} gives 0. A negative wanted also
      // gives 0.
      long gap = wanted - got;
      return (int)Math.Max(0L, gap);
    }
  }
}
