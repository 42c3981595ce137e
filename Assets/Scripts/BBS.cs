/*
 * Holds a BBS's settings, users, session and revenue histories and its Configure sections, and
 * files itself as /System/BBS in its computer's VFS. Under OptIn, only JsonProperty members are
 * saved. The public constructor builds and files a new BBS. The parameterless one is for loading:
 * it sets defaults and Json.NET then overwrites them. The lobby methods keep, per module, the
 * characters in its lobby and the messages queued for each, and hand what the caller should see to
 * the client-side methods through UserLib.Client.BBS.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static VFS;

// The BBS itself: its settings, users, modules and pages, stored in its computer's VFS at /System/BBS.
[JsonObject(MemberSerialization.OptIn)]
public partial class BBS : BBS.IConfigurable
{
    public const int MAX_BBSNAME = 16;
    public const int MAX_SUBJECT = 40;
    public const int MAINT_DURATION_MINS = 15;

    /// <summary>
    /// Saved so that a loaded BBS can find its computer's VFS again; Modules, Pages and _fileHandle
    /// all look it up in VFSes by this ID.
    /// </summary>
    [JsonProperty] private Guid _computerID;
    private readonly object _loginLock = new object();

    [JsonProperty] public string BBSName { get; set; }
    [JsonProperty] public string BBSType { get; set; }
    [JsonProperty] public Mode CurrentMode { get; set; }
    // Minutes a caller may spend on the BBS each day
    [JsonProperty] public int TimeDay { get; set; }
    // Dollars a caller pays each day (needs the Payment module)
    [JsonProperty] public int Cost { get; set; }
    [JsonProperty] public bool Ringer { get; set; }
    [JsonProperty] public bool RequireLogin { get; set; }
    [JsonProperty] public bool ExpertMode { get; set; }
    [JsonProperty] public int MaxUsers { get; private set; }
    [JsonProperty] public SConcurrentDictionary<Guid, User> Users { get; private set; }
    /// <summary>
    /// The constructor registers whatever handle this holds after AddStartPages as the Screens
    /// section.
    /// </summary>
    [JsonProperty] public FileHandle<Page> LoginPage { get; private set; }
    public ConcurrentStack<Session> SessionHistory { get; private set; }
    public ConcurrentStack<Revenue> RevenueHistory { get; private set; }
    // Logged in sessions by terminal
    public SConcurrentDictionary<int, Session> ActiveSessions { get; private set; }
    // Sections of the Configure program
    public SConcurrentDictionary<string, IFileHandleVariant<IConfigurable>> ConfigureCallbacks { get; private set; }

    /// <summary>
    /// Built anew from the VFS on each read, so it reflects the directory's current files and
    /// nothing is cached here.
    /// </summary>
    public DirectoryDictionary<Module> Modules => new DirectoryDictionary<Module>((Directory)VFSes[_computerID].GetNode("/System/Modules"));
    public DirectoryDictionary<Page> Pages => new DirectoryDictionary<Page>((Directory)VFSes[_computerID].GetNode("/System/Pages"));
    private FileHandle<BBS> _fileHandle => ((Directory)VFSes[_computerID].GetNode("/System")).GetFile("BBS").GetHandle<BBS>();

    // Stacks are serialized oldest first so that they load in the same order
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    private List<Session> SessionHistorySerializer { get => SessionHistory.Reverse().ToList(); set => SessionHistory = new ConcurrentStack<Session>(value); }
    /// <summary>
    /// Replace makes Json.NET call the setter with a new list, since the getters return fresh
    /// copies. Example: pushing A then B enumerates as B, A; the saved list is A, B, and the
    /// rebuilt stack pushes A then B, leaving B on top again.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    private List<Revenue> RevenueHistorySerializer { get => RevenueHistory.Reverse().ToList(); set => RevenueHistory = new ConcurrentStack<Revenue>(value); }
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    private Dictionary<string, (string, object)> ConfigureCallbacksSerializer
    {
        // Each entry is saved with the name of its concrete handle type, because the value type is
        // an interface and the setter needs the real type to rebuild it.
        get => ConfigureCallbacks.ToDictionary(x => x.Key, x => (VFS.GetTypeName(x.Value.GetType()), (object)x.Value));
        set
        {
            // Saved entries are written into the existing dictionary, overwriting equal keys; each
            // value arrives as a JObject and is converted to the type named beside it.
            foreach (var key in value.Keys)
                ConfigureCallbacks[key] = (IFileHandleVariant<IConfigurable>)((JObject)value[key].Item2).ToObject(VFS.GetNameType(value[key].Item1));
        }
    }

    // Lobbies of multi-user modules: the lobby of each module, and each lobby's characters with the messages waiting for them
    private readonly SConcurrentDictionary<Guid, Guid> _moduleLobbies = new SConcurrentDictionary<Guid, Guid>();
    /// <summary>
    /// Maps lobby ID to character to that character's queue of (message, sender) pairs; neither
    /// lobby map is JsonProperty, so lobbies are not saved.
    /// </summary>
    private readonly SConcurrentDictionary<Guid, SConcurrentDictionary<Guid, SConcurrentQueue<(string, Guid)>>> _lobbies = new SConcurrentDictionary<Guid, SConcurrentDictionary<Guid, SConcurrentQueue<(string, Guid)>>>();

    public BBS(Guid computerID)
    {
        _computerID = computerID;
        InitProperties();
        ((Directory)VFSes[computerID].GetNode("/System")).AddFile("BBS", this);
        AddStartModules();
        AddStartPages();
        // Must follow AddFile, since _fileHandle resolves the file named BBS in /System that
        // AddFile creates.
        ConfigureCallbacks["Options"] = _fileHandle;
        ConfigureCallbacks["Screens"] = LoginPage;
    }

    [JsonConstructor]
    private BBS()
    {
        // Only defaults here; Json.NET then assigns the saved values, so a property missing from
        // the saved JSON keeps its default.
        InitProperties();
    }

    private void InitProperties()
    {
        BBSName = "New BBS";
        BBSType = "BBS";
        CurrentMode = Mode.Normal;
        TimeDay = 60;
        Cost = 0;
        Ringer = true;
        RequireLogin = true;
        ExpertMode = false;
        MaxUsers = 100;
        Users = new SConcurrentDictionary<Guid, User>();
        SessionHistory = new ConcurrentStack<Session>();
        RevenueHistory = new ConcurrentStack<Revenue>();
        ActiveSessions = new SConcurrentDictionary<int, Session>();
        ConfigureCallbacks = new SConcurrentDictionary<string, IFileHandleVariant<IConfigurable>>();
    }

    // The module that the active thread of a process runs
    public static Module GetCurrentModule(VProcess vprocess)
    {
        // Null when the active thread runs an executable that is not a Module.
        return vprocess.GetActiveThread().Executable as Module;
    }

    void IConfigurable.Init(Program program, SConcurrentDictionary<string, object> values)
    {
        // Hands the Configure program the screen rectangle of each editable option, keyed by field
        // name.
        values["fields"] = new Dictionary<string, Rect>
        {
            ["name"] = new Rect(13, 9, 26, 1),
            ["mode"] = new Rect(56, 9, 14, 1),
            ["handle"] = new Rect(13, 11, 16, 1),
            ["password"] = new Rect(56, 11, 16, 1),
            ["time"] = new Rect(13, 13, 6, 1),
            ["cost"] = new Rect(56, 13, 8, 1),
            ["ringer"] = new Rect(13, 15, 10, 1),
        };
    }

    void IConfigurable.Select(Program program, SConcurrentDictionary<string, object> values)
    {
        program.DefaultStatus = "Configure BBS Options";
    }

    // LOBBY (server side)

    private SConcurrentDictionary<Guid, SConcurrentQueue<(string, Guid)>> GetLobby(Module module, out Guid lobbyID)
    {
        // Each module gets one lobby ID, created on first use and kept for the life of this
        // object; its lobby is created the same way.
        lobbyID = _moduleLobbies.GetOrAdd(module.ID, x => Guid.NewGuid());
        return _lobbies.GetOrAdd(lobbyID, x => new SConcurrentDictionary<Guid, SConcurrentQueue<(string, Guid)>>());
    }

    public string LobbyStart(VThread vthread, Module module, LobbyInfo info, Guid character, List<string> custom)
    {
        // Registering a character again replaces its queue, dropping messages still waiting for
        // it.
        GetLobby(module, out Guid lobbyID)[character] = new SConcurrentQueue<(string, Guid)>();
        return vthread.VProcess.UserLib.Client.BBS.LobbyStartClientH(lobbyID, info, character, custom);
    }

    // Characters in the module's lobby; shows the caller the messages waiting for them
    public Guid[] LobbyInGame(VThread vthread, Module module)
    {
        var lobby = GetLobby(module, out Guid lobbyID);
        // The queue is looked up by the caller's user ID, so waiting messages show only when the
        // character was registered under that ID; each is dequeued as it is shown.
        if (lobby.TryGetValue(GetCurrentUserID(vthread), out var waiting))
            while (waiting.TryDequeue(out var message))
                vthread.VProcess.UserLib.Client.BBS.LobbyAddMessageClientH(lobbyID, message.Item1, message.Item2, true);
        return lobby.Keys.ToArray();
    }

    public void LobbyAddMessage(VThread vthread, Module module, string message, Guid character, bool broadcast)
    {
        var lobby = GetLobby(module, out Guid lobbyID);
        // With broadcast false the filter passes no member and nothing is queued; with it true
        // every member but the caller's user ID gets a copy. Either way the caller sees the
        // message through the client call.
        foreach (var member in lobby.Where(x => broadcast && x.Key != GetCurrentUserID(vthread)))
            member.Value.Enqueue((message, character));
        vthread.VProcess.UserLib.Client.BBS.LobbyAddMessageClientH(lobbyID, message, character, broadcast);
    }

    public void LobbyLogout(VThread vthread, Module module, Guid character)
    {
        // An empty character means the caller's own user ID.
        character = character == default ? GetCurrentUserID(vthread) : character;
        GetLobby(module, out Guid lobbyID).TryRemove(character, out _);
        vthread.VProcess.UserLib.Client.BBS.LobbyLogoutClientH(lobbyID, character);
    }

    // LOBBY (client side)

    public string LobbyStartClient(VThread vthread, Guid lobbyID, LobbyInfo info, Guid character, List<string> custom)
    {
        var video = vthread.VProcess.UserLib.Video;
        video.Print($"<<A:ltcyan:black>>{info.Welcome}\n");
        custom?.ForEach(x => video.Print($"<<A:white:black>>{x}\n"));
        return lobbyID.ToString();
    }

    public void LobbyAddMessageClient(VThread vthread, Guid lobbyID, string message, Guid character, bool broadcast)
    {
        // A message with an empty character is printed without a sender prefix.
        vthread.VProcess.UserLib.Video.Print((character == default ? "" : GetMenuItemStr(GetUserName(character), "")) + message + "\n");
    }

    public void LobbyLogoutClient(VThread vthread, Guid lobbyID, Guid character)
    {
        vthread.VProcess.UserLib.Video.Print($"<<A:ltcyan:black>>{GetUserName(character)} has left\n");
    }
}
