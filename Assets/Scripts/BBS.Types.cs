/*
 * Builds and sends BBS prompt tags, and runs any prompt triggers that match them. Also holds the
 * opt-in JSON data types the BBS stores, and the Server program that answers modem calls.
 * SendPromptTag fills a Tag from the connection, the running module and the caller's attributes.
 * In Normal mode it runs every matching entry of the static PromptTrigger.PromptTriggers list,
 * which all BBS instances share, and then hands the tag to the client's owner. Server.Run chooses
 * the modem or network path and disconnects afterwards. MainModem loops without end through these
 * steps: wait for a line, a call, a ring and a handshake, then allow up to three login attempts
 * and hang up.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using UnityEngine;

public partial class BBS : BBS.IConfigurable
{
    /// <summary>
    /// Resolved on every access from the static Computer.Computers table by _computerID, so it
    /// always reflects the entry currently stored under that ID.
    /// </summary>
    public Computer Computer { get => Computer.Computers[_computerID]; }

    public void SendPromptTag(VThread vthread, string tagType = "Prompt", Dictionary<string, object> attributes = null)
	{
		UserLib userLib = vthread.VProcess.UserLib;

        // A null attribute set becomes an empty dictionary so that the merge loop below can run
        // unconditionally.
        if (attributes == null)
			attributes = new Dictionary<string, object>();

        Tag promptTag = new Tag(tagType);

		if (IsModemConnection(vthread))
        {
            // IsSubclassOf is false for Module itself, so only derived module types count here; in
            // every other case module stays null.
            BBS.Module module = vthread.Executable.GetType().IsSubclassOf(typeof(Module)) ? (Module)vthread.Executable : null;
			promptTag.Attributes["computer"] = vthread.VProcess.Computer.ID;
			// With no module, the null-conditional falls through to new Guid(), so "module" holds
			// Guid.Empty rather than being absent.
			promptTag.Attributes["module"] = module?.ID ?? new Guid();

			// The module gets to adjust the tag before the caller's attributes are merged, so
			// caller values win on any shared key.
			if (vthread.Executable.GetType().IsSubclassOf(typeof(Module)))
			{
				((Module)vthread.Executable).FinalizePromptTag(promptTag);
			}
		}

		// Caller attributes are copied last and overwrite same-named keys set above, e.g. passing
		// "computer" replaces the connection's computer ID.
		foreach (string attribute in attributes.Keys)
		{
			promptTag.Attributes[attribute] = attributes[attribute];
		}

		// Triggers run before the owner processes the tag, and only in Normal game mode.
		if (UGame.State.Mode == UGame.GameModeType.Normal)
            ProcessPromptTriggers(userLib.Client.Owner.CharacterID, promptTag.GetAttribute<Guid>("computer"), promptTag.GetAttribute<Guid>("module"), promptTag.GetAttribute<string>("descriptor"));

		userLib.Client.Owner.ProcessTag(promptTag);
	}

    /// <summary>
    /// A trigger field holding default(Guid), or a null Descriptor, acts as a wildcard; every other
    /// field must match exactly. For example, a trigger with an empty CharacterID, ComputerID X and
    /// Descriptor "main" fires for any character whose prompt on computer X has descriptor "main".
    /// Every match runs, in list order, which follows Order after ImportTriggers.
    /// </summary>
    private void ProcessPromptTriggers(Guid characterID, Guid computerID, Guid moduleID, string descriptor)
	{
        foreach (BBS.PromptTrigger prompt in BBS.PromptTrigger.PromptTriggers)
		{
			if (prompt.CharacterID != default(Guid) && prompt.CharacterID != characterID)
				continue;

			if (prompt.ComputerID != default(Guid) && prompt.ComputerID != computerID)
				continue;

			if (prompt.ModuleID != default(Guid) && prompt.ModuleID != moduleID)
				continue;

			if (prompt.Descriptor != null && prompt.Descriptor != descriptor)
				continue;

            Processing.ExecuteScript<object>(prompt.ActionStack, characterID, default(Guid), computerID);
		}
	}

    public readonly struct LobbyInfo
	{
		public string Welcome { get; }

        public LobbyInfo(string welcome)
		{
			this.Welcome = welcome;
		}
	}

    /// <summary>
    /// Only members marked JsonProperty are serialized; LoginHistory is persisted through
    /// LoginHistorySerializer instead.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class User
    {
        [JsonProperty]
        public Guid CharacterID { get; private set; }
        [JsonProperty]
        public bool Locked { get; set; }
        /// <summary>
        /// A stack enumerates from its top, so First() is the most recently pushed login and Last()
        /// the oldest.
        /// </summary>
        public ConcurrentStack<DateTime> LoginHistory { get; private set; }
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private List<DateTime> LoginHistorySerializer { get => LoginHistory.Reverse().ToList(); set => LoginHistory = new ConcurrentStack<DateTime>(value); }
        [JsonProperty]
        public TimeSpan TimeRemaining { get; set; }
        public Character Character { get => Character.Characters[CharacterID]; }
        public int Calls { get => LoginHistory.Count(); }
        /// <summary>
        /// An empty history yields default(DateTime) for FirstCall, LastCall and CurrentLogin
        /// alike.
        /// </summary>
        public DateTime FirstCall { get => LoginHistory.Count() > 0 ? LoginHistory.Last() : new DateTime(); }
        public DateTime LastCall { get => LoginHistory.Count() > 0 ? LoginHistory.First() : new DateTime(); }
        /// <summary>
        /// Returns the same top entry as LastCall.
        /// </summary>
        public DateTime CurrentLogin { get => LoginHistory.Count() > 0 ? LoginHistory.First() : new DateTime(); }

        public User(Guid characterID, BBS bbs)
        {
            CharacterID = characterID;
            // The sysop gets a full 24 hours; everyone else gets TimeDay minutes, e.g. TimeDay 45
            // gives 0:45:00.
            TimeRemaining = characterID == bbs.GetSysopID() ? new TimeSpan(24, 0, 0) : new TimeSpan(0, bbs.TimeDay, 0);
            InitProperties();
        }

        /// <summary>
        /// Json.NET calls this first, and then overwrites Locked and replaces LoginHistory from the
        /// stored values.
        /// </summary>
        [JsonConstructor]
        private User()
        {
            InitProperties();
        }

        private void InitProperties()
        {
            Locked = false;
            LoginHistory = new ConcurrentStack<DateTime>();
        }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Session
    {
        [JsonProperty]
        public Guid CharacterID { get; private set; }
        [JsonProperty]
        public DateTime Login { get; set; }
        public DateTime? Logout { get; set; }
        [JsonProperty]
        public int Speed { get; private set; }
        /// <summary>
        /// Not serialized, and the private constructor never calls ResetLogoutToken, so a
        /// deserialized Session has a null LogoutToken until ResetLogoutToken is called.
        /// </summary>
        public CancellationTokenSource LogoutToken { get; private set; }

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private DateTime? LogoutSerializer { get => Logout; set => Logout = (value ?? Clock.Game.Time); }

        public Session(Guid characterID, int speed)
        {
            CharacterID = characterID;
            Login = Clock.Game.Time;
            Speed = speed;
            ResetLogoutToken();
            InitProperties();
        }

        [JsonConstructor]
        private Session()
        {
            InitProperties();
        }

        private void InitProperties()
        {
            Logout = null;
        }

        public Character Character { get => Character.Characters[CharacterID]; }

        public void ResetLogoutToken()
        {
            LogoutToken = new CancellationTokenSource();
        }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Revenue
    {
        [JsonProperty]
        public Guid CharacterID { get; private set; }
        [JsonProperty]
        public DateTime TimeStamp { get; private set; }
        [JsonProperty]
        public int Amount { get; private set; }
        [JsonProperty]
        public BBS.RevenueType Type { get; private set; }

        public Revenue(Guid characterID, int amount, BBS.RevenueType type)
        {
            CharacterID = characterID;
            // Stamped from the game clock, not the system clock.
            TimeStamp = Clock.Game.Time;
            Amount = amount;
            Type = type;
            InitProperties();
        }

        [JsonConstructor]
        private Revenue()
        {
            InitProperties();
        }

        private void InitProperties()
        {

        }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Destination
    {
        [JsonProperty]
        public Guid ModuleID { get; set; }
        [JsonProperty]
        public string Descriptor { get; set; }
        [JsonProperty]
        public string Keys { get; set; }

        public Destination(Guid moduleID, string descriptor, string keys)
        {
            ModuleID = moduleID;
            Descriptor = descriptor;
            Keys = keys;
        }

        [JsonConstructor]
        private Destination() { }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class PromptTrigger
    {
        /// <summary>
        /// Shared by every BBS; ImportTriggers replaces the whole list, and ProcessPromptTriggers
        /// enumerates whatever list is current.
        /// </summary>
        public static List<BBS.PromptTrigger> PromptTriggers = new List<BBS.PromptTrigger>();
        private string _action;
        [JsonProperty]
        public Guid CharacterID { get; set; }
		[JsonProperty]
		public Guid ComputerID { get; set; }
		[JsonProperty]
		public Guid ModuleID { get; set; }
        [JsonProperty]
        public string Descriptor { get; set; }
        [JsonProperty]
        public string Action
        { 
            get => _action;
            // Each assignment, including the one Json.NET makes on load, rebuilds ActionStack, so
            // the parsed stack always matches the Action string.
            set
            {
                _action = value;
                ActionStack = Processing.DeserializeStack(_action);
            }
        }

        [JsonProperty]
        public int Order { get; set; }
        public Stack<object> ActionStack { get; private set; }

        /// <summary>
        /// Writes the list in its current order under UGame.DataPath at
        /// Resources/Static/PromptTriggers.txt.
        /// </summary>
        public static void ExportTriggers()
        {
            string exportPath = Path.Combine(UGame.DataPath, "Resources/Static", "PromptTriggers.txt");
			File.WriteAllText(exportPath, JsonConvert.SerializeObject(PromptTriggers));
		}
        public static void ImportTriggers()
        {
            // Resources.Load takes a path without extension and returns the text asset.
            TextAsset data = (TextAsset)Resources.Load("Static/PromptTriggers");
            // OrderBy is stable, so triggers with equal Order keep their file order.
            PromptTriggers = JsonConvert.DeserializeObject<List<BBS.PromptTrigger>>(data.text).OrderBy(x => x.Order).ToList();
        }

        public PromptTrigger(Guid characterID, Guid computerID, Guid moduleID, string descriptor, string action, int order)
        {
            CharacterID = characterID;
            ComputerID = computerID;
            ModuleID = moduleID;
            Descriptor = descriptor;
            Action = action;
			Order = order;
		}

        [JsonConstructor]
        private PromptTrigger() { }
	}

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Behavior
    {
        [JsonProperty]
        public string Condition { get; set; }
        [JsonProperty]
        public List<string> Keys { get; set; }
        [JsonProperty]
        public string Descriptor { get; set; }

        /// <summary>
        /// Keys and Descriptor may stay null when omitted.
        /// </summary>
        public Behavior(string condition, List<string> keys = null, string descriptor = null)
        {
            Condition = condition;
            Keys = keys;
            Descriptor = descriptor;
        }

        [JsonConstructor]
        private Behavior() { }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Message
    {
        [JsonProperty]
        public Guid ID { get; private set; }
        [JsonProperty]
        public Guid BBSID { get; private set; }
        [JsonProperty]
        public Guid Sender { get; set; }
        [JsonProperty]
        public Guid Recipient { get; set; }
        [JsonProperty]
        public string Subject { get; set; }
        [JsonProperty]
        public UserFile.Text Body { get; set; }
        [JsonProperty]
        public DateTime Timestamp { get; set; }
        [JsonProperty]
        public bool Read { get; set; }
        [JsonProperty]
        public bool Replied { get; set; }
        /// <summary>
        /// Checks run in a fixed order. A replied message is never awaiting. In Server mode every
        /// other message is awaiting, and so is a player's note to themselves. Otherwise only the
        /// first Dialogue tag in the body decides: the message is awaiting if any probability from
        /// GetDialogueProbs for that id is above zero. A body with no Dialogue tag gives false.
        /// </summary>
        public bool Awaiting
        {
            get
            {
                if (Replied)
                    return false;

                if (UGame.State.Mode == UGame.GameModeType.Server)
                    return true;

                if (Sender == Recipient && Character.Characters[Sender].IsPlayer())
                    return true;

                foreach (Tag curTag in Body.Tags)
                {
                    if (curTag.IsTypeOf("Dialogue"))
                        return Dialogue.GetDialogueProbs(Recipient, Sender, BBSID, curTag.GetAttribute<string>("id")).Where(x => x.Item2 > 0).Count() > 0;
                }

                return false;
            }
        }
        /// <summary>
        /// Only Server mode or a player's message to themselves can be deleted.
        /// </summary>
        public bool Deletable
        {
            get
            {
                if (UGame.State.Mode == UGame.GameModeType.Server)
                    return true;

                if (Sender == Recipient && Character.Characters[Sender].IsPlayer())
                    return true;

                return false;
            }
        }
        public List<Dialogue> Dialogues
        {
            // Looks up each Dialogue tag's id in Dialogue.Dialogues, keeping the tags' order in
            // the body.
            get => Body.Tags.Where(x => x.IsTypeOf("Dialogue")).Select(x => Dialogue.Dialogues[x.GetAttribute<string>("id")]).ToList();
        }

        /// <summary>
        /// Each call draws a fresh ID; sender and recipient default to Guid.Empty, and a null body
        /// becomes an empty Text.
        /// </summary>
        public Message(Guid bbsID, Guid sender = new Guid(), Guid recipient = new Guid(), string subject = "", UserFile.Text body = null)
        {
            ID = Guid.NewGuid();
            BBSID = bbsID;
            Sender = sender;
            Recipient = recipient;
            Subject = subject;
            Body = body ?? new UserFile.Text();
            InitProperties();
        }

        [JsonConstructor]
        private Message()
        {
            InitProperties();
        }

        public bool ContainsDialogue(string id)
        {
            return Dialogues.Where(x => x.ID == id).Any();
        }

        /// <summary>
        /// Runs in both constructors; for a deserialized message, Json.NET then overwrites these
        /// with the stored values.
        /// </summary>
        private void InitProperties()
        {
            Timestamp = Clock.Game.Time;
            Read = false;
            Replied = false;
        }

        public object Clone()
        {
            // The constructor would assign a new ID and the current time, so the initializer
            // copies back the original ID, Timestamp and read flags; the body is cloned
            // separately.
            return new Message(BBSID, Sender, Recipient, Subject, (UserFile.Text)Body.Clone()) { ID = ID, Timestamp = Timestamp, Read = Read, Replied = Replied };
        }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public struct MessageEditOptions
    {
        public enum Mode{
            Write,
            ReadNoScroll,
            ReadScroll
        }
        [JsonProperty]
        public Mode EditMode { get; set; }
        [JsonProperty]
        public bool ShowRecipient { get; set; }
        [JsonProperty]
        public string SubjectLabel { get; set; }
        [JsonProperty]
        public string SubjectOverride { get; set; }
        [JsonProperty]
        public string Header { get; set; }
        [JsonProperty]
        public int? ScrollY { get; set; }

        public MessageEditOptions(Mode editMode, bool showRecipient = true, string subjectLabel = null, string subjectOverride = null, string header = null, int? scrollY = null)
        {
            EditMode = editMode;
            ShowRecipient = showRecipient;
            SubjectLabel = subjectLabel;
            SubjectOverride = subjectOverride;
            Header = header;
            ScrollY = scrollY;
        }

        /// <summary>
        /// Each null argument keeps the current value, e.g. Copy(scrollY: 5) changes only ScrollY.
        /// As a result, Copy cannot set a string or ScrollY back to null.
        /// </summary>
        public MessageEditOptions Copy(
                Mode? editMode = null,
                bool? showRecipient = null,
                string subjectLabel = null,
                string subjectOverride = null,
                string header = null,
                int? scrollY = null
            )
        {
            editMode = editMode ?? EditMode;
            showRecipient = showRecipient ?? ShowRecipient;
            subjectLabel = subjectLabel ?? SubjectLabel;
            subjectOverride = subjectOverride ?? SubjectOverride;
            header = header ?? Header;
            scrollY = scrollY ?? ScrollY;

            // Both casts are safe because the ?? lines above have filled editMode and
            // showRecipient.
            return new MessageEditOptions((Mode)editMode, (bool)showRecipient, subjectLabel, subjectOverride, header, scrollY);
        }
    }

    public partial class Server : Program
    {
        public Server(VThread vthread) : base(vthread) { }
        public override void Run()
        {
            // Any network type other than Server is treated as a modem line.
            bool isModemConnection = !(VProcess.Network.Type == KNetwork.ClientType.Server);

            // RefreshClock runs on its own thread alongside the session.
            new Thread(RefreshClock).Start();
            try
            {
                if (isModemConnection)
                    MainModem();
                else
                    MainNetwork();
            }
            catch (VProcess.ThreadTerminated)
            {
                // Termination is the normal way out of either loop; the thread is marked Clean and
                // cleanup continues below.
                VThread.State = VThread.ThreadState.Clean;
            }

            // Runs after either path ends; only the network path also stops the terminal's
            // process.
            Disconnect();
            if (!isModemConnection)
            {
                VProcess.Computer.StopProcess(VProcess.Terminal);
            }
        }

        public void MainModem()
        {
            BBS bbs = VThread.VProcess.Computer.BBS.Value;

            bool expectedHangup = false;
            // The lambda captures expectedHangup, so CallbackHangup's ref writes and the loop's
            // assignments share one variable.
            UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.H, x => CallbackHangup(x, ref expectedHangup), VThread.RelayType.None);

            UserLib.SendMirror = true;
            // Drops any leftover connection before the first wait.
            Disconnect();
            while (true)
            {
                expectedHangup = false;

                // Clearing the shortcuts removes the previous call's "Hangup Call" entry before
                // "Back to Console" is added again.
                UserLib.Input.ShortcutKeys.Clear();
                UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, KInput.InputEvent>("Back to Console", new KInput.InputEvent(new KInput.KeyPressed(false, KeyCode.Alpha0, "0", new KInput.KeyModifierState(false, false, true)))));

                UserLib.Video.ClearText(new KVideo.TextAttribute(Color16.White, Color16.Black, KVideo.TextAttribute.TextVisibility.Solid));
                UserLib.Forms.DrawBox(Styles.BBSLineStatusBoxAttributes);
                UserLib.Video.SetCursorPos(0, 12);
                UserLib.Forms.DrawStatus("Current User: None");
                UserLib.Owner.PhotoID = new Guid();
                try
                {
                    // Polls once a second until the modem is enabled, calling Disconnect on each
                    // pass.
                    while (!VProcess.Modem.Enabled)
                    {
                        UserLib.Video.Print("<<K:1>><<E:0>><<J:C>>  NO LINE CONNECTED  <<K:0>>", true);
                        UserLib.Utils.Sleep(1000);
                        Disconnect();
                    }

                    UserLib.Video.Print("<<K:1>><<E:0>><<J:C>>  WAITING FOR CALL  <<K:0>>", true);

                    UGame.Log("BBS Server: Waiting for call", UGame.LogLevel.Debug);
                    // Together with the two waits below, this steps through Connect, Ring and
                    // Handshake in that order.
                    UserLib.Modem.WaitConnectEvent(KModem.ConnectState.Connect);

                    UserLib.Forms.DrawBox(Styles.BBSLineStatusBoxAttributes);
                    UserLib.Video.SetCursorPos(0, 12);
                    UserLib.Video.Print("<<K:1>><<E:0>><<J:C>>   INCOMING CALL   <<K:0>>", true);

                    UGame.Log("BBS Server: Incoming call", UGame.LogLevel.Debug);
                    UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, KInput.InputEvent>("Hangup Call", new KInput.InputEvent(new KInput.KeyPressed(false, KeyCode.H, "h", new KInput.KeyModifierState(false, false, true)))));

                    // The ring sound plays only with the ringer enabled and a non-negative
                    // terminal; StopAll runs after the ring either way.
                    if (bbs.Ringer && VProcess.Terminal >= 0)
                    {
                        UserLib.Audio.AddClip("phonering");
                    }
                    UserLib.Modem.WaitConnectEvent(KModem.ConnectState.Ring);
                    UserLib.Audio.StopAll();

                    UserLib.Forms.DrawBox(Styles.BBSLineStatusBoxAttributes);
                    UserLib.Video.SetCursorPos(0, 12);
                    UserLib.Video.Print("<<K:1>><<E:0>><<J:C>>  HANDSHAKE INITIATED  <<K:0>>", true);
                    UserLib.Modem.WaitConnectEvent(KModem.ConnectState.Handshake);
                    UserLib.Forms.DrawBox(Styles.BBSLineStatusBoxAttributes);
                    UserLib.Video.SetCursorPos(0, 12);
                    UserLib.Video.Print($"<<K:1>><<E:0>><<J:C>>   CONNECT {UserLib.Modem.Speed}   <<K:0>>", true);

                    UserLib.Utils.Sleep(1000);

                    UserLib.Client.Owner.PhotoID = bbs.Computer.CharacterID;
					// The flag is built from the sysop name with spaces removed and lowercased,
					// e.g. "Night Owl" gives introduced_nightowl.
					UserLib.Client.Owner.SetFlag($"introduced_{bbs.GetSysopName().Replace(" ", "").ToLower()}");

					// The login page is rendered once, before all three attempts.
					if (bbs.RequireLogin)
                    {
                        UserLib.Client.Owner.EnableAutoLogin = true;
                        bbs.LoginPage.Value.Render(VThread);
                    }

                    // A BadLogin simply tries again. LockedOut and MaxUsers report a state and
                    // stop. Any other result is treated as success. After three bad logins the
                    // loop ends with no state tag.
                    for (int i = 0; i < 3; i++)
                    {
                        BBS.Server.LoginResult loginResult = Login(true);

                        if (loginResult == BBS.Server.LoginResult.BadLogin)
                        {
                        }
                        else if (loginResult == BBS.Server.LoginResult.LockedOut)
                        {
                            UserLib.Client.Owner.ProcessTag(new Tag("State", new Dictionary<string, object> { { "id", "BBS.Disconnect.Lockout" } }));
                            break;
                        }
                        else if (loginResult == BBS.Server.LoginResult.MaxUsers)
                        {
                            UserLib.Client.Owner.ProcessTag(new Tag("State", new Dictionary<string, object> { { "id", "BBS.Disconnect.MaxUsers" } }));
                            break;
                        }
                        else
                        {
                            UserLib.Client.Utils.Sleep(250);

                            // If the module stored under this fixed ID exists and its Payment
                            // login returns false, the call ends without a starting module and
                            // without the Normal disconnect state.
                            if (bbs.Modules.TryGet("f828e1bf-dbd8-4a97-821e-23493f331e41", out object moduleObj) && (!((Payment)moduleObj).Login(VThread)))
                                break;

                            // Menu key '0' on the login page names the starting module.
                            if (bbs.LoginPage.Value.MenuOptions.ContainsKey('0'))
                            {
                                VThread startingModule = VProcess.StartModule(bbs.LoginPage.Value.MenuOptions['0'].Item1.Value, VThread);
                            }
                            else
                            {
                                UserLib.Client.Video.ClearText(new KVideo.TextAttribute(Color16.White, Color16.Black, KVideo.TextAttribute.TextVisibility.Solid));
                                UserLib.Client.Video.SetCursorPos(0, 0);
                                UserLib.Client.Video.PrintString("No starting page configured, hanging up!");
                                UserLib.Client.Video.PrintString("\n\n");
                            }

                            UserLib.Client.Owner.ProcessTag(new Tag("State", new Dictionary<string, object> { { "id", "BBS.Disconnect.Normal" } }));
                            break;
                        }
                    }
                    // Setting this first lets the signal handler below log the deliberate hangup
                    // as "by request".
                    expectedHangup = true;
                    throw new KModem.ModemDisconnected();
                }
                catch (VProcess.ThreadTerminated)
                {
                    UGame.Log("BBS Server (modem): Shutting down", UGame.LogLevel.Debug);
                    // Rethrown so that Run handles shutdown.
                    throw;
                }
                catch (KModem.LineDeleted)
                {
                    // A removed line is logged and the loop goes back to waiting.
                    UGame.Log("BBS Server (modem): Line disconnected", UGame.LogLevel.Debug);
                }
                catch (Exception e) when (VThread.IsSignalException(e))
                {
                    string hungUpText = expectedHangup ? "by request" : "unexpectedly";
                    UGame.Log($"BBS Server (modem): Client disconnected {hungUpText}", UGame.LogLevel.Debug);
                }
                // Cleans up after every call before the next pass of the loop.
                Disconnect();
            }
        }
    }
}
