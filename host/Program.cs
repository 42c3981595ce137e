// The host: Unity's part of the game, in a terminal. It builds the scenes, runs the player loop, feeds the typed
// keys (one a frame, as a keyboard gives them) and the terminal's mouse to Input, and redraws the texts of the
// active UI and, in the computer view, the active terminal's screen.
// `host [--data DIR]`: DIR holds the saves, Settings.dat and Player.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// Keys pressed through Press during one frame; the loop releases them all at the start of the
    /// next frame, since a terminal reports presses only, so each key becomes a one-frame tap whose
    /// GetKeyUp shows in the following frame.
    /// </summary>
    static readonly List<KeyCode> _release = new List<KeyCode>();
    /// <summary>
    /// Raw ConsoleKeyInfo values not yet handled; a mouse report arrives as several of them, so
    /// Next reads them as a group and may leave an incomplete report here for a later frame.
    /// </summary>
    static readonly List<ConsoleKeyInfo> _pending = new List<ConsoleKeyInfo>();
    /// <summary>
    /// _ctrl is the Ctrl hold toggled by F10; _panel is the debug panel's active state as
    /// FocusDebugPanel last saw it; _keyClick marks a left press made from a key, released at the
    /// start of the next frame.
    /// </summary>
    static bool _ctrl, _panel, _keyClick;
    /// <summary>
    /// _width is the number of columns Draw and Walk may fill; _mx and _my are the cell of the last
    /// mouse report, counted from 1 as SGR reports give it.
    /// </summary>
    static int _width, _mx, _my;
    static string _last;
    static Encoding _cp437;

    static void Main(string[] args)
    {
        // The data folder is set before Player.log is opened, because the log file is created
        // inside persistentDataPath.
        int data = Array.IndexOf(args, "--data");
        if (data >= 0 && data + 1 < args.Length) Application.persistentDataPath = Path.GetFullPath(args[data + 1]);
        var log = new StreamWriter(Path.Combine(Application.persistentDataPath, "Player.log")) { AutoFlush = true };
        // Each write is made under a lock on the writer, so lines logged from more than one thread
        // do not interleave.
        UnityEngine.Debug.Sink = m => { lock (log) log.WriteLine(m); };
        // .NET Core has no code page 437 built in; registering the code pages provider makes
        // GetEncoding(437) work for Glyphs.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _cp437 = Encoding.GetEncoding(437);
        // Ctrl+C then arrives as a key, which Feed turns into a game quit, so the loop ends
        // through QuitRequested and the finally block restores the terminal.
        Console.TreatControlCAsInput = true;
        // Switches to the alternate screen, hides the cursor and turns on all-motion mouse
        // tracking with SGR reports, which Next parses; the finally block undoes these in reverse
        // order.
        Console.Write("\x1b[?1049h\x1b[?25l\x1b[?1003h\x1b[?1006h");
        try
        {
            Scenes.Build();
            var nextDraw = DateTime.Now;
            while (!Application.QuitRequested)
            {
                // Last frame's key taps and key click are released before new input is read, so a
                // press and its release never fall in the same frame.
                _release.ForEach(Input.ReleaseKey);
                _release.Clear();
                if (_keyClick) Input.SetMouseButton(0, _keyClick = false);
                // Recomputed every frame, not only when the mouse moves, since the computer view
                // can open or close under a still pointer.
                Pointer();
                while (Console.KeyAvailable) _pending.Add(Console.ReadKey(true));
                // Keys go in one per frame, as Next returns false after each; only a mouse move
                // with no button held lets the next report join the same frame.
                while (_pending.Count > 0 && Next()) { }
                PlayerLoop.Tick();
                FocusDebugPanel();
                // The terminal is redrawn at most every 100 ms, while the loop sleeps 10 ms
                // between ticks.
                if (DateTime.Now >= nextDraw)
                {
                    Draw();
                    nextDraw = DateTime.Now.AddMilliseconds(100);
                }
                Thread.Sleep(10);
            }
        }
        finally
        {
            Console.Write("\x1b[?1006l\x1b[?1003l\x1b[?25h\x1b[?1049l");
        }
        // Ends the process once the terminal is restored, without waiting for any foreground
        // threads.
        Environment.Exit(0);
    }

    // The next key or mouse report from the terminal (SGR: ESC [ < button ; x ; y M, or m when released);
    // true when the next one may go into the same frame (the mouse only moved).
    static bool Next()
    {
        // All pending characters as one string, so a mouse report spread over several
        // ConsoleKeyInfo values can be matched as text.
        var text = new string(_pending.Select(k => k.KeyChar).ToArray());
        // Anything that does not start a mouse report, a lone Escape included, is a single key fed
        // as it is.
        if (!text.StartsWith("\x1b[<"))
        {
            var k = _pending[0];
            _pending.RemoveAt(0);
            Feed(k);
            return false;
        }
        int end = text.IndexOfAny(new[] { 'M', 'm' });
        // The report is not complete yet; its characters stay in _pending for a later frame.
        if (end < 0) return false;
        _pending.RemoveRange(0, end + 1);
        // For ESC[<0;10;5M, end is 9 and the numbers are 0 (button), 10 (column) and 5 (row).
        var n = text.Substring(3, end - 3).Split(';').Select(int.Parse).ToArray();
        (_mx, _my) = (n[1], n[2]);
        Pointer();
        // Bit 64 marks the wheel: 64 scrolls up (+1) and 65 down (-1).
        if ((n[0] & 64) != 0) Input.mouseScrollDelta = new Vector2(0, (n[0] & 1) == 0 ? 1 : -1);
        else if ((n[0] & 32) != 0) return (n[0] & 3) == 3;
        else if ((n[0] & 3) != 3) Input.SetMouseButton(new[] { 0, 2, 1 }[n[0] & 3], text[end] == 'M');
        return false;
    }

    // The mouse in the computer view is over the drawn screen and its frame (the monitor's edge), at the point of
    // the screen that UComputerInput turns back into the cell; elsewhere over nothing (a click leaves the computer).
    static void Pointer()
    {
        // Draw puts the frame's top-left corner at terminal cell (1, 1), so a report at (2, 2) is
        // screen cell (0, 0), and column -1 or 80 and row -1 or 25 fall on the frame.
        int col = _mx - 2, row = _my - 2;
        // Only in the computer view of a ready game, over the 80 by 25 cells or the one-cell frame
        // around them; otherwise MouseOver is null and a raycast misses.
        bool over = UGame.Instance.GameReady && URoomSceneRoot.Instance.ComputerCameraActive && col >= -1 && col <= 80 && row >= -1 && row <= 25;
        Physics.MouseOver = over ? URoomSceneRoot.Instance.Computer.Screen.GetComponent<Collider>() : null;
        Physics.MousePoint = Scenes.ScreenPoint(col, row);
    }

    // One key from the terminal.
    static void Feed(ConsoleKeyInfo k)
    {
        var ui = UUISceneRoot.Instance;
        var room = URoomSceneRoot.Instance;
        bool alt = k.Modifiers.HasFlag(ConsoleModifiers.Alt), ctrl = k.Modifiers.HasFlag(ConsoleModifiers.Control);
        // With TreatControlCAsInput set, Ctrl+C reaches here as a key and quits through the game.
        if (ctrl && k.Key == ConsoleKey.C)
        {
            UGame.Instance.Quit();
            return;
        }
        if (k.Key == ConsoleKey.F10)
        {
            // Holds Ctrl down (fast-forward) until pressed again: a terminal reports no key releases.
            _ctrl = !_ctrl;
            if (_ctrl) Input.PressKey(KeyCode.LeftControl); else Input.ReleaseKey(KeyCode.LeftControl);
            return;
        }
        // On the splash and title screens any key is a left click, released in the next frame.
        if (ui.CurrentScreen == UUISceneRoot.ScreenType.Splash || ui.CurrentScreen == UUISceneRoot.ScreenType.Title)
        {
            Input.SetMouseButton(0, _keyClick = true);
            return;
        }
        // Room shortcuts apply only in a ready game with no UI open and no Alt or Ctrl; otherwise
        // the key goes on to dialogs and typed text.
        if (UGame.Instance.GameReady && !ui.UIActive && !alt && !ctrl)
        {
            Collider target = null;
            if (!room.ComputerCameraActive)
                target = Targets().FirstOrDefault(x => x.key == char.ToLower(k.KeyChar)).collider;
            else if (k.Key >= ConsoleKey.F5 && k.Key <= ConsoleKey.F9)
                target = room.Computer.GetComponentsInChildren<UStickyText>().ElementAtOrDefault(k.Key - ConsoleKey.F5)?.GetComponent<Collider>();
            if (target != null)
            {
                // The key points the mouse at its target and presses the left button; the next
                // frame releases it.
                Physics.MouseOver = target;
                Input.SetMouseButton(0, _keyClick = true);
                return;
            }
        }

        var key = KeyOf(k.Key);
        bool printable = k.KeyChar >= ' ' && k.KeyChar != '\x7f';
        if (alt) Press(KeyCode.LeftAlt);
        if (ctrl) Press(KeyCode.LeftControl);
        // Printable keys carry their case in KeyChar, so Shift is pressed only for other keys,
        // such as Shift+Tab or Shift+arrow.
        if (k.Modifiers.HasFlag(ConsoleModifiers.Shift) && !printable) Press(KeyCode.LeftShift);
        if (key != KeyCode.None) Press(key);
        // A terminal gives Ctrl+letter as a control character; the letter's KeyCode is cast to the
        // char instead.
        char c = ctrl && key >= KeyCode.A && key <= KeyCode.Z ? (char)key : k.KeyChar;
        if (key == KeyCode.Return) c = '\n';
        if (key == KeyCode.Backspace) c = '\b';
        if (key == KeyCode.Delete) c = '\x7f';
        // Other control characters, from Tab, Escape or Ctrl with a non-letter, reach the game
        // only as KeyCodes; Delete's 0x7f passes this test and is typed.
        if (c >= ' ' || c == '\n' || c == '\b') Input.TypeText(c.ToString());
    }

    static void Press(KeyCode key)
    {
        // While F10 holds Ctrl, a Ctrl press from a key is skipped, so the release in the next
        // frame does not end the hold.
        if (key == KeyCode.LeftControl && _ctrl) return;
        Input.PressKey(key);
        _release.Add(key);
    }

    /// <summary>
    /// The ranges rely on F1 to F12, A to Z and 0 to 9 being consecutive in both enums; a key
    /// mapped to None may still type its character.
    /// </summary>
    static KeyCode KeyOf(ConsoleKey key) => key switch
    {
        ConsoleKey.Enter => KeyCode.Return,
        ConsoleKey.Escape => KeyCode.Escape,
        ConsoleKey.Tab => KeyCode.Tab,
        ConsoleKey.Backspace => KeyCode.Backspace,
        ConsoleKey.Delete => KeyCode.Delete,
        ConsoleKey.Spacebar => KeyCode.Space,
        ConsoleKey.UpArrow => KeyCode.UpArrow,
        ConsoleKey.DownArrow => KeyCode.DownArrow,
        ConsoleKey.LeftArrow => KeyCode.LeftArrow,
        ConsoleKey.RightArrow => KeyCode.RightArrow,
        ConsoleKey.Insert => KeyCode.Insert,
        ConsoleKey.Home => KeyCode.Home,
        ConsoleKey.End => KeyCode.End,
        ConsoleKey.PageUp => KeyCode.PageUp,
        ConsoleKey.PageDown => KeyCode.PageDown,
        >= ConsoleKey.F1 and <= ConsoleKey.F12 => KeyCode.F1 + (key - ConsoleKey.F1),
        >= ConsoleKey.A and <= ConsoleKey.Z => KeyCode.A + (key - ConsoleKey.A),
        >= ConsoleKey.D0 and <= ConsoleKey.D9 => KeyCode.Alpha0 + (key - ConsoleKey.D0),
        _ => KeyCode.None,
    };

    // What the mouse can click in the room, by key.
    static IEnumerable<(char key, Collider collider, string name)> Targets()
    {
        var room = URoomSceneRoot.Instance;
        yield return ('c', room.Computer.GetComponentInChildren<MeshCollider>(), "computer");
        yield return ('b', room.Bed.GetComponent<MeshCollider>(), "bed");
        yield return ('d', room.Door.GetComponent<MeshCollider>(), "door");
        var packages = room.Packages.Packages;
        // Package i gets key '1' + i even when an earlier one is inactive, so the listed keys can
        // skip numbers.
        for (int i = 0; i < packages.Length; i++)
            if (packages[i].gameObject.activeSelf)
                yield return ((char)('1' + i), packages[i].GetComponent<MeshCollider>(), "package: " + packages[i].Description);
    }

    // The debug panel takes the keyboard while it is open, as when the mouse is over it and its field is clicked.
    static void FocusDebugPanel()
    {
        var panel = UUISceneRoot.Instance.DebugPanel;
        // Acts only when the panel's active state changes, so the field is activated once per
        // opening, not every frame.
        if (panel.gameObject.activeSelf == _panel) return;
        _panel = panel.gameObject.activeSelf;
        if (_panel)
        {
            panel.OnPointerEnter(null);
            panel.DebugCommandField.ActivateInputField();
        }
        else panel.OnPointerExit(null);
    }

    static void Draw()
    {
        var lines = new List<string>();
        // At least 20 columns; the last column is left free so a full line does not make the
        // terminal wrap.
        _width = Math.Max(20, Console.WindowWidth - 1);
        var room = URoomSceneRoot.Instance;
        var ui = UUISceneRoot.Instance;
        if (UGame.Instance.GameReady && room.ComputerCameraActive)
        {
            var computer = room.Computer.Computer;
            string[] screen;
            try { screen = Scenes.ScreenText(computer.GetProcess()); }
            catch (Computer.ComputerOff) { screen = Enumerable.Repeat(new string(' ', 80), 25).ToArray(); }
            // The frame adds one column and one row on each side, which is why Pointer subtracts 2
            // from the mouse cell.
            lines.Add("+" + new string('-', 80) + "+");
            lines.AddRange(screen.Select(s => "|" + Glyphs(s) + "|"));
            lines.Add("+" + new string('-', 80) + "+");
            // Notes keep their index before empty ones are dropped, so the F numbers match Feed:
            // index 0 is F5.
            var notes = room.Computer.GetComponentsInChildren<UStickyText>().Select((s, i) => (i, s.GetComponent<TMP_Text>().text)).Where(x => x.text != "");
            var photo = room.Computer.GetComponentInChildren<UPhoto>();
            lines.Add(string.Join("  ", notes.Select(x => $"F{x.i + 5}: {x.text}")) +
                (photo?.Photo.activeSelf == true ? $"   Photo: {photo.Name.text}" : "") +
                (room.Computer.GetComponentInChildren<Light>()?.enabled == true ? "   [modem]" : ""));
            lines.Add("Tab: room  Alt+0/9/1-6: terminals  F5-F9: sticky notes  F10: hold Ctrl (fast)  F12: debug  Esc: menu");
        }
        else if (UGame.Instance.GameReady)
        {
            lines.Add("Room: " + string.Join("  ", Targets().Select(x => $"[{x.key}] {x.name}")));
            var sleeping = room.Computer.Computer.Character.Sleeping;
            if (sleeping != Character.SleepType.Awake) lines.Add($"{sleeping} (Space wakes from a nap)");
            lines.Add("Tab: computer  F10: hold Ctrl (fast)  F12: debug  Esc: menu");
        }
        Walk(ui.transform, 0, lines);
        if (_ctrl) lines.Add("(Ctrl held)");

        // The cursor starts at home, each line is cut to _width and cleared to its end, and ESC[J
        // clears what a longer earlier frame left below.
        var frame = "\x1b[H" + string.Concat(lines.Select(l => (l.Length > _width ? l.Substring(0, _width) : l) + "\x1b[K\n")) + "\x1b[J";
        if (frame == _last) return;
        Console.Write(frame);
        _last = frame;
    }

    // The texts of the active UI: one line per object with the texts and controls it holds, the selected one marked.
    static void Walk(Transform t, int depth, List<string> lines)
    {
        var line = new List<string>();
        void Flush()
        {
            if (line.Count > 0) lines.Add(new string(' ', depth * 2) + string.Join("  ", line));
            line.Clear();
        }
        foreach (Transform c in t)
        {
            if (!c.gameObject.activeSelf) continue;
            // An object with children and no Selectable is a container: the current line ends and
            // its children are listed one level deeper; a button, which holds its label as a
            // child, stays one item.
            if (c.childCount > 0 && c.GetComponent<Selectable>() == null)
            {
                Flush();
                Walk(c, depth + 1, lines);
                continue;
            }
            var item = Item(c.gameObject);
            // Multi-line text gets lines of its own, unindented, and only its last 12 lines are
            // kept.
            if (item.Contains('\n'))
            {
                Flush();
                lines.AddRange(item.Split('\n').TakeLast(12));
            }
            else if (item != "")
            {
                // Items share a line until adding the next one would pass _width.
                if (depth * 2 + string.Join("  ", line.Append(item)).Length > _width) Flush();
                line.Add(item);
            }
        }
        Flush();
    }

    static string Item(GameObject g)
    {
        // The EventSystem's selected object gets a leading >.
        string mark = EventSystem.current?.currentSelectedGameObject == g ? ">" : "";
        // A focused field shows a trailing _ as its cursor.
        if (g.GetComponent<InputFieldBase>() is InputFieldBase f) return $"{mark}[{g.name}: {f.text}{(f.isFocused ? "_" : "")}]";
        // A dropdown with no options shows <>.
        if (g.GetComponent<DropdownBase>() is DropdownBase d) return $"{mark}{g.name}: <{(d.options.Count > 0 ? d.options[d.value].text : "")}>";
        // At most one decimal: 0.5 shows as 0.5 and -80 as -80.
        if (g.GetComponent<UnityEngine.UI.Slider>() is UnityEngine.UI.Slider s) return $"{mark}{g.name}: {s.value:0.#}";
        if (g.GetComponent<Selectable>() is Selectable b)
        {
            var label = string.Join(" ", g.GetComponentsInChildren<Text>().Select(x => x.text));
            // A selectable whose texts are all empty is hidden; one that is not interactable shows
            // in parentheses and never gets the > mark.
            return label == "" ? "" : b.interactable ? $"{mark}[{label}]" : $"({label})";
        }
        if (g.GetComponent<Text>() is Text text) return text.text;
        if (g.GetComponent<TMP_Text>() is TMP_Text tmp) return tmp.text;
        // Only images whose names end in Bar: a fillAmount of 0.45 gives 4 # padded to 10, as
        // [####      ].
        if (g.GetComponent<Image>() is Image image && g.name.EndsWith("Bar")) return "[" + new string('#', (int)(image.fillAmount * 10)).PadRight(10) + "]";
        return "";
    }

    // The screen's characters are CP437 codes (below 32, the symbols of the VGA font; a line break kept in a cell is blank).
    static string Glyphs(string s) =>
        new string(s.Select(c => c < ' ' ? " ☺☻♥♦♣♠•◘○ ♂♀♪♫☼►◄↕‼¶§▬↨↑↓→←∟↔▲▼"[c] : c >= 0x80 && c <= 0xff ? _cp437.GetString(new[] { (byte)c })[0] : c).ToArray());
}
