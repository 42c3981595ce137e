/*
 * Gathers keyboard, mouse and hover input for a process and hands it to registered thread
 * callbacks or to a bounded event queue. PutInputEvent first offers a key to the keyboard
 * callbacks of the first thread with no relay type. The event is queued only when no callback
 * matches, and only after a check against the last queued event. GetInputEvent takes events from
 * that queue and can skip those whose character fails a pattern. PutHoverEvent tests the new and
 * previous cell against each thread's hover areas and runs exit actions, then enter actions.
 * Duplicate-filter flags are kept per thread from OnThreadStart to OnThreadStop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

using KeyCode = UnityEngine.KeyCode;

public class KInput : Kernel
{
	public const KeyCode CANCEL_KEY = KeyCode.F1;
	public const KeyCode HELP_KEY = KeyCode.F2;
	
	[JsonObject(MemberSerialization.OptIn)]
	public struct InputEvent
	{
		[JsonProperty] public KeyPressed? Keyboard { get; private set; }
		[JsonProperty] public MouseState? Mouse { get; private set; }
		[JsonProperty] public Tag Tag { get; private set; }
		[JsonProperty] public bool Simulated { get; private set; }
		
		[JsonConstructor]
		public InputEvent(KeyPressed? keyboard = null, MouseState? mouse = null, Tag tag = null, bool simulated = false)
		{
			this.Keyboard = keyboard;
			this.Mouse = mouse;
			this.Tag = tag;
			this.Simulated = simulated;
			
		}
	}

	[JsonObject(MemberSerialization.OptIn)]
	public struct KeyPressed
	{
		[JsonProperty] public bool Special { get; private set; }
		[JsonProperty] public KeyCode Code { get; private set; }
		[JsonProperty] public string Chr { get; private set; }
		[JsonProperty] public KeyModifierState Modifiers { get; private set; }

		/// <summary>
		/// Builds a key with no modifiers held.
		/// </summary>
		public KeyPressed(bool special, KeyCode code, string chr)
		{
			this.Special = special;
			this.Code = code;
			this.Chr = chr;
			this.Modifiers = default(KeyModifierState);
		}

		[JsonConstructor]
		public KeyPressed(bool special, KeyCode code, string chr, KeyModifierState modifiers)
		{
			this.Special = special;
			this.Code = code;
			this.Chr = chr;
			this.Modifiers = modifiers;
		}
	}
	
	[JsonObject(MemberSerialization.OptIn)]
	public struct KeyModifierState
	{
		[JsonProperty] public bool Shift { get; private set; }
		[JsonProperty] public bool Ctrl { get; private set; }
		[JsonProperty] public bool Alt { get; private set; }
		
		[JsonConstructor]
		public KeyModifierState(bool shift, bool ctrl, bool alt)
		{
			Shift = shift;
			Ctrl = ctrl;
			Alt = alt;
		}
	}
	
	[JsonObject(MemberSerialization.OptIn)]
	public struct MouseState
	{
		[JsonProperty] public int PixelX { get; private set; }
		/// <summary>
		/// Integer division maps every pixel inside one character cell to the same column and row.
		/// </summary>
		public int X { get { return PixelToCol(PixelX); } }
		[JsonProperty] public int PixelY { get; private set; }
		public int Y { get { return PixelToRow(PixelY); } }
		[JsonProperty] public bool[] Buttons { get; private set; }
		[JsonProperty] public float Scroll { get; private set; }
		[JsonProperty] public long ClickTime { get; private set; }
		[JsonProperty] public bool DoubleClick { get; private set; }
		/// <summary>
		/// Holds the last left click as a boxed MouseState, since a struct cannot contain a field
		/// of its own type.
		/// </summary>
		[JsonProperty] public object PrevLeftEvent { get; private set; }
		
		public static int PixelToCol(int pixelX) { return pixelX / KVideo.CHAR_WIDTH; }
		public static int PixelToRow(int pixelY) { return pixelY / KVideo.CHAR_HEIGHT; }

		[JsonConstructor]
		public MouseState(int pixelX, int pixelY, bool[] buttons, float scroll, MouseState? prevMouseEvent)
		{
			this.PixelX = pixelX;
			this.PixelY = pixelY;
			this.Buttons = buttons;
			this.Scroll = scroll;
			this.ClickTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
			this.DoubleClick = false;
			// The last left click is carried forward from event to event, so it survives mouse
			// moves between clicks.
			this.PrevLeftEvent = prevMouseEvent != null ? prevMouseEvent.Value.PrevLeftEvent : null;
			
			// A left press is a double click when the stored click is in the same cell, less than
			// 500 ms earlier, and was not itself a double click. Example: clicks at 1000 ms and
			// 1300 ms in one cell make the second a double click. A third click at 1500 ms
			// compares against the second, which is already flagged, so it does not count.
			if (
				prevMouseEvent != null &&
				buttons[0] // If LMB double click detection
			)
			{
				if (this.PrevLeftEvent != null)
				{
					MouseState lastClick = (MouseState)this.PrevLeftEvent;
					if (!lastClick.DoubleClick)
					{
						if (
							this.X == lastClick.X &&
							this.Y == lastClick.Y &&
							Math.Abs(ClickTime - lastClick.ClickTime) < 500
						) this.DoubleClick = true;
					}
				}
				
				// Stores a copy of this event with its own link cleared, so a stored click never
				// keeps the chain of earlier clicks alive.
				MouseState thisMouse = this;
				thisMouse.PrevLeftEvent = null;
				this.PrevLeftEvent = thisMouse;
			}
		}
	}
	
	[JsonObject(MemberSerialization.OptIn)]
	public struct InputString
	{
		[JsonProperty] public string String { get; set; }
		[JsonProperty] public List<Tag> Tags { get; private set; }
		[JsonProperty] public bool Escaped { get; set; }
		
		[JsonConstructor]
		public InputString(string str = null, IEnumerable<Tag> tags = null, bool escaped = false)
		{
			this.String = str ?? "";
			// Tags are copied into a new list, so later changes to the passed sequence don't reach
			// this string.
			this.Tags = (tags == null) ? new List<Tag>() : tags.ToList();
			this.Escaped = escaped;
		}
	}
	
	[JsonObject(MemberSerialization.OptIn)]
	public struct TagKeyboardOptions
	{
		[JsonProperty] public Guid Recipient { get; set; }
		[JsonProperty] public Guid ComputerID { get; set; }
		[JsonProperty] public string AbortText { get; set; }
		[JsonProperty] public string Title { get; set; }
	}
	
	public enum TagKeyboardMode { Disabled, Basic, Subject }
	
	/// <summary>
	/// Holds at most 1024 events; Add blocks once it is full until a reader takes one.
	/// </summary>
	private BlockingCollection<InputEvent> _events;
	/// <summary>
	/// Per-thread flag for dropping repeated keys; PutInputEvent reads it when no flag is passed.
	/// </summary>
	private SConcurrentDictionary<VThread, bool> _dupeFilters;
	
	// Properties
	
	public KeyModifierState KeyModifierCurrent { get; set; }
	public MouseState MouseCurrent { get; set; }
	public TagKeyboardMode TagKeyboardActive { get; set; }
	public SConcurrentBag<Dialogue> TagKeyboardDialogue { get; private set; }
	public TagKeyboardOptions TagKeyboardConfig { get; set; }
	public SConcurrentQueue<Tuple<string, InputEvent>> ShortcutKeys { get; private set; }
	public Tuple<int, int> HoverPosition { get; private set; }
	/// <summary>
	/// Reads and writes the flag of whichever thread is active on the context.
	/// </summary>
	public bool DupeFilterEnabled
	{
		get { return _dupeFilters[_context.GetActiveThread()]; }
		set { _dupeFilters[_context.GetActiveThread()] = value; }
	}
	
	// Constructor
	
	public KInput(VProcess context) : base(context)
	{
		_events = new BlockingCollection<InputEvent>(new ConcurrentQueue<InputEvent>(), 1024);
		_dupeFilters = new SConcurrentDictionary<VThread, bool>();
		// TryAdd leaves an existing "input" handle in place.
		_context.IRQHandles.TryAdd("input", new CancellationTokenSource());
		// Starts with three released buttons and no previous event, so this state cannot yield a
		// double click.
		MouseCurrent = new MouseState(0, 0, new bool[3], 0, null);
		TagKeyboardActive = TagKeyboardMode.Disabled;
		TagKeyboardConfig = default(TagKeyboardOptions);
		TagKeyboardDialogue = new SConcurrentBag<Dialogue>();
		ShortcutKeys = new SConcurrentQueue<Tuple<string, InputEvent>>();
	}
	
	// Process memory
	public override void OnThreadStart(VThread vthread)
	{
		// New threads start with duplicate filtering on.
		_dupeFilters.TryAdd(vthread, true);
	}
	public override void OnThreadStop(VThread vthread)
	{
		bool dum;
		_dupeFilters.TryRemove(vthread, out dum);
	}
	
	// Overall methods
	
	public InputEvent GetInputEvent(CancellationToken cancellationToken, int timeout = -1, string filter = null)
	{
		InputEvent ev;
		Regex regex = (filter == null) ? null : new Regex(filter);
		while (true)
		{
			// A negative timeout waits without limit. A cancelled token ends the wait with
			// OperationCanceledException, not TimeoutException. The timeout applies to each take,
			// so skipped events can stretch the total wait.
			if (!_events.TryTake(out ev, timeout, cancellationToken))
				throw new TimeoutException();
			// Under a filter, events without a key, and keys whose character doesn't match, are
			// taken off the queue and discarded. IsMatch is unanchored, so "[0-9]" accepts any Chr
			// containing a digit.
			if (regex != null && !ev.Keyboard.HasValue) continue;
			if (regex != null && !regex.IsMatch(ev.Keyboard.Value.Chr.ToString())) continue;

			break;
		}

		return ev;
	}
	
	public void PutInputEvent(InputEvent inputEvent, bool? dupeFilter = null)
	{
		bool callbackExec = false;

		// When no choice is passed, the active thread's filter flag decides.
		if (dupeFilter == null) dupeFilter = _dupeFilters[_context.GetActiveThread()];
		
		if (inputEvent.Keyboard != null)
		{
			KeyPressed ev = inputEvent.Keyboard.Value;
		
			List<VThread> threads = new List<VThread>(_context.Threads);
			threads.Reverse();
			VThread relayOnlyHandler = null;
			
			// Threads with a relay type are skipped. A Child relay seen first makes callbacks
			// start on the active thread instead. The loop breaks after the first thread with
			// RelayType.None, so only that thread's callbacks are searched.
			foreach (VThread vthread in _context.Threads)
			{
				if (vthread.RelayCallbacks == VThread.RelayType.Child && relayOnlyHandler == null)
					relayOnlyHandler = _context.GetActiveThread();

				if (vthread.RelayCallbacks != VThread.RelayType.None) continue;

				foreach (Tuple<bool, bool, KeyCode> callback in vthread.KeyboardCallbacks.Keys)
				{
					// Shift is not compared, so a callback fires whatever the Shift state.
					if (
						(callback.Item1 == ev.Modifiers.Ctrl) &&
						(callback.Item2 == ev.Modifiers.Alt) &&
						(callback.Item3 == ev.Code)
					)
					{
						Tuple<Action<VThread>, VThread.RelayType> payload = vthread.KeyboardCallbacks[callback];
						_context.StartMethod(payload.Item1, relayOnlyHandler ?? vthread, payload.Item2);
						// A key that matches is consumed by its callbacks and never queued.
						callbackExec = true;
					}
				}
				break;
			}
		}
		
		if (!callbackExec)
		{
			// Dupe event rejection
			InputEvent[] eventQueue = _events.ToArray();
			// Only the newest event still waiting in a snapshot of the queue is compared. Example:
			// with filtering on, pressing "a" while an unread "a" ends the queue drops the new
			// one; once the first is read, the next "a" is queued. Events without a key always
			// pass.
			KeyPressed? prevKeyPressed = (eventQueue.Length == 0) ? (KeyPressed?)null : eventQueue[eventQueue.Length - 1].Keyboard;
			
			bool differsFromPrev = (prevKeyPressed == null || inputEvent.Keyboard == null || prevKeyPressed.Value.Chr != inputEvent.Keyboard.Value.Chr || prevKeyPressed.Value.Code != inputEvent.Keyboard.Value.Code);
			if (!dupeFilter.Value || differsFromPrev)
			{
				_events.Add(inputEvent);
			}
		}
	}
	
	public void PutHoverEvent(Tuple<int, int> position, Tuple<int, int> prevPosition)
	{
		// Exits run before enters, so moving from one area into another fires the old area's exit
		// action first. Threads are chosen as in PutInputEvent: only the first thread with no
		// relay type is searched.
		HoverPosition = position;
		// Both positions become one-cell rectangles to test against the registered areas.
		Rect posRect = new Rect(position.Item1, position.Item2, 1, 1);
		Rect lastPosRect = new Rect(prevPosition.Item1, prevPosition.Item2, 1, 1);

		VThread relayOnlyHandler = null;
		foreach (VThread vthread in _context.Threads)
		{
			if (vthread.RelayCallbacks == VThread.RelayType.Child && relayOnlyHandler == null)
				relayOnlyHandler = _context.GetActiveThread();

			if (vthread.RelayCallbacks != VThread.RelayType.None) continue;

			foreach (Rect area in vthread.HoverCallbacks.Keys)
			{
				// Leaving: the area covered the old cell but not the new one.
				if (area.Overlaps(lastPosRect) && !area.Overlaps(posRect))
				{
					Tuple<Action<VThread>, Action<VThread>, VThread.RelayType> payload = vthread.HoverCallbacks[area];
					_context.StartMethod(payload.Item2, relayOnlyHandler ?? vthread, payload.Item3);
				}
			}
			break;
		}

		relayOnlyHandler = null;
		foreach (VThread vthread in _context.Threads)
		{
			if (vthread.RelayCallbacks == VThread.RelayType.Child && relayOnlyHandler == null)
				relayOnlyHandler = _context.GetActiveThread();

			if (vthread.RelayCallbacks != VThread.RelayType.None) continue;

			foreach (Rect area in vthread.HoverCallbacks.Keys)
			{
				// Entering: the area covers the new cell but not the old one.
				if (area.Overlaps(posRect) && !area.Overlaps(lastPosRect))
				{
					Tuple<Action<VThread>, Action<VThread>, VThread.RelayType> payload = vthread.HoverCallbacks[area];
					_context.StartMethod(payload.Item1, relayOnlyHandler ?? vthread, payload.Item3);
				}
			}
			break;
		}
	}
	
	/// <summary>
	/// Runs the enter action of the given thread's area under the last reported position, with no
	/// relay handling. When areas overlap, the last one enumerated wins. Returns false when no
	/// position has been reported or no area covers it.
	/// </summary>
	public bool ExecHover(VThread vthread)
	{
		if (HoverPosition == null) return false;

		Rect posRect = new Rect(HoverPosition.Item1, HoverPosition.Item2, 1, 1);

		Rect? keyRect = null;

		foreach (Rect area in vthread.HoverCallbacks.Keys)
		{
			if (area.Overlaps(posRect))
				keyRect = area;
		}

		if (keyRect == null) return false;

		Tuple<Action<VThread>, Action<VThread>, VThread.RelayType> payload = vthread.HoverCallbacks[keyRect.Value];
		_context.StartMethod(payload.Item1, vthread, payload.Item3);
		
		return true;
	}
	
	public void ClearInputEvents()
	{
		// Non-blocking takes drain whatever is queued at the time.
		InputEvent dummy;
		while (_events.TryTake(out dummy));
	}
	
	public void RemoveShortcutKey(string shortcut)
	{
		// Removes only the first shortcut with that name, found by its position in a snapshot.
		List<Tuple<string, InputEvent>> shortcuts = new List<Tuple<string, InputEvent>>(ShortcutKeys);
		for (int i = 0; i < shortcuts.Count; i++)
			if (shortcuts[i].Item1 == shortcut)
			{
				ShortcutKeys.Remove(i);
				return;
			}
	}
	
	public void InsertShortcut(int position, Tuple<string, InputEvent> shortcut)
	{
		// Rebuilds the queue with the new entry placed before the one at position. Example: [A, B,
		// C] with position 1 gives [A, X, B, C], and position 3 or more appends. A negative
		// position matches no index and adds nothing.
		List<Tuple<string, InputEvent>> shortcutsOrig = new List<Tuple<string, InputEvent>>(ShortcutKeys);
		ShortcutKeys.Clear();
		for (int i = 0; i < shortcutsOrig.Count; i++)
		{
			if (i == position)
				ShortcutKeys.Enqueue(shortcut);
			ShortcutKeys.Enqueue(shortcutsOrig[i]);
		}
		if (position >= shortcutsOrig.Count)
			ShortcutKeys.Enqueue(shortcut);
	}
	
	// Keyboard/Mouse callbacks
	public Tuple<bool, bool, KeyCode> RegisterKeyboardCallback(VThread vthread, bool ctrl, bool alt, KeyCode code, Action<VThread> action, VThread.RelayType relay)
	{
		// Tuple compares by value, so a later call with the same Ctrl, Alt and key replaces the
		// earlier callback, and a freshly built key can unregister it.
		Tuple<bool, bool, KeyCode> key = new Tuple<bool, bool, KeyCode>(ctrl, alt, code);
		vthread.KeyboardCallbacks[key] = new Tuple<Action<VThread>, VThread.RelayType>(action, relay);
		return key;
	}
	
	public void UnregisterKeyboardCallback(VThread vthread, Tuple<bool, bool, KeyCode> key)
	{
		// A null key removes every keyboard callback of the thread.
		if (key == null)
		{
			vthread.KeyboardCallbacks.Clear();
		} else {
			Tuple<Action<VThread>, VThread.RelayType> dum;
			vthread.KeyboardCallbacks.TryRemove(key, out dum);
		}
	}
	
	public Rect RegisterHoverCallback(VThread vthread, Rect area, Action<VThread> enterAction, Action<VThread> exitAction, VThread.RelayType relay)
	{
		// Indexer assignment replaces any actions already stored under an equal area.
		vthread.HoverCallbacks[area] = new Tuple<Action<VThread>, Action<VThread>, VThread.RelayType>(enterAction, exitAction, relay);
		return area;
	}

	public void UnregisterHoverCallback(VThread vthread, Rect? key)
	{
		// A null key removes every hover area of the thread.
		if (key == null)
		{
			vthread.HoverCallbacks.Clear();
		}
		else
		{
			Tuple<Action<VThread>, Action<VThread>, VThread.RelayType> dum;
			vthread.HoverCallbacks.TryRemove(key.Value, out dum);
		}
	}
}
