/*
 * Bootstraps the game's static data, runs the lifecycle of a play session, schedules daily
 * maintenance on the game clock and handles per-frame input. Awake must run first: it sets
 * Instance, loads settings, registers VFS type names, imports template data and the string table,
 * and sets UserPath, which every save path depends on. NewGame builds the world from starting
 * objects under Resources/Objects, LoadGame rebuilds it from a .sav file, and both end by enabling
 * NPC AI, resetting the room and fading in ambient audio. GameState saves by copying the global
 * Computer, Character and Room registries into private dictionaries, writing JSON and then
 * dropping them. The export methods write those same registries back out as starting-object files
 * that the import methods read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine.UI;
using Random = System.Random;
using Application = UnityEngine.Application;
using ArgumentException = System.ArgumentException;
using Component = UnityEngine.Component;
using Debug = UnityEngine.Debug;
using IndexOutOfRangeException = System.IndexOutOfRangeException;
using Object = UnityEngine.Object;
using System.Threading;



/// <summary>
/// Scene singleton: Awake overwrites the static Instance, and GameState paths and the maintenance
/// reboot go through Instance.
/// </summary>
public class UGame : MonoBehaviour
{
    public static Settings Settings { get; private set; }
    public new static UGame Instance { get; private set; }
    public static string DataPath { get; private set; }
    public static Random RNG { get; private set; }
    /// <summary>
    /// Set at the end of Awake to Application.persistentDataPath; GameState.FilePath, Load and
    /// AvailGames all combine with it, so they need Awake to have run.
    /// </summary>
    public string UserPath { get; private set; }
    /// <summary>
    /// Null until NewGame or LoadGame runs; a failed LoadGame sets it back to null.
    /// </summary>
    public static GameState State { get; private set; }
    /// <summary>
    /// Set true at the end of NewGame and LoadGame; Update ignores gameplay keys while it is false.
    /// </summary>
    public bool GameReady { get; private set; }
    /// <summary>
    /// True only while a Normal maintenance is disconnecting computers and running BBS maintenance;
    /// it is cleared before the scheduled 8:00 reboot runs.
    /// </summary>
    public bool MaintActive { get; private set; }
    public SConcurrentQueue<(string, string)> Notifications { get; private set; }

    #region Declarations
    /// <summary>
    /// Opens the main menu in Update only when neither Shift key is held.
    /// </summary>
    public const KeyCode MENU_KEY = KeyCode.Escape;

    /// <summary>
    /// Moment Ctrl began being held for fast-forward; the default DateTime means Ctrl is not held,
    /// and Update resets it to that value whenever fast-forward stops.
    /// </summary>
    private DateTime _fastStart;
    #endregion

    public enum GameModeType
    {
        Normal,
        Server,
        Versus
    }

    /// <summary>
    /// New runs BBS maintenance without the reboot notice, Load only schedules the next
    /// maintenance, and Normal is the full daily run fired by the clock event.
    /// </summary>
    public enum MaintenanceType
    {
        New,
        Load,
        Normal
    }

    /// <summary>
    /// OptIn means only members marked JsonProperty are written, so FilePath is never saved.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class GameState
    {
        [JsonProperty] public Guid ID { get; private set; }
        [JsonProperty] public string Version { get; private set; }
        [JsonProperty] public DateTime Created { get; private set; }
        [JsonProperty] public DateTime Modified { get; private set; }
        [JsonProperty] public string Name { get; set; }
        [JsonProperty] public GameModeType Mode { get; set; }
        /// <summary>
        /// For an ID g this is UserPath/g.sav, the same name Load and AvailGames look for.
        /// </summary>
        public string FilePath => Path.Combine(Instance.UserPath, $"{ID}.sav");

        /// <summary>
        /// Order -2 places the game clock before the other properties, so it is written first and
        /// read first, and the clock is set before the registries are rebuilt.
        /// </summary>
        [JsonProperty(Order = -2, ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private DateTime ClockSerializer { get { return Clock.Game.Time; } set { Clock.Game.SetTime(value); } }

        /// <summary>
        /// These four dictionaries hold data only during Save and during deserialization; Save sets
        /// them back to null once the file is written.
        /// </summary>
        [JsonProperty] private Dictionary<Guid, Computer> _computers;
        [JsonProperty] private Dictionary<Guid, Player> _players;
        [JsonProperty] private Dictionary<Guid, NPC> _npcs;
        [JsonProperty] private Dictionary<Guid, Room> _rooms;

        /// <summary>
        /// Reads only the header keys of each .sav through JObject, so listing saves touches no
        /// registry; each file must contain all six keys or the conversion throws and the listing
        /// stops.
        /// </summary>
        public static List<GameState> AvailGames()
        {
            var games = new List<GameState>();
            foreach (var f in Directory.GetFiles(Instance.UserPath, "*.sav"))
            {
                var json = JObject.Parse(File.ReadAllText(f));

                var ID = json["ID"].ToObject<Guid>();
                var version = json["Version"].ToString();
                var created = json["Created"].ToObject<DateTime>();
                var modified = json["Modified"].ToObject<DateTime>();
                var name = json["Name"].ToString();
                var mode = json["Mode"].ToObject<GameModeType>();

                var state = new GameState
                {
                    ID = ID,
                    Version = version,
                    Created = created,
                    Modified = modified,
                    Name = name,
                    Mode = mode
                };

                games.Add(state);
            }

            // Newest save first, ordered by the Modified stamp that Save writes.
            return games.OrderByDescending(x => x.Modified).ToList();
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be read; JSON errors are not caught and
        /// reach the caller.
        /// </summary>
        public static GameState Load(Guid ID)
        {
            GameState state = null;

            try
            {
                var filePath = Path.Combine(Instance.UserPath, $"{ID}.sav");
                state = JsonConvert.DeserializeObject<GameState>(File.ReadAllText(filePath));
            }
            catch (FileNotFoundException)
            {}
            catch (IOException)
            {}

            if (state == null)
            {
                return state;
            }

            // The loaded state takes the running application version, so the next Save records
            // that version rather than the one it was created with.
            state.Version = Application.version;

            return state;
        }

        /// <summary>
        /// Modified stays at its default until the first Save; NewGame saves at once, so a new game
        /// file always has a stamp.
        /// </summary>
        public GameState(string name, GameModeType mode)
        {
            ID = Guid.NewGuid();
            Version = Application.version;
            Created = DateTime.Now;
            Name = name;
            Mode = mode;
        }

        /// <summary>
        /// Used by Json.NET; the private setters are filled through their JsonProperty attributes.
        /// </summary>
        [JsonConstructor]
        public GameState()
        {}


        /// <summary>
        /// Snapshots the live registries, writes the whole state over the previous file and then
        /// releases the snapshot dictionaries. Characters go into _players or _npcs by IsPlayer and
        /// IsNPC, and the cast assumes each player is a Player and each NPC an NPC.
        /// </summary>
        public void Save()
        {
            Modified = DateTime.Now;
            _computers = Computer.Computers.ToDictionary(x => x.Key, x => x.Value);
            _players = Character.Characters.Where(x => x.Value.IsPlayer()).ToDictionary(x => x.Key, x => (Player) x.Value);
            _npcs = Character.Characters.Where(x => x.Value.IsNPC()).ToDictionary(x => x.Key, x => (NPC) x.Value);
            _rooms = Room.Rooms.ToDictionary(x => x.Key, x => x.Value);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this));
            _computers = null;
            _players = null;
            _npcs = null;
            _rooms = null;
        }
    }

    #region Game Methods
    /// <summary>
    /// Order matters: StopGame shuts the old world down, the clock is reset and enabled, starting
    /// objects are imported, New maintenance schedules the first 7:45 run and services Sysop BBSes,
    /// and the immediate SaveGame creates the .sav file that AvailGames and LoadGame need.
    /// </summary>
    public void NewGame(string name, GameModeType mode)
    {
        StopGame();
        State = new GameState(name, mode);
        Clock.Game.SetTime(Clock.Game.Start);
        Clock.Game.Enabled = true;
        ImportStartingObjects();
        ProcessMaintenance(MaintenanceType.New);
        NPC.AIEnabled = true;
        URoomSceneRoot.Instance.ResetRoom();
        GameReady = true;
        Instance.SaveGame();
        StartCoroutine(FadeAudio());
        Log("Game started");
    }

    /// <summary>
    /// With no argument it reloads the current game from State.ID, so State must already be set.
    /// The clock is enabled before deserialization, which sets its time through ClockSerializer. On
    /// failure State is left null and nothing further is started.
    /// </summary>
    public void LoadGame(Guid gameID = default(Guid))
    {
        StopGame();
        Clock.Game.Enabled = true;
        gameID = gameID == default(Guid) ? State.ID : gameID;
        State = GameState.Load(gameID);
        if (State == null)
        {
            Log("Error loading game");
            return;
        }

        foreach (var c in Computer.Computers.Values)
        {
            // Computers get deserialized twice, once while deserializing Computer.Computers
            // which creates the VFS, and again when deserializing the Properties objects in
            // the Character.Characters objects. The second time, the VFS gets set something
            // which calls the Computer.RefreshBBS() method. When a new game is launched,
            // because the VFS is a blank slate, RefreshBBS() doesn't do anything. When a saved
            // game is launched, though, it only pulls the first BBS that shares the VFSID.

            // Thus, RefreshBBS() actually has to be called here, because the deserialized 
            // *.Computers is serialized WRONG, and the BBSes aren't connected right.
            c.RefreshBBS();

            // A player computer without "Special0" hardware is left off; ImportStartingObjects
            // applies the same rule when it starts computers.
            if (c.Character.IsPlayer() && !c.Hardware.ContainsKey("Special0"))
            {
                continue;
            }

            c.Startup();
        }
        // Load maintenance only registers the next 7:45 event; the BBS maintenance itself is not
        // run again.
        ProcessMaintenance(MaintenanceType.Load);
        NPC.AIEnabled = true;
        URoomSceneRoot.Instance.ResetRoom();
        GameReady = true;
        StartCoroutine(FadeAudio());
        Log("Game started");
    }

    /// <summary>
    /// Requires State to be set, since GameState.Save writes through it.
    /// </summary>
    public void SaveGame()
    {
        State.Save();
        Log("Game Saved");
    }

    /// <summary>
    /// Pauses AI and the clock and shuts down every computer with Shutdown(true); the registries
    /// themselves are not cleared.
    /// </summary>
    public void StopGame()
    {
        NPC.AIEnabled = false;
        Clock.Game.Enabled = false;

        foreach (var c in Computer.Computers.Values)
        {
            c.Shutdown(true);
        }
    }

    public void Quit()
    {
        StopGame();
        Application.Quit();
    }

    public List<GameState> AvailGames()
    {
        return GameState.AvailGames();
    }

    /// <summary>
    /// Each call registers the next run for 7:45 on the following game day, as computed by
    /// Clock.Game.TimeToday, so the Normal callback chains itself: a run on day D schedules D+1 at
    /// 7:45, and that run schedules D+2.
    /// </summary>
    public void ProcessMaintenance(MaintenanceType maintType)
    {
        var maintenanceTime = Clock.Game.TimeToday(7, 45).AddDays(1);
        Clock.Game.RegisterGameEvent(maintenanceTime, () => { ProcessMaintenance(MaintenanceType.Normal); });

        if (maintType == MaintenanceType.Load)
        {
            return;
        }

        if (maintType == MaintenanceType.Normal)
        {
            //This helps prevent the VThreadWatchdog from shutting us down when our maintenance takes over 10 seconds
            MaintActive = true;
            // Online players get disconnected
            foreach (var comp in Computer.Computers.Values.Where(x => x.On))
            {
                // Runs on the computer's -3 process after shutdown, drawing a progress box and a
                // centred "Receiving daily updates" line so the screen looks like a reboot in
                // progress.
                Action<VThread> action = vthread =>
                {
                    var lib = vthread.VProcess.UserLib;
                    //Print progress box and clear the console area to give the impression of the computer rebooting
                    lib.Forms.DrawBox(Styles.ProgressBoxAttributes);
                    lib.Video.Print("<<P:0:12>><<J:C>>Receiving daily updates...");
                };

                // The terminal is switched to -3 and the computer shut down before the action
                // starts, so the notice is drawn on the cleared screen; the process owner's
                // PhotoID is reset to the empty Guid first.
                comp.ActiveTerminal = -3;
                comp.Shutdown(false);
                comp.GetProcess(-3).Owner.PhotoID = default(Guid);
                comp.GetProcess(-3).StartMethod(action);
            }
        }


        // Disconnect all callers and process the maintenance on the Sysop's BBS
        foreach (var bbs in
            Computer.Computers.Where(x => x.Value.Character.IsSysop()).Select(x => x.Value.BBS.Value))
        {
            // Only computers whose character IsSysop are visited, and each is expected to have a
            // non-null BBS.
            bbs.Maintenance(maintType);
            // Process the maintenance on all the Modules as well
            foreach (var module in bbs.Modules.Select(x => x.Value))
            {
                module.Maintenance(maintType);
            }
        }

        if (maintType == MaintenanceType.Normal)
        {
            // Reboot all computers
            void RebootComputers()
            {
                foreach (var comp in Computer.Computers.Values)
                {
                    comp.Shutdown(true);
                    comp.Startup();
                }

                Instance.SaveGame();
            }

            // When triggered from the 7:45 event this is 8:00 the same game day, so the notice
            // stays up for fifteen game minutes before the reboot.
            var rebootTime = Clock.Game.TimeToday(8);
            Clock.Game.RegisterGameEvent(rebootTime, RebootComputers);
        }

        MaintActive = false;
    }

    /// <summary>
    /// Each step takes the city volume plus 0.1 as progress, applies it to city and rain, and caps
    /// music at 1 minus progress. From silence that is ten steps with nine real-time waits of 0.2
    /// s, about 1.8 seconds, unaffected by Time.timeScale. Music stops once its volume drops below
    /// 0.05, and afterwards the game clip plays at 0.35.
    /// </summary>
    IEnumerator FadeAudio()
    {
        var progress = 0f;
        UUISceneRoot.Instance.CityAudio.Play();
        UUISceneRoot.Instance.RainAudio.Play();
        while (progress < 1)
        {
            progress = UUISceneRoot.Instance.CityAudio.volume + .1f;
            if (UUISceneRoot.Instance.MusicAudio.volume > 1f - progress)
            {
                UUISceneRoot.Instance.MusicAudio.volume = 1f - progress;
            }

            if (UUISceneRoot.Instance.MusicAudio.isPlaying && UUISceneRoot.Instance.MusicAudio.volume < 0.05f)
            {
                UUISceneRoot.Instance.MusicAudio.Stop();
            }

            UUISceneRoot.Instance.CityAudio.volume = progress;
            UUISceneRoot.Instance.RainAudio.volume = progress;
            if (progress >= 1)
            {
                break;
            }

            yield return new WaitForSecondsRealtime(.2f);
        }

        UUISceneRoot.Instance.MusicAudio.clip = UUISceneRoot.Instance.GameClip;
        UUISceneRoot.Instance.MusicAudio.volume = 0.35f;
        UUISceneRoot.Instance.MusicAudio.Play();
        yield return null;
    }
    #endregion

    #region Logging Methods
    public enum LogLevel
    {
        Debug,
        Game
    }

    /// <summary>
    /// Separators used to split listing resources into lines; empty entries are dropped, so CRLF
    /// line endings also work.
    /// </summary>
    public static readonly char[] LINE_FEEDS = {'\n', '\r'};

    /// <summary>
    /// Concurrent so Log can be called from any thread; Update drains it on the main thread into
    /// the debug panel.
    /// </summary>
    private static readonly ConcurrentQueue<Tuple<string, LogLevel, bool>> _logMessages =
        new ConcurrentQueue<Tuple<string, LogLevel, bool>>();

    /// <summary>
    /// Debug-level messages go both to the Unity console and to the queue shown by the debug panel;
    /// showTime travels with the message to the panel.
    /// </summary>
    public static void Log(string message, LogLevel level = LogLevel.Debug, bool showTime = true)
    {
        if (level == LogLevel.Debug)
        {
            Debug.Log(message);
            _logMessages.Enqueue(new Tuple<string, LogLevel, bool>(message, level, showTime));
        }
    }
    #endregion

    /// <summary>
    /// Runs before any game method can be used: the statics set here (Instance, Settings, RNG,
    /// DataPath) and the imported templates are read by NewGame, LoadGame and the import methods.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        State = null;
        MaintActive = false;
        Notifications = new SConcurrentQueue<(string, string)>();
        _fastStart = new DateTime();

        DataPath = Application.dataPath;
        Settings = Settings.LoadSettings();
        RNG = new Random();

        // Import string/template definitions
        ImportVFSTypes();
        Recipe.ImportRecipes();
        TagType.ImportTypes();
        Stat.ImportStats();
        Dialogue.ImportDialogues();
        NPC.Task.Filter.ImportFilters();
        UserFile.ImportUserFiles();
        BBS.Service.Market.ImportHardware();
        BBS.Files.ImportPrices();
        BBS.PromptTrigger.ImportTriggers();
        Poll.ImportPolls();
        Contract.ImportContracts();

        Interop.Python.GenPython();

        // The Static/Text resource must exist and hold a flat JSON object of string keys to
        // strings; the CompilerCode entry is then replaced with the full CompileAnim text.
        var textRequest = Resources.Load<TextAsset>("Static/Text");
        _stringLookup = JsonConvert.DeserializeObject<SConcurrentDictionary<string, string>>(textRequest.text);
        _stringLookup["CompilerCode"] = Resources.Load<TextAsset>("Data/CompileAnim").text;

        UserPath = Application.persistentDataPath;
    }

    /// <summary>
    /// Loads the UI scene additively only if it is not already loaded, so this scene stays active
    /// alongside it.
    /// </summary>
    private void Start()
    {
        if (!SceneManager.GetSceneByName("UIScene").isLoaded)
        {
            SceneManager.LoadScene("UIScene", LoadSceneMode.Additive);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: splash on the Init screen, log drain and F12 work whenever the
    /// UI scene exists; menu, Tab and fast-forward need a ready game with no UI open, and Tab and
    /// fast-forward also need the player's character awake.
    /// </summary>
    private void Update()
    {
        if (UUISceneRoot.Instance == null)
        {
            return;
        }

        // Runs on every frame while the screen is still Init, so Settings.Apply may repeat until
        // StartSplash changes the screen.
        if (UUISceneRoot.Instance.CurrentScreen == UUISceneRoot.ScreenType.Init)
        {
            Settings.Apply();
            UUISceneRoot.Instance.StartSplash();
        }

        while (_logMessages.TryDequeue(out var item))
        {
            UUISceneRoot.Instance.DebugPanel.LogMessage(item.Item1, item.Item3);
        }

        // Toggle the debug log on F12 keypress
        if (Input.GetKeyDown(KeyCode.F12))
        {
            UUISceneRoot.Instance.DebugPanel.gameObject.SetActive(
                !UUISceneRoot.Instance.DebugPanel.gameObject.activeSelf);
        }

        // Leaving gameplay or opening any UI cancels fast-forward and restarts the Ctrl hold
        // timer.
        if (!GameReady || UUISceneRoot.Instance.UIActive)
        {
            _fastStart = new DateTime();
            Clock.Game.FastForward = false;
            return;
        }

        if (Input.GetKeyDown(MENU_KEY) && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
        {
            UUISceneRoot.Instance.MainMenuDialog.Show(true);
        }

        if (URoomSceneRoot.Instance.Computer.Computer.Character.Sleeping != Character.SleepType.Awake)
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.Tab))
        {
            URoomSceneRoot.Instance.ActivateComputerCamera();
        }

        // Fast-forward switches on at once, but its strength ramps as clamp(seconds held − 2, 0,
        // 1): held 1.5 s gives 0, 2.5 s gives 0.5 and 3 s or more gives 1.
        if (Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl))
        {
            if (_fastStart == new DateTime())
            {
                _fastStart = DateTime.Now;
            }

            double totalSecs = (DateTime.Now - _fastStart).TotalSeconds;
            double percent = Math.Max(0.0, Math.Min(1.0, totalSecs - 2.0));
            Clock.Game.FastPercent = percent;
            Clock.Game.FastForward = true;
        }

        // Releasing both Ctrl keys resets the timer and turns fast-forward off.
        if (!Input.GetKey(KeyCode.RightControl) && !Input.GetKey(KeyCode.LeftControl))
        {
            _fastStart = new DateTime();
            Clock.Game.FastPercent = 0;
            Clock.Game.FastForward = false;
        }
    }

    #region Database / Vendor Import/Export Methods

    /// <summary>
    /// Filled in Awake from the Static/Text resource; LookupString reads it, so it is null before
    /// Awake.
    /// </summary>
    private static ConcurrentDictionary<string, string> _stringLookup;

    /// <summary>
    /// A missing key throws KeyNotFoundException; the found text then has its variables replaced
    /// through Processing.ReplaceVars using the given sender, recipient and computer IDs.
    /// </summary>
    public static string LookupString(string key, Guid sender = default(Guid), Guid recipient = default(Guid),
        Guid computerID = default(Guid))
    {
        return Processing.ReplaceVars(_stringLookup[key], sender, recipient, computerID);
    }

    public enum ExportType
    {
        All,
        Files,
        Computer,
        Character,
        Room
    }

    /// <summary>
    /// A null or empty path lists the root. Only NodeMissing is caught, and the node must be a
    /// directory for the cast to work. The first listing row is skipped and not counted in the
    /// total.
    /// </summary>
    public static void PrintFiles(string path, VFS vfs)
    {
        if (path == null || path == "")
        {
            path = "/";
        }

        try
        {
            var dir = (VFS.Directory) vfs.GetNode(path);
            var listing = dir.GetChildListing();
            Log($"\nListing for {path}:\n", showTime: false);
            foreach (var child in listing.Skip(1))
            {
                // {name, {type, format}, size, perms}
                Log(
                    $"{(child[1] == "Directory" ? "Dir" : "File"),-8}{child[0],-15}" +
                    $"{child[2],8}{child[3],4}", showTime: false);
            }

            Log($"\nTotal Files: {listing.Count - 1}\n", showTime: false);
        }
        catch (VFS.NodeMissing)
        {
            Log("Directory not found", showTime: false);
        }
    }

    /// <summary>
    /// Writes the computer's JSON without its file tree: the root's three child collections and the
    /// VFS data are emptied, because the tree is exported separately as VFS files plus listing.txt.
    /// The Resources/Objects/{ID} folder must already exist.
    /// </summary>
    public static void ExportStartingComputer(VFS vfs)
    {
        // Put together json
        var comp = JObject.FromObject(Computer.Computers[vfs.ID]);

        // Remove the child nodes, saving only this node
        comp["VFSSerializer"]["Root"]["ChildrenSerializer"]["Item1"].Children().ToList().ForEach(x => x.Remove());
        comp["VFSSerializer"]["Root"]["ChildrenSerializer"]["Item2"].Children().ToList().ForEach(x => x.Remove());
        comp["VFSSerializer"]["Root"]["ChildrenSerializer"]["Item3"].Children().ToList().ForEach(x => x.Remove());

        // Remove the data too
        comp["VFSDataSerializer"].Children().ToList().ForEach(x => x.Remove());

        var filePath = Path.Combine(DataPath, $"Resources/Objects/{vfs.ID}", "computer.txt");
        File.WriteAllText(filePath, comp.ToString());
    }

    /// <summary>
    /// The added $type field is what ImportStartingObjects reads to choose between Player and NPC.
    /// </summary>
    public static void ExportStartingCharacter(VFS vfs)
    {
        var filePath = Path.Combine(DataPath, $"Resources/Objects/{vfs.ID}", "character.txt");
        var character = Computer.Computers[vfs.ID].Character;
        var json = JObject.FromObject(character);
        json.Add("$type", character.IsPlayer() ? "Player" : "NPC");
        File.WriteAllText(filePath, json.ToString(Formatting.None));
    }

    public static void ExportStartingRoom(VFS vfs)
    {
        var filePath = Path.Combine(DataPath, $"Resources/Objects/{vfs.ID}", "room.txt");
        File.WriteAllText(filePath, JsonConvert.SerializeObject(Computer.Computers[vfs.ID].Room));
    }

    /// <summary>
    /// Also records the VFS ID in IDs.txt, creating the file through an append-mode open, and
    /// rewrites the file only when the ID is new. The top-level call (directory null) deletes
    /// listing.txt and starts at the VFS folder; each directory then writes its own line before
    /// recursing.
    /// </summary>
    public static void ExportStartingVFSListing(VFS vfs, DirectoryInfo directory = null)
    {
        var ids = new HashSet<string>();
        File.Open(Path.Combine(DataPath, "Resources/Objects", "IDs.txt"), FileMode.Append).Close();
        var textRequest = Resources.Load<TextAsset>($"Objects/IDs");
        foreach (var id in File.ReadLines(Path.Combine(DataPath, "Resources/Objects", "IDs.txt")))
        {
            ids.Add(id.Trim());
        }
        if (!ids.Contains(vfs.ID.ToString()))
        {
            ids.Add(vfs.ID.ToString());

            var fullFile = ids.Aggregate((i, j) => i + "\n" + j);
            File.WriteAllText(Path.Combine(DataPath, "Resources/Objects", "IDs.txt"), fullFile);
        }

        var filePath = Path.Combine(DataPath, $"Resources/Objects/{vfs.ID}", "listing.txt");
        var deleteFile = false;

        if (directory == null)
        {
            directory = new DirectoryInfo(
                Path.Combine(DataPath, $"Resources/Objects/{vfs.ID}/VFS"));
            deleteFile = true;
            // Delete old listing file
            File.Delete(filePath);
        }

        // Add this dir to the listing
        var textToAdd = directory.FullName.Substring(
            Path.Combine(DataPath, $"Resources/Objects/{vfs.ID}/VFS").Length);
        // Paths are relative to the VFS folder with forward slashes and a trailing slash: the root
        // becomes "/" and ".../VFS/$user/documents" becomes "/$user/documents/".
        textToAdd = (textToAdd + @"/").Replace('\\', '/');
        using (var sw = File.AppendText(filePath))
        {
            sw.WriteLine(textToAdd);
        }

        // Run the function on each inner directory
        foreach (var dir in directory.GetDirectories())
        {
            ExportStartingVFSListing(vfs, dir);
        }

        foreach (var file in directory.GetFiles())
        {
            if (!file.Name.EndsWith(".txt"))
            {
                continue;
            }

            // deleteFile is true only in the top-level call, so files lying directly in the VFS
            // root folder are not listed; only files in subfolders are.
            if (deleteFile)
            {
                continue;
            }

            textToAdd = file.FullName.Substring(
                Path.Combine(DataPath, $"Resources/Objects/{vfs.ID}/VFS").Length);
            // The .txt extension is dropped: ".../VFS/$user/notes.hack.txt" is listed as
            // "/$user/notes.hack".
            textToAdd = textToAdd.Substring(0, textToAdd.Length - 4).Replace('\\', '/');
            // Add this file to the listing
            using (var sw = File.AppendText(filePath))
            {
                sw.WriteLine(textToAdd);
            }
        }
    }

    /// <summary>
    /// The path must start with "/"; "/" maps to the VFS folder itself, so passing it exports the
    /// whole tree. On success the full listing is rebuilt.
    /// </summary>
    public static void ExportStartingVFSFile(string path, VFS vfs)
    {
        var vfsPath = Path.Combine(DataPath, $"Resources/Objects/{vfs.ID}/VFS", path.Substring(1));

        // Export the file
        try
        {
            vfs.ExportNode(path, vfsPath);
            Log($"Exported '{path}' to disk");
        }
        catch (VFS.NodeMissing)
        {
            Log("File not found");
            return;
        }

        // Update listing file
        ExportStartingVFSListing(vfs);
    }

    /// <summary>
    /// Each selected part is exported for every registered computer; BBS computers are named by BBS
    /// name in the log, others by their owner's username.
    /// </summary>
    public static void ExportStartingObjects(ExportType type = ExportType.All)
    {
        // Do the export
        foreach (var comp in Computer.Computers.Values)
        {
            if (type == ExportType.All || type == ExportType.Files)
            {
                var compName = comp.BBS == null ? comp.Character.Username + "'s computer" : comp.BBS.Value.BBSName;
                Log($"Processing {compName} ({comp.PhoneNumber})");
                ExportStartingVFSFile("/", comp.VFS);
            }

            if (type == ExportType.All || type == ExportType.Computer)
            {
                ExportStartingComputer(comp.VFS);
            }

            if (type == ExportType.All || type == ExportType.Character)
            {
                ExportStartingCharacter(comp.VFS);
            }

            if (type == ExportType.All || type == ExportType.Room)
            {
                ExportStartingRoom(comp.VFS);
            }
        }
    }

    /// <summary>
    /// The Resources path has no extension, matching the names in listing.txt; the data flag is
    /// passed on to ImportNode, and only FileNotFoundException is caught.
    /// </summary>
    public static void ImportStartingVFSFile(string path, VFS vfs, bool data = false)
    {
        // path e.g. "/$user/documents/absthu_interlig.hack"
        var resourcePath = $"Objects/{vfs.ID}/VFS/{path.Substring(1)}";
        Log($"Importing from resourcepath {resourcePath} to VFS {vfs.ID} at path {path} ");
        try
        {
            vfs.ImportNode(path, resourcePath, true, data);
            Log($"Imported '{path}' from disk");
        }
        catch (FileNotFoundException)
        {
            Log("File not found");
        }
    }

    /// <summary>
    /// A VFS with no listing resource is left unchanged. Directory lines such as
    /// "/$user/documents/" become AddDirectory("/$user/documents") on the first pass only, the root
    /// line is skipped, and a directory that already exists is ignored.
    /// </summary>
    public static void ImportStartingVFS(VFS vfs)
    {
        var file = Resources.Load<TextAsset>($"Objects/{vfs.ID}/listing");

        if (file == null)
        {
            return;
        }

        foreach (var phase in new[] { false, true })
        {
            foreach (var line in file.text.Trim().Split(LINE_FEEDS, StringSplitOptions.RemoveEmptyEntries))
            {
                // Since dictionaries aren't ordered, and structures need to be imported in a certain order,
                // we do everything twice: the first time to create the directories, files, etc., and the second
                // time to fill the files with data.
                if (line.EndsWith(@"/"))
                {
                    if (phase || line == @"/")
                    {
                        continue;
                    }

                    try
                    {
                        vfs.AddDirectory(line.Substring(0, line.Length - 1), false);
                    }
                    catch (VFS.NodeExists)
                    {
                    }
                }
                else
                {
                    ImportStartingVFSFile(line, vfs, phase);
                }
            }
        }
    }

    /// <summary>
    /// Maps runtime types to the type-name strings the VFS uses; every UserFile type except modules
    /// is registered under the name in Item2 of its properties.
    /// </summary>
    public static void ImportVFSTypes()
    {
        // Import the type names for the VFS system
        VFS.AddTypeName(typeof(string), "Raw.String");
        VFS.AddTypeName(typeof(int), "Raw.Int");
        VFS.AddTypeName(typeof(float), "Raw.Float");
        VFS.AddTypeName(typeof(bool), "Raw.Bool");
        VFS.AddTypeName(typeof(Guid), "Raw.Guid");
        VFS.AddTypeName(typeof(Rect), "Raw.Rect");

        // BBS modules
        VFS.AddTypeName(typeof(BBS), "BBS");
        VFS.AddTypeName(typeof(BBS.BBSList), "BBS.BBSList");
        VFS.AddTypeName(typeof(BBS.Payment), "BBS.Payment");
        VFS.AddTypeName(typeof(BBS.External), "BBS.External");
        VFS.AddTypeName(typeof(BBS.Files), "BBS.Files");
        VFS.AddTypeName(typeof(BBS.Messages), "BBS.Messages");
        VFS.AddTypeName(typeof(BBS.Graffiti), "BBS.Graffiti");
        VFS.AddTypeName(typeof(BBS.Callers), "BBS.Callers");
        VFS.AddTypeName(typeof(BBS.Voting), "BBS.Voting");
        VFS.AddTypeName(typeof(BBS.Mail), "BBS.Mail");
        VFS.AddTypeName(typeof(BBS.Page), "BBS.Page");
        VFS.AddTypeName(typeof(BBS.Service.Chat), "BBS.Chat");
        VFS.AddTypeName(typeof(BBS.Service.Contracts), "BBS.Contracts");
        VFS.AddTypeName(typeof(BBS.Service.ISP), "BBS.ISP");
        VFS.AddTypeName(typeof(BBS.Service.Market), "BBS.Market");
        VFS.AddTypeName(typeof(BBS.Service.Telephone), "BBS.Telephone");
        VFS.AddTypeName(typeof(BBS.Service.Unknown1), "BBS.Unknown1");

        // FileHandles
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS>), "BBS.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.BBSList>), "BBS.BBSList.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Payment>), "BBS.Payment.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.External>), "BBS.External.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Files>), "BBS.Files.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Messages>), "BBS.Messages.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Graffiti>), "BBS.Graffiti.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Callers>), "BBS.Callers.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Voting>), "BBS.Voting.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Mail>), "BBS.Mail.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Page>), "BBS.Page.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Service.Chat>), "BBS.Chat.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Service.Contracts>), "BBS.Contracts.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Service.ISP>), "BBS.ISP.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Service.Market>), "BBS.Market.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Service.Telephone>), "BBS.Telephone.Handle");
        VFS.AddTypeName(typeof(VFS.FileHandle<BBS.Service.Unknown1>), "BBS.Unknown1.Handle");

        // Registered UserFiles
        var fileTypes = UserFile.GetTypes().Where(x => UserFile.GetProperties(x).Item3 != UserFile.FileType.Module);
        foreach (var fileType in fileTypes)
        {
            VFS.AddTypeName(fileType, UserFile.GetProperties(fileType).Item2);
        }
    }

    /// <summary>
    /// With no IDs resource only a blank computer is created and the method returns early, skipping
    /// the directory and chat steps below. Each ID names a folder holding computer, character and
    /// room files. The loop keeps no references to what it deserializes, so the later lookups in
    /// Computer.Computers and Character.Characters depend on these objects registering themselves
    /// as they are built.
    /// </summary>
    public static void ImportStartingObjects()
    {
        var idFile = Resources.Load<TextAsset>($"Objects/IDs");
        if (idFile == null)
        {
            // If no IDs in the file, create a blank char/comp object to boot them
            Computer.CreateComputer(true, true);
            return;
        }

        // Loop through all the ID sets in the DB
        foreach (var id in idFile.text.Split('\n').Where(x => x != ""))
        {
            // Load the json
            var compRequest = Resources.Load<TextAsset>($"Objects/{id}/computer");
            var computer = JsonConvert.DeserializeObject<Computer>(compRequest.text);

            var characterRequest = Resources.Load<TextAsset>($"Objects/{id}/character");
            var charJ = JObject.Parse(characterRequest.text);
            if (charJ["$type"].Value<string>() == "Player")
            {
                // Reconstruct the player's character object
                var player = JsonConvert.DeserializeObject<Player>(characterRequest.text);

                // The player's starting state is reset: the Special0 hardware is removed, pending
                // events are cancelled and cleared, flags are cleared, and the phone directory
                // holds only the player's own computer.
                computer.Hardware.TryRemove("Special0", out _);

                player.Events.ToList().ForEach(x => x.CancellationToken.Cancel());
                player.Events.Clear();

                //Cancel Angus and Sean's trying to call thing
                player.CharactersMet.Add(Guid.Parse("ce552796-01f1-4793-a6db-b7e693c7de0e"));

                player.PhoneDirectory.Clear();
                player.PhoneDirectory.Add(computer.ID);
                player.Flags.Clear();
            }
            else
            {
                // Reconstruct the npc's character object
                var npc = JsonConvert.DeserializeObject<NPC>(characterRequest.text);
            }

            var roomRequest = Resources.Load<TextAsset>($"Objects/{id}/room");
            var room = JsonConvert.DeserializeObject<Room>(roomRequest.text);
            // Packages left in the exported room are cleared so a new game starts with none.
            room.PackagesHallway.Clear();
            room.PackagesInside.Clear();

            // Files are imported before RefreshBBS so the BBS can be read from the filled VFS.
            ImportStartingVFS(computer.VFS);
            computer.RefreshBBS();
        }

        // Add Home computer to Player's address book
        Computer.PlayerComputer().Character.PhoneDirectory.Add(Character.Characters[Guid.Parse("ce552796-01f1-4793-a6db-b7e693c7de0e")].ComputerID);

        // Remove Messages for a BBS.Chat module for Sean (ce552796-01f1-4793-a6db-b7e693c7de0e)
        var seansChatModule = Character.Characters[Guid.Parse("ce552796-01f1-4793-a6db-b7e693c7de0e")].Computer.BBS.Value.Modules
                .Select(x => x.Value).Where(x => x.GetType() == typeof(BBS.Service.Chat));
        // Only modules whose exact type is BBS.Service.Chat are matched; subclasses are not.
        foreach (var chatModule in seansChatModule)
        {
            ((BBS.Service.Chat)chatModule).Conversations.Clear();
        }

        // Start all the computers
        foreach (var id in idFile.text.Split('\n').Where(x => x != ""))
        {
            var comp = Computer.Computers[Guid.Parse(id)];
            if (comp.Character.IsPlayer())
            {
                if (!comp.Hardware.ContainsKey("Special0"))
                {
                    continue;
                }
            }

            comp.Startup();
        }
    }

    /// <summary>
    /// Moves the "Pages" configure callback to the "Screens" key on every BBS that has it, adding
    /// the new key before removing the old one so the callback is never absent; computers with no
    /// BBS are skipped.
    /// </summary>
    public static void Test()
    {
        var procID = Process.GetCurrentProcess();

        foreach (var comp in Computer.Computers.Values)
        {
            if (comp.BBS == null)
            {
                continue;
            }
            if (comp.BBS.Value == null)
            {
                continue;
            }
            if (!comp.BBS.Value.ConfigureCallbacks.ContainsKey("Pages"))
            {
                continue;
            }

            comp.BBS.Value.ConfigureCallbacks["Screens"] = comp.BBS.Value.ConfigureCallbacks["Pages"];
            comp.BBS.Value.ConfigureCallbacks.TryRemove("Pages", out _);

            Log($"Changed {comp.Character.Username}");
        }

        Log("Test complete");
    }

    #endregion
}
