// Stand-in for Unity's scene manager, audio mixer and post-processing: they keep their state.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded { get; internal set; }
    }

    // Scenes are not files here: the host builds each scene's objects, and registers how with Register.
    public static class SceneManager
    {
        static readonly Dictionary<string, System.Action> _builders = new Dictionary<string, System.Action>();
        static readonly HashSet<string> _loaded = new HashSet<string>();

        public static void Register(string name, System.Action build) => _builders[name] = build;
        public static void MarkLoaded(string name) => _loaded.Add(name);

        public static Scene GetSceneByName(string name) => new Scene { name = name, isLoaded = _loaded.Contains(name) };

        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Single mode only forgets the other scene names, and the builder runs at once, unlike
            // Unity, which destroys the old scenes' objects and finishes loading in the next
            // frame.
            if (mode == LoadSceneMode.Single) _loaded.Clear();
            _loaded.Add(name);
            if (_builders.TryGetValue(name, out var build)) build();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> _values = new Dictionary<string, float>();
        /// <summary>
        /// Always returns true, unlike Unity, which returns false for a name that is not an exposed
        /// parameter.
        /// </summary>
        public bool SetFloat(string name, float value) { _values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _values.TryGetValue(name, out value);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public T value;
    }
    public class FloatParameter : ParameterOverride<float> { }

    public class PostProcessEffectSettings
    {
    }

    public class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter brightness = new FloatParameter();
    }

    public class PostProcessProfile
    {
        readonly List<PostProcessEffectSettings> _settings = new List<PostProcessEffectSettings> { new ColorGrading() };
        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = _settings.Find(s => s is T) as T;
            return outSetting != null;
        }
    }

    public class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile profile { get; set; } = new PostProcessProfile();
    }
}
