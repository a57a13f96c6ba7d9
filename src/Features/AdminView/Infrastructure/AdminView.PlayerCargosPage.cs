/*
 * Keeps the admin cargo tab in the hub in step with whether the local player is an admin and the
 * feature runs, and builds its page. Tick, throttled to every two seconds, decides whether the tab
 * is wanted, and Apply adds or removes it; adding first makes sure the report RPCs are registered.
 * Build is handed to the hub as the page factory. It asks peers for fresh reports when due and
 * renders one section per stored report, marking old ones with their age.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CargoToGo.Configuration;
using CargoToGo.Core;
using CargoToGo.Features.AdminView.Domain;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;

namespace CargoToGo.Features.AdminView.Infrastructure
{
    /// <summary>
    /// The "Player cargos" page, shown only to admins and the host, reachable
    /// only from the hub like every other page. It lists what every tracked
    /// player carries right now: the piece, how many cargos, and which
    /// materials they contain.
    /// </summary>
    internal static class PlayerCargosPage
    {
        internal const string TabId = "player-cargos";
        private const int TabOrder = 20;
        /// <summary>How often the tab is added or taken away, seconds.</summary>
        private const float TickSeconds = 2.0f;
        private const double LogEvery = 5.0;
        /// <summary>
        /// Holds the Time.time of the next due tick; it starts at 0, so the first call is due.
        /// </summary>
        private static float _nextTick;

        internal static bool Shown { get { return KyHub.HasTab("com.velvemex.CargoToGo", TabId); } }

        /// <summary>
        /// Throttled to seconds by itself. Adds the tab for an admin while the
        /// feature is running, takes it away again when either stops being true.
        /// </summary>
        internal static bool Tick()
        {
            // Only due calls touch the hub; the return value says whether this call was due.
            var due = Time.time >= _nextTick;
            if (due)
            {
                _nextTick = Time.time + TickSeconds;
                // Wanted needs all three at once; losing any of them takes the tab away on the
                // next due tick.
                var wanted = AdminViewFeature.Running
                    && Player.m_localPlayer != null && CargoReportNet.AdminSelf();
                Apply(wanted, Shown);
            }
            if (RuleLog.IsOn()) ModLog.Every("PlayerCargosPage.Tick", RuleLog.StatusSeconds,
                "PlayerCargosPage.Tick: returns " + due);
            return due;
        }

        /// <summary>Takes the tab away; true when it is gone.</summary>
        internal static bool Remove()
        {
            KyHub.RemoveTab("com.velvemex.CargoToGo", TabId);
            var gone = !Shown;
            ModLog.Verbose("PlayerCargosPage.Remove: returns " + gone);
            return gone;
        }

        /// <summary>
        /// Built fresh on every hub open, so a newly connected admin joins and a
        /// gone player leaves.
        /// </summary>
        internal static KyPage Build()
        {
            var page = new KyPage();
            // A non-admin gets only a note, and no request is sent.
            if (!CargoReportNet.AdminSelf())
            {
                page.Section(Loc.T("cg_admin_title")).Note(Loc.T("cg_admin_only"));
                ModLog.Verbose("PlayerCargosPage.Build: returns the admins-only note - sections="
                    + page.Sections.Count + ", admin=false");
                return page;
            }
            // Asks peers now if the interval allows; their answers arrive later, so this build
            // shows only reports already stored.
            CargoReportNet.RequestIfDue();
            var now = Time.time;
            int shown = 0;
            foreach (var pair in CargoReportNet.Latest)
            {
                AddPlayer(page, pair.Value, now);
                shown++;
            }
            // Reached when no report is stored yet, for example right after the first request.
            if (shown == 0)
            {
                page.Section(Loc.T("cg_admin_title")).Note(Loc.T("cg_admin_waiting"));
            }
            // The interval of 5 seconds is put into the about text in place of {0}.
            page.Section(Loc.T("cg_admin_about")).Note(Loc.T("cg_admin_about_text")
                .Replace("{0}", AdminViewRules.RequestInterval.ToString(CultureInfo.InvariantCulture)));
            ModLog.Verbose("PlayerCargosPage.Build: returns " + shown + " player section(s)");
            return page;
        }

        /// <summary>
        /// Add when wanted and absent, remove when not wanted and present, log
        /// the transitions only.
        /// </summary>
        private static void Apply(bool wanted, bool shown)
        {
            if (wanted && !shown)
            {
                // Registered before the tab exists, so reports requested from the page have a
                // handler.
                CargoReportNet.EnsureRegistered();
                // Build is handed over as the page factory, not called here.
                var tab = KyHub.AddPage("com.velvemex.CargoToGo", TabId, Loc.T("cg_admin_title"), Build, TabOrder);
                ModLog.Info("Admin view: 'Player cargos' tab " + (tab != null ? "added" : "FAILED") + ".");
            }
            else if (!wanted && shown)
            {
                KyHub.RemoveTab("com.velvemex.CargoToGo", TabId);
                ModLog.Info("Admin view: 'Player cargos' tab removed (feature running "
                    + AdminViewFeature.Running + ", admin / host " + CargoReportNet.AdminSelf() + ").");
            }
            else
            {
                // The message is built before the call, so EnsureRegistered runs on every
                // no-change tick while wanted, whether or not the line is written.
                ModLog.Every("PlayerCargosPage.Apply", LogEvery,
                    "PlayerCargosPage.Apply: no change - wanted=" + wanted + ", shown=" + shown
                    + ", registered=" + (!wanted || CargoReportNet.EnsureRegistered()));
            }
        }

        private static void AddPlayer(KyPage page, PlayerCargoReport report, double now)
        {
            // With StaleAfter at 20 seconds, a report received at 100 reads as stale from just
            // after 120; at 125 the header shows an age of 25.
            var stale = AdminViewRules.IsStale(now, report.Received, AdminViewRules.StaleAfter);
            // Clamped at 0, so a receive time ahead of now never prints a negative age.
            var age = Mathf.Max(0, (int)(now - report.Received));
            var section = page.Section(stale
                ? report.Name + " " + Loc.T("cg_admin_stale").Replace("{0}", age.ToString(CultureInfo.InvariantCulture))
                : report.Name);
            // A player carrying no cargo gets a note instead of an empty table.
            if (report.Lines.Count == 0)
            {
                section.Note(Loc.T("cg_admin_none"));
                ModLog.Verbose("PlayerCargosPage.AddPlayer: " + report.Name + " - lines=" + report.Lines.Count
                    + ", stale=" + stale);
                return;
            }
            // Builds one row per line: the piece, the cargo count, and the materials of all cargos
            // of that line together.
            var rows = new List<IList<KyCell>>();
            foreach (var line in report.Lines)
            {
                rows.Add(new List<KyCell>
                {
                    KyCell.Label(PieceText(line.PieceToken, line.Piece)),
                    KyCell.Label(line.Count.ToString(CultureInfo.InvariantCulture)),
                    KyCell.Label(AdminViewRules.ContentsText(line.Materials, line.Count, Localized)),
                });
            }
            section.Table(new List<string> { Loc.T("cg_admin_piece"), Loc.T("cg_admin_cargos"), Loc.T("cg_admin_contents") }, rows);
            ModLog.Verbose("PlayerCargosPage.AddPlayer: " + report.Name + " - lines=" + report.Lines.Count
                + ", stale=" + stale);
        }

        /// <summary>The token localized, the sent name when there is no token.</summary>
        private static string PieceText(string token, string fallback)
        {
            var text = string.IsNullOrEmpty(token) ? fallback : Localized(token);
            ModLog.Every("PlayerCargosPage.PieceText", LogEvery,
                "PlayerCargosPage.PieceText: returns " + text + " - token=" + token);
            return text;
        }

        private static string Localized(string token)
        {
            // Without a localization instance, the token is shown as it is.
            var text = Localization.instance != null ? Localization.instance.Localize(token) : token;
            ModLog.Every("PlayerCargosPage.Localized", LogEvery,
                "PlayerCargosPage.Localized: returns " + text + " - token=" + token);
            return text;
        }
    }
}
