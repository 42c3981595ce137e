/*
 * Provides an in-game debug console as a text input field: pressing Enter splits the typed line on
 * semicolons and runs each command in turn, either a built-in command or one registered at runtime
 * by a VThread. Each built-in command name maps to a pair of a run-on-new-thread flag and an
 * action, and the actions read and change the computer, character, room, BBS modules, network
 * settings, recipes and game state shown on the debug panel. The console keeps its own command
 * history for the arrow keys, and its own current directory, which relative file paths are
 * resolved against. Runtime callbacks live in one static table shared by every console instance;
 * Update drops the entries whose owning thread has terminated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Debug command outputs. Useful for all the otherwise inaccessible settings.</summary>
public class UDebugCommand : InputField
{
  /// <summary>
  /// Runtime commands keyed by full command name and argument count, each mapping to the owning
  /// VThread, whether to run on a new OS thread, and the action that receives the arguments. Being
  /// static, the table is shared by all instances, and these entries are checked before the
  /// built-in commands.
  /// </summary>
  private static SConcurrentDictionary<Tuple<string, int>, Tuple<VThread, Boolean, Action<String[]>>> _callbacks = new SConcurrentDictionary<Tuple<String, Int32>, Tuple<VThread, Boolean, Action<String[]>>>();
  private UDebugPanel _panel;
  /// <summary>
  /// Lines entered so far, oldest first; a line is not stored again when it repeats the previous
  /// entry.
  /// </summary>
  private List<String> _history;
  /// <summary>
  /// Index into _history for arrow-key browsing, from 0 up to _history.Count inclusive; the value
  /// Count stands for the empty line after the newest entry.
  /// </summary>
  private Int32 _historyPos;
  /// <summary>
  /// Recipe that the recipe.* commands act on; only recipe.create and recipe.selected set it, so
  /// the other recipe commands expect one of those to have run first.
  /// </summary>
  private Recipe _activeRecipe;
  /// <summary>
  /// Current directory for path resolution; it starts as "/" and ChangeDir always leaves it ending
  /// in "/", which PreparePath relies on when it concatenates.
  /// </summary>
  private String _cwd;

  /// <summary>
  /// Adds a command typed as "program.&lt;command&gt;" followed by exactly args arguments. If the
  /// same name and count are already registered, the call is ignored and the first registration
  /// stays in place. Example: RegisterCallback(vt, "foo", 2, cb) stores the key ("program.foo", 2),
  /// and typing "program.foo x y" calls cb with ["x", "y"].
  /// </summary>
  public static void RegisterCallback(VThread vthread, String command, Int32 args, Action<String[]> callback, Boolean newThread=false)
  {
    var key = Tuple.Create("program." + command, args);
    if (_callbacks.ContainsKey(key)) return;
    _callbacks[key] = Tuple.Create(vthread, newThread, callback);
  }

  public static void ClearCallbacks()
  {
    _callbacks.Clear();
  }

  /// <summary>
  /// Sets up empty history, no active recipe and the root directory, and hooks OnEndEdit so that
  /// committed text reaches ProcessCommands.
  /// </summary>
  public UDebugCommand() : base()
  {
    _history = new List<String>();
    _historyPos = 0;
    _activeRecipe = null;
    _cwd = "/";

    onEndEdit.AddListener(OnEndEdit);
  }

  /// <summary>
  /// Looks up the panel that ProcessCommands takes its computer from; commands can only run after
  /// Start has done this.
  /// </summary>
  protected override void Start()
  {
    _panel = GameObject.Find("DebugPanel").GetComponent<UDebugPanel>();
  }

  /// <summary>
  /// Runs only when editing ends with Return or keypad Enter and the field is not empty, so leaving
  /// the field by clicking elsewhere does not execute anything. The field is cleared and refocused
  /// so the next command can be typed straight away, and the history position is reset to the empty
  /// slot after the newest entry.
  /// </summary>
  public void OnEndEdit(String editText)
  {
    if (text != "" && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
    {
      // The text is copied first because the field is cleared right after processing, and the copy
      // is what goes into history.
      var text_cpy = text;
      ProcessCommands(text_cpy);
      text = "";
      ActivateInputField();

      if (_history.Count == 0 || (_history[_history.Count - 1] != text_cpy))
      {
        _history.Add(text_cpy);
      }
      _historyPos = _history.Count;
    }
  }

  /// <summary>
  /// Resolves the computer, its character, room, process and BBS modules once for the whole line,
  /// so a command that switches computers (computer.create) does not affect later commands in the
  /// same line. Getter/setter commands follow one pattern: with no arguments they log the current
  /// value, otherwise they set it.
  /// </summary>
  public void ProcessCommands(String commands)
  {
    Dictionary<String, Tuple<Boolean, Action>> methods = new Dictionary<String, Tuple<Boolean, Action>>();

    VProcess vprocess = null;
    Computer computer = _panel.Computer1.Computer;
    Character character = computer.Character;
    Room room = computer.Room;
    // Each module lookup uses a null-conditional chain, so a computer without a BBS gives a null
    // module, which CheckModule then reports as not installed.
    var files     = (BBS.Files)computer?.BBS?.Value?.GetModule(Guid.Parse("1154397a-1fde-40e9-85fa-88cd0e093eec"));
    var voting    = (BBS.Voting)computer?.BBS?.Value?.GetModule(Guid.Parse("57076025-7bd3-4cb4-9899-bf7d32eb1e50"));
    var graffiti  = (BBS.Graffiti)computer?.BBS?.Value?.GetModule(Guid.Parse("2554bafb-7eb5-4459-a836-d5b62307207e"));
    var messages  = (BBS.Messages)computer?.BBS?.Value?.GetModule(Guid.Parse("5c74e047-ee76-4aac-984b-79a10f9e9822"));
    var bbslist   = (BBS.BBSList)computer?.BBS?.Value?.GetModule(Guid.Parse("ac47f2bb-837d-4442-8d3a-e0790abeb383"));

    // Throws if the computer is off
    try
    {
      vprocess = computer.GetProcess();
    } catch (Computer.ComputerOff) {}

    // Example: "cd /bin; ls" runs "cd /bin" and then " ls", and the Trim below removes the leading
    // space.
    String[] commandsList = commands.Split(';');
    foreach (String command in commandsList)
    {
      // The split is on single spaces, so repeated spaces produce empty tokens that still count as
      // arguments; for example, "ls  /a" gives commandArg "" and the argument count 2.
      String[] commandArgs = command.Trim().Split(' ');
      String commandFunc = commandArgs[0].Trim();
      String commandArg = (commandArgs.Length < 2) ? null : commandArgs[1].Trim();
      String commandArg2 = (commandArgs.Length < 3) ? null : commandArgs[2].Trim();
      String commandArg3 = (commandArgs.Length < 4) ? null : commandArgs[3].Trim();
      String commandArg4 = (commandArgs.Length < 5) ? null : commandArgs[4].Trim();
      // All tokens after the name, joined back with single spaces, so setters that use it, such as
      // character.username, accept values that contain spaces. It is null when the command has no
      // arguments, and that null is what selects the "log current value" branch.
      String commandArgsFull = (commandArgs.Length < 2) ? null : String.Join(" ", commandArgs.Skip(1));

      // The dictionary is rebuilt for every command because each lambda captures the argument
      // variables of the current loop pass.
      methods["help"] = Tuple.Create(false, () =>
      {
        PrintHelp(methods);
      });
      methods["quit"] = Tuple.Create(false, () =>
      {
        UGame.Instance.Quit();
      });
      methods["clear"] = Tuple.Create(false, () =>
      {
        _panel.ClearLog();
      });
      methods["version"] = Tuple.Create(false, () =>
      {
        UGame.Log("Cloudburst Connection " + Application.version + " (Unity " + Application.unityVersion + ")", UGame.LogLevel.Debug);
      });
      methods["guid"] = Tuple.Create(false, () =>
      {
        UGame.Log(Guid.NewGuid().ToString(), UGame.LogLevel.Debug);
      });
      methods["sleep"] = Tuple.Create(false, () =>
      {
        // The argument is read as milliseconds for the wait duration.
        Clock.Game.Wait(new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset), new TimeSpan(0, 0, 0, 0, int.Parse(commandArg)));
      });
      methods["maint"] = Tuple.Create(false, () =>
      {
        // The integer is cast directly to the maintenance enum without any range check.
        if (commandArg != null) UGame.Instance.ProcessMaintenance((UGame.MaintenanceType)Int32.Parse(commandArg));
      });
      methods["notification"] = Tuple.Create(false, () =>
      {
        // Queues the full argument text as a notification, paired with a sound name.
        UGame.Instance.Notifications.Enqueue((commandArgsFull, "beep1"));
      });

      methods["test"] = Tuple.Create(false, () =>
      {
        UGame.Test();
      });

      methods["cd"] = Tuple.Create(false, () =>
      {
        // With no argument the current directory is printed; otherwise a relative path is first
        // made absolute against _cwd.
        if (commandArg == null) UGame.Log(_cwd, UGame.LogLevel.Debug);
        else ChangeDir(computer, PreparePath(commandArg));
      });

      methods["ls"] = Tuple.Create(false, () =>
      {
        if (commandArg != null) UGame.PrintFiles(PreparePath(commandArg), computer.VFS);
        else UGame.PrintFiles(_cwd, computer.VFS);
      });
      methods["cp"] = Tuple.Create(false, () =>
      {
        if (commandArg2 != null) computer.VFS.CopyFile(PreparePath(commandArg), PreparePath(commandArg2));
      });
      methods["mv"] = Tuple.Create(false, () =>
      {
        if (commandArg2 != null) computer.VFS.MoveNode(PreparePath(commandArg), PreparePath(commandArg2));
      });
      methods["rm"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull != null) computer.VFS.DeleteNode(PreparePath(commandArgsFull));
      });
      methods["purge"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull != null) computer.VFS.PurgeDirectory(PreparePath(commandArgsFull));
      });
      methods["mkdir"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull != null) computer.VFS.AddDirectory(PreparePath(commandArgsFull));
      });

      methods["vfs.exportfile"] = Tuple.Create(false, () =>
      {
        UGame.ExportStartingVFSFile(PreparePath(commandArgsFull), computer.VFS);
      });
      methods["vfs.exportcomputer"] = Tuple.Create(false, () =>
      {
        UGame.ExportStartingComputer(computer.VFS);
      });
      methods["vfs.exportcharacter"] = Tuple.Create(false, () =>
      {
        UGame.ExportStartingCharacter(computer.VFS);
      });
      methods["vfs.exportall"] = Tuple.Create(false, () =>
      {
        UGame.ExportStartingObjects((UGame.ExportType)int.Parse(commandArg));
      });
      methods["vfs.importfilestr"] = Tuple.Create(false, () =>
      {
        UGame.ImportStartingVFSFile(commandArgsFull, computer.VFS);
      });
      methods["vfs.importfiledata"] = Tuple.Create(false, () =>
      {
        UGame.ImportStartingVFSFile(commandArgsFull, computer.VFS, true);
      });
      methods["vfs.addresourcefile"] = Tuple.Create(false, () =>
      {
        Resource.InstallResourceFile(Guid.Parse(commandArg), computer.VFS, true, int.Parse(commandArg2));
      });
      methods["vfs.adduserfile"] = Tuple.Create(false, () =>
      {
        UserFile.InstallUserFile(Guid.Parse(commandArg), computer.VFS);
      });
      methods["vfs.refreshfiles"] = Tuple.Create(false, () =>
      {
        UserFile.RefreshUserFiles(computer.VFS);
      });
      methods["vfs.refreshfiles*"] = Tuple.Create(false, () =>
      {
        UserFile.RefreshUserFiles(null);
      });

      methods["computer.create"] = Tuple.Create(false, () =>
      {
        // The new computer is only assigned to the panel, so the commands that follow in the same
        // line still use the computer resolved above.
        Computer new_computer = Computer.CreateComputer(false, (commandArg == "1"));
        _panel.Computer1.ComputerID = new_computer.ID;
      });
      methods["computer.power"] = Tuple.Create(false, () =>
      {
        // Any argument other than "1", or no argument at all, shuts the computer down.
        if (commandArg == "1") computer.Startup(); else computer.Shutdown(true);
      });
      methods["computer.number"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(computer.PhoneNumber, UGame.LogLevel.Debug);
        else KModem.ChangeNumber(computer.ID, commandArg);
      });
      // The first tuple item true makes this action run on its own System.Threading.Thread instead
      // of the calling thread.
      methods["computer.lines"] = Tuple.Create(true, () =>
      {
        if (commandArgsFull == null) UGame.Log(computer.Lines.ToString(), UGame.LogLevel.Debug);
        else computer.Lines = int.Parse(commandArg);
      });
      methods["computer.terminal"] = Tuple.Create(true, () =>
      {
        if (commandArgsFull == null) UGame.Log(computer.ActiveTerminal.ToString(), UGame.LogLevel.Debug);
        else computer.ActiveTerminal = int.Parse(commandArg);
      });
      methods["computer.id"] = Tuple.Create(false, () =>
      {
        UGame.Log(computer.ID.ToString(), UGame.LogLevel.Debug);
      });
      methods["computer.cpu"] = Tuple.Create(true, () =>
      {
        if (commandArgsFull == null) UGame.Log(computer.Hardware["CPU"].ToString(), UGame.LogLevel.Debug);
        else computer.Hardware["CPU"] = int.Parse(commandArg);
      });
      methods["computer.ram"] = Tuple.Create(true, () =>
      {
        if (commandArgsFull == null) UGame.Log(computer.Hardware["RAM"].ToString(), UGame.LogLevel.Debug);
        else computer.Hardware["RAM"] = int.Parse(commandArg);
      });
      methods["computer.disk"] = Tuple.Create(true, () =>
      {
        if (commandArgsFull == null) UGame.Log(computer.Hardware["Disk"].ToString(), UGame.LogLevel.Debug);
        else computer.Hardware["Disk"] = int.Parse(commandArg);
      });
      methods["computer.modem"] = Tuple.Create(true, () =>
      {
        if (commandArgsFull == null) UGame.Log(computer.Hardware["Modem"].ToString(), UGame.LogLevel.Debug);
        else computer.Hardware["Modem"] = int.Parse(commandArg);
      });

      methods["computer.installos"] = Tuple.Create(true, () =>
      {

        computer.Hardware["Special0"] = 0;
      });

      methods["character.id"] = Tuple.Create(false, () =>
      {
        UGame.Log(character.ID.ToString(), UGame.LogLevel.Debug);
      });
      methods["character.enabled"] = Tuple.Create(false, () =>
      {
        // This and the other NPC-only commands silently do nothing for a player character.
        if (!character.IsNPC()) { return; }
        if (commandArgsFull == null) UGame.Log(((NPC)character).Enabled.ToString(), UGame.LogLevel.Debug);
        else ((NPC)character).Enabled = (commandArg == "1");
      });
      methods["character.username"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(character.Username, UGame.LogLevel.Debug);
        else character.Username = commandArgsFull;
      });
      methods["character.nousername"] = Tuple.Create(false, () =>
      {
        character.Username = "";
      });
      methods["character.password"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(character.Password, UGame.LogLevel.Debug);
        else character.Password = commandArgsFull;
      });
      methods["character.first"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(character.FirstName, UGame.LogLevel.Debug);
        else character.FirstName = commandArgsFull;
      });
      methods["character.last"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(character.LastName, UGame.LogLevel.Debug);
        else character.LastName = commandArgsFull;
      });
      methods["character.age"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(character.Age.ToString(), UGame.LogLevel.Debug);
        else character.Age = Int32.Parse(commandArgsFull);
      });
      methods["character.gender"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(character.Gender, UGame.LogLevel.Debug);
        else character.Gender = commandArgsFull;
      });
      methods["character.funds"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(character.Funds.Get().ToString(), UGame.LogLevel.Debug);
        else character.SetFunds(Int32.Parse(commandArg), false, notify:true);
      });
      methods["character.focus"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(character.Focus.Get().ToString(), UGame.LogLevel.Debug);
        else character.SetFocus(Int32.Parse(commandArg), false, notify:true);
      });
      methods["character.addentry"] = Tuple.Create(false, () =>
      {
        character.PhoneDirectory.Add(Guid.Parse(commandArg));
      });
      methods["character.delentry"] = Tuple.Create(false, () =>
      {
        character.PhoneDirectory.Remove(Guid.Parse(commandArg));
      });
      methods["character.setflag"] = Tuple.Create(false, () =>
      {
        character.SetFlag(commandArg);
      });
      methods["character.clearflag"] = Tuple.Create(false, () =>
      {
        character.ClearFlag(commandArg);
      });
      methods["character.meet"] = Tuple.Create(false, () =>
      {
        character.CharactersMet.Add(Guid.Parse(commandArg));
      });
      methods["character.unmeet"] = Tuple.Create(false, () =>
      {
        character.CharactersMet.Remove(Guid.Parse(commandArg));
      });

      methods["character.schedule.show"] = Tuple.Create(false, () =>
      {
        // Prints one line per schedule window as weekday and 24-hour time, for example "Start=Mon
        // 09:00  Stop=Mon 17:00".
        UGame.Log("\n" + String.Join("\n", character.WaitTiming.Schedule.Select(x => $"Start={x.Item1:ddd HH:mm}  Stop={x.Item2:ddd HH:mm}").ToList()), UGame.LogLevel.Debug);
      });
      methods["character.schedule.clear"] = Tuple.Create(false, () =>
      {
        character.WaitTiming.Schedule.Clear();
      });
      methods["character.schedule.add"] = Tuple.Create(false, () =>
      {
        // Both ends are offsets from Clock.ALIGNED_WEEK: arguments are day, start hour and stop
        // hour. For example "character.schedule.add 1 9 17" adds a window from day 1 plus 9 hours
        // to day 1 plus 17 hours.
        character.WaitTiming.Schedule.Add(Tuple.Create(Clock.ALIGNED_WEEK.AddDays(Int32.Parse(commandArg)).AddHours(Int32.Parse(commandArg2)),
                                                       Clock.ALIGNED_WEEK.AddDays(Int32.Parse(commandArg)).AddHours(Int32.Parse(commandArg3))));
      });

      methods["character.emotion.friendship"] = Tuple.Create(false, () =>
      {
        if (!character.IsNPC()) { return; }
        if (commandArg2 == null) UGame.Log(((NPC)character).GetEmotion("friendship", Guid.Parse(commandArg)).ToString(), UGame.LogLevel.Debug);
        else ((NPC)character).SetEmotion("friendship", Guid.Parse(commandArg), Single.Parse(commandArg2));
      });
      methods["character.interest"] = Tuple.Create(false, () =>
      {
        if (!character.IsNPC()) { return; }
        if (commandArg2 == null) UGame.Log(((NPC)character).GetInterest(Guid.Parse(commandArg)).ToString(), UGame.LogLevel.Debug);
        else ((NPC)character).SetInterest(Guid.Parse(commandArg), Single.Parse(commandArg2));
      });

      // Registers one getter/setter per wait type, named after the lowercased enum value; the
      // setter stores the first two arguments as an integer pair.
      foreach (Character.Timing.WaitType type in Enum.GetValues(typeof(Character.Timing.WaitType)))
      {
        methods["character.timing." + type.ToString().ToLower()] = Tuple.Create(false, () =>
        {
          if (commandArgsFull == null) UGame.Log(character.WaitTiming.WaitDistributions[type].ToString(), UGame.LogLevel.Debug);
          else character.WaitTiming.WaitDistributions[type] = (Int32.Parse(commandArg), Int32.Parse(commandArg2));
        });
      }
      // Registers one experience command per stat id, so the set of character.exp.* commands
      // follows Stat.Descriptions.
      foreach (String id in Stat.Descriptions.Keys)
      {
        methods["character.exp." + id] = Tuple.Create(false, () =>
        {
          if (commandArgsFull == null) UGame.Log(character.GetExperience(id).ToString(), UGame.LogLevel.Debug);
          else character.SetExperience(id, Int32.Parse(commandArg), false);
        });
      }

      methods["room.id"] = Tuple.Create(false, () =>
      {
        UGame.Log(room.ID.ToString(), UGame.LogLevel.Debug);
      });

      methods["network.startserver"] = Tuple.Create(false, () =>
      {
        KNetwork.StartServer();
      });
      methods["network.stopserver"] = Tuple.Create(false, () =>
      {
        KNetwork.StopServer();
      });
      methods["network.port"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(KNetwork.Port.ToString(), UGame.LogLevel.Debug);
        else KNetwork.Port = int.Parse(commandArg);
      });
      methods["network.timeout"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(KNetwork.Timeout.ToString(), UGame.LogLevel.Debug);
        else KNetwork.Timeout = int.Parse(commandArg);
      });
      methods["network.latency"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(KNetwork.Latency.ToString(), UGame.LogLevel.Debug);
        else KNetwork.Latency = int.Parse(commandArg);
      });

      methods["bbs.hangup"] = Tuple.Create(true, () =>
      {
        // Hangup runs inside the computer's own process through StartMethod; when GetProcess threw
        // because the computer is off, vprocess is null and nothing happens.
        if (vprocess != null) vprocess.StartMethod((vthread) => { vthread.VProcess.UserLib.Modem.Hangup(); });
      });
      methods["bbs.name"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(computer.BBS.Value.BBSName, UGame.LogLevel.Debug);
        else computer.BBS.Value.BBSName = commandArgsFull;
      });
      methods["bbs.type"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(computer.BBS.Value.BBSType, UGame.LogLevel.Debug);
        else computer.BBS.Value.BBSType = commandArgsFull;
      });
      methods["bbs.requirelogin"] = Tuple.Create(true, () =>
      {
        if (commandArgsFull == null) UGame.Log(computer.BBS.Value.RequireLogin.ToString(), UGame.LogLevel.Debug);
        else computer.BBS.Value.RequireLogin = (commandArg == "1");
      });
      methods["bbs.expert"] = Tuple.Create(true, () =>
      {
        if (commandArgsFull == null) UGame.Log(computer.BBS.Value.ExpertMode.ToString(), UGame.LogLevel.Debug);
        else computer.BBS.Value.ExpertMode = (commandArg == "1");
      });

      methods["bbs.downloads.adduserfile"] = Tuple.Create(true, () =>
      {
        if (!CheckModule(files)) return;
        files.AddUserFile(Guid.Parse(commandArg), Int32.Parse(commandArg2));
      });
      methods["bbs.downloads.addresourcefile"] = Tuple.Create(false, () =>
      {
        if (!CheckModule(files)) return;
        files.AddResourceFile(Guid.Parse(commandArg), Int32.Parse(commandArg2), Int32.Parse(commandArg3));
      });
      methods["bbs.downloads.delfile"] = Tuple.Create(true, () =>
      {
        if (!CheckModule(files)) return;
        files.DelFile(commandArg);
      });

      methods["bbs.voting.active"] = Tuple.Create(true, () =>
      {
        if (!CheckModule(voting)) return;
        if (commandArgsFull == null) UGame.Log(voting.ActivePoll.ToString(), UGame.LogLevel.Debug);
        else voting.ActivePoll = Guid.Parse(commandArg);
      });
      methods["bbs.voting.clear"] = Tuple.Create(true, () =>
      {
        if (!CheckModule(voting)) return;
        voting.Votes[voting.ActivePoll].Clear();
      });
      methods["bbs.voting.add"] = Tuple.Create(true, () =>
      {
        if (!CheckModule(voting)) return;
        voting.AddVote(Guid.Parse(commandArg), Int32.Parse(commandArg2));
      });

      methods["bbs.graffiti.clear"] = Tuple.Create(true, () =>
      {
        if (!CheckModule(graffiti)) return;
        graffiti.Messages.Clear();
        graffiti.MessagesSeen.Clear();
      });
      methods["bbs.graffiti.add"] = Tuple.Create(true, () =>
      {
        if (!CheckModule(graffiti)) return;
        graffiti.AddPost(new Guid(), Guid.Parse(commandArg));
      });

      methods["bbs.messages.readonly"] = Tuple.Create(false, () =>
      {
        if (!CheckModule(messages)) return;
        if (commandArgsFull == null) UGame.Log(messages.ReadOnly.ToString(), UGame.LogLevel.Debug);
        else messages.ReadOnly = (commandArg == "1");
      });
      methods["bbs.messages.clear"] = Tuple.Create(false, () =>
      {
        if (!CheckModule(messages)) return;
        messages.Conversations.Clear();
        messages.MessagesSeen.Clear();
      });
      methods["bbs.messages.addmessage"] = Tuple.Create(false, () =>
      {
        if (!CheckModule(messages)) return;
        // Arguments are a Guid, two single-word strings and a date, because each argument is one
        // space-separated token.
        messages.PostMessage(Guid.Parse(commandArg), commandArg2, commandArg3, DateTime.Parse(commandArg4));
      });
      methods["bbs.messages.addthread"] = Tuple.Create(false, () =>
      {
        if (!CheckModule(messages)) return;
        messages.PostThread(commandArg, DateTime.Parse(commandArg2));
      });
      methods["bbs.messages.refreshmessages"] = Tuple.Create(false, () =>
      {
        if (!CheckModule(messages)) return;
        messages.RefreshMessages();
      });

      methods["bbs.callers.clear"] = Tuple.Create(true, () =>
      {
        computer.BBS.Value.SessionHistory.Clear();
        computer.BBS.Value.Users.Clear();
      });
      methods["bbs.callers.add"] = Tuple.Create(true, () =>
      {
        computer.BBS.Value.SimulateLogin(Guid.Parse(commandArg), DateTime.Parse(commandArg2), DateTime.Parse(commandArg3));
      });

      methods["bbs.bbslist.clear"] = Tuple.Create(true, () =>
      {
        if (!CheckModule(bbslist)) return;
        bbslist.Entries.Clear();
      });

      methods["recipe.create"] = Tuple.Create(false, () =>
      {
        _activeRecipe = new Recipe(commandArgsFull);
        UGame.Log(_activeRecipe.ID.ToString(), UGame.LogLevel.Debug);
      });
      methods["recipe.name"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(_activeRecipe.Name, UGame.LogLevel.Debug);
        else _activeRecipe.Name = commandArgsFull;
      });
      methods["recipe.description"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(_activeRecipe.Description, UGame.LogLevel.Debug);
        else _activeRecipe.Description = commandArgsFull;
      });
      methods["recipe.product"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(_activeRecipe.Product.ToString(), UGame.LogLevel.Debug);
        else _activeRecipe.Product = commandArgsFull;
      });
      methods["recipe.time"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(_activeRecipe.Time.ToString(), UGame.LogLevel.Debug);
        else _activeRecipe.Time = int.Parse(commandArg);
      });
      methods["recipe.selected"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(_activeRecipe.ToString(), UGame.LogLevel.Debug);
        else _activeRecipe = Recipe.Recipes[Guid.Parse(commandArg)];
      });
      methods["recipe.requirements"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(Recipe.RequirementsToStr(_activeRecipe.Requirements), UGame.LogLevel.Debug);
        else Recipe.StrToRequirements(commandArg, _activeRecipe.Requirements);
      });
      methods["recipe.callbacks"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(Recipe.CallbacksToStr(_activeRecipe.Callbacks), UGame.LogLevel.Debug);
        else Recipe.StrToCallbacks(commandArg, _activeRecipe.Callbacks);
      });

      methods["recipe.consume"] = Tuple.Create(false, () =>
      {
        _activeRecipe.ConsumeRequirements(computer);
      });
      methods["recipe.build"] = Tuple.Create(false, () =>
      {
        _activeRecipe.Build(computer);
      });
      methods["recipe.available"] = Tuple.Create(false, () =>
      {
        UGame.Log(_activeRecipe.GetStatus(computer).ToString(), UGame.LogLevel.Debug);
      });
      methods["recipe.quantity"] = Tuple.Create(false, () =>
      {
        UGame.Log(_activeRecipe.GetQuantityBuilt(computer).ToString(), UGame.LogLevel.Debug);
      });
      methods["recipe.progress"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(_activeRecipe.GetProgress(computer).ToString(), UGame.LogLevel.Debug);
        else _activeRecipe.SetProgress(computer, int.Parse(commandArg));
      });

      methods["recipe.import"] = Tuple.Create(false, () =>
      {
        Recipe.ImportRecipes();
        // After reimporting, the active recipe is looked up again by ID so that later commands act
        // on the freshly imported object rather than the old instance.
        if (_activeRecipe != null) _activeRecipe = Recipe.Recipes[_activeRecipe.ID];
      });
      methods["recipe.export"] = Tuple.Create(false, () =>
      {
        Recipe.ExportRecipes();
      });

      methods["game.mode"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(String.Format("{0}", UGame.State.Mode), UGame.LogLevel.Debug);
        else UGame.State.Mode = (UGame.GameModeType)int.Parse(commandArgs[1]);
      });
      methods["game.time"] = Tuple.Create(false, () =>
      {
        if (commandArgsFull == null) UGame.Log(Clock.Game.Time.ToShortDateString() + " " + Clock.Game.Time.ToShortTimeString(), UGame.LogLevel.Debug);
        else Clock.Game.AddSeconds(int.Parse(commandArg));
      });
      methods["game.debug"] = Tuple.Create(false, () =>
      {
        URoomSceneRoot.Instance.ActivateDebugComputer(commandArg == "1");
      });
      methods["game.save"] = Tuple.Create(false, () =>
      {
        UGame.Instance.SaveGame();
      });
      methods["game.load"] = Tuple.Create(false, () =>
      {
        UGame.Instance.LoadGame(Guid.Empty);
      });



      // The key pairs the command name with the number of tokens after it, matching the keys
      // RegisterCallback creates, so the same name with a different number of arguments falls
      // through to the built-in commands.
      Tuple<String, Int32> callback = Tuple.Create(commandFunc, commandArgs.Length - 1);

      if (_callbacks.ContainsKey(callback))
      {
        if (_callbacks[callback].Item2)
        {
          // Each time the thread runs, it fetches the callback from the table again and passes
          // every token after the name.
          new System.Threading.Thread(() => _callbacks[callback].Item3(commandArgs.Skip(1).ToArray())).Start();
        }
        else
        {
          _callbacks[callback].Item3(commandArgs.Skip(1).ToArray());
        }
      }
      else
      {
        if (!methods.ContainsKey(commandFunc)) { UGame.Log("Unknown command '" + command.Trim() + "'", UGame.LogLevel.Debug); break; } // Completely stop processing this command-list

        // Threaded built-in actions run alongside the remaining commands of the line, so later
        // commands do not wait for them to finish.
        if (methods[commandFunc].Item1)
        {
          new System.Threading.Thread(methods[commandFunc].Item2.Invoke).Start();
        }
        else
        {
          methods[commandFunc].Item2();
        }
      }
    }
  }

  /// <summary>
  /// Logs the value when arg is exactly the empty string, and otherwise assigns arg through the
  /// reference.
  /// </summary>
  public void ProcessProperty(ref String property, String arg)
  {
    if (arg == "")
    {
      UGame.Log(property.ToString(), UGame.LogLevel.Debug);
    }
    else
    {
      property = arg;
    }
  }

  /// <summary>
  /// Same as the string overload, but the assignment goes through Int32.Parse, so non-numeric text
  /// throws instead of assigning.
  /// </summary>
  public void ProcessProperty(ref Int32 property, String arg)
  {
    if (arg == "")
    {
      UGame.Log(property.ToString(), UGame.LogLevel.Debug);
    }
    else
    {
      property = Int32.Parse(arg);
    }
  }

  /// <summary>
  /// Absolute paths and ".." are returned unchanged; anything else is prefixed with _cwd. For
  /// example, with _cwd "/home/", "docs" becomes "/home/docs".
  /// </summary>
  public String PreparePath(String path)
  {
    if (path.StartsWith("/") || path == "..")
    {
      return path;
    }
    else
    {
      return _cwd + path;
    }
  }

  /// <summary>
  /// ".." is handled purely as text, without asking the VFS; any other path must exist and be a
  /// directory, otherwise an error is logged and _cwd is left as it was.
  /// </summary>
  public void ChangeDir(Computer computer, String path)
  {
    if (path == "..")
    {
      // Because _cwd ends in "/", the split ends with an empty element. For example, "/a/b/" gives
      // ["", "a", "b", ""]; keeping the first Count-2 elements gives "/a", and the trailing slash
      // is added back. At the root, "/" gives two elements, so _cwd stays "/".
      List<String> pathList = new List<String>(_cwd.Split('/'));
      if (pathList.Count() > 2)
      {
        _cwd = String.Join("/", pathList.GetRange(0, pathList.Count() - 2)) + "/";
      }
    }
    else if (!computer.VFS.ValidPath(path))
    {
      UGame.Log("Invalid directory path", UGame.LogLevel.Debug);
    }
    else if (!computer.VFS.GetNode(path).IsDirectory())
    {
      UGame.Log("Invalid directory path", UGame.LogLevel.Debug);
    }
    else
    {
      _cwd = path + (path.EndsWith("/") ? "" : "/");
    }
  }

  /// <summary>
  /// Called by Unity every frame. It handles arrow-key history browsing while the field is focused,
  /// then removes callbacks whose owning VThread has reached Terminate.
  /// </summary>
  public void Update()
  {
    Boolean history_invalidated = false;
    if (Input.GetKeyDown(KeyCode.UpArrow) && isFocused)
    {
      // Clamped to 0, so pressing Up at the oldest entry keeps showing it. For example, with
      // history ["a", "b"] and the position at 2, Up shows "b" and then "a".
      _historyPos = Math.Max(0, _historyPos - 1);
      history_invalidated = true;
    }
    if (Input.GetKeyDown(KeyCode.DownArrow) && isFocused)
    {
      // Clamped to Count, so pressing Down past the newest entry leaves an empty field.
      _historyPos = Math.Min(_history.Count, _historyPos + 1);
      history_invalidated = true;
    }

    if (history_invalidated)
    {
      this.text = (_historyPos < _history.Count ? _history[_historyPos] : "");
      // Puts the caret at the end of the recalled text without selecting it.
      MoveTextEnd(false);
    }

    // Keys are collected first and removed afterwards. Removing them also lets a later
    // RegisterCallback for the same name and argument count succeed, because that method ignores
    // keys that already exist.
    var callback_remove = new List<Tuple<String, Int32>>();
    foreach (var cb_key in _callbacks.Keys)
    {
      if (_callbacks[cb_key].Item1.State == VThread.ThreadState.Terminate)
      {
        callback_remove.Add(cb_key);
      }
    }
    foreach (var cb_key in callback_remove)
    {
      _callbacks.TryRemove(cb_key, out var dummy);
    }
  }

  /// <summary>
  /// Returns false and logs a message when the module lookup produced null, so each module command
  /// can return early.
  /// </summary>
  private Boolean CheckModule(BBS.Module module)
  {
    if (module == null)
    {
      UGame.Log("Module not installed", UGame.LogLevel.Debug);
      return false;
    }
    return true;
  }

  /// <summary>
  /// Lists the built-in command names of the current line first, then every registered callback
  /// name with its "program." prefix; argument counts are not shown, so a name registered with
  /// several counts appears more than once.
  /// </summary>
  private void PrintHelp(Dictionary<String, Tuple<Boolean, Action>> methods)
  {
    UGame.Log("\nDebug commands:\n---------------", UGame.LogLevel.Debug, false);
    foreach (var key in methods.Keys)
    {
      UGame.Log(key, UGame.LogLevel.Debug, false);
    }
    foreach (var key in _callbacks.Keys)
    {
      UGame.Log(key.Item1, UGame.LogLevel.Debug, false);
    }
  }
}
