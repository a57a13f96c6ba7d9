// Stand-in for the game's own global types (not the game): HUD, messages, key hints, the inventory
// screen and the build menu (BuildUi, TabHandler, IPieceList), written from how the plug-in uses them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>UI text component that would localise its label.</summary>
public class Localize : MonoBehaviour { }

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) { m_shown.Add(text); }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>A left click on a build-menu piece selects it for the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLeftClickPiece(Piece piece)
    {
        if (Player.m_localPlayer != null) Player.m_localPlayer.SetSelectedPiece(piece);
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;
    public bool m_buildMode;

    private void Awake()
    {
        instance = this;
        if (m_buildHints != null) return;
        // The build bar holds one hint: a label and a key text on a chip image.
        m_buildHints = new GameObject("BuildHints", typeof(RectTransform));
        m_buildHints.transform.SetParent(transform, false);
        GameObject hint = new GameObject("Place", typeof(RectTransform));
        hint.transform.SetParent(m_buildHints.transform, false);
        GameObject label = new GameObject("Label", typeof(RectTransform));
        label.transform.SetParent(hint.transform, false);
        label.AddComponent<TMPro.TextMeshProUGUI>().text = "Place";
        GameObject chip = new GameObject("Key", typeof(RectTransform));
        chip.transform.SetParent(hint.transform, false);
        chip.transform.position = new Vector3(50f, 0f, 0f);
        chip.AddComponent<Image>();
        chip.AddComponent<TMPro.TextMeshProUGUI>().text = "Mouse0";
    }
    private void Update() { UpdateHints(); }

    /// <summary>Shows the build hints while the local player has a piece selected.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHints()
    {
        Player p = Player.m_localPlayer;
        m_buildHints.SetActive(m_buildMode || (p != null && p.GetSelectedPiece() != null));
    }
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    public void SetInventory(Inventory inventory) { m_inventory = inventory; }
    public Inventory GetInventory() { return m_inventory; }

    /// <summary>Drops a dragged item onto slot <paramref name="pos"/> of this grid's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>A right click uses the item from the grid's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player p = Player.m_localPlayer;
        if (p == null || item == null) return;
        p.UseItem(grid != null ? grid.GetInventory() : p.GetInventory(), item, true);
    }
}

public interface IPieceList
{
    string DisplayName { get; }
    bool ShowTags { get; }
    bool CanCustomizeTags { get; }
    int TagCount { get; }
    int TagSeparatorIndex { get; }
    string GetTagDisplayName(int index);
    int GetTagIdByIndex(int index);
    void UpdateAvailableTags(PieceTable pieceTable);
    void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut);
}

/// <summary>A build-menu tab's list: every available piece of the table.</summary>
public class PieceCategoryList : IPieceList
{
    public string DisplayName { get; set; } = "Misc";
    public bool ShowTags { get { return false; } }
    public bool CanCustomizeTags { get { return false; } }
    public int TagCount { get { return 0; } }
    public int TagSeparatorIndex { get { return -1; } }
    public string GetTagDisplayName(int index) { return ""; }
    public int GetTagIdByIndex(int index) { return -1; }
    public void UpdateAvailableTags(PieceTable pieceTable) { }
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        if (pieceTable != null) foreach (Piece p in pieceTable.m_availablePieces) resultOut.Add(p);
    }
}

public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
        public UnityEngine.Events.UnityEvent m_onClick;
    }
    public List<Tab> m_tabs = new List<Tab>();
    private int m_selected;
    public int GetActiveTab() { return m_selected; }
    public void SetActiveTab(int index) { if (index >= 0 && index < m_tabs.Count) { m_selected = index; m_tabs[index].m_onClick?.Invoke(); } }
}

/// <summary>The build menu: tabs of piece lists; the selected list fills the piece buttons.</summary>
public class BuildUi : MonoBehaviour
{
    private List<IPieceList> m_pieceLists = new List<IPieceList>();
    private List<Button> m_tabButtons = new List<Button>();
    private RectTransform m_tabContainer;
    private TabHandler m_tabHandler;
    private int m_currentPieceList;
    private PieceTable m_pieceTable;
    /// <summary>The pieces the selected list gave at the last UpdatePieceButtons.</summary>
    public readonly List<Piece> m_shownPieces = new List<Piece>();

    public void Setup(List<IPieceList> lists, List<Button> tabButtons, RectTransform tabContainer, TabHandler tabHandler, PieceTable table)
    {
        m_pieceLists = lists; m_tabButtons = tabButtons; m_tabContainer = tabContainer; m_tabHandler = tabHandler; m_pieceTable = table;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_tabHandler == null) m_tabHandler = GetComponent<TabHandler>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_pieceTable != null) m_pieceTable.UpdateAvailable(Player.m_localPlayer);
    }

    private void SelectPieceList(int index, bool playSound)
    {
        if (index < 0 || index >= m_pieceLists.Count) return;
        m_currentPieceList = index;
        UpdatePieceButtons();
    }

    private void UpdatePieceButtons()
    {
        m_shownPieces.Clear();
        if (m_currentPieceList < 0 || m_currentPieceList >= m_pieceLists.Count) return;
        IPieceList list = m_pieceLists[m_currentPieceList];
        list.UpdateAvailableTags(m_pieceTable);
        list.GetAvailablePiecesWithTag(-1, m_pieceTable, m_shownPieces);
    }
}
