// Stand-in for the KydlCore library (not the library itself), written from the plug-in's calls:
// logging, texts, config ordering, gamepad chords, and the diagnostics harness (test hooks by id,
// in-game checks, the test arena).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using KydlCore.Features.Diagnostics.Contracts;
using UnityEngine;

namespace KydlCore.Common
{
    public static class ModLog
    {
        private static ManualLogSource _log;
        private static Func<bool> _verbose = () => false;
        private static readonly Dictionary<string, float> LastWritten = new Dictionary<string, float>();

        public static void Init(ManualLogSource logger, string name, Func<bool> verbose)
        {
            _log = logger ?? BepInEx.Logging.Logger.CreateLogSource(name);
            _verbose = verbose ?? (() => false);
        }

        /// <summary>Verbose (debug) lines are written only while the mod's verbosity switch is on.</summary>
        public static bool DebugOn { get { return _verbose(); } }

        public static void Verbose(string message) { if (DebugOn) Write(LogLevel.Debug, message); }
        public static void Info(string message) { Write(LogLevel.Info, message); }
        public static void Warn(string message) { Write(LogLevel.Warning, message); }
        public static void Error(string message) { Write(LogLevel.Error, message); }

        /// <summary>A verbose line at most once per key per <paramref name="seconds"/> of game time.</summary>
        public static bool Every(string key, double seconds, string message)
        {
            if (!DebugOn) return false;
            if (LastWritten.TryGetValue(key, out float last) && Time.time - last < seconds) return false;
            LastWritten[key] = Time.time;
            Write(LogLevel.Debug, message);
            return true;
        }

        private static void Write(LogLevel level, string message)
        {
            (_log ?? (_log = BepInEx.Logging.Logger.CreateLogSource("KydlCore"))).Log(level, message);
        }
    }

    public static class Loc
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

        public static void Register(IDictionary<string, string> texts)
        {
            foreach (KeyValuePair<string, string> pair in texts) Texts[pair.Key] = pair.Value;
        }

        /// <summary>The registered text, or the key itself when none is registered.</summary>
        public static string T(string key) { return key != null && Texts.TryGetValue(key, out string text) ? text : key; }
    }

    /// <summary>Descriptions that sort an entry first or last in the hub's settings list.</summary>
    public static class ConfigOrder
    {
        public const string OrderTag = "KyOrder";
        public static ConfigDescription First(string description) { return new ConfigDescription(description, null, OrderTag + ":first"); }
        public static ConfigDescription Last(string description) { return new ConfigDescription(description, null, OrderTag + ":last"); }
    }

    /// <summary>A gamepad chord bound to a config entry ("JoyLTrigger+JoyLBumper+JoyButtonX").</summary>
    public sealed class KyPadCombo
    {
        private static readonly HashSet<string> Pressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private KyPadCombo(ConfigEntry<string> entry) { Entry = entry; }

        public ConfigEntry<string> Entry { get; }

        public static KyPadCombo Bind(ConfigFile config, string section, string key, string defaultCombo, string description)
        {
            return new KyPadCombo(config.Bind(section, key, defaultCombo, description));
        }

        /// <summary>Called by the pad driver as a button goes down or up.</summary>
        public static void SetButton(string button, bool down) { if (down) Pressed.Add(button); else Pressed.Remove(button); }

        /// <summary>Every button of the chord is held; an empty chord is never held.</summary>
        public bool Held()
        {
            string[] buttons = (Entry.Value ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(b => b.Trim()).ToArray();
            return buttons.Length > 0 && buttons.All(Pressed.Contains);
        }
    }

    /// <summary>Marks a static method the test harness can call by <see cref="Id"/>.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TestHookAttribute : Attribute
    {
        public TestHookAttribute(string id) { Id = id; }
        public string Id { get; }
    }

    public static class TestLabSupport
    {
        /// <summary>
        /// Runs each static check method (no parameters, returns "PASS: ..", "FAIL: .." or "SKIP: ..") of
        /// <paramref name="checks"/> and returns one line per check; a throwing check is a FAIL.
        /// </summary>
        public static string RunInGameTests(Type checks, bool log)
        {
            List<string> lines = new List<string>();
            foreach (MethodInfo m in checks.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                         .Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length == 0 && !m.IsSpecialName).OrderBy(m => m.MetadataToken))
            {
                string result;
                try { result = (string)m.Invoke(null, null) ?? "FAIL: no result"; }
                catch (TargetInvocationException e) { result = "FAIL: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message; }
                lines.Add(m.Name + ": " + result);
                if (log) ModLog.Info("[selftest] " + m.Name + ": " + result);
            }
            return string.Join("\n", lines.ToArray());
        }
    }

    public static class TestArena
    {
        /// <summary>Where the arena stands: away from the spawn so that tests find only what they place.</summary>
        public static Vector3 Position = new Vector3(1000f, 0f, 1000f);

        /// <summary>Finds the local player; defaults to the game's static Player.m_localPlayer, looked up by reflection.</summary>
        public static Func<Component> FindPlayer = () =>
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                FieldInfo f = asm.GetType("Player", false)?.GetField("m_localPlayer", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(null) as Component;
            }
            return null;
        };

        public static string MovePlayer()
        {
            Component player = FindPlayer != null ? FindPlayer() : null;
            if (player == null) return "FAIL: no local player";
            player.transform.position = Position;
            return "PASS: player moved to the arena at " + Position;
        }
    }
}

namespace KydlCore.Features.Diagnostics.Contracts
{
    /// <summary>Keeps the latest status of tracked objects; the status text is read when the recording is taken.</summary>
    public static class FlightRecorder
    {
        private static readonly Dictionary<string, Func<string>> Tracks = new Dictionary<string, Func<string>>();

        public static void Track(Component owner, string label, Func<string> status)
        {
            Tracks[(owner != null ? owner.name : "none") + "/" + label] = status;
        }
    }

    /// <summary>The diagnostics harness: calls a [TestHook] method by its id, as the external test runner does.</summary>
    public static class TestHookRunner
    {
        public static MethodInfo Find(string id)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!asm.GetReferencedAssemblies().Any(a => a.Name == "KydlCore")) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (m.GetCustomAttribute<KydlCore.Common.TestHookAttribute>()?.Id == id) return m;
            }
            return null;
        }

        /// <summary>Runs the hook; an argument that already has its parameter's type goes as it is, text is converted to it.</summary>
        public static object Call(string id, params object[] args)
        {
            MethodInfo m = Find(id) ?? throw new ArgumentException("no test hook " + id);
            ParameterInfo[] ps = m.GetParameters();
            object[] values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                values[i] = i < args.Length ? ps[i].ParameterType.IsInstanceOfType(args[i]) ? args[i] : Convert.ChangeType(args[i], ps[i].ParameterType, CultureInfo.InvariantCulture)
                    : ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
            try { return m.Invoke(null, values); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }
}

namespace KydlCore
{
    /// <summary>Runs when the library is loaded: KydlCore is itself a plug-in, so it appears among the loaded ones.</summary>
    internal static class KydlCorePlugin
    {
        internal const string Guid = "com.velvemex.KydlCore", Name = "KydlCore", Version = "1.2.3";

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Loaded()
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid)) BepInEx.Bootstrap.Chainloader.Register(Guid, Name, Version);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
