// The game's part of the start: the world stand-in the plug-in finds when it runs. Item prefabs
// (Wood, Stone, the CargoCrate and a Hammer whose piece table holds two pieces with build
// requirements) in ObjectDB and ZNetScene, a local Player with an inventory, a chest nearby and
// the HUD with its key hint bar and a build menu of four tabs; the game hosts (ZNet as server) with routed RPCs.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CargoToGo.Example
{
    /// <summary>
    /// Builds the world in one call; Item and Piece register every prefab they create in Prefabs,
    /// which Build then hands to ObjectDB and ZNetScene.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// Keyed by GameObject name, so a second prefab with the same name replaces the first;
        /// Build clears it first, so it holds only the latest build's prefabs.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        /// <summary>Builds the world and returns the local player; ObjectDB and ZNetScene wake with their prefabs set.</summary>
        public static Player Build()
        {
            Prefabs.Clear();
            GameObject holder = new GameObject("prefabs");
            // Prefabs are parented under this inactive holder so that, as in Unity, they stay
            // inactive templates rather than live objects.
            holder.SetActive(false);
            ItemDrop wood = Item(holder, "Wood", "$item_wood", 50, 2f);
            ItemDrop stone = Item(holder, "Stone", "$item_stone", 50, 2f);
            Item(holder, "CargoCrate", "$item_cargocrate", 1, 10f);
            PieceTable table = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
            table.m_pieces.Add(Piece(holder, "wood_wall", "$piece_woodwall", new[] { Req(wood, 2) }));
            // Requirement amounts are per piece: wood_wall needs 2 Wood, and stone_floor needs 4
            // Stone and 1 Wood.
            table.m_pieces.Add(Piece(holder, "stone_floor", "$piece_stonefloor", new[] { Req(stone, 4), Req(wood, 1) }));
            // The hammer's shared item data points at the piece table, which is how its build
            // pieces are reached from the item.
            Item(holder, "Hammer", "$item_hammer", 1, 2f).m_itemData.m_shared.m_buildPieces = table;

            GameObject db = new GameObject("_GameMain");
            // Components are added while the object is inactive, and it is activated only after
            // the lists are filled, so ObjectDB and ZNetScene wake with their prefabs in place.
            db.SetActive(false);
            // ObjectDB gets the four items only, while ZNetScene gets every prefab in the map,
            // including the two pieces.
            db.AddComponent<ObjectDB>().m_items.AddRange(new[] { Prefabs["Wood"], Prefabs["Stone"], Prefabs["CargoCrate"], Prefabs["Hammer"] });
            db.AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs.Values);
            db.AddComponent<ZNet>();
            db.SetActive(true);
            new ZRoutedRpc(true);

            Player player = new GameObject("Player").AddComponent<Player>();
            // Set as the static local player so that later lookups of the local player find this
            // one.
            Player.m_localPlayer = player;
            GameObject chest = new GameObject("piece_chest_wood");
            chest.transform.position = new Vector3(3f, 0f, 0f);
            chest.AddComponent<ZNetView>();
            chest.AddComponent<Collider>();
            chest.AddComponent<Container>();
            Hud(table);
            return player;
        }

        private static void Hud(PieceTable table)
        {
            GameObject hud = new GameObject("hud");
            // The HUD follows the same order as the database object: it stays inactive while its
            // components are wired and is activated at the end, once Setup has run.
            hud.SetActive(false);
            hud.AddComponent<Hud>();
            hud.AddComponent<KeyHints>();
            TabHandler handler = hud.AddComponent<TabHandler>();
            BuildUi menu = hud.AddComponent<BuildUi>();
            RectTransform strip = (RectTransform)new GameObject("TabContainer", typeof(RectTransform)).transform;
            strip.SetParent(hud.transform, false);
            List<IPieceList> lists = new List<IPieceList>();
            List<Button> buttons = new List<Button>();
            // Each tab gets a Text child carrying its name and a Selected child. The same Button
            // goes into both buttons and the handler's tab, so index i means the same tab in
            // lists, buttons and m_tabs.
            foreach (string name in new[] { "Misc", "Crafting", "Building", "Furniture" })
            {
                GameObject tab = new GameObject(name, typeof(RectTransform));
                tab.transform.SetParent(strip, false);
                GameObject label = new GameObject("Text");
                label.transform.SetParent(tab.transform, false);
                label.AddComponent<Text>().text = name;
                new GameObject("Selected").transform.SetParent(tab.transform, false);
                buttons.Add(tab.AddComponent<Button>());
                lists.Add(new PieceCategoryList { DisplayName = name });
                handler.m_tabs.Add(new TabHandler.Tab { m_button = buttons[buttons.Count - 1] });
            }
            // Setup receives the four piece lists and buttons in matching order, together with the
            // tab strip, the handler and the hammer's piece table.
            menu.Setup(lists, buttons, strip, handler, table);
            hud.SetActive(true);
        }

        /// <summary>
        /// Creates and registers an item prefab under the holder; its drop prefab points back at
        /// its own GameObject, and the ItemDrop is returned so that requirements can refer to it.
        /// </summary>
        private static ItemDrop Item(GameObject holder, string name, string token, int stack, float weight)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(holder.transform);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_shared.m_weight = weight;
            drop.m_itemData.m_dropPrefab = go;
            Prefabs[name] = go;
            return drop;
        }

        /// <summary>
        /// Creates and registers a piece prefab with its requirements, an icon and a ZNetView;
        /// unlike Item, it returns the GameObject, which is what the piece table holds.
        /// </summary>
        private static GameObject Piece(GameObject holder, string name, string token, Piece.Requirement[] resources)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(holder.transform);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_icon = new Sprite();
            piece.m_resources = resources;
            go.AddComponent<ZNetView>();
            Prefabs[name] = go;
            return go;
        }

        private static Piece.Requirement Req(ItemDrop item, int amount) { return new Piece.Requirement { m_resItem = item, m_amount = amount }; }
    }
}
