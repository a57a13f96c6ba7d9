/*
 * Carries one player's cargo report as read-only values set once in the constructor; the lines
 * list is stored as given, and a null list is logged as zero lines.
 */
using System.Collections.Generic;
using CargoToGo.Features.AdminView.Domain;
using KydlCore.Common;

namespace CargoToGo.Features.AdminView.Infrastructure
{
    // One player's cargo report: the player's name, the total received,
    // and the cargo lines
    internal sealed class PlayerCargoReport
    {
        internal PlayerCargoReport(string name, double received, List<CargoLine> lines)
        {
            Name = name;
            Received = received;
            Lines = lines;
            ModLog.Verbose($"PlayerCargoReport(name={name}, received={received}, lines={lines?.Count ?? 0})");
        }

        internal string Name { get; }
        internal double Received { get; }
        internal List<CargoLine> Lines { get; }
    }
}
