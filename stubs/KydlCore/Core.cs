// Stand-in for the KydlCore library (not the library itself), written from the plug-in's calls:
// features started and stopped as their switches say, the hub's tabs and pages, and server-decided
// settings.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;

namespace KydlCore.Core
{
    public interface IFeature
    {
        string Id { get; }
        bool IsEnabled();
        bool Start();
        bool Stop();
    }

    /// <summary>Partial: some of the work was done, some failed. Only Success and NoChange count as success.</summary>
    public enum ResponseStatus { Success, NoChange, Partial, Failed }

    public sealed class OperationResponse<T>
    {
        public OperationResponse(ResponseStatus status, T value, string reason) { Status = status; Value = value; Reason = reason ?? ""; }
        public ResponseStatus Status { get; }
        public T Value { get; }
        public string Reason { get; }
        public bool IsSuccess { get { return Status == ResponseStatus.Success || Status == ResponseStatus.NoChange; } }
        public override string ToString() { return Status + " (" + Value + ")" + (Reason.Length > 0 ? ": " + Reason : ""); }
    }

    /// <summary>Holds features by id; Refresh starts the enabled ones that stand still and stops the others.</summary>
    public sealed class FeatureRegistry
    {
        private readonly Action<string> _log;
        private readonly List<IFeature> _features = new List<IFeature>();
        private readonly HashSet<string> _running = new HashSet<string>();

        public FeatureRegistry(Action<string> log) { _log = log ?? (_ => { }); }

        public OperationResponse<int> Add(IFeature feature)
        {
            if (feature == null || string.IsNullOrEmpty(feature.Id))
                return new OperationResponse<int>(ResponseStatus.Failed, _features.Count, "feature without an id");
            if (_features.Any(f => f.Id == feature.Id))
                return new OperationResponse<int>(ResponseStatus.Failed, _features.Count, "feature '" + feature.Id + "' added twice");
            _features.Add(feature);
            _log("FeatureRegistry: added " + feature.Id);
            return new OperationResponse<int>(ResponseStatus.Success, _features.Count, null);
        }

        public bool IsRunning(string id) { return _running.Contains(id); }

        /// <summary>Value: how many features changed state.</summary>
        public OperationResponse<int> Refresh()
        {
            int changed = 0;
            List<string> failed = new List<string>();
            foreach (IFeature f in _features)
            {
                bool want;
                try { want = f.IsEnabled(); } catch (Exception e) { failed.Add(f.Id + " (" + e.Message + ")"); continue; }
                if (want == IsRunning(f.Id)) continue;
                if (Switch(f, want)) changed++; else failed.Add(f.Id);
            }
            return Result(changed, failed);
        }

        public OperationResponse<int> StopAll()
        {
            int changed = 0;
            List<string> failed = new List<string>();
            foreach (IFeature f in _features.AsEnumerable().Reverse())
                if (IsRunning(f.Id)) { if (Switch(f, false)) changed++; else failed.Add(f.Id); }
            return Result(changed, failed);
        }

        private bool Switch(IFeature f, bool start)
        {
            bool ok;
            try { ok = start ? f.Start() : f.Stop(); }
            catch (Exception e) { _log("FeatureRegistry: " + f.Id + " threw " + e.Message); ok = false; }
            if (ok && start) _running.Add(f.Id);
            if (ok && !start) _running.Remove(f.Id);
            _log("FeatureRegistry: " + (start ? "start " : "stop ") + f.Id + (ok ? " ok" : " FAILED"));
            return ok;
        }

        private static OperationResponse<int> Result(int changed, List<string> failed)
        {
            if (failed.Count > 0) return new OperationResponse<int>(changed > 0 ? ResponseStatus.Partial : ResponseStatus.Failed, changed, "failed: " + string.Join(", ", failed.ToArray()));
            return new OperationResponse<int>(changed > 0 ? ResponseStatus.Success : ResponseStatus.NoChange, changed, null);
        }
    }
}

namespace KydlCore.Features.Hub.Contracts
{
    public sealed class KyCell
    {
        private KyCell(string text) { Text = text; }
        public string Text { get; }
        public static KyCell Label(string text) { return new KyCell(text ?? ""); }
        public override string ToString() { return Text; }
    }

    public sealed class KySection
    {
        internal KySection(string title) { Title = title; }
        public string Title { get; }
        public List<string> Notes { get; } = new List<string>();
        public List<string> Header { get; private set; } = new List<string>();
        public List<IList<KyCell>> Rows { get; } = new List<IList<KyCell>>();
        public KySection Note(string text) { Notes.Add(text); return this; }
        public KySection Table(IList<string> header, IList<IList<KyCell>> rows)
        {
            Header = header.ToList();
            Rows.AddRange(rows);
            return this;
        }
    }

    public sealed class KyPage
    {
        public List<KySection> Sections { get; } = new List<KySection>();
        public KySection Section(string title) { KySection s = new KySection(title); Sections.Add(s); return s; }
    }

    public sealed class KyTab
    {
        internal KyTab(string modId, string id, string title, int order, Func<IEnumerable<ConfigEntryBase>> entries, Func<KyPage> page)
        { ModId = modId; Id = id; Title = title; Order = order; _entries = entries; _page = page; }
        private readonly Func<IEnumerable<ConfigEntryBase>> _entries;
        private readonly Func<KyPage> _page;
        public string ModId { get; }
        public string Id { get; }
        public string Title { get; }
        public int Order { get; }
        /// <summary>What the hub shows when the tab is opened: the settings list, or the page built now.</summary>
        public IList<ConfigEntryBase> Entries() { return _entries != null ? _entries().ToList() : new List<ConfigEntryBase>(); }
        public KyPage Open() { return _page != null ? _page() : null; }
    }

    /// <summary>The hub: one title per mod, each mod's tabs in order.</summary>
    public static class KyHub
    {
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>();
        private static readonly List<KyTab> Tabs = new List<KyTab>();

        public static void SetModTitle(string modId, string title, Sprite icon) { Titles[modId] = title; }
        public static string ModTitle(string modId) { return Titles.TryGetValue(modId, out string t) ? t : null; }

        public static KyTab AddTab(string modId, string tabId, string title, Func<IEnumerable<ConfigEntryBase>> entries, int order)
        {
            return Put(new KyTab(modId, tabId, title, order, entries, null));
        }

        public static KyTab AddPage(string modId, string tabId, string title, Func<KyPage> build, int order)
        {
            return Put(new KyTab(modId, tabId, title, order, null, build));
        }

        public static bool HasTab(string modId, string tabId) { return Find(modId, tabId) != null; }
        public static KyTab Find(string modId, string tabId) { return Tabs.FirstOrDefault(t => t.ModId == modId && t.Id == tabId); }
        public static IList<KyTab> TabsOf(string modId) { return Tabs.Where(t => t.ModId == modId).OrderBy(t => t.Order).ToList(); }

        public static bool RemoveTab(string modId, string tabId) { return Tabs.RemoveAll(t => t.ModId == modId && t.Id == tabId) > 0; }

        /// <summary>The file's entries in display order: those tagged first, the rest by section and key, those tagged last.</summary>
        public static IEnumerable<ConfigEntryBase> ConfigEntries(ConfigFile config)
        {
            return config.Keys.Select(k => config[k]).OrderBy(e => Rank(e)).ThenBy(e => e.Definition.Section).ThenBy(e => e.Definition.Key).ToList();
        }

        private static int Rank(ConfigEntryBase e)
        {
            object[] tags = e.Description.Tags;
            return tags.Contains(Common.ConfigOrder.OrderTag + ":first") ? 0 : tags.Contains(Common.ConfigOrder.OrderTag + ":last") ? 2 : 1;
        }

        private static KyTab Put(KyTab tab)
        {
            if (string.IsNullOrEmpty(tab.ModId) || string.IsNullOrEmpty(tab.Id)) return null;
            RemoveTab(tab.ModId, tab.Id);
            Tabs.Add(tab);
            return tab;
        }
    }
}

namespace KydlCore.ServerSync
{
    /// <summary>
    /// One mod's server-decided settings. The server (or a game with no server values) is the source of
    /// truth; a client that is not an admin takes the values the server sends, and its own changes to
    /// them are undone. Connect links a client's sync in-process and pushes the server's values to it,
    /// now and on every later change on the server.
    /// </summary>
    public sealed class ConfigSync
    {
        private readonly List<ConfigEntryBase> _shared = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _serverValues = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigSync> _clients = new List<ConfigSync>();
        private bool? _isServer, _isAdmin;
        private bool _applying;

        public ConfigSync(string name, string displayName, string version) { Name = name; DisplayName = displayName; CurrentVersion = version; }

        public string Name { get; }
        public string DisplayName { get; }
        public string CurrentVersion { get; }
        public bool ModRequired { get; set; } = true;

        /// <summary>This game is the server; defaults to KyNetwork.IsServer.</summary>
        public bool IsServer { get { return _isServer ?? KyNetwork.IsServer; } set { _isServer = value; } }
        /// <summary>The server named this client an admin; defaults to KyNetwork.IsAdmin.</summary>
        public bool IsAdmin { get { return _isAdmin ?? KyNetwork.IsAdmin; } set { _isAdmin = value; } }
        /// <summary>Local values count: the server, an admin, or no server values received.</summary>
        public bool IsSourceOfTruth { get { return IsServer || IsAdmin || _serverValues.Count == 0; } }
        /// <summary>Server values are in force and local changes to shared entries are undone.</summary>
        public bool IsLocked { get { return !IsSourceOfTruth; } }
        public IList<ConfigEntryBase> SharedEntries { get { return _shared; } }

        internal void Add(ConfigEntryBase entry)
        {
            if (entry == null || _shared.Contains(entry)) return;
            _shared.Add(entry);
            entry.ConfigFile.SettingChanged += (s, e) =>
            {
                if (_applying || e.ChangedSetting != entry) return;
                if (!IsSourceOfTruth && _serverValues.TryGetValue(entry.Definition, out string server)) { Apply(entry, server); return; }
                foreach (ConfigSync c in _clients.ToArray()) c.ReceiveFromServer(new Dictionary<ConfigDefinition, string> { { entry.Definition, entry.GetSerializedValue() } });
            };
        }

        /// <summary>What the server sends: every shared entry's value as text.</summary>
        public Dictionary<ConfigDefinition, string> Values()
        {
            return _shared.ToDictionary(e => e.Definition, e => e.GetSerializedValue());
        }

        /// <summary>Called on a client as the server's values arrive; they replace the local ones unless this is the server.</summary>
        public void ReceiveFromServer(IDictionary<ConfigDefinition, string> values)
        {
            if (IsServer) return;
            foreach (KeyValuePair<ConfigDefinition, string> pair in values) _serverValues[pair.Key] = pair.Value;
            foreach (ConfigEntryBase entry in _shared)
                if (values.TryGetValue(entry.Definition, out string v)) Apply(entry, v);
        }

        /// <summary>In-process link: this (server) sync pushes its values to the client now and on each change.</summary>
        public void Connect(ConfigSync client)
        {
            if (client == null || client == this || _clients.Contains(client)) return;
            _clients.Add(client);
            client.ReceiveFromServer(Values());
        }

        /// <summary>Back to the local values' rule, as on leaving the server (the values taken over stay).</summary>
        public void Disconnect() { _serverValues.Clear(); }
        public void Disconnect(ConfigSync client) { if (_clients.Remove(client)) client.Disconnect(); }

        private void Apply(ConfigEntryBase entry, string value)
        {
            _applying = true;
            try { entry.SetSerializedValue(value); } finally { _applying = false; }
        }
    }

    public static class KyNetwork
    {
        /// <summary>Whether this game is the server (hosting or dedicated), and whether the local player is an admin.</summary>
        public static bool IsServer { get; set; }
        public static bool IsAdmin { get; set; }

        private static readonly Dictionary<string, ConfigSync> Syncs = new Dictionary<string, ConfigSync>();

        /// <summary>The mod's sync by name; registering a name again returns the same one.</summary>
        public static ConfigSync Register(string name, string displayName, string version)
        {
            lock (Syncs)
            {
                if (!Syncs.TryGetValue(name, out ConfigSync sync)) Syncs[name] = sync = new ConfigSync(name, displayName, version);
                return sync;
            }
        }

        public static ConfigEntry<T> Share<T>(ConfigSync sync, ConfigEntry<T> entry) { sync.Add(entry); return entry; }

        /// <summary>Shares every entry of the file as decided by the server and admins; returns how many.</summary>
        public static int ShareAdminOnly(ConfigSync sync, ConfigFile config)
        {
            int n = 0;
            foreach (ConfigDefinition key in config.Keys.ToList()) { sync.Add(config[key]); n++; }
            return n;
        }

        /// <summary>In-process push of the server sync's values to a client sync (see ConfigSync.Connect).</summary>
        public static void Push(ConfigSync server, ConfigSync client) { client.ReceiveFromServer(server.Values()); }
    }
}
