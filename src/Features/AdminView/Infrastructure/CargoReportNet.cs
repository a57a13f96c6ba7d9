/*
 * Runs the request-and-answer exchange behind the admin cargo page over routed RPCs. An admin
 * broadcasts a request at most every few seconds through RequestIfDue. On each peer, OnRequest
 * checks that the asker is the server or an admin, then encodes its own cargo stacks and sends
 * them to that asker alone. On the admin, OnReport keeps answers only within a window after its
 * latest request and stores the newest report per sender, which the page reads through Latest.
 * EnsureRegistered must succeed before any request is sent.
 */
using System;
using System.Collections.Generic;
using CargoToGo.Configuration;
using CargoToGo.Features.AdminView.Domain;
using CargoToGo.Features.Packing.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Features.AdminView.Infrastructure
{
    internal static class CargoReportNet
    {
        internal const string RequestRpc = "CargoToGo_CargoReportRequest";
        internal const string ReportRpc = "CargoToGo_CargoReport";
        private const double LogEvery = 5.0;
        private const double RefusedLogEvery = 10.0;
        /// <summary>
        /// Holds the newest report per sender peer id; entries are only dropped when
        /// EnsureRegistered moves to a new RPC instance.
        /// </summary>
        private static readonly Dictionary<long, PlayerCargoReport> Reports = new Dictionary<long, PlayerCargoReport>();
        /// <summary>
        /// Compared by reference, so a new RPC instance gets its own registration.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// A value of -1 means no request yet: the next one is due at once, and every report is
        /// ignored until it goes out.
        /// </summary>
        private static double _lastRequest = -1.0;

        internal static int Answered { get; private set; }
        internal static int Refused { get; private set; }
        internal static int Accepted { get; private set; }
        internal static int Ignored { get; private set; }
        /// <summary>
        /// This is the live dictionary, not a copy, so it must not be enumerated while a report is
        /// being stored.
        /// </summary>
        internal static IEnumerable<KeyValuePair<long, PlayerCargoReport>> Latest { get { return Reports; } }

        /// <summary>
        /// Returns whether the current RPC instance carries both handlers; it is false while there
        /// is no instance.
        /// </summary>
        internal static bool EnsureRegistered()
        {
            var rpc = ZRoutedRpc.instance;
            var fresh = rpc != null && !ReferenceEquals(rpc, _registeredOn);
            if (fresh)
            {
                rpc.Register(RequestRpc, (Action<long>)OnRequest);
                rpc.Register<string>(ReportRpc, (Action<long, string>)OnReport);
                _registeredOn = rpc;
                // State from the previous instance is dropped, so the next request goes out at
                // once.
                Reports.Clear();
                _lastRequest = -1.0;
                ModLog.Info("Admin view: cargo report RPCs " + RequestRpc + " / " + ReportRpc
                    + " registered (self " + ZNet.GetUID() + ").");
            }
            var ok = rpc != null && ReferenceEquals(rpc, _registeredOn);
            ModLog.Every("CargoReportNet.EnsureRegistered", LogEvery,
                "CargoReportNet.EnsureRegistered: returns " + ok + " - fresh=" + fresh);
            return ok;
        }

        /// <summary>
        /// Broadcast "who carries what" if the interval is due, admin only.
        /// Every peer that may answer sends its cargos back on the report RPC.
        /// </summary>
        internal static bool RequestIfDue()
        {
            var now = Time.time;
            // Registration runs first so ZRoutedRpc.instance is non-null for the send below. With
            // a 5-second interval and the last request at 100, a call at 103 returns false and one
            // at 105 sends.
            var go = EnsureRegistered() && AdminSelf()
                && AdminViewRules.ShouldRequest(now, _lastRequest, AdminViewRules.RequestInterval);
            if (go)
            {
                // Stamped before sending, so OnReport's answer window starts at this send.
                _lastRequest = now;
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RequestRpc);
            }
            ModLog.Every("CargoReportNet.RequestIfDue", LogEvery,
                "CargoReportNet.RequestIfDue: returns " + go + " - now=" + now);
            return go;
        }

        internal static void ResetThrottle()
        {
            _lastRequest = -1.0;
            ModLog.Verbose("CargoReportNet.ResetThrottle: lastRequest -1 (was reset), "
                + Reports.Count + " report(s) kept");
        }

        internal static bool AdminSelf()
        {
            var admin = ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
            ModLog.Every("CargoReportNet.AdminSelf", LogEvery,
                "CargoReportNet.AdminSelf: returns " + admin);
            return admin;
        }

        /// <summary>
        /// Uses the local player's own name for this peer's id, otherwise the first player-list
        /// entry with that user id, otherwise a text such as 'peer 42'.
        /// </summary>
        internal static string NameOf(long peer)
        {
            var name = peer == ZNet.GetUID() && Player.m_localPlayer != null
                ? Player.m_localPlayer.GetPlayerName() : null;
            if (name == null && ZNet.instance != null)
            {
                foreach (var info in ZNet.instance.GetPlayerList())
                {
                    if (info.m_characterID.UserID == peer)
                    {
                        name = info.m_name;
                        break;
                    }
                }
            }
            var result = name ?? ("peer " + peer);
            ModLog.Every("CargoReportNet.NameOf", LogEvery,
                "CargoReportNet.NameOf: returns " + result + " - peer=" + peer);
            return result;
        }

        private static void OnRequest(long sender)
        {
            try
            {
                // A refused asker gets no reply at all, only a local count and a log line at most
                // every 10 seconds.
                var answer = AdminViewRules.MayAnswer(ModSettings.On,
                    SenderIsServer(sender), SenderIsAdmin(sender));
                if (answer)
                {
                    var text = CargoReportCodec.Encode(OwnCargos());
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReportRpc, text);
                    Answered++;
                }
                else
                {
                    Refused++;
                    ModLog.Every("CargoReportNet.Refused", RefusedLogEvery,
                        "Admin view: cargo request from " + NameOf(sender)
                        + " refused (not the server, not an admin).");
                }
                ModLog.Verbose("CargoReportNet.OnRequest: answered=" + answer + " - sender=" + sender);
            }
            catch (Exception ex)
            {
                // Errors end here so nothing escapes the RPC handler; the request may then go
                // unanswered.
                ModLog.Error("Admin view: answering a cargo request threw - type="
                    + ex.GetType().FullName + ", message=" + ex.Message + ", sender=" + sender + " | " + ex);
            }
        }

        private static void OnReport(long sender, string text)
        {
            try
            {
                var now = Time.time;
                // With the last request at 100 and a 15-second window, a report at 112 is kept and
                // one at 116 is only counted as ignored.
                var accept = AdminViewRules.AcceptReport(AdminSelf(), now, _lastRequest, AdminViewRules.AnswerWindow);
                if (accept)
                {
                    int skipped;
                    var lines = CargoReportCodec.Decode(text, out skipped);
                    // The receive time stored here is what the page's stale check compares
                    // against.
                    Reports[sender] = new PlayerCargoReport(NameOf(sender), now, lines);
                    Accepted++;
                    if (skipped > 0)
                    {
                        ModLog.Warn("Admin view: " + skipped + " broken cargo line(s) from " + NameOf(sender) + " skipped.");
                    }
                }
                else
                {
                    Ignored++;
                }
                ModLog.Verbose("CargoReportNet.OnReport: accepted=" + accept
                    + " - sender=" + sender + ", chars=" + (text == null ? 0 : text.Length));
            }
            catch (Exception ex)
            {
                ModLog.Error("Admin view: reading a cargo report threw - type="
                    + ex.GetType().FullName + ", message=" + ex.Message + ", sender=" + sender + " | " + ex);
            }
        }

        private static bool SenderIsServer(long sender)
        {
            // On the server its own id is the server id; on a client it is the server peer's id,
            // or 0 when unknown, which never matches.
            var server = ZNet.instance != null && ZNet.instance.IsServer()
                ? ZNet.GetUID() : (ZNet.instance == null ? 0L : ZNet.instance.GetServerPeer() == null ? 0L : ZNet.instance.GetServerPeer().m_uid);
            var isServer = server != 0 && sender == server;
            ModLog.Every("CargoReportNet.SenderIsServer", LogEvery,
                "CargoReportNet.SenderIsServer: returns " + isServer + " - sender=" + sender + ", server=" + server);
            return isServer;
        }

        private static bool SenderIsAdmin(long sender)
        {
            // A request from this peer itself is judged by the local admin check, and any other by
            // the player list.
            var admin = sender == ZNet.GetUID() ? AdminSelf() : ListedAdmin(sender);
            ModLog.Every("CargoReportNet.SenderIsAdmin", LogEvery,
                "CargoReportNet.SenderIsAdmin: returns " + admin + " - sender=" + sender);
            return admin;
        }

        /// <summary>
        /// Returns false when the sender is not in the player list; otherwise the admin check runs
        /// on that entry's user info id.
        /// </summary>
        private static bool ListedAdmin(long sender)
        {
            var admin = false;
            if (ZNet.instance != null)
            {
                foreach (var info in ZNet.instance.GetPlayerList())
                {
                    if (info.m_characterID.UserID == sender)
                    {
                        admin = ZNet.instance.PlayerIsAdmin(info.m_userInfo.m_id);
                        break;
                    }
                }
            }
            ModLog.Every("CargoReportNet.ListedAdmin", LogEvery,
                "CargoReportNet.ListedAdmin: returns " + admin + " - sender=" + sender);
            return admin;
        }

        /// <summary>
        /// Produces one line per inventory stack that the cargo lookup accepts, so two stacks of
        /// one piece give two lines; the list is empty when there is no local player.
        /// </summary>
        internal static List<CargoLine> OwnCargos()
        {
            var lines = new List<CargoLine>();
            var player = Player.m_localPlayer;
            if (player != null)
            {
                foreach (var item in player.GetInventory().GetAllItems())
                {
                    if (CargoLookup.IsCargo(item))
                    {
                        lines.Add(LineOf(item));
                    }
                }
            }
            ModLog.Verbose("CargoReportNet.OwnCargos: returns " + lines.Count + " stack(s) - player=" + (player != null));
            return lines;
        }

        /// <summary>
        /// Materials are the piece's build requirements for one cargo, skipping entries with no
        /// item or an amount below 1. The count is the stack size, and the token is empty when no
        /// piece is found.
        /// </summary>
        private static CargoLine LineOf(ItemDrop.ItemData cargo)
        {
            var piece = CargoLookup.PrefabPieceOf(cargo);
            var materials = new List<MaterialAmount>();
            if (piece != null && piece.m_resources != null)
            {
                foreach (var req in piece.m_resources)
                {
                    if (req.m_resItem != null && req.m_amount > 0)
                    {
                        materials.Add(new MaterialAmount(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount));
                    }
                }
            }
            var line = new CargoLine(CargoLookup.PieceNameOf(cargo),
                piece != null ? piece.m_name : "", cargo.m_stack, materials);
            ModLog.Verbose("CargoReportNet.LineOf: returns " + line.Piece + " x" + line.Count
                + " - materials=" + materials.Count);
            return line;
        }
    }
}
