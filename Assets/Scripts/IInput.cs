using System;
using static KInput;
using static KVideo;
using static UserLib;
using UnityEngine;

/// <summary>
/// UserLib API for clients.
/// </summary>
public interface IClientInput
{
    /// <summary>
    /// This client interface is a subset of IInput. KeyModifierCurrent, ClearInputEvents,
    /// InsertShortcut and the callback registration members are reachable only through IInput.
    /// </summary>
    MouseState MouseCurrent { get; }

    SConcurrentQueue<Tuple<string, InputEvent>> ShortcutKeys { get; }

    TagKeyboardMode TagKeyboardActive { get; set; }

    SConcurrentBag<Dialogue> TagKeyboardDialogue { get; }

    TagKeyboardOptions TagKeyboardConfig { get; set; }

    bool DupeFilterEnabled { get; set; }

    /// <summary>
    /// The defaults match IInput.GetInputEvent, so a call gets the same timeout and filter through
    /// either interface.
    /// </summary>
    InputEvent GetInputEvent(int timeout = -1, string filter = null);

    string GetInput(string echo = null, string initial = "", int? max = null, InputEventType events = InputEventType.None, TextAttribute? attr = null, string filter = null, bool simulated = false);

    void RemoveShortcutKey(string shortcut);
}

/// <summary>
/// UserLib API for problem solutions, programs, and the OS (or clients).
/// </summary>
public interface IInput
{
    /// <summary>
    /// Only IInput exposes this. IClientInput has no modifier state.
    /// </summary>
    KeyModifierState KeyModifierCurrent { get; }

    MouseState MouseCurrent { get; }

    /// <summary>
    /// The queue itself is exposed, not a copy API. Its string element is the key that
    /// RemoveShortcutKey takes.
    /// </summary>
    SConcurrentQueue<Tuple<string, InputEvent>> ShortcutKeys { get; }

    TagKeyboardMode TagKeyboardActive { get; set; }

    SConcurrentBag<Dialogue> TagKeyboardDialogue { get; }

    TagKeyboardOptions TagKeyboardConfig { get; set; }

    bool DupeFilterEnabled { get; set; }

    /// <param name="filter">A string of ASCII characters to process, rejecting the input if it doesn't match. Null to accept anything. Includes CC[140-144] for arrow keys and CC[154-155] for page keys, or CC[156] for select key.</param>
    InputEvent GetInputEvent(int timeout = -1, string filter = null);

    void ClearInputEvents();

    /// <param name="echo">Blank to not output anything. Output can be truncated if Max is too low.</param>
    /// <param name="events">The output display mode for the LCD mode flag. Use this whenever you need more than just basic characters.</param>
    /// <param name="filter">A string of ASCII characters to process, rejecting the input if it doesn't match. Null to accept anything.</param>
    string GetInput(string echo = null, string initial = "", int? max = null, InputEventType events = InputEventType.None, TextAttribute? attr = null, string filter = null, bool simulated = false);

    void RemoveShortcutKey(string shortcut);

    /// <summary>
    /// The tuple has the same element type that ShortcutKeys holds.
    /// </summary>
    void InsertShortcut(int position, Tuple<string, InputEvent> shortcut);

    /// <summary>
    /// Keep the returned tuple. It is the key that UnregisterKeyboardCallback expects for this
    /// registration.
    /// </summary>
    Tuple<bool, bool, KeyCode> RegisterKeyboardCallback(VThread vthread, bool ctrl, bool alt, KeyCode code, Action<VThread> action, VThread.RelayType relay);

    void UnregisterKeyboardCallback(VThread vthread, Tuple<bool, bool, KeyCode> key);

    /// <summary>
    /// Keep the returned Rect. UnregisterHoverCallback takes it back as its key, and that parameter
    /// is nullable.
    /// </summary>
    Rect RegisterHoverCallback(VThread vthread, Rect area, Action<VThread> enterAction, Action<VThread> exitAction, VThread.RelayType relay);

    void UnregisterHoverCallback(VThread vthread, Rect? key);

    /// <summary>
    /// This takes the VThread that the hover callbacks were registered with.
    /// </summary>
    bool ExecHover(VThread vthread);
}
