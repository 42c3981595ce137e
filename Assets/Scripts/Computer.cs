/*
 * Models one in-game machine whose ID keys global registries for its VFS, character and room,
 * while numbered terminals each hold a VProcess. CreateComputer builds the machine, attaches a
 * character and room, then calls Startup, which creates the process table. GetProcess,
 * StartProcess and StopProcess rely on that table, and GetProcess reports its absence as
 * ComputerOff. Changing Lines or Modems interrupts the affected terminal processes. Loading from
 * JSON goes through the private constructor plus the VFS and data serializer properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using static VFS;
using UnityEngine;
using static UGame;

/*
 Everything in the game should happen on a computer.

 ***Anything*** that procedurally changes the VFS outside of a <computer>.Daemons thread (lol) or an IRQ caused by clicking something
 (users generally don't change Etc, so they should too be outside of IRQs) is very irresponsible - the game can break a LOT
 because it doesn't make sure that the vast majority of the game state is correct at the SAME time from the POV of the player
 if any changes happens outside of game-environment computer threads.
 */
[JsonObject(MemberSerialization.OptIn)]
public class Computer
{
	/// <summary>
	/// Upper bound for Lines and Modems, and the exclusive end of the terminal range walked by
	/// Startup, Shutdown and ModemsActive.
	/// </summary>
	public const int MAX_LINES = 6;

	/// <summary>
	/// Thrown by GetProcess when the process table is gone or has no entry for the requested
	/// terminal.
	/// </summary>
	public class ComputerOff : Exception
	{
		public ComputerOff()
		{

		}
	}

	/// <summary>
	/// Negative terminal keys for built-in processes; Startup puts Custom at -3 and Console at -2,
	/// so default-numbered terminals come after them.
	/// </summary>
	public enum SpecialTerms
	{
		Custom = -3,
		Console = -2,
		LocalServer = -1
	}

	/// <summary>
	/// Registry of computers keyed by ID; Registered adds and removes entries, and InitProperties
	/// reads it to avoid phone number clashes.
	/// </summary>
	public static SConcurrentDictionary<Guid, Computer> Computers = new SConcurrentDictionary<Guid, Computer>();
	[JsonProperty] public Guid ID { get; private set; }

	[JsonProperty] public Guid CharacterID { get; set; }

	[JsonProperty] public Guid RoomID { get; set; }
	[JsonProperty] public string PhoneNumber { get; set; }
	/// <summary>
	/// Handle set by RefreshBBS; when it is non-null, Startup also starts server processes.
	/// </summary>
	public FileHandle<global::BBS> BBS { get; private set; }
	/// <summary>
	/// Maps terminal number to process; null before Startup and after a full Shutdown.
	/// </summary>
	Dictionary<int, VProcess> _processes;
	int _activeTerminal;
	/// <summary>
	/// Serialized as raw fields, so loading restores the counts without running the Lines and
	/// Modems setters.
	/// </summary>
	[JsonProperty] private int _lines, _modems;
	[JsonProperty] public SConcurrentDictionary<string, int> Hardware { get; private set; }
	[JsonProperty] public bool CallerID { get; set; }
	public bool On { get; private set; }

	public static Computer CreateComputer(bool player = false, bool bbs = false)
	{
		var computer = new Computer(bbs);
		computer.CharacterID = (player ? (Character)new Player(computer.ID) : new NPC(computer.ID)).ID;
		computer.RoomID = (new global::Room(computer.ID)).ID;
		computer.Startup();

		return computer;
	}

	/// <summary>
	/// Looks up the VFS registered under this computer's ID and returns null if there is none;
	/// Character and Room resolve their IDs the same way.
	/// </summary>
	public global::VFS VFS
	{
		get
		{
			global::VFS VFS;
			global::VFS.VFSes.TryGetValue(ID, out VFS);
			return VFS;
		}
	}
	public Character Character
	{
		get
		{
			Character character;
			global::Character.Characters.TryGetValue(CharacterID, out character);
			return character;
		}
	}
	public global::Room Room
	{
		get
		{
			global::Room room;
			global::Room.Rooms.TryGetValue(RoomID, out room);
			return room;
		}
	}
	public int ActiveTerminal
	{
		get
		{
			return _activeTerminal;
		}
		// Switching to a terminal that has no process leaves the current one unchanged.
		set
		{
			if (_processes.ContainsKey(value))
			{
				_activeTerminal = value;
			}
		}
	}

	public int Lines
	{
		get
		{
			return _lines;
		}
		set
		{
			if (value < _lines && value >= 0)
			{
				for (int i = _lines - 1; i >= value; i--)
				{
					_lines = i;
					if (_processes?.ContainsKey(i) == true)
					{
						_processes[i].GetActiveThread().Exception = new KModem.LineDeleted();
						_processes[i].IRQ();
					}
				}
			}
			if (value > _lines && value <= MAX_LINES)
			{
				for (int i = _lines; i < value; i++)
				{
					_lines = i+1;
					if (_processes?.ContainsKey(i) == true)
					{
						_processes[i].IRQ();
					}
				}
			}
		}
	}

	public int Modems
	{
		get
		{
			return _modems;
		}
		// Works like Lines, except that it cannot go below 1.
		set
		{
			if (value < _modems && value >= 1)
			{
				for (int i = _modems - 1; i >= value; i--) // >= 1 in for loop  -> don't disconnect custom app terminal
				{
					_modems = i;
					if (_processes?.ContainsKey(i) == true)
					{
						_processes[i].GetActiveThread().Exception = new KModem.LineDeleted();
						_processes[i].IRQ();
					}
				}
			}
			if (value > _modems && value <= MAX_LINES)
			{
				for (int i = _modems; i < value; i++)
				{
					_modems = i+1;
					if (_processes?.ContainsKey(i) == true)
					{
						_processes[i].IRQ();
					}
				}
			}
		}
	}

	public int DiskSize
	{
		get
		{
			// Takes the first space-separated word of the market description for the installed
			// Disk level and multiplies it by 1024*1024; a description starting with 20 gives
			// 20,971,520.
			return int.Parse(global::BBS.Service.Market.Descriptions["Disk"][Hardware["Disk"]].Split(' ')[0])*1024*1024;
		}
	}

	public int DiskUsed
	{
		get
		{
			// Starts from the size of the root directory and subtracts the special BBS file
			// directory when it exists, so those files use no disk space.
			var used = ((VFS.Directory)VFS.GetNode("/")).Size;
			var BBSFilesID = "1154397a-1fde-40e9-85fa-88cd0e093eec"; // BBS Distribution - special case
			var path = $"/System/ModuleData/BBS+Files_{BBSFilesID}/files";
			if (VFS.ValidPath(path))
			{
				used -= ((VFS.Directory)VFS.GetNode(path)).Size;
			}
			return used;
		}
	}

	public int DiskFree
	{
		get
		{
			return DiskSize-DiskUsed;
		}
	}

	public bool ModemsActive
	{
		get
		{
			for (int i = -2; i < MAX_LINES; i++)
			{
				if (_processes?.ContainsKey(i) == true && GetProcess(i).Modem.IsConnected())
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Reading reports membership in Computers; writing true or false adds or removes this
	/// instance, and this includes the value applied when loading.
	/// </summary>
	[JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
	public bool Registered //when setting this property: false->removed from game, true->added to game
	{
		get
		{
			return Computers.ContainsKey(ID);
		}
		set
		{
			if (value)
			{
				Computers[ID] = this;
			}
			else
			{
				Computers.TryRemove(ID, out Computer _);
			}
		}
	}

	[JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
	private global::VFS VFSSerializer
	{
		get
		{
			return VFS;
		}
		set
		{
			global::VFS.VFSes[ID] = value;
		}
	}

	/// <summary>
	/// Order = 2 writes this after the unordered properties, so on load the VFS from VFSSerializer
	/// is in place before UnpackData runs.
	/// </summary>
	[JsonProperty(Order = 2, ObjectCreationHandling = ObjectCreationHandling.Replace)]
	private Dictionary<string, (object, string)> VFSDataSerializer
	{
		get
		{
			return VFS.PackData();
		}
		set
		{
			// Copies the keys because entries are replaced during the loop.
			foreach (string id in value.Keys.ToList())
			{
				var type = value[id].Item2;
				// Objects come back from JSON as JObject and are rebuilt into the type named by
				// the stored type string; other values are used as read.
				var val = value[id].Item1.GetType() == typeof(Newtonsoft.Json.Linq.JObject) ? ((Newtonsoft.Json.Linq.JObject)value[id].Item1).ToObject(global::VFS.GetNameType(type)) : value[id].Item1;
				// Json.NET reads whole numbers as long, decimals as double and Guids as strings,
				// so these raw values are converted back to int, float and Guid.
				if (type == "Raw.Int")
				{
					val = Convert.ToInt32(val);
				}
				if (type == "Raw.Float")
				{
					val = Convert.ToSingle(val);
				}
				if (type == "Raw.Guid")
				{
					val = Guid.Parse((string)val);
				}

				value[id] = new ValueTuple<object, string>(val, type);
			}
			VFS.UnpackData(value);
		}
	}

	/// <summary>
	/// Finds the character with the fixed player ID and returns its computer, or null if no such
	/// character exists.
	/// </summary>
	public static Computer PlayerComputer()
	{
		return Character.Characters.GetValueOrDefault(Player.PlayerID, null)?.Computer;
	}

	/// <summary>
	/// Sets properties first, then a fresh VFS, then registration; with bbs set, a BBS is created
	/// and RefreshBBS picks up its handle. Startup is not called here.
	/// </summary>
	public Computer(bool bbs = false, bool register = true, Guid? id = null) //this one will always get called if a new computer gets deserialized
	{
		ID = id ?? Guid.NewGuid();
		InitProperties();
		InitVFS();
		Registered = register;
		// InitHardware skips Special keys, so Special0 is added here by hand.
		Hardware["Special0"] = 0; //allow us to startup processes
		if (bbs)
		{
			new global::BBS(ID);
			RefreshBBS();
		}
	}

	[JsonConstructor]
	private Computer()  //Called when loading a computer from a save file - don't generate anything
	{
		InitProperties();
	}

	/// <summary>
	/// Shared by both constructors; the Lines and Modems setters run while _processes is still
	/// null, which their null checks allow.
	/// </summary>
	void InitProperties()
	{
		BBS = null;
		Lines = 1;
		Modems = 6;
		CallerID = false;
		InitHardware();
		// Candidates are 555-9000 through 555-9999, minus numbers already held by registered
		// computers.
		var validPhoneNumbers = Enumerable.Range(9000, 1000).Select(x => $"555-{x}").Where(x => !Computers.Select(y => y.Value.PhoneNumber).Contains(x)).ToList();
		PhoneNumber = validPhoneNumbers.RandomElement();
	}

	/// <summary>
	/// Each server takes the next key after the current maximum, so with Custom at -3 and Console
	/// at -2 the seven servers land on -1 through 5.
	/// </summary>
	public void Startup()
	{
		_processes = new Dictionary<int, VProcess>();
		StartProcess(typeof(Custom), (int)SpecialTerms.Custom);
		StartProcess(typeof(Sapphire), (int)SpecialTerms.Console);
		if (BBS != null)
		{
			for (int i = (int)SpecialTerms.LocalServer; i < MAX_LINES; i++)
			{
				StartProcess(typeof(BBS.Server));
			}
		}
		// Set after the processes exist, because the setter ignores terminals without one.
		ActiveTerminal = (int)SpecialTerms.Console;
		On = true;
	}

	/// <summary>
	/// A partial shutdown keeps the Custom terminal, the process table and On; a full shutdown
	/// clears the table and marks the machine off.
	/// </summary>
	public void Shutdown(bool full = true)
	{
		if (_processes == null)
		{
			return;
		}
		// Iterates over a copy of the keys because StopProcess removes entries.
		foreach (var term in new List<int>(_processes.Keys))
		{
			if (!full && term == (int)SpecialTerms.Custom)
			{
				continue;
			}
			Log($"Shutting down terminal {term}", LogLevel.Debug);
			// LocalServer and the numbered lines may carry a modem connection, so they are
			// disconnected before their process stops.
			if (term >= (int)SpecialTerms.LocalServer && term < MAX_LINES)
			{
				KModem.DisconnectLine(ID, term);
			}
			else
			{
				Log($"Shutting down a network/OS process {term}", LogLevel.Debug);
			}
			StopProcess(term);
		}
		if (full)
		{
			_processes = null;
			On = false;
			Log($"-- All threads terminated [{PhoneNumber}] --", LogLevel.Debug);
		}
	}

	public VProcess GetProcess(int? terminal = null)
	{
		// Defaults to the active terminal; a missing table or terminal comes out as ComputerOff.
		terminal = terminal ?? ActiveTerminal;
		try
		{
			return _processes[(int)terminal];
		}
		catch (Exception e) when (e is NullReferenceException || e is KeyNotFoundException)
		{
			throw new ComputerOff();
		}
	}

	/// <summary>
	/// Without a terminal, it picks one past the highest key in use, and it returns null if the
	/// terminal is taken. The callback sees the registered process before its program starts.
	/// </summary>
	public VProcess StartProcess(Type programType, int? terminal = null, Action<VProcess> setupCallback = null)
	{
		if (terminal == null)
		{
			terminal = _processes.Keys.Max()+1;
		}
		if (_processes.ContainsKey((int)terminal))
		{
			return null;
		}
		Log($"Starting process on terminal {terminal}", LogLevel.Debug);
		VProcess process = new VProcess((int)terminal, this);
		_processes.Add((int)terminal, process);
		setupCallback?.Invoke(process);
		process.StartProgram(programType);
		return process;
	}

	/// <summary>
	/// Marks every thread Terminate and interrupts it, then polls the thread count every 10 ms up
	/// to 50 times, about half a second. It removes the process whether or not all threads have
	/// ended.
	/// </summary>
	public void StopProcess(int terminal)
	{
		if (!_processes.ContainsKey(terminal))
		{
			return;
		}
		if (ActiveTerminal == terminal)
		{
			ActiveTerminal = (int)SpecialTerms.Console; //don't want to be gone
		}
		VProcess process = _processes[terminal];
		foreach (VThread thread in process.Threads)
		{
			Log($"Shutting down, terminating thread {thread.Thread.ManagedThreadId}", LogLevel.Debug);
			thread.State = VThread.ThreadState.Terminate;
			process.IRQ(thread);
		}
		for (int i = 0; i < 50; i++) //wait for thread to stop
		{
			int count = process.Threads.Count;
			if (count == 0)
			{
				break;
			}
			if (i == 49)
			{
				UnityEngine.Debug.Log($"WARNING: Could not terminate process {terminal} on {PhoneNumber} ({count} still running)");
				break;
			}
			System.Threading.Thread.Sleep(10);
		}
		_processes.Remove(terminal);
	}

	/// <summary>
	/// Sets BBS to a handle on the /System/BBS file, or to null when that file does not exist.
	/// </summary>
	public void RefreshBBS()
	{
		BBS = VFS.ValidPath("/System/BBS") ? ((VFS.Directory)VFS.GetNode("/System")).GetFile("BBS").GetHandle<global::BBS>() : null;
	}

	/// <summary>
	/// Creates a VFS under ID, which the following calls reach through the VFS property, then
	/// builds the standard tree with parents before children, such as /System before /System/Temp.
	/// </summary>
	public void InitVFS()
	{
		new global::VFS(ID);
		VFS.AddDirectory("/Images", false);
		VFS.AddDirectory("/Documents", false);
		VFS.AddDirectory("/Sources", false);
		VFS.AddDirectory("/Patches", false);
		VFS.AddDirectory("/Libraries", false);
		VFS.AddDirectory("/System", false);
		VFS.AddDirectory("/System/Temp", false);
		VFS.AddDirectory("/System/Pages", false);
		VFS.AddDirectory("/System/Modules", false);
		VFS.AddDirectory("/System/ModuleData", false);
		VFS.AddDirectory("/System/Recipes", false);
	}

	/// <summary>
	/// Gives each market hardware category a starting level of 0; DiskSize later uses the Disk
	/// level as an index into its descriptions.
	/// </summary>
	public void InitHardware()
	{
		Hardware = new SConcurrentDictionary<string, int>();
		foreach (string key in global::BBS.Service.Market.Descriptions.Keys)
		{
			if (key.StartsWith("Special")) //"Special" section is a hack and can't be changed or incremented by players (without hex editing)
			{
				continue;
			}
			Hardware[key] = 0;
		}
	}
}

/// <summary>
/// Plain holder of a VFS, a phone number and a line count.
/// </summary>
public class HardwareDef
{
	public global::VFS VFS { get; set; }
	public string PhoneNumber { get; set; }
	public int Lines { get; set; }

}
