/*
 * Gives a process its computer's IDs, free disk space and owner's sleep state, forwards
 * experience, flag and tag calls to the owner character, and toggles an auto-login keyboard
 * shortcut.
 */
using System;
using UnityEngine;

public class KOwner : Kernel
{
	public Guid PhotoID { get; set; }
	public Guid ComputerID { get { return _context.Computer.ID; } }
	public Guid CharacterID { get { return _context.Computer.CharacterID; } }
	public Guid RoomID { get { return _context.Computer.RoomID; } }

	public int DiskFree { get { return _context.Computer.DiskFree; } }

	public Character.SleepType Sleeping { get { return _context.Computer.Character.Sleeping; } }

	private Tuple<bool, bool, KeyCode> _autoLoginKey;

	public bool EnableAutoLogin
	{
		get { return _autoLoginKey != null; }
		// Setting the current value does nothing; enabling registers an L key callback and lists
		// it as the "Auto Login" shortcut, and disabling removes both.
		set
		{
			if (value == this.EnableAutoLogin)
				return;
			Action<VThread> callback = vthread =>
			{
				Character character = Character.Characters[this.CharacterID];
				// Switching itself off first means each enabling fires the login only once.
				this.EnableAutoLogin = false;
				// Sixteen backspaces precede the username and the password, each of which is
				// followed by a newline.
				string text = new string('\b', 16) + character.Username + '\n' + character.Password + '\n';
				character.SendString(_context.Computer, text, false);
			};
			if (value)
			{
				_autoLoginKey = _context.Input.RegisterKeyboardCallback(_context.GetActiveThread(), false, true, KeyCode.L, callback, VThread.RelayType.None);
				_context.Input.ShortcutKeys.Enqueue(new Tuple<string, KInput.InputEvent>("Auto Login", new KInput.InputEvent(new KInput.KeyPressed(true, KeyCode.L, "l", new KInput.KeyModifierState(false, false, true)), null, null, false)));
			}
			else
			{
				_context.Input.UnregisterKeyboardCallback(_context.GetActiveThread(), _autoLoginKey);
				_context.Input.RemoveShortcutKey("Auto Login");
				_autoLoginKey = null;
			}
		}
	}

	public KOwner(VProcess context) : base(context)
	{
		_autoLoginKey = null;
	}

	public override void OnThreadStart(VThread vthread)
	{
	}
	public override void OnThreadStop(VThread vthread)
	{
	}

	public void ProcessTag(Tag tag)
	{
		// Tags are dropped when the computer has no character.
		if (_context.Computer.Character != null)
			_context.Computer.Character.ProcessTag(tag, _context.Terminal);
	}

	public int GetExperience(string name)
	{
		return _context.Computer.Character.GetExperience(name);
	}
	public bool SetExperience(string name, int amount, bool relative)
	{
		return _context.Computer.Character.SetExperience(name, amount, relative);
	}
	public bool IsFlagSet(string flag, int age)
	{
		return _context.Computer.Character.IsFlagSet(flag, age);
	}
	public void SetFlag(string flag)
	{
		_context.Computer.Character.SetFlag(flag);
	}

	/// <summary>
	/// True only when this process's terminal is the computer's active one and the room's computer
	/// camera is active.
	/// </summary>
	public bool ViewingTerminal()
	{
		if (_context.Terminal != _context.Computer.ActiveTerminal)
			return false;
		if (!URoomSceneRoot.Instance.ComputerCameraActive)
			return false;
		return true;
	}
}
