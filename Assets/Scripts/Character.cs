using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Newtonsoft.Json;
using static UGame;


[JsonObject(MemberSerialization.OptOut)]
public abstract class Character
{
	// Static
	public static SConcurrentDictionary<Guid, Character> Characters = new SConcurrentDictionary<Guid, Character>();
	public const int MAX_USERNAME = 16;
	public const int MAX_PASSWORD = 16;
	public const string DEFAULT_FIRST = "First";
	public const string DEFAULT_LAST = "Last";
	public const int DEFAULT_AGE = 25;
	public const string DEFAULT_GENDER = "F";
	public const string DEFAULT_USER = "New User";
	public const int DEFAULT_FUNDS = 500;
	public const int DEFAULT_FOCUS = 1080;
	public const int DEFAULT_FUNDS_TIME = 0;
	public const int DEFAULT_FOCUS_TIME = 0;
	/// <summary>
	/// Hour when deep sleep begins; 8 is the hour it ends.
	/// </summary>
	public const int DEEP_START = 22;
	public enum SleepType { Awake = 0, Napping, Deep }

	// Members
	[JsonProperty]
	public Guid ID { get; private set; }

	[JsonProperty]
	public Guid ComputerID { get; private set; }

	[JsonProperty]
	public SConcurrentBag<Guid> PhoneDirectory { get; private set; }

	[JsonProperty]
	public SConcurrentBag<Event> Events { get; private set; }

	[JsonProperty]
	public Guid PersonalityID { get; set; }

	[JsonProperty]
	public string FirstName { get; set; }

	[JsonProperty]
	public string LastName { get; set; }

	[JsonProperty]
	public int Age { get; set; }

	[JsonProperty]
	public string Gender { get; set; }

	[JsonProperty]
	public string Username { get; set; }

	[JsonProperty]
	public string Password { get; set; }

	[JsonProperty]
	public Stat Funds { get; private set; }

	[JsonProperty]
	public Stat Focus { get; private set; }

	[JsonProperty]
	public SConcurrentDictionary<string, Stat> Experience { get; private set; }

	// Flags like "messagedMikeMay"
	[JsonProperty]
	public SConcurrentDictionary<string, SConcurrentBag<DateTime>> Flags { get; private set; }

	[JsonProperty]
	public SConcurrentBag<Guid> CharactersMet { get; private set; }

	[JsonProperty]
	public SConcurrentBag<Guid> ActionsExecuted { get; private set; }

	[JsonProperty]
	public SConcurrentBag<string> FilesViewed { get; private set; }

	[JsonProperty]
	public Timing WaitTiming { get; private set; }

	/// <summary>
	/// Serialized as the field so that loading bypasses the Sleeping setter and schedules no sleep
	/// processing.
	/// </summary>
	[JsonProperty]
	protected SleepType _sleeping;
	protected CancellationTokenSource _sleepToken;
	protected EventWaitHandle _waitHandle;

	public Computer Computer
	{
		// Null when no computer is registered under ComputerID.
		get { Computer.Computers.TryGetValue(ComputerID, out Computer computer); return computer; }
	}

	public SleepType Sleeping
	{
		get { return _sleeping; }
		set
		{
			// Only the change from Awake to any sleep state starts processing. ProcessSleep then
			// changes Sleeping itself without starting it again.
			bool needsProcessing = (_sleeping == SleepType.Awake && value != SleepType.Awake);
			_sleeping = value;
			// If it was previously awake, it is now started the sleep processing
			if (needsProcessing)
			{
				Log("DEBUG1: startSleep in Sleeping", LogLevel.Debug);
				ProcessSleep();
			}
		}
	}

	// Whether the character is registered in a centralized way
	[JsonProperty]
	public bool Registered
	{
		get { return Characters.ContainsKey(ID); }
		set
		{
			if (value)
				Characters[ID] = this;
			else
				Characters.TryRemove(ID, out Character character);
		}
	}

	// Takes a character and record template and populates it with data
	public Character(Guid computerID, bool register=true)
	{
		// A Player takes PlayerID only while no character holds it; any further Player gets a new
		// ID.
		ID = IsPlayer() && !Characters.ContainsKey(Player.PlayerID) ? Player.PlayerID : Guid.NewGuid();
		ComputerID = computerID;

		InitProperties();
		// IsSysop reads Computer, so ComputerID must be set first and the computer must be found
		// in Computer.Computers.
		if (IsSysop())
			PhoneDirectory.Add(ComputerID);

		// Register in C#
		Registered = register;
	}

	[JsonConstructor]
	protected Character()
	{
		InitProperties();
	}

	void InitProperties()
	{
		PhoneDirectory = new SConcurrentBag<Guid>();
		Events = new SConcurrentBag<Event>();
		_sleeping = SleepType.Awake;
		_sleepToken = null;
		_waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
		PersonalityID = default;
		FirstName = DEFAULT_FIRST;
		LastName = DEFAULT_LAST;
		Age = DEFAULT_AGE;
		Gender = DEFAULT_GENDER;
		Username = DEFAULT_USER;
		Password = RNG.RandomStr(8);
		// Funds have no practical cap; Focus is capped at its start value.
		Funds = new Stat(DEFAULT_FUNDS, int.MaxValue);
		Focus = new Stat(DEFAULT_FOCUS, DEFAULT_FOCUS);
		Experience = new SConcurrentDictionary<string, Stat>();
		Flags = new SConcurrentDictionary<string, SConcurrentBag<DateTime>>();
		CharactersMet = new SConcurrentBag<Guid>();
		ActionsExecuted = new SConcurrentBag<Guid>();
		FilesViewed = new SConcurrentBag<string>();
		WaitTiming = new Timing();
	}

	public virtual void ResetWaitHandle()
	{
		// Later waits use the new handle; nothing signals the old one.
		_waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
	}

	// ========================================================================
	// GETTER/SETTER FUNCTIONS
	// ========================================================================

	public bool SetFunds(int amount, bool relative, int realTime = 0, bool notify = false)
	{
		int amtSet = Funds.Set(amount, false, relative: relative, realTime: realTime);
		// With partial off, a withdrawal either applies in full or sets nothing, so 0 applied
		// means not enough funds. Absolute sets always return true.
		if (relative && amount < 0 && amtSet == 0)
		{
			if (IsPlayer() && notify)
				UGame.Instance.Notifications.Enqueue(("Not enough funds", "beep2"));
			return false;
		}
		return true;
	}

	public bool SetFocus(int amount, bool relative, int realTime = 0, bool notify = false)
	{
		int amtSet = Focus.Set(amount, false, relative: relative, realTime: realTime);
		// A relative set of 0 also fails when Focus is already 0, so callers can test for any
		// focus without changing it.
		if (relative && (amount < 0 && amtSet == 0 || (amount == 0 && Focus.Get() == 0)))
		{
			if (IsPlayer() && notify)
				UGame.Instance.Notifications.Enqueue(("Not enough focus", "beep2"));
			return false;
		}
		return true;
	}

	public int GetExperience(string name)
	{
		// A missing name reads as 0 without creating an entry.
		if (!Experience.ContainsKey(name))
			return 0;
		return Experience[name].Get();
	}

	public bool SetExperience(string name, int amount, bool relative)
	{
		// Only names listed in Stat.Descriptions are accepted. Partial is on, so a gain past the
		// cap still applies in part.
		if (!Stat.Descriptions.ContainsKey(name))
			return false;

		if (!Experience.ContainsKey(name))
			Experience[name] = new Stat(0, int.MaxValue);
		Experience[name].Set(amount, partial: true, relative: relative, realTime: 0);
		if (IsPlayer() && relative && amount > 0)
			UGame.Instance.Notifications.Enqueue(($"Gained {amount} {name} exp", "beep1"));
		return true;
	}

	public void AddEntry(Guid computerID)
	{
		// Notify the player when a new entry is added to the phonebook
		if (IsPlayer() && !PhoneDirectory.Contains(computerID))
			UGame.Instance.Notifications.Enqueue(("`" + Computer.Computers[computerID].BBS.Value.BBSName + "` added to phonebook", "beep1"));
		
		PhoneDirectory.AddUnique(computerID);
	}

	// Checks if the flag is set that is "age" seconds new. If the age is -1 then the flag just needs to be set, no matter
	// the time
	public bool IsFlagSet(string flag, int age)
	{
		if (!Flags.ContainsKey(flag))
			return false;

		foreach (DateTime dt in Flags[flag])
		{
			if (age == -1)
				return true;
			if ((Clock.Game.Time - dt).TotalSeconds < age)
				return true;
		}
		return false;
	}

	public void SetFlag(string flag)
	{
		Log($"DEBUG1: Setting flag {flag} for {Username}", LogLevel.Debug);
		if (!Flags.ContainsKey(flag))
			Flags[flag] = new SConcurrentBag<DateTime>();
		// Every call adds a new timestamp; only ClearFlag removes them.
		Flags[flag].Add(Clock.Game.Time);
	}

	public void ClearFlag(string flag)
	{
		Flags.TryRemove(flag, out SConcurrentBag<DateTime> _);
	}

	public bool UsesTagKeyboard(Guid recipient)
	{
		// If server, or it isn't the player using the Tag interface, return false
		if (State.Mode == GameModeType.Server)
			return false;

		// If the recipient of the tag is the player, returns true
		return IsPlayer() && (recipient == default || Characters[recipient].IsNPC());
	}

	// Processes a tag.
	public virtual void ProcessTag(Tag tag, int terminal)
	{
		if (tag.IsTypeOf("Execute"))
		{
			Guid actionID = tag.GetAttribute<Guid>("id");
			// Recording the action ID makes an action run once per character unless the tag sets
			// repeat.
			if (tag.GetAttribute<bool>("repeat") || !ActionsExecuted.Contains(actionID))
			{
				Processing.ExecuteScript<object>(
					tag.GetAttribute<string>("action"),
					tag.GetAttribute<Guid>("sender"),
					ID, ComputerID,
					Processing.StackMode.Execute);
				ActionsExecuted.AddUnique(actionID);
			}
		}
	}

	// ========================================================================
	// INTERACTION FUNCTIONS
	// ========================================================================

	public bool IsPlayer()
	{
		return GetType() == typeof(Player);
	}

	public bool IsNPC()
	{
		return GetType() == typeof(NPC);
	}

	public bool IsSysop()
	{
		return Computer.BBS != null;
	}

	public void ClearInput(Computer computer)
	{
		if (computer != null)
		{
			try { computer.GetProcess().Input.ClearInputEvents(); } catch (Computer.ComputerOff) { }
		}
	}

	public IEnumerable<string> SimulateString(string str, bool simulate, VThread vThread = null)
	{
		// "\0" means nothing has been sent yet, so an NPC also pauses before the first paragraph.
		string lastBatch = "\0";
		UserLib userLib = vThread?.VProcess?.UserLib;
		Action<int> waitAction = (wait) => Clock.Game.Wait(_waitHandle, wait);
		int charIdx = 0;

		while (charIdx < str.Length)
		{
			if (simulate)
			{
				// Wait between each character
				waitAction(WaitTiming.RandTime(Timing.WaitType.Typing));

				// If NPCs
				if (IsNPC())
				{
					// Waits between paragraphs
					if (lastBatch == "\0" || (lastBatch.Contains('\n') && str[charIdx] != '\n'))
						waitAction(WaitTiming.RandTime(Timing.WaitType.NewParagraph));

					// Random typos, they backspace after a while
					if (RNG.Random.NextDouble() < 0.02 && Clock.Game.Speed == 1)
					{
						// Typos only happen at normal game speed: one random lowercase letter,
						// then a backspace.
						yield return ((char)RNG.Random.Next(97, 122)).ToString();
						waitAction(WaitTiming.RandTime(Timing.WaitType.Typo));
						yield return "\b";
						waitAction(WaitTiming.RandTime(Timing.WaitType.Typo));
					}
				}
			}

			// Send a batch, dependin on the speed
			int batchSize = Math.Min((int)Clock.Game.Speed, str.Substring(charIdx).Length);
			lastBatch = str.Substring(charIdx, batchSize);
			charIdx += batchSize;
			yield return lastBatch;
		}
	}

	public void SendKey(Computer computer, KeyCode code = 0, string chr = "\0", bool shift = false, bool ctrl = false, bool alt = false)
	{
		if (code == 0)
		{
			// "a" parses to KeyCode.A; when parsing fails, code stays 0.
			try { code = (KeyCode)Enum.Parse(typeof(KeyCode), chr.ToString().ToUpper()); } catch { }
		}

		computer.GetProcess().Input.PutInputEvent(new KInput.InputEvent(
			new KInput.KeyPressed(chr == "\0", code, chr, new KInput.KeyModifierState(shift, ctrl, alt)), simulated: true), false);
	}

	public void SendString(Computer computer, string str, bool simulate)
	{
		foreach (string chr in SimulateString(str, simulate))
			SendKey(computer, 0, chr);
	}

	public void SendTag(Computer computer, Tag tag)
	{
		computer.GetProcess().Input.PutInputEvent(new KInput.InputEvent(tag: tag));
	}

	// ========================================================================
	// SLEEP FUNCTIONS
	// ========================================================================

	// If we're not sleeping, starts the process to sleep
	public void StartSleep()
	{
		if (Sleeping != SleepType.Awake)
			return;

		// If between 8 AM to 10 PM, nap, otherwise deep sleep
		Sleeping =  Clock.Game.TimeBetweenHours(8, DEEP_START) ? SleepType.Napping : SleepType.Deep;
		Log($"DEBUG1: Starting sleep ({Sleeping})", LogLevel.Debug);
	}

	// Process the sleep
	private void ProcessSleep()
	{
		// Check if we have the token, if we do cancel it since we just changed our state
		if (_sleepToken != null)
		{
			// Cancelling the pending tick keeps a single timer chain after each state change.
			_sleepToken.Cancel();
			_sleepToken = null;
			Log("DEBUG1: Token cancelled", LogLevel.Debug);
		}

		// If we are awake stop any sleep processing!
		if (Sleeping == SleepType.Awake)
		{
			Log("DEBUG1: Processed awake, stopping processing", LogLevel.Debug);
			return;
		}

		// Napping to deep sleep
		if (Sleeping == SleepType.Napping && Clock.Game.TimeBetweenHours(DEEP_START, 8))
		{
			Log("DEBUG1: Nap to deep", LogLevel.Debug);
			Sleeping = SleepType.Deep;
		}

		// Deep sleep to awake
		if (Sleeping == SleepType.Deep && Clock.Game.TimeBetweenHours(8, DEEP_START))
		{
			Log("DEBUG1: Deep to awake", LogLevel.Debug);
			Sleeping = SleepType.Awake;
		}

		// Deep sleep focus goes up
		if (Sleeping == SleepType.Deep)
		{
			// The cap is restored and Focus gains 3 per game minute, so from 0 it reaches 1080
			// after 360 minutes, or 6 hours.
			Focus.MaxValue = DEFAULT_FOCUS;
			Focus.Set(3, partial: true, relative: true, realTime: 0);
		}

		// Create new token and start processing again
		_sleepToken = new CancellationTokenSource();
		// Runs again every game minute until the token is cancelled.
		Clock.Game.RegisterGameEvent(new TimeSpan(0, 1, 0), ProcessSleep, _sleepToken.Token);
		Log("DEBUG1: Token created", LogLevel.Debug);
	}

	// How long to wait, or how long something takes depending on what state they're in
	[JsonObject(MemberSerialization.OptOut)]
	public class Timing
	{
		public enum WaitType { OfflineTask = 0, OnlineTask, Thinking, Typing, NewParagraph, Typo }
		
		// Collection of wait times in milliseconds (mean, stdev)
		[JsonProperty]
		public Dictionary<WaitType, (int, int)> WaitDistributions { get; private set; }

		// List of game times when active
		[JsonProperty]
		public SConcurrentBag<Tuple<DateTime, DateTime>> Schedule { get; private set; }

		[JsonConstructor]
		public Timing()
		{
			WaitDistributions = new Dictionary<WaitType, (int, int)>();
			Schedule = new SConcurrentBag<Tuple<DateTime, DateTime>>();

			// Every wait type starts at (0, 0), so RandTime returns 0 until it is tuned and never
			// misses a key.
			foreach (WaitType type in Enum.GetValues(typeof(WaitType)))
				WaitDistributions[type] = (0, 0);
		}

		// Gets the waittime from the wait distribution of type. Will return a random time approximate to the normal curve
		// of the wait type
		public int RandTime(WaitType type)
		{
			// Gets a distribution
			double u1 = 1.0 - RNG.Random.NextDouble();
			// Box-Muller transform; 1 - NextDouble lies in (0, 1], which keeps Log away from 0.
			double u2 = 1.0 - RNG.Random.NextDouble();
			double rawResult = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);

			// Calculates actual value and returns
			int value = (int)(WaitDistributions[type].Item1 + WaitDistributions[type].Item2 * rawResult);
			// With mean 200 and stdev 50, a raw value of 1.2 gives 260; negative draws become 0.
			return Math.Max(0, value);
		}
	}
}
