/*
 * Two BBS modules sit here: a recovery console that loops on typed commands until the user logs in
 * or out, and a voting booth that shows the active poll and records votes. The console keeps its
 * authorization flag, connection flag and randomly chosen port in locals of Console, and the Cmd
 * helpers update the flags through ref parameters. LOGIN succeeds only after both AUTH and
 * CONNECT. The voting module keeps votes and poll copies in serialized dictionaries. Menu and
 * AddVote must order choices the same way so that a typed digit maps to the right choice.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using static VFS;

public partial class BBS : BBS.IConfigurable
{
    public enum Mode
    {
        Normal,
        Maintenance
    }

    public enum RevenueType
    {
        FileSale,
        Login
    }

    public partial class Service
    {
        public partial class Unknown1 : Module
        {
            private bool Console(VThread vthread)
            {
                UserLib lib = vthread.VProcess.UserLib;
                bool authorized = false;
                bool connected = false;
                // Five ports are drawn from 10 through 99, since Range(10, 90) yields 90 values
                // starting at 10. One of them is the only port CONNECT accepts, and PORTS lists
                // the rest as offline. They stay fixed for the whole call, including across
                // RESTART.
                List<int> ports = RNG.RandomElements(Enumerable.Range(10, 90), 5, false);
                int port = RNG.RandomElement(ports);
                ports.Remove(port);

                while (true)
                {
                    lib.Client.Video.Print(">");
                    var input = lib.Server.BBS.DisplayInput(null, "", null, null, false);
                    // Input is lowercased, trimmed and stripped of angle brackets, so "AUTH
                    // <FALKEN>" becomes ["auth", "falken"]. Splitting on single spaces keeps empty
                    // tokens, so doubled spaces give an empty argument. An empty line yields [""]
                    // and falls to the Bad command branch.
                    var command = input.String.ToLower().Trim().Replace("<", "").Replace(">", "").Split(' ');
                    lib.Client.Video.Print("\n");

                    switch (command[0])
                    {
                        case "auth":
                            CmdAuth(vthread, command, ref authorized);
                            break;
                        case "connect":
                            CmdConnect(vthread, command, port, ref connected);

                            break;
                        case "help":
                            CmdHelp(vthread, command);
                            break;
                        case "login":
                            // Only a successful login leaves the loop with true; LOGOUT leaves
                            // with false.
                            if (CmdLogin(vthread, command, authorized, connected))
                                return true;
                            break;
                        case "logout":
                            return false;
                        case "ports":
                            CmdPorts(vthread, command, port, ports);
                            break;
                        case "restart":
                            // RESTART clears both flags, so AUTH and CONNECT must be repeated, but
                            // the chosen port is kept.
                            authorized = false;
                            connected = false;
                            Intro(vthread);
                            break;
                        default:
                            lib.Client.Video.Print("ERROR: Bad command\n");
                            break;
                    }
                }
            }

            /// <summary>
            /// Checks run in order, so an existing authorization wins over a missing or wrong name.
            /// Console has already lowercased the name, so any letter case of falken is accepted.
            /// </summary>
            private void CmdAuth(VThread vthread, string[] command, ref bool authorized)
            {
                UserLib lib = vthread.VProcess.UserLib;

                if (authorized)
                    lib.Client.Video.Print("ERROR: Already authorized\n");
                else if (command.Length == 1)
                    lib.Client.Video.Print("ERROR: No username provided\n");
                else if (command[1] != "falken")
                    lib.Client.Video.Print("ERROR: Invalid username provided\n");
                else
                {
                    lib.Client.Video.Print("Username accepted\n");
                    authorized = true;
                }
            }

            /// <summary>
            /// The argument must parse as an integer equal to the online port. Int32.TryParse also
            /// accepts forms such as "+42" or "042", so with port 42 those succeed too. A
            /// non-number or an offline port is rejected.
            /// </summary>
            private void CmdConnect(VThread vthread, string[] command, int port, ref bool connected)
            {
                UserLib lib = vthread.VProcess.UserLib;

                if (connected)
                    lib.Client.Video.Print("ERROR: Already connected\n");
                else if (command.Length == 1)
                    lib.Client.Video.Print("ERROR: No port provided\n");
                else if (!Int32.TryParse(command[1], out int inputPort) || inputPort != port)
                    lib.Client.Video.Print("ERROR: Invalid port provided\n");
                else
                {
                    lib.Client.Video.Print($"Connected to port {port}\n");
                    connected = true;
                }
            }

            /// <summary>
            /// HELP with no topic, or HELP HELP, prints the command list; other topics are matched
            /// against the lowercased second token.
            /// </summary>
            private void CmdHelp(VThread vthread, string[] command)
            {
                UserLib lib = vthread.VProcess.UserLib;

                if (command.Length == 1 || command[1] == "help")
                {
                    lib.Client.Video.Print($"Available Commands: AUTH, CONNECT, HELP, LOGIN, LOGOUT, PORTS, RESTART\n");
                    lib.Client.Video.Print($"Command help usage: HELP <COMMAND>\n");
                }
                else
                {
                    switch (command[1])
                    {
                        case "auth":
                            lib.Client.Video.Print($"Provide username authentication for LOGIN.\nUsage: AUTH <USERNAME>\n");
                            break;
                        case "connect":
                            lib.Client.Video.Print($"Provide X.25 destination port to connect for LOGIN.\nUsage: CONNECT <PORT>\n");
                            break;
                        case "login":
                            lib.Client.Video.Print($"Login to system after AUTH and CONNECT have been provided.\nUsage: LOGIN\n");
                            break;
                        case "logout":
                            lib.Client.Video.Print($"Disconnect from system.\nUsage: LOGOUT\n");
                            break;
                        case "ports":
                            lib.Client.Video.Print($"List available X.25 destination ports.\nUsage: PORTS\n");
                            break;
                        case "restart":
                            lib.Client.Video.Print($"Restart recovery console session.\nUsage: RESTART\n");
                            break;
                        default:
                            lib.Client.Video.Print("ERROR: Unknown HELP topic\n");
                            break;
                    }
                }
            }

            /// <summary>
            /// Authorization is checked before connection, so a user with neither sees only the
            /// AUTH error. On success the dots pause runs before true goes back to Console.
            /// </summary>
            private bool CmdLogin(VThread vthread, string[] command, bool authorized, bool connected)
            {
                UserLib lib = vthread.VProcess.UserLib;

                if (!authorized)
                {
                    lib.Client.Video.Print("ERROR: User not authorized, please AUTH before LOGIN\n");
                    return false;
                }
                else if (!connected)
                {
                    lib.Client.Video.Print("ERROR: Port not connected, please CONNECT before LOGIN\n");
                    return false;
                }
                else
                {
                    lib.Client.Video.Print("Login successful, loading last valid state");
                    ShowDots(vthread);

                    return true;
                }
            }

            /// <summary>
            /// Prints the online port, then the remaining ports joined by commas in the order they
            /// were drawn.
            /// </summary>
            private void CmdPorts(VThread vthread, string[] command, int online, List<int> offline)
            {
                UserLib lib = vthread.VProcess.UserLib;
                lib.Client.Video.Print($"Ports Online: {online}\n");
                lib.Client.Video.Print($"Ports Offline: {String.Join(", ", offline)}\n");
            }

            /// <summary>
            /// Prints five dots with an 800 ms sleep after each, about four seconds in all.
            /// </summary>
            private void ShowDots(VThread vthread)
            {
                UserLib lib = vthread.VProcess.UserLib;

                for (int i = 0; i < 5; i++)
                {
                    lib.Client.Video.Print(".");
                    lib.Client.Utils.Sleep(800);
                }
            }
        }
    }

    /// <summary>
    /// With opt-in serialization, only members marked JsonProperty are saved: the active poll id,
    /// the vote table and the stored poll copies.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Voting : Module
    {
        public const string RECIPE_GUID = "57076025-7bd3-4cb4-9899-bf7d32eb1e50";
        public const int BAR_MAX = 12;

        [JsonProperty]
        private Guid _activePoll = Guid.Empty;
        [JsonProperty]
        public SConcurrentDictionary<Guid, SConcurrentDictionary<Guid, (Guid selected, DateTime timestamp)>> Votes { get; private set; }
        [JsonProperty]
        public SConcurrentDictionary<Guid, Poll> Polls { get; private set; }
        public Guid ActivePoll
        {
            get { return _activePoll; }
            // Setting the poll stores a clone of the Poll.Polls entry under the same id, replacing
            // any copy stored earlier. Menu and AddVote then read that stored copy through
            // Polls[ActivePoll].
            set
            {
                _activePoll = value;
                Polls[_activePoll] = (Poll)Poll.Polls[_activePoll].Clone();
            }
        }

        public Voting(FileHandle<BBS> bbs, Guid id) : base(bbs, id)
        {
            InitProperties();
        }

        [JsonConstructor]
        private Voting() : base()
        {
            InitProperties();
        }

        /// <summary>
        /// A placeholder poll is seeded under Guid.Empty so that Polls[ActivePoll] resolves while
        /// no poll is set. The JSON constructor also calls this before the saved values are filled
        /// in.
        /// </summary>
        private void InitProperties()
        {
            _activePoll = Guid.Empty;
            Polls = new SConcurrentDictionary<Guid, Poll>();
            Polls.Add(Guid.Empty, new Poll("No Active Poll"));
            Votes = new SConcurrentDictionary<Guid, SConcurrentDictionary<Guid, (Guid selected, DateTime timestamp)>>();
        }

        public override void Main(VThread vthread)
        {
            Menu(vthread);
        }

        public override List<(string, string)> GetStatistics(int range = -1)
        {
            List<(string desc, string val)> stats = new List<(string desc, string val)>();

            stats.Add(("Votes", GetNumVotes(range).ToString()));

            return stats;
        }

        /// <summary>
        /// With range 0, votes newer than Clock.Game.TimePrevious() are counted. A positive range
        /// counts recent days: 7 counts votes stamped after game time minus seven days. A negative
        /// range counts every stored vote, and removed votes are never counted.
        /// </summary>
        public int GetNumVotes(int range = -1)
        {
            if (range == 0)
                return Votes.Values.Sum(x => x.Values.Count(y => y.timestamp > Clock.Game.TimePrevious()));
            else if (range > 0)
                return Votes.Values.Sum(x => x.Values.Count(y => y.timestamp > Clock.Game.Time.AddDays(-range)));
            else
                return Votes.Values.Sum(x => x.Values.Count());
        }

        private void Menu(VThread vthread)
        {
            UserLib lib = vthread.VProcess.UserLib;
            Guid characterID = lib.Server.BBS.GetCurrentUserID();
            bool percentage = true;

            ShowScreen(vthread, "Voting Booth", Guid.Parse("42c78d78-c06a-462a-8194-956e698dc4a2"));

            while (true)
            {
                List<char> KEYS = new List<char> { 'X' };
                // Choice ids are sorted by each choice's Count. AddVote repeats this exact
                // ordering, and digit keys are positions in this list, so both must stay
                // identical.
                var choices = Polls[ActivePoll].Choices.OrderBy(x => x.Value.Count).Select(x => x.Key).ToList();
                // Guid.Empty means the current character has no vote in the active poll, which
                // switches the screen to the ballot view.
                Guid selected = Votes.ContainsKey(ActivePoll) && Votes[ActivePoll].ContainsKey(characterID) ? Votes[ActivePoll][characterID].selected : Guid.Empty;

                float totalVotes = Votes.ContainsKey(ActivePoll) ? Votes[ActivePoll].Count() : 0;
                // max is the highest vote count held by any choice, and it scales the bars. In the
                // results view the character's own vote exists, so totalVotes and max are at least
                // 1 and the divisions below are defined.
                float max = totalVotes == 0 ? 0 : Polls[ActivePoll].Choices.Max(x => Votes[ActivePoll].Values.Count(y => x.Key == y.selected));

                lib.Client.Video.Print($"<<P:0:5>><<J:C>>{Polls[ActivePoll].Question}<<J:L>>\n\n");

                for (int choiceIdx = 0; choiceIdx < 8; choiceIdx++)
                {
                    if (selected != Guid.Empty)
                    {
                        if (choiceIdx < choices.Count)
                        {
                            int wins = Votes[ActivePoll].Count(x => x.Value.selected == choices[choiceIdx]);
                            float percent = (float)wins / totalVotes;
                            // Bars are scaled to the leading choice: with max 6 and 3 wins the bar
                            // is (3/6)*12 = 6 cells, and the leader gets BAR_MAX.
                            int length = (int)(((float)wins / max) * BAR_MAX);

                            // When percentage is true the raw count is shown; otherwise the share
                            // is shown, e.g. 2 of 5 voters gives 40%.
                            string numtext = percentage ? $"{wins}" : $"{((int)(percent * 100))}%";
                            string highlight = selected == choices[choiceIdx] ? "ltgreen" : "white";

                            lib.Client.Video.Print($"<<P:18:{9 + choiceIdx}>><<A:{highlight}:black>>{Polls[ActivePoll].Choices[choices[choiceIdx]].Choice}");

                            // The bar is drawn as spaces on a background colour picked by the
                            // choice position, starting at column 46 just right of the divider.
                            lib.Client.Video.Print($"<<P:{45 + 1}:{9 + choiceIdx}>><<A:black:{choiceIdx + 1}>>{new string(' ', length)}");
                            lib.Client.Video.Print($"<<A:white:black>>{(length == 0 ? "" : " ")}{(numtext)}");
                        }

                        // The divider is drawn on all eight rows, including rows with no choice.
                        lib.Client.Video.Print($"<<P:45:{9 + choiceIdx}>><<A:cyan:black>>³");
                    }
                    else
                    {
                        if (choiceIdx < choices.Count)
                        {
                            lib.Client.Video.Print($"<<P:18:{9 + choiceIdx}>>{BBS.Value.GetMenuItemStr(choiceIdx.ToString(), Polls[ActivePoll].Choices[choices[choiceIdx]].Choice, 2)}");
                            // Only the first eight choices are listed, each with a single-digit
                            // key from '0' to '7'.
                            KEYS.Add(choiceIdx.ToString()[0]);
                        }
                    }
                }

                string modeString = "";

                if (selected != Guid.Empty)
                {
                    // The V label names the view that the toggle switches to.
                    modeString = BBS.Value.GetMenuItemStr("V", $"View {(percentage ? "%" : "#")}", 1) + " ³ ";
                    modeString += BBS.Value.GetMenuItemStr("C", $"Change Vote", 1) + " ³ ";
                    KEYS.Add('C');
                    KEYS.Add('V');
                }

                lib.Client.Video.Print($"<<P:0:18>><<J:C>>{new string(' ', MAX_BBSNAME)}<<J:C>>{modeString}{BBS.Value.GetMenuItemStr("X", "Exit", 1)}<<J:L>>");

                List<Destination> navigation = new List<Destination> { new Destination(Guid.Empty, null, "X") };

                lib.Client.Video.Print("<<P:12:21>>");
                // DisplayPrompt returns an index into KEYS, and the switch below reads the key
                // character at that index.
                int index = BBS.Value.DisplayPrompt(vthread, KEYS, "Voting Booth", true, true, ": ", new Dictionary<string, object> { { "navigation", navigation } });

                switch (KEYS[index])
                {
                    case 'C':
                        // Removing the vote makes selected Guid.Empty on the next pass, so the
                        // ballot shows again. The inner table exists here because C is offered
                        // only after a vote was found.
                        Votes[ActivePoll].TryRemove(characterID, out _);
                        break;
                    case 'V':
                        percentage = !percentage;
                        break;
                    case 'X':
                        return;
                    default:
                        // The digit is the choice's position in the sorted choice list.
                        int choice = Int32.Parse(KEYS[index].ToString());
                        AddVote(characterID, choice);
                        break;
                }

                // The choice rows and footer are blanked before redrawing, because the next pass
                // may switch between the ballot and results views.
                ClearBox(vthread);
            }
        }

        /// <summary>
        /// The poll's inner table is created on its first vote. Any earlier vote by the character
        /// is then overwritten with the choice at choiceIdx, using Menu's ordering and stamped with
        /// current game time. An index outside the list throws from the List indexer.
        /// </summary>
        public void AddVote(Guid characterID, int choiceIdx)
        {
            Votes.TryAdd(ActivePoll, new SConcurrentDictionary<Guid, (Guid selected, DateTime timestamp)>());
            Votes[ActivePoll][characterID] = (Polls[ActivePoll].Choices.OrderBy(x => x.Value.Count).Select(x => x.Key).ToList()[choiceIdx], Clock.Game.Time);
        }

        /// <summary>
        /// Blanks the eight choice rows, 45 columns wide from column 18, and then the footer row.
        /// </summary>
        private void ClearBox(VThread vthread)
        {
            UserLib lib = vthread.VProcess.UserLib;

            for (int line = 0; line < 8; line++)
                lib.Client.Video.Print($"<<P:18:{9 + line}>><<A:white:black>>{new string(' ', 45)}");

            lib.Client.Video.Print($"<<P:0:18>><<J:C>>{new string(' ', 45)}");
        }
    }

    public interface IMenuTarget
    {
        string Name { get; }

        void Run(VThread vthread);
    }

    /// <summary>
    /// Every member receives the program and a shared values dictionary; Process also gets one
    /// input event and returns a bool.
    /// </summary>
    public interface IConfigurable
    {
        void Init(Program program, SConcurrentDictionary<string, object> values);
        void Select(Program program, SConcurrentDictionary<string, object> values);
        void Draw(Program program, SConcurrentDictionary<string, object> values);
        bool Process(Program program, SConcurrentDictionary<string, object> values, KInput.InputEvent inputEvent);
    }
}
