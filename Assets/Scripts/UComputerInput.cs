/*
 * Turns Unity keyboard and mouse input into input events for the current process of a simulated
 * computer. Each frame, Update checks readiness and focus and sets cursor visibility. It then
 * tries ProcessShortcuts; only if no shortcut claims the frame does it run ProcessKeyboard, and
 * ProcessMouse runs after either. Printable text comes from Input.inputString, while navigation
 * and modifier keys are polled by key code with a shared auto-repeat timer. Mouse hits on the
 * screen collider become pixel positions, click and scroll events, and hover-cell changes.
 */
using static KInput;
using System;
using System.Linq;
using UnityEngine;

public class UComputerInput : MonoBehaviour
{
	private void Awake()
	{
		// One slot per KeyCode name, indexed by the key's integer value; ProcessKeyboard only
		// indexes codes below Mouse0.
		_keysHeld = new bool[Enum.GetNames(typeof(KeyCode)).Length];
		_shiftDown = false;
		_ctrlDown = false;
		_altDown = false;
		// The first mouse event links back to this all-released state at pixel 0,0.
		_prevMouseEvent = new MouseState?(new MouseState(0, 0, new bool[3], 0, null));
		_prevHover = new Tuple<int, int>(-1, -1);
	}

	private void Start()
	{
		_computer = transform.GetComponent<UComputer>();
	}

	private void Update()
	{
		if (!UGame.Instance.GameReady)
		{
			return;
		}

		var computer = _computer.Computer;
		var uiSceneRoot = UUISceneRoot.Instance;
		var roomSceneRoot = URoomSceneRoot.Instance;

		if (computer == null)
		{
			return;
		}

		// MouseX is the value ProcessMouse left in the previous frame; it is -1 when the pointer
		// was off the screen.
		if (Cursor.visible && _computer.Screen.MouseX > -1 && roomSceneRoot.ComputerCameraActive && !uiSceneRoot.DebugPanel.gameObject.activeSelf)
		{
			Cursor.visible = false;
		}

		if (!Cursor.visible && (_computer.Screen.MouseX == -1 || !roomSceneRoot.ComputerCameraActive || uiSceneRoot.DebugPanel.gameObject.activeSelf))
		{
			Cursor.visible = true;
		}

		// When the debug command field has focus, or this computer is not the debug panel's
		// Computer1 while the computer camera is off, the tag keyboard is hidden and no input is
		// forwarded.
		if (uiSceneRoot.DebugPanel.DebugCommandField.isFocused || (uiSceneRoot.DebugPanel.Computer1 != _computer && !roomSceneRoot.ComputerCameraActive))
		{
			uiSceneRoot.TagKeyboard.Show(false, false);
			
			return;
		}

		try
		{
			uiSceneRoot.TagKeyboard.Show(computer.GetProcess().Input.TagKeyboardActive);
			
			// A shortcut consumes keyboard handling for the frame, but the mouse is still
			// processed.
			if (!ProcessShortcuts(computer))
			{
				ProcessKeyboard(computer);
			}

			ProcessMouse(computer);
		}
		catch (Computer.ComputerOff)
		{
			uiSceneRoot.TagKeyboard.Show(false, false);
		}
	}

	/// <summary>
	/// Returns true when keyboard handling must be skipped this frame: UI active, paste,
	/// maintenance on terminal -3, or a terminal switch.
	/// </summary>
	private bool ProcessShortcuts(Computer computer)
	{
		if (UUISceneRoot.Instance.UIActive)
		{
			return true;
		}

		if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.V))
		{
			var chars = GUIUtility.systemCopyBuffer;
			
			for (int i = 0; i < chars.Length; i++)
			{
				char c = chars[i];
				
				// Clipboard characters are queued as text presses without modifier state.
				computer.GetProcess().Input.PutInputEvent(new InputEvent(new KeyPressed(false, CharToKeyCode(c), c.ToString()), null));
			}

			return true;
		}

		if (computer.ActiveTerminal == -3 && UGame.Instance.MaintActive)
		{
			return true;
		}

		if (Input.GetKey(KeyCode.LeftAlt) && Input.GetKeyDown(KeyCode.Alpha0))
		{
			computer.ActiveTerminal = -2;
			return true;
		}

		if (Input.GetKey(KeyCode.LeftAlt) && Input.GetKeyDown(KeyCode.Alpha9))
		{
			computer.ActiveTerminal = -1;
			return true;
		}

		// Left Alt with 1 to 6 selects terminals 0 to 5; for example Alt+3 is Alpha1+2, which
		// gives terminal 2.
		for (int i = 0; i < 6; i++)
		{
			if (Input.GetKey(KeyCode.LeftAlt) && Input.GetKeyDown(KeyCode.Alpha1 + i))
			{
				computer.ActiveTerminal = i;
				return true;
			}
		}

		return false;
	}

	private void ProcessKeyboard(Computer computer)
	{
		if (Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift))
		{
			_shiftDown = true;
		}

		if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
		{
			_shiftDown = false;
		}

		if (Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl))
		{
			_ctrlDown = true;
		}

		if (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
		{
			_ctrlDown = false;
		}

		if (Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt))
		{
			_altDown = true;
		}

		if (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt))
		{
			_altDown = false;
		}

		// Clearing released keys first lets a key pressed again this frame bypass the repeat
		// delay.
		for (int i = 0; i < _keysHeld.Length; i++)
		{
			if (Input.GetKeyUp((KeyCode)i))
			{
				_keysHeld[i] = false;
			}
		}
		
		var modState = new KeyModifierState(_shiftDown, _ctrlDown, _altDown);
		computer.GetProcess().Input.KeyModifierCurrent = modState;
		// Line breaks are normalised to '\n' so CharToKeyCode maps each one to Return.
		var inputString = Input.inputString.Replace("\r\n", "\n").Replace("\r", "\n");
		
		if (inputString != "")
		{
			foreach (char item in inputString)
			{
				computer.GetProcess().Input.PutInputEvent(new InputEvent(new KeyPressed(false, CharToKeyCode(item), item.ToString(), modState), null));
			}
		}
		
		if (Input.anyKey)
		{
			foreach (int keyCode in Enum.GetValues(typeof(KeyCode)))
			{
				// Only codes from 128 up to Mouse0, except KeypadEnter, are polled here, plus
				// Escape while Shift is held; ordinary characters come through inputString.
				if (keyCode == (int)KeyCode.KeypadEnter || (keyCode < 128 && !(_shiftDown && keyCode == (int)KeyCode.Escape)) || keyCode >= (int)KeyCode.Mouse0)
				{
					continue;
				}

				// A held key repeats only after _keyStart; the timer is shared by all keys.
				if (!Input.GetKey((KeyCode)keyCode) || (_keysHeld[keyCode] && Time.time <= _keyStart))
				{
					continue;
				}

				// Modifiers are sent once per press and never repeat.
				if (_keysHeld[keyCode] && (keyCode == (int)KeyCode.LeftControl || keyCode == (int)KeyCode.RightControl || keyCode == (int)KeyCode.LeftAlt || keyCode == (int)KeyCode.RightAlt || keyCode == (int)KeyCode.LeftShift || keyCode == (int)KeyCode.RightShift))
				{
					continue;
				}

				computer.GetProcess().Input.PutInputEvent(new InputEvent(new KeyPressed(true, (KeyCode)keyCode, "\0", modState)));
				_keysHeld[keyCode] = true;

				_keyStart = Time.time + 0.1f;
			}

			// This runs after the loop, so a new key press overrides the 0.1 s repeat with a 0.5 s
			// initial delay; Right arrow pressed at t=10 fires at 10, then after 10.5, then every
			// 0.1 s.
			if (Input.anyKeyDown)
			{
				_keyStart = Time.time + 0.5f;
			}
		}
	}

	private void ProcessMouse(Computer computer)
	{
		var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
		var hit = new RaycastHit();
		bool check = false;

		if (UUISceneRoot.Instance == null || UUISceneRoot.Instance.UIActive)
		{
			return;
		}

		// The pointer is reset every frame, so it stays -1 unless the ray lands inside the screen
		// area.
		_computer.Screen.MouseX = -1;
		_computer.Screen.MouseY = -1;

		if (Physics.Raycast(ray, out hit))
		{
			if (Input.GetMouseButtonDown(0))
			{
				// A click on any object without a UComputer parent leaves the computer view.
				check = hit.collider.gameObject.transform.GetComponentInParent<UComputer>() == null;
			}

			if (hit.collider.gameObject == _computer.Screen.gameObject)
			{
				var local = _computer.Screen.transform.InverseTransformPoint(hit.point);
				// This assumes local coordinates span -0.5..0.5; y is flipped so py is 0 at the
				// top edge.
				int px = (int)((local.x + 0.5) * UScreen.TOTAL_WIDTH - UScreen.SCREEN_MARGIN);
				int py = (int)((1 - (local.y + 0.5)) * UScreen.TOTAL_HEIGHT - UScreen.SCREEN_MARGIN);

				if (px >= 0 && px < UScreen.SCREEN_WIDTH && py >= 0 && py < UScreen.SCREEN_HEIGHT)
				{
					_computer.Screen.MouseX = px + UScreen.SCREEN_MARGIN;
					// This simplifies to 399 - py, so py=0 gives 399.
					_computer.Screen.MouseY = 400 - py - 15 + 14;

					bool[] btns = new bool[3], downBtns = new bool[3];
					for (int i = 0; i < 3; i++)
					{
						btns[i] = Input.GetMouseButton(i);
						downBtns[i] = Input.GetMouseButtonDown(i);
					}

					var currentState = new MouseState(px, py, btns, Input.mouseScrollDelta.y, null);
					computer.GetProcess().Input.MouseCurrent = currentState;

					if (Enumerable.Range(0, 3).Any(x => Input.GetMouseButtonDown(x) || Input.GetMouseButtonUp(x)) || currentState.Scroll != 0)
					{
						// Event buttons mark only presses from this frame, so a release frame
						// sends all false; each event links to the previous one.
						var state = new MouseState(px, py, downBtns, Input.mouseScrollDelta.y, _prevMouseEvent);
						computer.GetProcess().Input.PutInputEvent(new InputEvent(mouse: state));
						_prevMouseEvent = state;
					}

					var hover = new Tuple<int, int>(MouseState.PixelToCol(px), MouseState.PixelToRow(py));

					// Hover events fire only when the character cell changes; Tuple equality
					// compares by value.
					if (!hover.Equals(_prevHover))
					{
						computer.GetProcess().Input.PutHoverEvent(hover, _prevHover);
					}

					_prevHover = hover;
				}
			}
		}
		else
		{
			check = Input.GetMouseButtonDown(0);
		}

		if (check)
		{
			URoomSceneRoot.Instance.ActivateComputerCamera(false);
		}
	}

	private KeyCode CharToKeyCode(char chr)
	{
		var keycode = 0;

		try
		{
			// For letters, uppercasing gives the enum name ('a' gives KeyCode.A); unparseable
			// characters throw and stay 0 (KeyCode.None).
			keycode = (int)Enum.Parse(typeof(KeyCode), chr.ToString().ToUpper());
		}
		catch
		{

		}

		// Enum.Parse accepts numeric strings, so "5" would yield raw value 5; digits are remapped
		// to Alpha0 to Alpha9.
		if (chr >= '0' && chr <= '9')
		{
			keycode = (int)KeyCode.Alpha0 + (chr - '0');
		}

		if (chr == ' ')
		{
			keycode = (int)KeyCode.Space;
		}
		if (chr == '\t')
		{
			keycode = (int)KeyCode.Tab;
		}
		if (chr == '\n')
		{
			keycode = (int)KeyCode.Return;
		}
		if (chr == '\b')
		{
			keycode = (int)KeyCode.Backspace;
		}
		if (chr == '\x7F')
		{
			keycode = (int)KeyCode.Delete;
		}

		return (KeyCode)keycode;
	}
	
	private UComputer _computer;
	/// <summary>
	/// The time before which held keys must not repeat.
	/// </summary>
	private float _keyStart;
	private bool[] _keysHeld;
	private bool _shiftDown, _ctrlDown, _altDown;
	private MouseState? _prevMouseEvent;
	private Tuple<int, int> _prevHover;
}
