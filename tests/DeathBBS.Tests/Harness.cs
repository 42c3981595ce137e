// The game as the host runs it, for tests: the scenes are built once per test run (saves go to a temp folder) and
// the splash and title are skipped to the main menu. Tick() runs one frame; keys, clicks and the debug console go
// in through the stand-in's Input as the host feeds them; Screen() reads a terminal as 25 lines of 80 characters.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;

public static class Harness
{
    static Harness()
    {
        // Each test run gets its own folder, so saves never leak between runs.
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "deathbbs-tests-" + Guid.NewGuid().ToString("N"));
        // An IOException during cleanup is ignored so that process exit still finishes.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Application.persistentDataPath, true); } catch (IOException) { } };
        // The sink is set before the build so that messages logged during it are captured. The
        // lock is there because the game can log from several threads at once.
        UnityEngine.Debug.Sink = m => { lock (Log) Log.AppendLine(m); };
        Scenes.Build();
        // Clicking on nothing once a frame moves past the splash and the title until the main
        // menu's game screen is shown.
        Until(() => { Click(null); return UI.CurrentScreen == UUISceneRoot.ScreenType.Game; });
    }

    // Everything the game logged.
    public static readonly StringBuilder Log = new StringBuilder();

    public static UGame Game => UGame.Instance;
    public static UUISceneRoot UI => UUISceneRoot.Instance;
    public static URoomSceneRoot Room => URoomSceneRoot.Instance;
    // The player's computer, as the room shows it.
    public static Computer Computer => URoomSceneRoot.Instance.Computer.Computer;

    // A fresh world: the running game stops, every object, notification and pending clock event is forgotten,
    // and a new game starts as the New game dialog starts it (dialogs and title hidden, the room shown).
    // The computer view is off.
    public static void NewGame(string name = "Test", UGame.GameModeType mode = UGame.GameModeType.Normal)
    {
        foreach (var dialog in UI.GetComponentsInChildren<UDialog>()) dialog.Show(false, true);
        UI.Title.gameObject.SetActive(false);
        // The game stops before the registries are cleared, so running game code does not see
        // objects vanish mid-frame.
        Game.StopGame();
        Clock.Game.ActiveMode = Clock.Mode.Auto;
        // These registries are static and outlive a test, so every new game must empty them.
        global::Computer.Computers.Clear();
        Character.Characters.Clear();
        global::Room.Rooms.Clear();
        VFS.VFSes.Clear();
        Game.Notifications.Clear();
        Game.NewGame(name, mode);
        Room.ActivateRoom(true);
        // One frame lets the newly shown room run its first update.
        Tick();
    }

    public static void Tick(int frames = 1)
    {
        for (int i = 0; i < frames; i++) PlayerLoop.Tick();
    }

    // Runs frames until the condition holds or the time is up; returns the condition.
    public static bool Until(Func<bool> condition, double seconds = 10)
    {
        // The limit is wall-clock time, not game time.
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) return false;
            Tick();
            // The pause lets game threads run between frames.
            Thread.Sleep(5);
        }
        return true;
    }

    // Presses the keys together for a frame, then releases them (e.g. Keys(KeyCode.LeftAlt, KeyCode.Alpha0)).
    public static void Keys(params KeyCode[] keys)
    {
        // The press and the release land on separate frames, so the game sees both a key-down and
        // a key-up.
        foreach (var key in keys) Input.PressKey(key);
        Tick();
        foreach (var key in keys) Input.ReleaseKey(key);
        Tick();
    }

    // Types the text as the keyboard does, a key a frame; a "\n" also presses Return.
    public static void Type(string text)
    {
        foreach (char c in text)
        {
            Input.TypeText(c.ToString());
            if (c == '\n') Input.PressKey(KeyCode.Return);
            Tick();
            // Return is released after every character, whether or not it was pressed.
            Input.ReleaseKey(KeyCode.Return);
            Thread.Sleep(5);
        }
        Tick();
    }

    // A left click with the mouse over the collider of the target (a GameObject or Component), or over nothing.
    public static void Click(UnityEngine.Object target)
    {
        // A GameObject or Component target is allowed, and inactive colliders are found too. A
        // null target leaves the mouse over nothing.
        Physics.MouseOver = ((target as Component)?.gameObject ?? target as GameObject)?.GetComponentInChildren<Collider>(true);
        Input.SetMouseButton(0, true);
        Tick();
        Input.SetMouseButton(0, false);
        Tick();
        // This is cleared so later frames do not see the mouse still over the target.
        Physics.MouseOver = null;
    }

    // A left click on the computer screen at a character cell (in the computer view).
    public static void ClickScreen(int col, int row)
    {
        // Click leaves MousePoint as it is, so the point must be set first.
        Physics.MousePoint = Scenes.ScreenPoint(col, row);
        Click(Room.Computer.Screen);
    }

    // Shows the computer view, as Tab does.
    public static void ComputerView()
    {
        if (!Room.ComputerCameraActive) Keys(KeyCode.Tab);
    }

    // The terminal's screen (the active one by default); blank when the computer is off.
    public static string Screen(int? terminal = null)
    {
        // When the computer is off, reading the process throws ComputerOff, which becomes a blank
        // screen.
        try { return string.Join("\n", Scenes.ScreenText(Computer.GetProcess(terminal))); }
        catch (Computer.ComputerOff) { return ""; }
    }

    public static bool WaitScreen(string text, int? terminal = null, double seconds = 10) =>
        Until(() => Screen(terminal).Contains(text), seconds);

    // Types a line into the debug console (F12 opens and closes it); returns what the panel printed for it.
    public static string Debug(string command)
    {
        var panel = UI.DebugPanel;
        // F12 toggles the panel, so it is only pressed when the panel is closed. It is pressed
        // again afterwards to close it.
        if (!panel.gameObject.activeSelf) Keys(KeyCode.F12);
        panel.DebugCommandField.ActivateInputField();
        var before = panel.OutputField.text;
        Type(command + "\n");
        var after = panel.OutputField.text;
        Keys(KeyCode.F12);
        // Only the newly added output is returned. If the panel's text no longer starts with the
        // old text, all of it is returned.
        return after.StartsWith(before) ? after.Substring(before.Length) : after;
    }
}
