// Stand-in for the game's own global types: Utils (prefab names), Localization ("$token" words),
// ZInput (keys and bindings), Game (world level), ZoneSystem (world keys) and ObjectDB (item
// prefabs by name, resolvable once UpdateRegisters has run).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class Utils
{
    /// <summary>The prefab's name: the object's name without "(Clone)" and similar suffixes.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

/// <summary>Translates "$token" words through the words added with AddWord; unknown tokens stay.</summary>
public sealed class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    public static Localization instance { get { return s_instance ?? (s_instance = new Localization()); } }

    public void AddWord(string key, string value) { m_words[key.TrimStart('$')] = value; }
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
    }
}

/// <summary>Reads keys from the engine's Input; actions are bound to keys by name.</summary>
public class ZInput
{
    public static ZInput instance = new ZInput();
    public static bool m_gamepadActive;
    public readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 }, { "Remove", KeyCode.Mouse2 },
    };

    public static bool GetKey(KeyCode key, bool logWarning = true) { return Input.GetKey(key); }
    public static bool IsGamepadActive() { return m_gamepadActive; }
    public string GetBoundKeyString(string name, bool emptyNoneKey = false)
    {
        return m_buttons.TryGetValue(name, out KeyCode k) ? k.ToString() : (emptyNoneKey ? "" : "None");
    }
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<string> m_globalKeys = new List<string>();
    private void Awake() { instance = this; }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
}

/// <summary>The item database: item prefabs by name, resolvable once UpdateRegisters has run.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByName.Clear();
        foreach (GameObject go in m_items) if (go != null) m_itemByName[go.name] = go;
    }

    public GameObject GetItemPrefab(string name)
    {
        return name != null && m_itemByName.TryGetValue(name, out GameObject go) ? go : null;
    }
}
