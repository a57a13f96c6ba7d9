// Stand-in for Unity's value types and small static services: vectors, colours, Mathf, Input,
// Physics (OverlapSphere over the live colliders), Debug (to the console), assets (Sprite, Font).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }
        public float sqrMagnitude { get { return x * x + y * y; } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
        /// <summary>
        /// Unity's Vector2 == treats vectors closer than a small epsilon as equal. This stub
        /// compares both components exactly, unlike the Vector3 operator below.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
        public override bool Equals(object o) { return o is Vector2 v && v == this; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2); }
        public override string ToString() { return "(" + x.ToString("F2") + ", " + y.ToString("F2") + ")"; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
        public override bool Equals(object o) { return o is Vector3 v && v == this; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }
        public override string ToString() { return "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")"; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }
        public Vector3 eulerAngles { get; set; }
        /// <summary>
        /// Unity computes real quaternion components from the angles. This stub keeps the identity
        /// components and only stores the angles, so x, y, z and w stay (0, 0, 0, 1).
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) { Quaternion q = identity; q.eulerAngles = new Vector3(x, y, z); return q; }
        public static Quaternion Euler(Vector3 e) { return Euler(e.x, e.y, e.z); }
        /// <summary>
        /// Unity rotates the vector. This stub returns it unchanged, and the quaternion product
        /// below returns its left operand instead of composing the rotations.
        /// </summary>
        public static Vector3 operator *(Quaternion q, Vector3 v) { return v; }
        public static Quaternion operator *(Quaternion a, Quaternion b) { return a; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f); } }
        public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }
        public static Color yellow { get { return new Color(1f, 0.92f, 0.016f); } }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f); } }
        /// <summary>
        /// Unity's Color == is approximate, as for vectors. This stub requires all four channels to
        /// match exactly.
        /// </summary>
        public static bool operator ==(Color x, Color y) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
        public override bool Equals(object o) { return o is Color c && c == this; }
        public override int GetHashCode() { return r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode() ^ a.GetHashCode(); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public Vector2 size { get { return new Vector2(width, height); } }
        public Vector2 center { get { return new Vector2(x + width / 2f, y + height / 2f); } }
    }

    public static partial class Mathf
    {
        public const float Epsilon = 1.401298E-45f;
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Max(params float[] v) { return v.Max(); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Abs(float v) { return Math.Abs(v); }
        public static int Abs(int v) { return Math.Abs(v); }
        public static int RoundToInt(float v) { return (int)Math.Round(v); }
        public static int FloorToInt(float v) { return (int)Math.Floor(v); }
        public static int CeilToInt(float v) { return (int)Math.Ceiling(v); }
        public static float Round(float v) { return (float)Math.Round(v); }
        public static float Floor(float v) { return (float)Math.Floor(v); }
        public static float Ceil(float v) { return (float)Math.Ceiling(v); }
        public static float Sqrt(float v) { return (float)Math.Sqrt(v); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        /// <summary>
        /// Unity scales the tolerance with the larger magnitude of the two values. This stub uses a
        /// fixed absolute 1e-6, so 100000f and 100000.01f count as different here but approximately
        /// equal in Unity.
        /// </summary>
        public static bool Approximately(float a, float b) { return Math.Abs(a - b) < 1e-6f; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
    }

    /// <summary>Keys are held by whoever drives the stand-in (Input.SetKey), as a player would.</summary>
    public static partial class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static void SetKey(KeyCode key, bool down) { if (down) Held.Add(key); else Held.Remove(key); }
        internal static void Reset() { Held.Clear(); }
        public static bool GetKey(KeyCode key) { return Held.Contains(key); }
        /// <summary>
        /// In Unity GetKeyDown is true only in the frame the key goes down. This stub stays true
        /// for as long as SetKey holds the key. GetKeyUp below is always false, and
        /// GetMouseButtonDown matches GetMouseButton the same way.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) { return Held.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return false; }
        public static bool GetMouseButton(int button) { return Held.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetMouseButton(button); }
        public static Vector3 mousePosition { get; set; }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public float radius { get; set; } = 0.5f;
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
    }
    public partial class BoxCollider : Collider { }
    public partial class SphereCollider : Collider { }
    public partial class Rigidbody : Component { }

    public static partial class Physics
    {
        /// <summary>Every live, active collider whose centre lies within radius (+ its own radius).</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            // Unity tests actual collider shapes against the physics scene. This stub treats every
            // collider as a sphere of its radius property around its transform, ignores the
            // disabled state of the GameObject, and does not filter by layer.
            return Object.FindObjectsByType<Collider>(FindObjectsSortMode.InstanceID)
                .Where(c => c.enabled && Vector3.Distance(c.transform.position, position) <= radius + c.radius).ToArray();
        }
        /// <summary>
        /// The layer mask is ignored, unlike Unity.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) { return OverlapSphere(position, radius); }
    }

    public static partial class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Error] " + message); }
        public static void LogException(Exception e) { Console.WriteLine("[Exception] " + e); }
    }

    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) { return new Sprite { texture = t, rect = r }; }
    }
    public partial class Font : Object { }
    public partial class Material : Object { }
    public partial class Shader : Object { }
    public partial class AudioClip : Object { }

    public static partial class Application
    {
        public static bool isPlaying { get { return true; } }
        public static string version { get { return "stub"; } }
        public static bool isBatchMode { get { return true; } }
    }

    public static partial class LayerMask
    {
        /// <summary>
        /// Unity returns -1 for a layer name that is not defined. This stub always returns 0, and
        /// GetMask below sets every bit whatever names it is given.
        /// </summary>
        public static int NameToLayer(string name) { return 0; }
        public static int GetMask(params string[] names) { return ~0; }
    }

    public partial class Canvas : Behaviour { }
    public partial class CanvasGroup : Behaviour { public float alpha { get; set; } = 1f; public bool interactable { get; set; } = true; public bool blocksRaycasts { get; set; } = true; }
    public partial class Renderer : Component { public bool enabled { get; set; } = true; }
    public partial class ParticleSystem : Component { public void Play() { } }
    public partial class AudioSource : Behaviour { public void Play() { } }
    public partial class Animator : Behaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public partial class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { _calls.Add(call); }
        public void RemoveListener(UnityAction call) { _calls.Remove(call); }
        public void RemoveAllListeners() { _calls.Clear(); }
        public void Invoke() { foreach (UnityAction a in _calls.ToArray()) a(); }
        public int GetPersistentEventCount() { return 0; }
    }
    public partial class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { _calls.Add(call); }
        public void RemoveAllListeners() { _calls.Clear(); }
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in _calls.ToArray()) a(arg); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
        public bool isLoaded { get { return true; } }
    }
    public static partial class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene { name = "main" }; }
    }
}
