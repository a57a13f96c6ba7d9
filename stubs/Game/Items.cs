// Stand-in for the game's own global types (not the game): items (ItemDrop, ItemData, SharedData) and the
// grid Inventory, written from how the plug-in uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public class StatusEffect : UnityEngine.Object { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Instantiate copies the serialized item data, shared data included, as Unity does.
    protected override void OnCloned() { m_itemData = m_itemData.Clone(); m_itemData.m_shared = m_itemData.m_shared.Copy(); }

    /// <summary>Spawns a copy of the item's drop prefab (or a bare object) holding <paramref name="amount"/> of it.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab != null ? UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation) : new GameObject(item.m_shared.m_name);
        go.transform.position = position;
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        Dropped.Add(drop);
        return drop;
    }
    /// <summary>Every item dropped into the world, in order.</summary>
    public static readonly List<ItemDrop> Dropped = new List<ItemDrop>();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
        public override string ToString() { return m_shared.m_name + " x" + m_stack + " @" + m_gridPos; }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public ItemData.ItemType m_itemType = ItemData.ItemType.Misc;
        public Sprite[] m_icons = new Sprite[0];
        public int m_variants;
        public int m_maxStackSize = 1;
        public bool m_autoStack = true;
        public int m_maxQuality = 1;
        public float m_weight = 1f;
        public bool m_teleportable = true;
        public bool m_questItem;
        public int m_value;
        public StatusEffect m_equipStatusEffect;
        public float m_movementModifier;
        public bool m_useDurability;
        public bool m_canBeReparied = true;
        public PieceTable m_buildPieces;
        public string m_dlc = "";
        internal SharedData Copy() { return (SharedData)MemberwiseClone(); }
    }
    }
}

/// <summary>A w x h grid of ItemData. Stacks by shared name and quality.</summary>
public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public override string ToString() { return "Inventory " + m_name + " (" + m_inventory.Count + " items)"; }

    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }
    private bool Inside(int x, int y) { return x >= 0 && y >= 0 && x < m_width && y < m_height; }
    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    public bool HaveEmptySlot() { return m_inventory.Count < m_width * m_height; }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }
    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) { return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality; }
    private int FreeStackSpace(ItemDrop.ItemData item)
    {
        int free = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if (SameKind(i, item)) free += Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack);
        return free;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FreeStackSpace(item) + GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize) >= stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory.ToList())
        {
            if (left <= 0) break;
            if (!SameKind(i, item)) continue;
            int room = i.m_shared.m_maxStackSize - i.m_stack;
            if (room <= 0) continue;
            int put = Math.Min(room, left);
            i.m_stack += put; left -= put;
        }
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot();
            if (slot.x < 0) break;
            ItemDrop.ItemData part = left == item.m_stack ? item : item.Clone();
            part.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = slot;
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        Changed();
        return left <= 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || !Inside(pos.x, pos.y)) return false;
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at == null) { item.m_gridPos = pos; m_inventory.Add(item); Changed(); return true; }
        if (!SameKind(at, item) || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize) return false;
        at.m_stack += item.m_stack; Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool mergeStacks)
    {
        if (item == null || amount <= 0 || !Inside(x, y)) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == null) { ItemDrop.ItemData copy = item.Clone(); copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y); m_inventory.Add(copy); Changed(); return true; }
        if (!mergeStacks || !SameKind(at, item) || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
        at.m_stack += amount; Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !fromInventory.m_inventory.Contains(item)) return;
        fromInventory.RemoveItem(item);
        if (!AddItem(item)) fromInventory.AddItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || amount <= 0 || amount > item.m_stack) return false;
        if (fromInventory == this) { if (GetItemAt(x, y) != null || !Inside(x, y)) return false; item.m_gridPos = new Vector2i(x, y); Changed(); return true; }
        if (!AddItem(item, amount, x, y, true)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--; else m_inventory.Remove(item);
        Changed();
        return true;
    }
    /// <summary>Removes up to <paramref name="amount"/> of the named item, smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take; amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        return m_inventory.FirstOrDefault(i => (isPrefabName ? (i.m_dropPrefab != null ? i.m_dropPrefab.name : null) : i.m_shared.m_name) == name && (quality < 0 || i.m_quality == quality));
    }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable()
    {
        foreach (ItemDrop.ItemData i in m_inventory) if (!i.m_shared.m_teleportable) return false;
        return true;
    }

    public float GetTotalWeight() { return m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack); }

    /// <summary>Copies every item of <paramref name="fromInventory"/> into this one, keeping grid positions where free.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData i in fromInventory.m_inventory.ToList())
            if (AddItem(i, i.m_gridPos) || AddItem(i)) fromInventory.m_inventory.Remove(i);
        fromInventory.Changed();
    }

    /// <summary>Writes the items (prefab name, stack, quality, position) into <paramref name="pkg"/>.</summary>
    public void Save(ZPackage pkg)
    {
        // Only the prefab name, stack, quality, grid position and world level are written. The
        // game's inventory format also stores a version number and each item's durability,
        // equipped flag and variant; after Load, those values here come from the prefab's item
        // data instead.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack); pkg.Write(i.m_quality); pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y); pkg.Write(i.m_worldLevel);
        }
    }

    /// <summary>Reads back what Save wrote; items are rebuilt from ObjectDB prefabs through AddItem.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt(), wl = pkg.ReadInt();
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = go; data.m_stack = stack; data.m_quality = quality; data.m_worldLevel = wl;
            AddItem(data, stack, x, y, false);
        }
        Changed();
    }

    public void Changed() { m_onChanged?.Invoke(); }
}
