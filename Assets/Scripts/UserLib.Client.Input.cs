/*
 * Implements IInput explicitly as a thin layer over the process's input object. Properties read
 * and write its state directly, and most methods forward to it, while GetInputEvent and GetInput
 * go through Internal instead.
 */
using System;
using UnityEngine;
using static KVideo;
using static KInput;

public partial class UserLib : IInput {
	public IInput Input => AccessUserLib<IInput>(this);
	
	// Variables
	KeyModifierState IInput.KeyModifierCurrent => VProcess.Input.KeyModifierCurrent;
	MouseState IInput.MouseCurrent => VProcess.Input.MouseCurrent;
	
	/// <summary>
	/// Both accessors use VProcess.Input, so a value set here is seen at once by anything else
	/// reading that object.
	/// </summary>
	TagKeyboardMode IInput.TagKeyboardActive {
		get { return VProcess.Input.TagKeyboardActive; }
		set { VProcess.Input.TagKeyboardActive = value; }
	}
	
	SConcurrentBag<Dialogue> IInput.TagKeyboardDialogue => VProcess.Input.TagKeyboardDialogue;
	
	TagKeyboardOptions IInput.TagKeyboardConfig {
		get { return VProcess.Input.TagKeyboardConfig; }
		set { VProcess.Input.TagKeyboardConfig = value; }
	}
	
	SConcurrentQueue<Tuple<string, InputEvent>> IInput.ShortcutKeys => VProcess.Input.ShortcutKeys;
	
	bool IInput.DupeFilterEnabled {
		get { return VProcess.Input.DupeFilterEnabled; }
		set { VProcess.Input.DupeFilterEnabled = value; }
	}
	
	// InputEvent
	InputEvent IInput.GetInputEvent(int timeout, string filter)
		{ return Internal.GetInputEvent(timeout, filter); }
	
	void IInput.ClearInputEvents()
		{ VProcess.Input.ClearInputEvents(); }
	
	// GetInput
	string IInput.GetInput(string echo, string initial, int? max, InputEventType events, TextAttribute? attr, string filter, bool simulated)
		{ return Internal.GetInput(echo, initial, max, events, attr, filter, simulated); }
	
	// Keyboard Shortcuts
	void IInput.RemoveShortcutKey(string shortcut)
		{ VProcess.Input.RemoveShortcutKey(shortcut); }
	
	/// <summary>
	/// Takes a position and a name-event pair, matching the element type of ShortcutKeys.
	/// </summary>
	void IInput.InsertShortcut(int position, Tuple<string,InputEvent> shortcut)
		{ VProcess.Input.InsertShortcut(position, shortcut); }
	
	/// <summary>
	/// Returns a bool, bool, KeyCode tuple shaped like the ctrl, alt and code arguments;
	/// UnregisterKeyboardCallback takes that same tuple type together with the thread.
	/// </summary>
	Tuple<bool,bool,KeyCode> IInput.RegisterKeyboardCallback(VThread vthread, bool ctrl, bool alt, KeyCode code, Action<VThread> action, VThread.RelayType relay)
		{ return VProcess.Input.RegisterKeyboardCallback(vthread, ctrl, alt, code, action, relay); }
	
	void IInput.UnregisterKeyboardCallback(VThread vthread, Tuple<bool,bool,KeyCode> key)
		{ VProcess.Input.UnregisterKeyboardCallback(vthread, key); }
	
	// Hover Button Support
	Rect IInput.RegisterHoverCallback(VThread vthread, Rect area, Action<VThread> enterAction, Action<VThread> exitAction, VThread.RelayType relay)
		{ return VProcess.Input.RegisterHoverCallback(vthread, area, enterAction, exitAction, relay); }
	
	/// <summary>
	/// key is nullable here, while RegisterHoverCallback returns a plain Rect; what null means is
	/// decided by VProcess.Input.
	/// </summary>
	void IInput.UnregisterHoverCallback(VThread vthread, Rect? key)
		{ VProcess.Input.UnregisterHoverCallback(vthread, key); }
	
	bool IInput.ExecHover(VThread vthread)
		{ return VProcess.Input.ExecHover(vthread); }
}
