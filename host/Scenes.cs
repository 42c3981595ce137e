// Unity's scenes, which are not shipped: creates the objects of the main scene and "UIScene" as the scenes hold
// them, wires their fields and button handlers, and activates them. ScreenText reads a terminal's screen as text.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Scenes
{
    /// <summary>
    /// Each tree is built inactive and fully wired before anything is activated; then Game, the
    /// room and the UI are activated in that order.
    /// </summary>
    public static void Build()
    {
        var game = Obj("Game", null, false);
        game.AddComponent<UGame>();
        var roomScene = BuildRoom();
        var uiScene = BuildUI();
        // UIScene is marked loaded before any object is activated.
        SceneManager.MarkLoaded("UIScene");
        game.SetActive(true);
        roomScene.SetActive(true);
        uiScene.SetActive(true);
    }

    // The terminal's screen: the base and overlay layers of its KVideo, as 25 lines of 80 characters.
    public static string[] ScreenText(VProcess process)
    {
        // FlattenLayers gives one char per cell, row by row; if it fails within the 1000 timeout,
        // an empty buffer of 2000 chars gives a blank screen.
        if (!process.Video.FlattenLayers(new List<string> { "base", "overlay" }, out var text, out _, out _, timeout: 1000))
            text = new char[80 * 25];
        // Row r is the 80 chars from r * 80, so row 2 is chars 160 to 239; cells holding '\0'
        // become spaces.
        return Enumerable.Range(0, 25).Select(row => new string(text, row * 80, 80).Replace('\0', ' ')).ToArray();
    }

    // The point of the computer's screen that UComputerInput turns back into the cell (col, row): the cell's centre.
    public static Vector3 ScreenPoint(int col, int row) => new Vector3(
        (col * 8 + UScreen.SCREEN_MARGIN + 4f) / UScreen.TOTAL_WIDTH - 0.5f, 0.5f - (row * 16 + UScreen.SCREEN_MARGIN + 8f) / UScreen.TOTAL_HEIGHT, 0);

    static GameObject BuildRoom()
    {
        // The room root starts inactive; Build activates it after the UI is built.
        var go = Obj("RoomScene", null, false);
        var room = go.AddComponent<URoomSceneRoot>();
        go.AddComponent<URoomInput>();
        room.PPV = go.AddComponent<PostProcessVolume>();
        room.RoomCamera = Add<Camera>("RoomCamera", go.transform);
        room.RoomCamera.transform.position = new Vector3(6, 6, -6);
        room.RoomCamera.transform.eulerAngles = new Vector3(35, 315, 0);
        room.RoomCamera.orthographicSize = 5;
        // The room camera is active from the start; the computer camera starts inactive.
        room.ComputerCamera = Add<Camera>("ComputerCamera", go.transform, false);
        room.ComputerCamera.orthographicSize = 0.535f;

        room.Room = Obj("Room", go.transform, false);
        var r = room.Room.transform;
        // Walls, floor, bed and door are Mesh objects, each with the MeshCollider that the host's
        // room shortcuts point the mouse at.
        room.Wall0 = Mesh("Wall0", r);
        room.Wall1 = Mesh("Wall1", r);
        room.Wall2 = Mesh("Wall2", r);
        room.Wall3 = Mesh("Wall3", r);
        room.Floor = Mesh("Floor", r);
        room.Bed = Mesh("Bed", r);
        room.Door = Mesh("Door", r);
        room.Lights = new List<GameObject> { Add<Light>("CeilingLight", r).gameObject, Add<Light>("DeskLamp", r).gameObject };
        room.Packages = Add<UPackages>("Packages", r);
        // Four packages, all starting inactive; the host lists only the active ones, keyed by
        // their index here.
        room.Packages.Packages = Enumerable.Range(0, 4).Select(i =>
        {
            var p = Mesh("Package" + i, room.Packages.transform, false);
            return p.AddComponent<UPackage>();
        }).ToArray();

        // Only the main computer starts active; DebugComputer is built with the same parts.
        room.Computer = Computer("Computer", go.transform, true);
        room.DebugComputer = Computer("DebugComputer", go.transform, false);
        // The main computer's photo, found under its Desk; the true argument lets inactive objects
        // count.
        room.Photo = room.Computer.GetComponentInChildren<UPhoto>(true).gameObject;
        // Both notes hang under the main computer and start inactive; the first holds Shortcut0 to
        // Shortcut2, the second Shortcut3 to Shortcut5.
        room.Sticky1 = Sticky("Sticky1", room.Computer, 0);
        room.Sticky2 = Sticky("Sticky2", room.Computer, 3);
        return go;
    }

    static UComputer Computer(string name, Transform parent, bool active)
    {
        var go = Obj(name, parent, active);
        var computer = go.AddComponent<UComputer>();
        go.AddComponent<UComputerInput>();
        // Each computer's USound gets its own new mixer group.
        go.AddComponent<USound>().MixerGroup = new AudioMixerGroup();
        Mesh("Case", go.transform);
        // The Screen mesh sits under a Monitor object and carries UScreen, whose sizes ScreenPoint
        // uses.
        Mesh("Screen", Obj("Monitor", go.transform).transform).AddComponent<UScreen>();
        var modem = go.AddComponent<UModem>();
        modem.Computer = computer;
        // The modem starts inactive; LightConnected is the only Light under a computer, the one
        // the host's status line checks for [modem].
        modem.Modem = Mesh("Modem", go.transform, false);
        modem.LightConnected = Add<Light>("LightConnected", modem.Modem.transform);
        var photo = Add<UPhoto>("Photo", Obj("Desk", go.transform).transform);
        // Picture starts inactive and holds the name, the no-portrait text and the portrait
        // sprite; the host shows the name only while Picture is active.
        photo.Photo = Obj("Picture", photo.transform, false);
        photo.Name = Add<TextMeshPro>("Name", photo.Photo.transform);
        photo.NoPortrait = Add<TextMeshPro>("NoPortrait", photo.Photo.transform);
        photo.NoPortrait.text = "(no portrait)";
        photo.Portrait = Add<SpriteRenderer>("Portrait", photo.Photo.transform);
        return computer;
    }

    // A sticky note on the monitor with three shortcut texts, named by their shortcut index.
    static GameObject Sticky(string name, UComputer computer, int first)
    {
        var go = Obj(name, computer.transform, false);
        var note = go.AddComponent<UStickyNote>();
        note.Note = go.AddComponent<MeshRenderer>();
        note.Title = Add<MeshRenderer>("Title", go.transform);
        // Each shortcut text gets a BoxCollider, so the host can point the mouse at it for F5 to
        // F9, and a UStickyText tied to this computer.
        var texts = Enumerable.Range(first, 3).Select(i =>
        {
            var text = Add<TextMeshPro>("Shortcut" + i, go.transform);
            text.gameObject.AddComponent<BoxCollider>();
            var sticky = text.gameObject.AddComponent<UStickyText>();
            sticky.Computer = computer;
            sticky.HighlightColor = Color.yellow;
            return text;
        }).ToArray();
        (note.Text1, note.Text2, note.Text3) = (texts[0], texts[1], texts[2]);
        return go;
    }

    static GameObject BuildUI()
    {
        var go = Obj("UIScene", null, false);
        var t = go.transform;
        var ui = go.AddComponent<UUISceneRoot>();
        // One new mixer for the UI; the five audio sources sit under an Audio object.
        ui.Mixer = new AudioMixer();
        var audio = Obj("Audio", t).transform;
        ui.MusicAudio = Add<AudioSource>("Music", audio);
        ui.UIAudio = Add<AudioSource>("UI", audio);
        ui.RoomAudio = Add<AudioSource>("Room", audio);
        ui.RainAudio = Add<AudioSource>("Rain", audio);
        ui.CityAudio = Add<AudioSource>("City", audio);
        ui.GameClip = Resources.Load<AudioClip>("Audio/Game");
        ui.TitleClip = Resources.Load<AudioClip>("Audio/Title");

        // Splash and title start inactive; each gets a logo label and a black image.
        ui.Splash = Add<USplash>("Splash", t, false);
        Label("Logo", ui.Splash.transform, "DeathBBS");
        ui.Splash.BlackScreen = Add<Image>("BlackScreen", ui.Splash.transform);
        ui.Title = Add<UTitle>("Title", t, false);
        Label("Logo", ui.Title.transform, "Cloudburst Connection");
        // The version label starts empty.
        ui.Title.VersionText = Label("Version", ui.Title.transform);
        ui.Title.BlackScreen = Add<Image>("BlackScreen", ui.Title.transform);
        ui.Loading = Obj("Loading", t, false);
        Label("Text", ui.Loading.transform, "Loading...");

        // The HUD halves start inactive; FocusBar's name ends in Bar, so the host draws it as a
        // fill gauge.
        ui.HUDLeft = Obj("HUDLeft", t, false);
        Label("FocusLabel", ui.HUDLeft.transform, "Focus");
        ui.FocusBar = Add<Image>("FocusBar", ui.HUDLeft.transform);
        ui.HUDRight = Obj("HUDRight", t, false);
        var clock = Obj("Clock", ui.HUDRight.transform);
        ui.ClockFrame = clock.AddComponent<Image>();
        clock.AddComponent<Shadow>();
        clock.AddComponent<Outline>();
        ui.ClockGlow = Add<Image>("Glow", clock.transform);
        // The clock glow starts disabled.
        ui.ClockGlow.enabled = false;
        ui.ClockDay = Label("Day", clock.transform);
        ui.ClockHour = Label("Hour", clock.transform);
        ui.ClockColon = Label("Colon", clock.transform);
        ui.ClockMin = Label("Min", clock.transform);
        ui.ClockPM = Label("PM", clock.transform);
        ui.FundsAmount = Label("Funds", Obj("Funds", ui.HUDRight.transform).transform);
        ui.NotificationText = Add<TextMeshProUGUI>("Notification", t, false);

        // The tag keyboard starts inactive; its entries are made from EntryTemplate, which starts
        // inactive under Entries.
        var tags = ui.TagKeyboard = Add<UTagKeyboard>("TagKeyboard", t, false);
        tags.Title = Label("Title", tags.transform);
        tags.Entries = Obj("Entries", tags.transform);
        tags.EntryTemplate = Add<UTagKeyboardEntry>("EntryTemplate", tags.Entries.transform, false);
        tags.EntryTemplate.Text = Label("Text", tags.EntryTemplate.transform);
        tags.EntryTemplate.HoverColor = Color.yellow;
        // The Selectable makes the host show an entry as one item with its label instead of
        // walking into it.
        tags.EntryTemplate.gameObject.AddComponent<Selectable>();
        (tags.FullSize, tags.CollapseSize, tags.DropTime) = (200, 40, 250);
        (tags.FullColor, tags.CollapseColor) = (Color.white, Color.grey);

        // A null title adds no Title label; the main menu has its own title bar instead.
        var menu = Dialog<UMainMenuDialog>("MainMenuDialog", t, null);
        var bar = Obj("TitleBar", menu.transform).transform;
        menu.TitleBarText = Label("Text", bar);
        // The bar's X button calls the same handler as Continue.
        menu.TitleBarButton = Btn("Close", bar, "X", menu.ButtonClickContinue);
        menu.ContinueButton = Btn("Continue", menu.transform, "Continue", menu.ButtonClickContinue);
        Btn("New", menu.transform, "New Game", menu.ButtonClickNew);
        Btn("Load", menu.transform, "Load Game", menu.ButtonClickLoad);
        Btn("Settings", menu.transform, "Settings", menu.ButtonClickSettings);
        Btn("Quit", menu.transform, "Quit", menu.ButtonClickQuit);
        ui.MainMenuDialog = menu;

        var newGame = ui.NewGameDialog = Dialog<UNewGameDialog>("NewGameDialog", t, "New Game");
        newGame.GameNameInput = Add<InputField>("Name", newGame.transform);
        newGame.GameModeDropdown = Add<Dropdown>("Mode", newGame.transform);
        // Mode offers Normal and Server, in that order.
        newGame.GameModeDropdown.AddOptions(new List<string> { "Normal", "Server" });
        Btn("Start", newGame.transform, "Start", newGame.ButtonClickStart);
        Btn("Cancel", newGame.transform, "Cancel", newGame.ButtonClickCancel);

        var load = ui.LoadGameDialog = Dialog<ULoadGameDialog>("LoadGameDialog", t, "Load Game");
        // SaveTemplate starts inactive under Saves; its Load and Delete buttons get no listener
        // here.
        load.SaveTemplate = Obj("SaveTemplate", Obj("Saves", load.transform).transform, false);
        var save = load.SaveTemplate.transform;
        Label("NameText", save);
        Label("ModifiedText", save);
        Label("GameModeIcon", save, "(versus)");
        Label("ServerModeIcon", save, "(server)");
        Btn("LoadButton", save, "Load", null);
        Btn("DeleteButton", save, "Delete", null);
        Btn("Cancel", load.transform, "Cancel", load.ButtonClickCancel);

        var settings = Dialog<USettingsDialog>("SettingsDialog", t, "Settings");
        // Settings controls are named by their captions, since the host prints the object name
        // before a dropdown's or slider's value.
        settings.DisplayModeDropdown = Add<Dropdown>("Display mode", settings.transform);
        settings.DisplayModeDropdown.onValueChanged.AddListener(settings.DropdownMode);
        settings.ResolutionDropdown = Add<Dropdown>("Resolution", settings.transform);
        settings.ResolutionDropdown.onValueChanged.AddListener(settings.DropdownResolution);
        // The volume sliders run from -80 to 0 and sensitivity from 0.5 to 10; each reports
        // changes to its handler on the dialog.
        settings.BackgroundVolumeSlider = Slider("Background volume", settings.transform, -80, 0, settings.BackgroundSliderVolume);
        settings.EffectsVolumeSlider = Slider("Effects volume", settings.transform, -80, 0, settings.EffectsSliderVolume);
        settings.SensitivitySlider = Slider("Mouse sensitivity", settings.transform, 0.5f, 10, settings.SliderSensitivity);
        Btn("Save", settings.transform, "Save", settings.ButtonClickSave);
        Btn("Cancel", settings.transform, "Cancel", settings.ButtonClickCancel);
        ui.SettingsDialog = settings;

        var question = ui.QuestionDialog = Dialog<UQuestionDialog>("QuestionDialog", t, null);
        question.Message = Label("Message", question.transform);
        Btn("Yes", question.transform, "Yes", question.ButtonClickYes);
        Btn("No", question.transform, "No", question.ButtonClickNo);

        var message = ui.MessageDialog = Dialog<UMessageDialog>("MessageDialog", t, null);
        message.Message = Label("Message", message.transform);
        // ButtonText is the OK button's label Text; true lets an inactive label count.
        message.ButtonText = Btn("OK", message.transform, "OK", message.ButtonClickOkay).GetComponentInChildren<Text>(true);

        // The active dialog gets a message and no buttons.
        var active = ui.ActiveDialog = Dialog<UActiveDialog>("ActiveDialog", t, null);
        active.Message = Label("Message", active.transform);

        // The debug panel starts inactive; the host focuses its command field whenever it becomes
        // active.
        var panel = ui.DebugPanel = Add<UDebugPanel>("DebugPanel", t, false);
        var stats = Obj("Stats", panel.transform).transform;
        Label("FundsLabel", stats, "Funds");
        panel.FundsField = Label("Funds", stats);
        Label("FocusLabel", stats, "Focus");
        panel.FocusField = Label("Focus", stats);
        panel.TimeField = Label("Time", stats);
        // These two buttons get no listener here.
        Btn("DebugTimeMode", stats, "A", null);
        Btn("DebugTest", stats, "Test", null);
        var computers = Obj("Computers", panel.transform).transform;
        panel.Computer1Field = Add<TMP_Dropdown>("Computer 1", computers);
        // The listeners drop the chosen index and call the panel's update methods.
        panel.Computer1Field.onValueChanged.AddListener(_ => panel.Computer1DropdownUpdate());
        panel.Computer2Field = Add<TMP_Dropdown>("Computer 2", computers);
        panel.Computer2Field.onValueChanged.AddListener(_ => panel.Computer2DropdownUpdate());
        panel.OutputScroll = Add<ScrollRect>("Output", panel.transform);
        panel.OutputField = Add<TextMeshProUGUI>("Text", panel.OutputScroll.transform);
        panel.OutputScroll.verticalScrollbar = Add<Scrollbar>("Scrollbar", panel.OutputScroll.transform);
        // The scrollbar is set not interactable.
        panel.OutputScroll.verticalScrollbar.interactable = false;
        panel.DebugCommandField = Add<UDebugCommand>("Command", panel.transform);

        // Created last, under the UI root; the host reads the current EventSystem's selection to
        // mark the selected item.
        Add<EventSystem>("EventSystem", t);
        return go;
    }

    static GameObject Obj(string name, Transform parent, bool active = true)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent);
        // SetActive runs for active = true as well, so every object's state is set explicitly.
        go.SetActive(active);
        return go;
    }

    static T Add<T>(string name, Transform parent, bool active = true) where T : Component => Obj(name, parent, active).AddComponent<T>();

    // A clickable room object: a mesh with a collider and a highlight outline.
    static GameObject Mesh(string name, Transform parent, bool active = true)
    {
        var go = Obj(name, parent, active);
        go.AddComponent<MeshRenderer>();
        go.AddComponent<MeshCollider>();
        go.AddComponent<cakeslice.Outline>();
        return go;
    }

    static Text Label(string name, Transform parent, string text = "")
    {
        // Text is one of the two label types the host's Item reads.
        var label = Add<Text>(name, parent);
        label.text = text;
        return label;
    }

    static Button Btn(string name, Transform parent, string label, UnityAction click)
    {
        var button = Add<Button>(name, parent);
        // The label is a child Text named Text, which the host joins into the button's caption; a
        // null click adds no listener.
        Label("Text", button.transform, label);
        if (click != null) button.onClick.AddListener(click);
        return button;
    }

    static Slider Slider(string name, Transform parent, float min, float max, UnityAction<float> changed)
    {
        var slider = Add<Slider>(name, parent);
        (slider.minValue, slider.maxValue) = (min, max);
        // The listener is added after the range is set.
        slider.onValueChanged.AddListener(changed);
        return slider;
    }

    static T Dialog<T>(string name, Transform parent, string title) where T : UDialog
    {
        // Dialogs start inactive; a non-null title becomes a Title label as the first child.
        var dialog = Add<T>(name, parent, false);
        if (title != null) Label("Title", dialog.transform, title);
        return dialog;
    }
}
