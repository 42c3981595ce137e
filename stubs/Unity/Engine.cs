// Stand-in for the Unity engine's services (Application, Debug, Resources, Input, Screen, Cursor,
// GUIUtility, Camera, Physics, Renderer, Light, audio, assets): they hold their state and do no
// rendering, physics or audio output. Paths and input are set by the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform { LinuxPlayer, WindowsPlayer, OSXPlayer, LinuxEditor, WindowsEditor, OSXEditor }

    public static class Application
    {
        static string _dataPath;
        // Unity's Assets folder, found above the program's folder unless the host sets it.
        public static string dataPath
        {
            get
            {
                if (_dataPath != null) return _dataPath;
                for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                    if (System.IO.Directory.Exists(Path.Combine(dir.FullName, "Assets")))
                        return _dataPath = Path.Combine(dir.FullName, "Assets");
                return _dataPath = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Assets");
            }
            set => _dataPath = value;
        }
        static string _persistentDataPath;
        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath == null)
                    persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeathBBS");
                return _persistentDataPath;
            }
            // Unity's persistentDataPath is read-only; here the host can set it, and setting it
            // creates the folder.
            set { _persistentDataPath = value; System.IO.Directory.CreateDirectory(value); }
        }
        public static string version { get; set; } = "1.0";
        /// <summary>
        /// A fixed text, unlike Unity, which gives its engine version.
        /// </summary>
        public static string unityVersion => "stand-in";
        /// <summary>
        /// Always LinuxPlayer, whatever the system, unlike Unity, which reports the platform it
        /// runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isPlaying => true;
        public static bool QuitRequested { get; private set; }
        public static event Action quitting;
        /// <summary>
        /// Unity ends the player; here Quit only sets QuitRequested, which the host's loop watches,
        /// and raises quitting at once.
        /// </summary>
        public static void Quit() { QuitRequested = true; quitting?.Invoke(); }
    }

    public static class Debug
    {
        // Where log lines go; the host may point it at a file. Default: nowhere.
        public static Action<string> Sink = _ => { };
        public static void Log(object message) => Sink(message?.ToString());
        public static void LogWarning(object message) => Sink(message?.ToString());
        public static void LogError(object message) => Sink(message?.ToString());
        public static void LogException(Exception e) => Sink(e.ToString());
        public static void Assert(bool condition, object message = null) { if (!condition) Sink("Assertion failed: " + message); }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public TextAsset(byte[] bytes) { this.bytes = bytes; text = System.Text.Encoding.UTF8.GetString(bytes); }
        public string text { get; }
        public byte[] bytes { get; }
    }

    public static class Resources
    {
        // Unity's Assets/Resources: dataPath/Resources. Text assets are read from .txt, .json or .bytes files;
        // art and sound are not shipped, so a Sprite, Texture2D or AudioClip is a blank placeholder.
        public static string Root => Path.Combine(Application.dataPath, "Resources");

        public static Object Load(string path) => Load(path, typeof(TextAsset));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            var file = Path.Combine(Root, path);
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                foreach (var ext in new[] { ".txt", ".json" })
                    if (File.Exists(file + ext)) return new TextAsset(File.ReadAllText(file + ext)) { name = Path.GetFileName(path) };
                if (File.Exists(file + ".bytes")) return new TextAsset(File.ReadAllBytes(file + ".bytes")) { name = Path.GetFileName(path) };
                return null;
            }
            if (type == typeof(Sprite)) return new Sprite(new Texture2D(16, 16)) { name = Path.GetFileName(path) };
            if (type == typeof(Texture2D) || type == typeof(Texture)) return new Texture2D(16, 16) { name = Path.GetFileName(path) };
            if (type == typeof(AudioClip)) return new AudioClip { name = Path.GetFileName(path) };
            // Any other type gives a new empty instance, where Unity gives null for a path with no
            // asset.
            return (Object)Activator.CreateInstance(type, true);
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path);
            if (!System.IO.Directory.Exists(dir)) return new T[0];
            return System.IO.Directory.GetFiles(dir).Where(f => !f.EndsWith(".meta"))
                .Select(f => Path.Combine(path, Path.GetFileNameWithoutExtension(f))).Distinct()
                .Select(Load<T>).Where(x => x != null).ToArray();
        }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32 }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        void Resize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; }
        public bool Reinitialize(int w, int h) { Resize(w, h); return true; }
        /// <summary>
        /// Coordinates outside the texture are not clamped or repeated by wrapMode as in Unity;
        /// they index the array directly.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public Color32[] GetPixels32() => _pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        /// <summary>
        /// Unity uploads the pixels to the GPU here; this does nothing.
        /// </summary>
        public void Apply() { }
        /// <summary>
        /// Always false with the texture unchanged, unlike Unity, which decodes PNG or JPG data
        /// into it.
        /// </summary>
        public bool LoadImage(byte[] data) => false;
    }

    public class Sprite : Object
    {
        public Sprite(Texture2D texture) { this.texture = texture; }
        public Texture2D texture { get; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
        public void SetFloat(string name, float value) => _values[name] = value;
        public float GetFloat(string name) => _values.TryGetValue(name, out var v) ? (float)v : 0f;
        public void SetColor(string name, Color value) => _values[name] = value;
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) ? (Color)v : default;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; } = new Material();
        /// <summary>
        /// In Unity, material gives the renderer its own copy of sharedMaterial; here both are one
        /// object, so a change through either shows in both.
        /// </summary>
        public Material sharedMaterial { get => material; set => material = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
    }
    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Collider : Component { public bool enabled { get; set; } = true; }
    public class BoxCollider : Collider { }
    public class MeshCollider : Collider { }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public static class RenderSettings
    {
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    public struct RaycastHit
    {
        public RaycastHit(Collider collider, Vector3 point) { this.collider = collider; this.point = point; }
        public Transform transform => collider?.transform;
        public Collider collider { get; }
        public Vector3 point { get; }
    }

    public static class Physics
    {
        // Nothing is rendered: a ray hits the collider the host says the mouse is over (at MousePoint), if it is live.
        public static Collider MouseOver { get; set; }
        public static Vector3 MousePoint { get; set; }
        public static bool Raycast(Ray ray, out RaycastHit hit) => Raycast(ray, out hit, float.MaxValue);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            var c = MouseOver;
            bool live = c != null && c.enabled && c.gameObject.activeInHierarchy;
            hit = live ? new RaycastHit(c, MousePoint) : default;
            return live;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Unity gives the first enabled camera tagged MainCamera; here no tag is checked.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        public float orthographicSize { get; set; }
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// The screen position is ignored: every ray starts at the camera and points along world
        /// forward, unlike Unity's ray through that point.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position) => new Ray(transform.position, Vector3.forward);
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => $"{width} x {height}";
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        /// <summary>
        /// Setting fullScreen does nothing here, while Unity switches the mode.
        /// </summary>
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set { } }
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions { get; set; } =
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 },
        };
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
        public static void SetResolution(int w, int h, bool fullscreen) => SetResolution(w, h, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
    public enum CursorLockMode { None, Locked, Confined }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    // Input as the host feeds it: keys pressed and released, typed text, the mouse.
    public static class Input
    {
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>(), _up = new HashSet<KeyCode>();
        static readonly bool[] _mouse = new bool[3], _mouseDown = new bool[3], _mouseUp = new bool[3];
        static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();

        public static string inputString { get; private set; } = "";
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool anyKey => _held.Count > 0 || _mouse.Any(b => b);
        public static bool anyKeyDown => _down.Count > 0 || _mouseDown.Any(b => b);

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => _up.Contains(key);
        public static bool GetMouseButton(int button) => _mouse[button];
        public static bool GetMouseButtonDown(int button) => _mouseDown[button];
        public static bool GetMouseButtonUp(int button) => _mouseUp[button];
        public static float GetAxis(string axis) => _axes.TryGetValue(axis, out var v) ? v : 0f;

        // The host's side.
        public static void PressKey(KeyCode key) { if (_held.Add(key)) _down.Add(key); }
        public static void ReleaseKey(KeyCode key) { if (_held.Remove(key)) _up.Add(key); }
        public static void TypeText(string text) => inputString += text;
        public static void SetMouseButton(int button, bool pressed)
        {
            if (_mouse[button] == pressed) return;
            _mouse[button] = pressed;
            (pressed ? _mouseDown : _mouseUp)[button] = true;
        }
        public static void SetAxis(string axis, float value) => _axes[axis] = value;

        internal static void EndFrame()
        {
            _down.Clear();
            _up.Clear();
            inputString = "";
            mouseScrollDelta = Vector2.zero;
            for (int i = 0; i < 3; i++) _mouseDown[i] = _mouseUp[i] = false;
            _axes.Clear();
        }
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
        public int samples { get; set; }
        public int frequency { get; set; } = 44100;
        public int channels { get; set; } = 1;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = (float)lengthSamples / frequency };
        /// <summary>
        /// The samples are dropped, while Unity stores them in the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    // Audio keeps its state; nothing is heard.
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }
        bool _paused;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioClip LastOneShot { get; private set; }
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void Pause() { _paused = isPlaying; isPlaying = false; }
        public void UnPause() { isPlaying |= _paused; _paused = false; }
        public void PlayOneShot(AudioClip c) => LastOneShot = c;
        public void PlayOneShot(AudioClip c, float volumeScale) => LastOneShot = c;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed, while Unity reports the output device's rate.
        /// </summary>
        public static int outputSampleRate => 44100;
    }
}
