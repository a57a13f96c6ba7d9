// The admin players' cargos page: a host asks two client peers over the routed RPC stand-in.
using System.Linq;
using CargoToGo.Features.AdminView.Domain;
using KydlCore.Features.Diagnostics.Contracts;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using Xunit;

namespace CargoToGo.Tests
{
    public class AdminPageTests
    {
        /// <summary>
        /// Routed RPC name the non-admin test sends from a client. The expected counters there show
        /// three refusals and no answers.
        /// </summary>
        private const string Request = "CargoToGo_CargoReportRequest";

        // The host (uid 1, carrying a wood_wall cargo) and two clients: 2 carries two stone_floor cargos, 3 none.
        private static ZRoutedRpc.Peer[] Network()
        {
            Player host = CargoTests.Begin();
            CargoTests.Give(host.GetInventory(), "Wood", 3);
            CargoTests.Pack("wood_wall");
            ZNet hostNet = ZNet.instance;
            ZRoutedRpc.Peer[] peers = { new ZRoutedRpc.Peer { m_uid = 1, m_znet = hostNet, m_player = host }, Client(2, "Bjorn"), Client(3, "Astrid") };
            // The Client calls create further ZNet and Player components. The host's are put back
            // here so the plug-in keeps running as the host and local player.
            ZNet.instance = hostNet;
            Player.m_localPlayer = host;
            // Run executes the Give in peer 2's context, so the two stone_floor cargos land in
            // Bjorn's inventory and not the host's.
            peers[1].Run(() => CargoTests.Give(peers[1].m_player.GetInventory(), "CC_Cargo_stone_floor", 2));
            foreach (ZRoutedRpc.Peer p in peers)
            {
                ZRoutedRpc.instance.m_peers.Add(p);
                // Every peer's ZNet lists all three players. Each gets character id (uid, 1) and
                // user id "user" + uid, matching the m_localUserId that Client sets, so any peer
                // can name any sender.
                foreach (ZRoutedRpc.Peer q in peers)
                    p.m_znet.m_players.Add(new ZNet.PlayerInfo { m_name = q.m_player.m_playerName, m_characterID = new ZDOID(q.m_uid, 1), m_userInfo = new ZNet.CrossNetworkUserInfo { m_id = "user" + q.m_uid } });
            }
            return peers;
        }

        private static ZRoutedRpc.Peer Client(long uid, string name)
        {
            ZNet net = new GameObject("ZNet" + uid).AddComponent<ZNet>();
            net.m_isServer = false;
            net.m_serverPeer = new ZNetPeer(1, "host");
            net.m_localUserId = "user" + uid;
            Player player = new GameObject(name).AddComponent<Player>();
            player.m_playerName = name;
            return new ZRoutedRpc.Peer { m_uid = uid, m_znet = net, m_player = player };
        }

        [Fact]
        public void The_host_sees_each_players_cargos_on_its_hub_page()
        {
            Network();
            Assert.True((bool)TestHookRunner.Call("CargoToGo.adminTab"));
            KyPage page = KyHub.Find("com.velvemex.CargoToGo", "player-cargos").Open();
            // Reports come back in peer order: host, Bjorn, Astrid. Astrid's entry is empty
            // because she carries no cargo.
            Assert.Equal("Player: wood_wall x1 ($item_wood x2); Bjorn: stone_floor x2 ($item_stone x8, $item_wood x2); Astrid:", TestHookRunner.Call("CargoToGo.adminReports"));
            KySection bjorn = page.Sections.Single(s => s.Title == "Bjorn");
            Assert.Equal("$piece_stonefloor 2 $item_stone x8, $item_wood x2", string.Join(" ", bjorn.Rows.Single().Select(c => c.Text)));
            // A player without cargos gets a section with notes instead of rows.
            Assert.NotEmpty(page.Sections.Single(s => s.Title == "Astrid").Notes);

            // Destroying the plug-in's GameObject must also remove its hub tab, which the next
            // assertion checks.
            Object.Destroy(Object.FindObjectOfType<CargoToGo.Bootstrap.CargoToGoPlugin>().gameObject);
            Assert.False(KyHub.HasTab("com.velvemex.CargoToGo", "player-cargos"));
        }

        [Fact]
        public void A_request_from_a_non_admin_gets_no_answer()
        {
            ZRoutedRpc.Peer[] peers = Network();
            TestHookRunner.Call("CargoToGo.adminCountersMark");
            peers[1].Run(() => ZRoutedRpc.instance.InvokeRoutedRPC(Request));
            Assert.Equal("answered 0 refused 3 accepted 0 ignored 0", TestHookRunner.Call("CargoToGo.adminCounters"));
        }

        [Fact]
        public void A_report_after_the_answer_window_is_dropped()
        {
            ZRoutedRpc.Peer[] peers = Network();
            TestHookRunner.Call("CargoToGo.adminCountersMark");
            Assert.True((bool)TestHookRunner.Call("CargoToGo.adminRequest"));
            // Ticking one second past AnswerWindow closes the request. The three answers given
            // during Network's setup count as answered and accepted, and the report sent next
            // counts as the one ignored.
            EngineLoop.Tick((float)AdminViewRules.AnswerWindow + 1f);
            // The payload uses the codec's line layout: piece|token|count|materials.
            peers[1].Run(() => ZRoutedRpc.instance.InvokeRoutedRPC(1, "CargoToGo_CargoReport", "late|$late|1|"));
            Assert.Equal("answered 3 refused 0 accepted 3 ignored 1", TestHookRunner.Call("CargoToGo.adminCounters"));
            Assert.DoesNotContain("late", (string)TestHookRunner.Call("CargoToGo.adminReports"));
        }

        [Fact]
        public void The_codec_reads_back_what_it_wrote_and_skips_broken_lines()
        {
            // Separator characters inside names are replaced on encoding, so "a|b:c" reads back as
            // "a_b_c" and "$w;x" as "$w_x". The null materials list reads back empty, giving
            // "Crate 1 ".
            var sent = new[] { new CargoLine("a|b:c", "$t", 3, new[] { new MaterialAmount("$w;x", 10) }), new CargoLine("Crate", "", 1, null) };
            // Three broken lines are appended: a zero count, a line missing its materials field,
            // and one ending in ";". The expected skipped count of 3 means each of them is
            // dropped.
            string text = CargoReportCodec.Encode(sent) + "\nCrate|tok|0|\nCrate|tok|3\nCrate|tok|2|wood:10;";
            var read = CargoReportCodec.Decode(text, out int skipped);
            Assert.Equal(3, skipped);
            Assert.Equal(new[] { "a_b_c 3 $w_x:10", "Crate 1 " }, read.Select(l => l.Piece + " " + l.Count + " " + string.Join(";", l.Materials.Select(m => m.Token + ":" + m.Amount))));
        }
    }
}
