/*
 * Holds the timing constants and the decisions of the admin cargo view, each depending only on its
 * arguments, so the network and page code only feed in times and flags. The request throttle and
 * the answer window both measure from the last request time, where -1 stands for none. The stale
 * check measures from when a report arrived. ContentsText turns one line's per-cargo materials
 * into a total for the row.
 */
using System.Collections.Generic;
using System.Text;
using CargoToGo.Core;

namespace CargoToGo.Features.AdminView.Domain
{
    internal static class AdminViewRules
    {
        /// <summary>How often one client asks everybody, seconds.</summary>
        internal const double RequestInterval = 5.0;
        /// <summary>How long after a request the answers are listened for, seconds.</summary>
        internal const double AnswerWindow = 15.0;
        /// <summary>A report is shown as old past this many seconds.</summary>
        internal const double StaleAfter = 20.0;

        /// <summary>
        /// Whether this peer tells the sender what it carries: the mod is on, and
        /// the sender is the server or an admin.
        /// </summary>
        internal static bool MayAnswer(bool modOn, bool senderIsServer, bool senderIsAdmin)
        {
            // When the mod is off, no answer goes out, even to the server.
            var answer = modOn && (senderIsServer || senderIsAdmin);
            if (RuleLog.IsOn()) RuleLog.Every("AdminViewRules.MayAnswer", RuleLog.StatusSeconds,
                "AdminViewRules.MayAnswer: returns " + answer + " - modOn=" + modOn
                + ", senderIsServer=" + senderIsServer + ", "
                + "senderIsAdmin=" + senderIsAdmin);
            return answer;
        }

        /// <summary>True when a new request may leave, also with no earlier one.</summary>
        internal static bool ShouldRequest(double now, double lastRequest, double interval)
        {
            // A negative last time means none yet, so the first call is due. With interval 5 and
            // last 100, a call at 104.9 is not due and one at 105 is.
            var due = lastRequest < 0 || now - lastRequest >= interval;
            if (RuleLog.IsOn()) RuleLog.Every("AdminViewRules.ShouldRequest", RuleLog.StatusSeconds,
                "AdminViewRules.ShouldRequest: returns " + due + " - now=" + now + ", lastRequest=" + lastRequest + ", "
                + "interval=" + interval);
            return due;
        }

        /// <summary>
        /// Whether an answer counts: this peer is an admin, it asked, and the
        /// answer is inside the window.
        /// </summary>
        internal static bool AcceptReport(bool selfIsAdmin, double now, double lastRequest, double window)
        {
            // A negative last time, or a clock behind it, rejects the report, while the window
            // edge counts: with last 100 and window 15, a report at exactly 115 is accepted. The
            // window is measured from the newest request, so a late answer to an earlier one still
            // counts while it lands within 15 seconds of that newest request.
            var accept = selfIsAdmin && lastRequest >= 0 && now >= lastRequest && now - lastRequest <= window;
            if (RuleLog.IsOn()) RuleLog.Every("AdminViewRules.AcceptReport", RuleLog.StatusSeconds,
                "AdminViewRules.AcceptReport: returns " + accept + " - selfIsAdmin=" + selfIsAdmin + ", now=" + now + ", "
                + "lastRequest=" + lastRequest + ", window=" + window);
            return accept;
        }

        internal static bool IsStale(double now, double received, double maxAge)
        {
            // The comparison is strictly greater, so a report exactly maxAge old is still fresh;
            // with 5-second requests and a 20-second limit, a player stays fresh only while
            // requests keep going out.
            var stale = now - received > maxAge;
            if (RuleLog.IsOn()) RuleLog.Every("AdminViewRules.IsStale", RuleLog.StatusSeconds,
                "AdminViewRules.IsStale: returns " + stale + " - now=" + now + ", received=" + received + ", maxAge=" + maxAge);
            return stale;
        }

        /// <summary>"Dolls x3, Iron kilo x6" for one player's row: what their cargos of that piece contain, in total.</summary>
        internal static string ContentsText(IList<MaterialAmount> perCargo, int count, System.Func<string, string> name)
        {
            // Each material's per-cargo amount is multiplied by the count: wood 10 and iron 2 per
            // cargo with 3 cargos give 'wood x30, iron x6', and no materials give '-'.
            var sb = new StringBuilder();
            foreach (var material in perCargo ?? new List<MaterialAmount>())
            {
                if (sb.Length > 0) sb.Append(", ");
                // With no name function, the raw token is shown.
                sb.Append(name != null ? name(material.Token) : material.Token).Append(" x").Append(material.Amount * count);
            }
            var text = sb.Length > 0 ? sb.ToString() : "-";
            if (RuleLog.IsOn()) RuleLog.Every("AdminViewRules.ContentsText", RuleLog.StatusSeconds,
                "AdminViewRules.ContentsText: returns " + text + " - count=" + count);
            return text;
        }
    }

    /// <summary>What a cargo's materials are worth of one of it, from the recipes.</summary>
    internal sealed class MaterialAmount
    {
        internal MaterialAmount(string token, int amount)
        {
            // Null tokens become empty strings, so callers never see null.
            Token = token ?? "";
            Amount = amount;
            if (RuleLog.IsOn()) RuleLog.Every("MaterialAmount.MaterialAmount", RuleLog.StatusSeconds,
                "MaterialAmount(token=" + Token + ", amount=" + amount + ")");
        }

        internal string Token { get; }
        internal int Amount { get; }
    }

    /// <summary>One line of a player's cargos: a piece and how many cargos of it.</summary>
    internal sealed class CargoLine
    {
        internal CargoLine(string piece, string pieceToken, int count, IList<MaterialAmount> materials)
        {
            Piece = piece ?? "";
            PieceToken = pieceToken ?? "";
            Count = count;
            // Null material lists become an empty list, so Materials can be counted and enumerated
            // without a null check.
            Materials = materials ?? new List<MaterialAmount>();
            if (RuleLog.IsOn()) RuleLog.Every("CargoLine.CargoLine", RuleLog.StatusSeconds,
                "CargoLine(piece=" + Piece + ", pieceToken=" + PieceToken + ", count=" + count + ", materials=" + Materials.Count + ")");
        }

        internal string Piece { get; }
        internal string PieceToken { get; }
        internal int Count { get; }
        internal IList<MaterialAmount> Materials { get; }
    }
}
