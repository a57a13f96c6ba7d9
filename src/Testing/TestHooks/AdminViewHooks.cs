/*
 * Test hooks that drive and read the admin view of players' cargos. AdminTab ticks the page and
 * AdminRequest forces a report request. AdminReports and AdminPage turn the latest reports and the
 * freshly built page into text. AdminCountersMark and AdminCounters measure how CargoReportNet's
 * four counters move between two calls. The mark array is shared between them, so a test calls
 * AdminCountersMark before the action it checks and AdminCounters after it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CargoToGo.Features.AdminView.Infrastructure;
using CargoToGo.Shared;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;

namespace CargoToGo.Testing.TestHooks
{
    // Test hooks of the admin view page.
    internal static class AdminViewHooks
    {
        // The counters as AdminCountersMark last saw them.
        private static int[] _mark = new int[4];

        // Ticks the page once and returns whether it is shown.
        [TestHook("CargoToGo.adminTab")]
        private static bool AdminTab()
        {
            PlayerCargosPage.Tick();
            bool shown = PlayerCargosPage.Shown;
            ModLog.Verbose(string.Format("AdminViewHooks.AdminTab: returns {0}", shown));
            return shown;
        }

        // Resets the request throttle and asks again; returns whether a
        // request went out.
        [TestHook("CargoToGo.adminRequest")]
        private static bool AdminRequest()
        {
            CargoReportNet.ResetThrottle();
            bool sent = CargoReportNet.RequestIfDue();
            ModLog.Verbose(string.Format("AdminViewHooks.AdminRequest: returns {0}", sent));
            return sent;
        }

        // One entry per player answered: its name and every cargo kind it
        // carries, read off the latest reports.
        [TestHook("CargoToGo.adminReports")]
        private static string AdminReports()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<long, PlayerCargoReport> kv in CargoReportNet.Latest)
            {
                // Each player gives "Name: Piece xCount (contents);" per cargo line, then a space
                // between players.
                sb.Append(kv.Value.Name).Append(':');
                foreach (CargoToGo.Features.AdminView.Domain.CargoLine line in kv.Value.Lines)
                    sb.Append(' ').Append(line.Piece).Append(" x").Append(line.Count)
                        .Append(" (").Append(CargoToGo.Features.AdminView.Domain.AdminViewRules
                            .ContentsText(line.Materials, line.Count, null)).Append(");");
                sb.Append(' ');
            }
            // TrimEnd drops the trailing space, and with no reports the hook returns "none"
            // instead of an empty string.
            string text = sb.Length > 0 ? sb.ToString().TrimEnd() : "none";
            ModLog.Verbose("AdminViewHooks.AdminReports: returns " + text);
            return text;
        }

        // Remembers the counters; AdminCounters reports how far they have
        // moved since.
        [TestHook("CargoToGo.adminCountersMark")]
        private static string AdminCountersMark()
        {
            _mark = new[] { CargoReportNet.Answered, CargoReportNet.Refused,
                CargoReportNet.Accepted, CargoReportNet.Ignored };
            string text = CountersText(_mark[0], _mark[1], _mark[2], _mark[3]);
            ModLog.Verbose("AdminViewHooks.AdminCountersMark: remembered " + text);
            return text;
        }

        // What the counters did since AdminCountersMark.
        [TestHook("CargoToGo.adminCounters")]
        private static string AdminCounters()
        {
            // Example: answered marked at 5 and now 8 gives answered 3.
            string text = CountersText(
                CargoReportNet.Answered - _mark[0], CargoReportNet.Refused - _mark[1],
                CargoReportNet.Accepted - _mark[2], CargoReportNet.Ignored - _mark[3]);
            ModLog.Verbose("AdminViewHooks.AdminCounters: returns " + text +
                " (mark " + string.Join(",", _mark) + ")");
            return text;
        }

        private static string CountersText(int answered, int refused, int accepted,
            int ignored)
        {
            string text = string.Format("answered {0} refused {1} accepted {2} ignored {3}",
                answered, refused, accepted, ignored);
            ModLog.Verbose("AdminViewHooks.CountersText: returns " + text);
            return text;
        }

        // The title of each section the page builds.
        [TestHook("CargoToGo.adminPage")]
        private static string AdminPage()
        {
            StringBuilder sb = new StringBuilder();
            // The page is built fresh here, so the titles reflect the reports at this moment. Each
            // title, the last included, is followed by " | ".
            foreach (KySection section in PlayerCargosPage.Build().Sections)
                sb.Append(section.Title).Append(" | ");
            string text = sb.ToString();
            ModLog.Verbose("AdminViewHooks.AdminPage: returns " + text);
            return text;
        }
    }
}
