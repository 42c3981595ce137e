/*
 * Settings screen that edits UGame.Settings live. Awake fills the dropdowns from Settings' mode
 * and resolution lists, and OnEnable snapshots the settings and loads them into the controls. Each
 * control handler writes its value straight back. Save applies and stores the settings, while
 * Cancel copies the snapshot back.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class USettingsDialog : UDialog
{
    private Settings _revertSettings;

    public Dropdown DisplayModeDropdown;
    public Dropdown ResolutionDropdown;
    public Slider BackgroundVolumeSlider;
    public Slider EffectsVolumeSlider;
    public Slider SensitivitySlider;

    public override void Awake()
    {
        base.Awake();
        // Option positions follow the order of these lists, which is what DisplayModeIdx and
        // DisplayResolutionIdx index into.
        foreach ((string name, FullScreenMode mode) in Settings.GetDisplayModes())
        {
            DisplayModeDropdown.AddOptions(new List<string> { name });
        }

        foreach (Resolution resolution in Settings.GetResolutions())
        {
            // Each resolution is listed as width X height, such as 1920 X 1080.
            ResolutionDropdown.AddOptions(new List<string> { $"{resolution.width} X {resolution.height}" });
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // The clone is taken on every opening, so Cancel returns to the values the dialog was
        // opened with.
        _revertSettings = (Settings) UGame.Settings.Clone();

        DisplayModeDropdown.value = UGame.Settings.DisplayModeIdx;
        ResolutionDropdown.value = UGame.Settings.DisplayResolutionIdx;
        BackgroundVolumeSlider.value = UGame.Settings.BackgroundVolume;
        EffectsVolumeSlider.value = UGame.Settings.EffectsVolume;
        SensitivitySlider.value = UGame.Settings.MouseSensitivity;
    }

    public void ButtonClickSave()
    {
        UGame.Settings.Apply();
        Settings.SaveSettings(UGame.Settings);

        UUISceneRoot.Instance.MainMenuDialog.Show(true);
        Show(false);
    }
    
    public void ButtonClickCancel()
    {
        // Cancel only copies values back, and nothing is applied or saved here.
        UGame.Settings.Copy(_revertSettings);

        UUISceneRoot.Instance.MainMenuDialog.Show(true);
        Show(false);
    }

    public void BackgroundSliderVolume(float value)
    {
        UGame.Settings.BackgroundVolume = value;
    }

    public void EffectsSliderVolume(float value)
    {
        UGame.Settings.EffectsVolume = value;
    }

    public void SliderSensitivity(float value)
    {
        UGame.Settings.MouseSensitivity = value;
    }

    public void DropdownMode(int value)
    {
        UGame.Settings.DisplayModeIdx = value;
    }
    
    public void DropdownResolution(int value)
    {
        UGame.Settings.DisplayResolutionIdx = value;
    }
}
