// Stand-in for the game's own global types (not the game): pieces, crafting stations, characters, the
// local Player, containers and gravestones, written from how the plug-in uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
    /// <summary>Every Create call, newest last (position, rotation).</summary>
    public readonly List<Vector3> Played = new List<Vector3>();
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, int seed = 0)
    {
        Played.Add(basePos);
        // The spawned effects are never parented or scaled: baseParent, scale, variant and seed
        // are ignored here, while the game's EffectList can attach its effects to the parent,
        // scale them and choose prefabs by variant.
        return m_effectPrefabs.Where(p => p != null).Select(p => UnityEngine.Object.Instantiate(p, basePos, baseRot)).ToArray();
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public string m_dlc = "";
    public EffectList m_placeEffect = new EffectList();
    public long m_creator;

    /// <summary>The world key under which this piece costs nothing to build.</summary>
    public string FreeBuildKey() { return "nobuildcost"; }

    public long GetCreator() { return m_creator; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.GetZDO().Set("creator", uid);
    }

    /// <summary>Drops every recoverable requirement as an item at the piece's position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement r in m_resources)
        {
            if (r.m_resItem == null || !r.m_recover || r.m_amount <= 0) continue;
            ItemDrop.ItemData data = r.m_resItem.m_itemData.Clone();
            data.m_dropPrefab = r.m_resItem.gameObject;
            ItemDrop.DropItem(data, r.m_amount, transform.position, Quaternion.identity);
        }
    }
}

public class WearNTear : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();

    /// <summary>Fills m_availablePieces with the pieces of m_pieces the player knows.</summary>
    public void UpdateAvailable(Player player)
    {
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p != null && (player == null || player.HaveRequirements(p, Player.RequirementMode.IsKnown))) m_availablePieces.Add(p);
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f;

    private void Awake() { m_allStations.Add(this); }
    private void OnDestroy() { m_allStations.Remove(this); }

    public static bool HaveBuildStationInRange(string name, Vector3 point)
    {
        return m_allStations.Any(s => s != null && s.m_name == name && (s.transform.position - point).magnitude <= s.m_rangeBuild);
    }
}

public class DLCMan : MonoBehaviour
{
    private static DLCMan m_instance;
    public static DLCMan instance { get { if (m_instance == null) m_instance = new GameObject("DLCMan").AddComponent<DLCMan>(); return m_instance; } }
    public readonly HashSet<string> m_installed = new HashSet<string>();
    public bool IsDLCInstalled(string name) { return m_installed.Contains(name); }
}

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public virtual bool IsPlayer() { return false; }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected override void OnCloned() { m_inventory = new Inventory("Inventory", null, m_inventory.GetWidth(), m_inventory.GetHeight()); }

    public Inventory GetInventory() { return m_inventory; }

    /// <summary>Takes <paramref name="amount"/> of the item out of the inventory and drops it in front of the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward, Quaternion.identity);
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>The last item used (null if none); stands in for eating or equipping.</summary>
    public ItemDrop.ItemData m_lastUsed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        m_lastUsed = item;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) inventory.RemoveOneItem(item);
        else item.m_equipped = !item.m_equipped;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public static List<Player> GetAllPlayers() { return s_players; }

    public string m_playerName = "Player";
    public long m_playerID;
    private bool m_noPlacementCost;
    private Piece m_hoveringPiece;
    private Piece m_selectedPiece;
    private GameObject m_placementGhost;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    /// <summary>Every message shown to this player, newest last.</summary>
    public readonly List<string> Messages = new List<string>();
    public readonly List<MessageHud.MessageType> MessageTypes = new List<MessageHud.MessageType>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_playerID == 0) m_playerID = GetInstanceID();
    }
    private void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public override bool IsPlayer() { return true; }

    public string GetPlayerName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }
    public bool NoCostCheat() { return m_noPlacementCost; }
    public void SetNoPlacementCost(bool value) { m_noPlacementCost = value; }
    public Piece GetHoveringPiece() { return m_hoveringPiece; }
    public void SetHoveringPiece(Piece piece) { m_hoveringPiece = piece; }
    public Piece GetSelectedPiece() { return m_selectedPiece; }
    public void SetSelectedPiece(Piece piece) { m_selectedPiece = piece; }
    public GameObject GetPlacementGhost() { return m_placementGhost; }
    public void SetPlacementGhost(GameObject ghost) { m_placementGhost = ghost; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Messages.Add(msg);
        MessageTypes.Add(type);
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>Whether the inventory holds every requirement (CanBuild), any part of them (CanAlmostBuild), or the piece is known.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Count == 0 || m_knownRecipes.Contains(piece.m_name);
        if (piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
        if (!string.IsNullOrEmpty(piece.m_dlc) && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return false;
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r.m_resItem == null || r.m_amount <= 0) continue;
            int have = m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild) { if (have > 0) return true; }
            else if (have < r.m_amount) return false;
        }
        return mode == RequirementMode.CanBuild;
    }

    /// <summary>Removes each requirement's amount from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
        {
            if (r.m_resItem == null || r.m_amount <= 0) continue;
            m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier, itemQuality);
        }
    }

    /// <summary>Builds the piece at the ghost (or the player's) position, paying the requirements.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (piece == null || !HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        Vector3 at = m_placementGhost != null ? m_placementGhost.transform.position : transform.position;
        GameObject built = UnityEngine.Object.Instantiate(piece.gameObject, at, Quaternion.identity);
        Piece placed = built.GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        piece.m_placeEffect.Create(at, Quaternion.identity);
        return true;
    }

    /// <summary>Places the selected piece when <paramref name="takeInput"/> is set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (takeInput && m_selectedPiece != null) TryPlacePiece(m_selectedPiece);
    }

    /// <summary>Removes the hovered piece: it drops its resources and is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        if (piece == null) return false;
        m_hoveringPiece = null;
        piece.DropResources();
        ZNetView nview = piece.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy();
        else UnityEngine.Object.Destroy(piece.gameObject);
        return true;
    }

    /// <summary>Moves the whole inventory into a new gravestone container at the player's position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.GetAllItems().Count == 0) return;
        GameObject go = new GameObject("Player_tombstone");
        go.SetActive(false); // the container makes its inventory on waking, so it is sized first
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        Container c = go.AddComponent<Container>();
        c.m_width = m_inventory.GetWidth(); c.m_height = m_inventory.GetHeight();
        go.SetActive(true);
        c.GetInventory().MoveAll(m_inventory);
        c.Save();
        go.AddComponent<TombStone>().Setup(GetPlayerName(), GetPlayerID());
    }
}

public class Vagon : MonoBehaviour
{
    private Character m_attachedTo;
    public void Attach(Character c) { m_attachedTo = c; }
    public bool InUse() { return m_attachedTo != null; }
    public bool IsAttached(Character character) { return m_attachedTo != null && m_attachedTo == character; }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public GameObject m_rootObjectOverride;
    public Vagon m_wagon;
    public bool m_checkGuardStone;
    public long m_owner;
    public bool m_inUse;
    private Inventory m_inventory;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = Save;
    }
    protected override void OnCloned() { m_inventory = null; }

    public Inventory GetInventory() { if (m_inventory == null) Awake(); return m_inventory; }
    public bool IsInUse() { return m_inUse; }
    public void SetInUse(bool inUse) { m_inUse = inUse; }

    /// <summary>A private chest (m_owner set) opens only for its owner.</summary>
    private bool CheckAccess(long playerID) { return m_owner == 0 || m_owner == playerID; }

    /// <summary>Writes the inventory into the ZDO under "items".</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || m_inventory == null) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetBase64());
    }

    /// <summary>Rebuilds the inventory from the ZDO's "items".</summary>
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string data = m_nview.GetZDO().GetString("items");
        if (string.IsNullOrEmpty(data)) return;
        m_inventory.m_onChanged = null;
        m_inventory.Load(new ZPackage(data));
        m_inventory.m_onChanged = Save;
    }
}

public class TombStone : MonoBehaviour
{
    public string m_ownerName = "";
    public long m_owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        m_owner = ownerUID;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) { nview.GetZDO().Set("ownerName", ownerName); nview.GetZDO().Set("owner", ownerUID); }
    }
}
