/*
 * Holds player settings for display mode, resolution, volumes and mouse sensitivity, saved as JSON
 * under the persistent data path. The volume setters push each change straight to the UI scene's
 * audio mixer. Display choices are stored as indexes into the platform-dependent lists from
 * GetDisplayModes and GetResolutions and only take effect through Apply.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

[JsonObject(MemberSerialization.OptIn)]
public class Settings
{
    /// <summary>
    /// Serialized as private fields so that loading sets them directly without calling the mixer;
    /// Apply pushes them afterwards.
    /// </summary>
    [JsonProperty]
    private float _backgroundVolume;

    [JsonProperty]
    private float _effectsVolume;

    [JsonProperty]
    public float MouseSensitivity { get; set; }

    [JsonProperty]
    public int DisplayModeIdx { get; set; }

    [JsonProperty]
    public int DisplayResolutionIdx { get; set; }

    /// <summary>
    /// The same index can name a different mode on another platform, because the list contents
    /// depend on the running player.
    /// </summary>
    public FullScreenMode DisplayMode => GetDisplayModes()[DisplayModeIdx].Item2;
    /// <summary>
    /// An index past the end of the filtered list falls back to the screen's current resolution.
    /// </summary>
    public Resolution DisplayResolution => DisplayResolutionIdx < GetResolutions().Count ? GetResolutions()[DisplayResolutionIdx] : Screen.currentResolution;

    public float BackgroundVolume
    {
        get => _backgroundVolume;
        set
        {
            _backgroundVolume = value;
            UUISceneRoot.Instance.Mixer.SetFloat("BackgroundVolume", BackgroundVolume);
        }
    }

    public float EffectsVolume
    {
        get => _effectsVolume;
        set
        {
            _effectsVolume = value;
            UUISceneRoot.Instance.Mixer.SetFloat("EffectsVolume", EffectsVolume);
        }
    }

    static readonly string _filePath = Path.Combine(Application.persistentDataPath, "Settings.dat");

    public static void SaveSettings(Settings settings)
    {
        File.WriteAllText(_filePath, JsonConvert.SerializeObject(settings));
    }

    public static Settings LoadSettings()
    {
        Settings s = new Settings();
        try
        {
            // A missing or unreadable file raises an IOException and leaves the constructor
            // defaults; malformed JSON is not caught here.
            s = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(_filePath));
        }
        catch (IOException)
        {}

        return s;
    }

    public static List<(string, FullScreenMode)> GetDisplayModes()
    {
        List<(string, FullScreenMode)> result = new List<(string, FullScreenMode)>();
        // Exclusive fullscreen
        if (Application.platform == RuntimePlatform.WindowsPlayer)
        {
            result.Add(("Fullscreen", FullScreenMode.ExclusiveFullScreen));
        }

        if (Application.platform == RuntimePlatform.OSXPlayer)
        {
            result.Add(("Maximized Window", FullScreenMode.MaximizedWindow));
        }

        result.Add(("Windowed Borderless", FullScreenMode.FullScreenWindow));     
        result.Add(("Windowed", FullScreenMode.Windowed));
        return result;
    }

    public static List<Resolution> GetResolutions()
    {
        List<Resolution> filteredResolutions = new List<Resolution>();
        Resolution[] resolutions = Screen.resolutions;

        foreach (Resolution res in resolutions)
        {
            float aspectRatio = (float)res.width / (float)res.height;
            // Keeps only widescreen modes at least 1000 pixels wide. For example, 1920x1080 has a
            // ratio of 1.78 and stays, while 1280x1024 has 1.25 and is dropped.
            if (aspectRatio < 1.5f || aspectRatio > 1.8f || res.width < 1000)
                continue;
            filteredResolutions.Add(res);
        }

        return filteredResolutions;
    }

    public Settings()
    {
        _backgroundVolume = -12;
        _effectsVolume = -12;
        MouseSensitivity = 2.5f;
    }

    public object Clone()
    {
        // Going through the property setters means cloning also sends both volumes to the mixer.
        Settings s = new Settings()
        {
            DisplayModeIdx = DisplayModeIdx,
            DisplayResolutionIdx = DisplayResolutionIdx,
            BackgroundVolume = BackgroundVolume,
            EffectsVolume = EffectsVolume,
            MouseSensitivity = MouseSensitivity
        };
        return s;
    }

    public void Apply()
    {
        Screen.SetResolution(DisplayResolution.width, DisplayResolution.height, DisplayMode);
        UUISceneRoot.Instance.Mixer.SetFloat("BackgroundVolume", BackgroundVolume);
        UUISceneRoot.Instance.Mixer.SetFloat("EffectsVolume", EffectsVolume);
    }

    public void Copy(Settings settings)
    {
        DisplayModeIdx = settings.DisplayModeIdx;
        DisplayResolutionIdx = settings.DisplayResolutionIdx;
        // As in Clone, the volume setters update the mixer immediately.
        BackgroundVolume = settings.BackgroundVolume;
        EffectsVolume = settings.EffectsVolume;
        MouseSensitivity = settings.MouseSensitivity;
    }
}
