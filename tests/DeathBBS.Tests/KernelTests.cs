/*
 * Drives the player's computer end to end through Harness: boot screens, the setup wizard, the
 * main menu, dialogs, video markup and layers, and modem calls between the player's machine, the
 * SEAN character's BBS and throwaway computers. Each test starts a fresh game, waits for screen
 * text while pushing the game clock forward, and feeds keys and clicks the way the host does. Open
 * runs code on a thread of the custom terminal's process and returns a getter that waits for it. A
 * test can therefore start a dialog, answer it with input, then read what it returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class KernelTests
{
    /// <summary>
    /// Re-read on every use because each NewGame builds a new player computer.
    /// </summary>
    static Computer PC => Harness.Computer;
    /// <summary>
    /// The computer of the NPC with the same ID DataTests uses.
    /// </summary>
    static Computer Sean => Character.Characters[Guid.Parse("ce552796-01f1-4793-a6db-b7e693c7de0e")].Computer;

    // Waits while moving the game clock on, so the programs' sleeps pass quickly.
    static bool Wait(Func<bool> condition, double seconds = 20) =>
        Harness.Until(() => { Clock.Game.AddSeconds(0.5); return condition(); }, seconds);

    /// <summary>
    /// Like Harness.WaitScreen, but the clock advances while waiting and the limit is 20 seconds.
    /// </summary>
    static bool WaitScreen(string text, int? terminal = null) => Wait(() => Harness.Screen(terminal).Contains(text));

    // A new game whose player computer has its OS installed (and the setup done, with tutorial), in the computer view.
    static void Boot(bool tutorial = true)
    {
        Harness.NewGame();
        // Setting Special0 is what makes the OS present; without it the machine stops at the
        // insert-disk prompt. With the tutorial flag the main menu comes up, without it the setup
        // wizard runs.
        PC.Hardware["Special0"] = 0;
        if (tutorial) PC.Character.SetFlag("tutorial");
        Harness.ComputerView();
    }

    // A left click on the screen's cell, through the room's raycast as the host does it.
    static void ClickCell(int col, int row)
    {
        var screen = Harness.Room.Computer.GetComponentInChildren<UScreen>().transform;
        // Maps a cell to local screen coordinates centred on 0: cells are 8 by 16 pixels inside a
        // 15-pixel border of a 670 by 430 surface, and +4, +8 aim at the cell centre. For col 12,
        // row 17: x = 115/670 - 0.5 ≈ -0.328, y = 0.5 - 295/430 ≈ -0.186.
        var local = new Vector3((col * 8 + 4 + 15) / 670f - 0.5f, 0.5f - (row * 16 + 8 + 15) / 430f, 0);
        Physics.MouseOver = screen.GetComponent<Collider>();
        // Local coordinates are scaled by the screen transform and offset by its position;
        // rotation is not applied.
        Physics.MousePoint = new Vector3(local.x * screen.localScale.x + screen.position.x, local.y * screen.localScale.y + screen.position.y, screen.position.z);
        Input.SetMouseButton(0, true);
        Harness.Tick();
        Input.SetMouseButton(0, false);
        Harness.Tick();
        Physics.MouseOver = null;
    }

    // Starts the dialog as a thread of the custom terminal's process (as a program would); the result waits for it.
    static Func<T> Open<T>(Func<UserLib, T> dialog)
    {
        T result = default;
        // The dialog runs on the game's virtual thread while the test thread waits; done is the
        // handoff, and result is read only after it is set.
        var done = new ManualResetEventSlim();
        PC.GetProcess(-3).StartMethod(vthread => { result = dialog(vthread.VProcess.UserLib); done.Set(); });
        // If the dialog has not returned in time, the assertion fails with the current screen as
        // its message.
        return () => { Assert.True(Wait(() => done.IsSet), Harness.Screen()); return result; };
    }

    [Fact]
    public void ComputerShowsBiosAndInsertDiskUntilTheOsIsInstalled()
    {
        Harness.NewGame();
        Harness.ComputerView();
        Assert.True(WaitScreen("Synthetic BIOS"), Harness.Screen());
        Assert.True(WaitScreen("Please insert system disk"), Harness.Screen());
        // Before the OS is installed, the console special terminal is the active one.
        Assert.Equal((int)Computer.SpecialTerms.Console, PC.ActiveTerminal);
    }

    [Fact]
    public void SetupWizardTakesTheAnswersAndRefusesAnEmptyOne()
    {
        Boot(tutorial: false);
        Assert.True(WaitScreen("Welcome to ConnectOS"), Harness.Screen());
        // The first Return passes the welcome; an empty name is refused with a message, and
        // another Return brings the question back.
        Harness.Type("\n");
        Assert.True(WaitScreen("What is your first name?"));
        Harness.Type("\n");
        Assert.True(WaitScreen("Please enter your first name."), Harness.Screen());
        Harness.Type("\n");
        Assert.True(WaitScreen("What is your first name?"));
        foreach (var (answer, next) in new[] { ("Neo", "Pick a handle."), ("Trinity", "Choose a password") })
        {
            Harness.Type(answer + "\n");
            Assert.True(WaitScreen(next), Harness.Screen());
        }
        // The password echoes as asterisks and its plain text must not appear anywhere on screen.
        Harness.Type("secret");
        Assert.True(WaitScreen("******"), Harness.Screen());
        Assert.DoesNotContain("secret", Harness.Screen());
        Harness.Type("\n");
        Assert.True(WaitScreen("Name your BBS."));
        Harness.Type("Zion Board\n");
        Assert.True(WaitScreen("Setup complete!"), Harness.Screen());
        var me = PC.Character;
        // The answers land on the character (first name, handle as username, password) and on the
        // player's BBS name.
        Assert.Equal(("Neo", "Trinity", "secret", "Zion Board"), (me.FirstName, me.Username, me.Password, PC.BBS.Value.BBSName));
        Harness.Type("\n");
        Assert.True(WaitScreen("Message from Sean"), Harness.Screen());
        Harness.Type("\n");
        Assert.True(WaitScreen("Username:"), Harness.Screen());
        // The login prompt that follows belongs to the NPC's BBS, whose name is on screen.
        Assert.Contains(Sean.BBS.Value.BBSName, Harness.Screen());
    }

    [Fact]
    public void MainMenuShowsTheStatsPanelsAndItsButtonsStartPrograms()
    {
        Boot();
        Assert.True(WaitScreen("Computer Info"), Harness.Screen());
        var screen = Harness.Screen();
        foreach (var text in new[] { "Today's Stats", "Recent Callers", "Computer Info", PC.PhoneNumber, "Telecom Terminal", "Text Paint" })
            Assert.True(screen.Contains(text), text + "\n" + screen);
        // Cell (12,17) is where the Telecom Terminal button is expected, and clicking it starts
        // that program.
        ClickCell(12, 17);
        Assert.True(WaitScreen("Telecom Terminal (disconnected)"), Harness.Screen());
        // Alt+X asks to exit, Return confirms and goes back to the main menu, where u opens User
        // Manager.
        Alt("x");
        Assert.True(WaitScreen("Do you really want to Exit?"), Harness.Screen());
        Harness.Type("\n");
        Assert.True(WaitScreen("Computer Info"), Harness.Screen());
        Harness.Type("u");
        Assert.True(WaitScreen("User Manager"), Harness.Screen());
    }

    [Fact]
    public void AnIncomingCallShowsInRecentCallersAndItsRowSwitchesToTheLine()
    {
        Boot();
        Assert.True(WaitScreen("Computer Info"));
        // A new computer's modem on terminal -2 dials the player; the answering line from Connect
        // is not needed here.
        Computer.CreateComputer().GetProcess(-2).Modem.Connect(PC.PhoneNumber, out _);
        Assert.True(WaitScreen("[Incoming: L1]"), Harness.Screen());
        // Cell (35,6) falls on the caller's row in Recent Callers; clicking it makes line terminal
        // 0 active.
        ClickCell(35, 6);
        Assert.True(Wait(() => PC.ActiveTerminal == 0));
        Assert.True(WaitScreen("Line 1"), Harness.Screen());
    }

    [Fact]
    public void HelpOpensOnTheCustomTerminalAndShutdownEndsEveryThread()
    {
        Boot();
        Assert.True(WaitScreen("ConnectOS - Main Menu"));
        Harness.Keys(KeyCode.F2);
        Assert.True(Wait(() => PC.ActiveTerminal == (int)Computer.SpecialTerms.Custom));
        Assert.True(WaitScreen("ConnectOS runs your computer"), Harness.Screen());
        // Terminals -3 through 5 are captured before shutdown so their thread lists can still be
        // checked afterwards.
        var processes = Enumerable.Range(-3, 9).Select(t => PC.GetProcess(t)).ToList();
        PC.Shutdown();
        Assert.False(PC.On);
        // Screen catches ComputerOff and returns empty text, which is how an off machine reads.
        Assert.Equal("", Harness.Screen());
        Assert.All(processes, p => Assert.Empty(p.Threads));
        PC.Startup();
        Assert.True(WaitScreen("ConnectOS - Main Menu"), Harness.Screen());
        // Stopping the game from a dialog, which pauses the clock, ends them too
        processes = Enumerable.Range(-3, 9).Select(t => PC.GetProcess(t)).ToList();
        // The thread count is taken while the clock is still paused, so threads must end without
        // game time running.
        Clock.Game.Paused = true;
        Harness.Game.StopGame();
        var left = processes.Sum(p => p.Threads.Count);
        Clock.Game.Paused = false;
        Assert.Equal(0, left);
    }

    [Fact]
    public void PrintMarkupLandsInTheRightCellsAndColours()
    {
        Boot();
        Assert.True(WaitScreen("ConnectOS - Main Menu"));
        Open(lib =>
        {
            lib.Video.AddStack("t", 40, 5, false);
            // The assertions below fix the meaning: P:2:1 puts Hi at column 2 of row 1 in ltred on
            // blue, and ! comes out white on green after A:-1:2. R:1:1 moves one column and one
            // row on from the cursor at 5, putting x at column 6 of row 2. T:3 cuts trunc to three
            // characters, and J:C puts mid at column 19.
            lib.Video.Print("<<N:t>><<S:white:black:1>><<P:2:1>><<A:ltred:blue>>Hi<<A:-1:2>>!<<R:1:1>>x<<P:0:4>><<T:3>>trunc<<T:-1>><<P:0:3>><<J:C>>mid\n");
            return 0;
        })();
        var video = PC.GetProcess(-3).Video;
        // GetChar gives '\0' for cells never written, so these become spaces before comparing.
        string Row(int row) => new string(Enumerable.Range(0, 40).Select(c => video.GetChar(c, row, "t")).ToArray()).Replace('\0', ' ');
        Assert.Equal("  Hi!", Row(1).TrimEnd());
        Assert.Equal("x", Row(2).Trim());
        Assert.Equal(6, Row(2).IndexOf('x'));
        Assert.Equal(new string(' ', 19) + "mid", Row(3).TrimEnd());
        Assert.Equal("tru", Row(4).TrimEnd());
        var hi = video.GetAttribute(2, 1, "t");
        var bang = video.GetAttribute(4, 1, "t");
        Assert.Equal((Color16.LtRed, Color16.Blue), (hi.Fore, hi.Back));
        Assert.Equal((Color16.White, Color16.Green), (bang.Fore, bang.Back));
        // Cell (0,0) was never written and keeps the stack default set by S.
        Assert.Equal((Color16.White, Color16.Black), (video.GetAttribute(0, 0, "t").Fore, video.GetAttribute(0, 0, "t").Back));
        // Centring and the left margin of a new line move the cursor of the stack printed to
        Open(lib => { lib.Video.AddStack("u", 40, 3, false); lib.Video.Print("<<N:u>><<M:3>>ab\ncd<<P:0:2>><<C:1>>ef"); return 0; })();
        string RowU(int row) => new string(Enumerable.Range(0, 40).Select(c => video.GetChar(c, row, "u")).ToArray()).Replace('\0', ' ');
        Assert.Equal(("   cd", 19), (RowU(1).TrimEnd(), RowU(2).IndexOf("ef")));
    }

    [Fact]
    public void LayersFlattenIntoTheOneBelowAndConvertToAnsAndBack()
    {
        Boot();
        Assert.True(WaitScreen("ConnectOS - Main Menu"));
        var video = PC.GetProcess(-3).Video;
        // Transparent cells let the layer below show through when layers merge or flatten.
        var clear = new KVideo.TextAttribute(Color16.White, Color16.Black, KVideo.TextAttribute.TextVisibility.Transparent);
        var (ans, text) = Open(lib =>
        {
            lib.Video.AddStack("f", 4, 3, false);
            lib.Video.AddLayer("f", false);
            lib.Video.AddLayer("f", false);
            lib.Video.ClearText(clear, "f", 1);
            lib.Video.ClearText(clear, "f", 2);
            // Layer 0 takes abcdefghijkl, which wraps over the 4-wide stack into rows 0 to 2;
            // layer 1 gets B at column 1 and layer 2 gets C at column 2.
            lib.Video.Print("<<N:f>><<A:white:black>><<I:0>>abcdefghijkl<<I:1>><<P:1:0>>B<<I:2>><<P:2:0>>C");
            lib.Video.DelLayer("f", 2, true);
            // The End tag at column 2 of row 1 stops the layer 0 export after abcd on row 0 and ef
            // on row 1.
            var end = new Tag("End", new Dictionary<string, object> { ["rect"] = new Rect(2, 1, 1, 1) });
            // The imported bytes clear the screen, print Hello, move the cursor one cell right
            // with ESC[C, then print world.
            return (lib.Video.LayerToANS(new List<Tag> { end }, "f", 0), lib.Video.ANSToFormatString(System.Text.Encoding.ASCII.GetBytes("\x1b[2JHello\x1b[Cworld")));
        })();
        // Layer 2 is merged into layer 1 alone, which stays clear where neither drew
        Assert.Equal(2, video.GetLayerCount("f"));
        // Layer 1 now holds B and C, with columns 0 and 3 still unwritten.
        Assert.Equal("\0BC\0", new string(Enumerable.Range(0, 4).Select(c => video.GetChar(c, 0, "f", 1)).ToArray()));
        video.FlattenLayers(new List<string> { "f" }, out var flat, out _, out _);
        // Flattening lets layer 0 show through the transparent cells, so row 0 reads aBCd.
        Assert.Equal("aBCd", new string(flat, 0, 4));
        // The ANS export ends at the End tag's cell, as the format-string export does
        Assert.Equal("abcdef", System.Text.RegularExpressions.Regex.Replace(ans, "\x1b\\[[0-9;]*[A-Za-z]", ""));
        // Text after a sequence the import does not draw is kept
        Open(lib => { lib.Video.AddStack("g", 20, 1, false); lib.Video.Print("<<N:g>>" + text); return 0; })();
        // The cursor move leaves column 5 unwritten between Hello and world, which reads as a
        // space.
        Assert.Equal("Hello world", new string(Enumerable.Range(0, 11).Select(c => video.GetChar(c, 0, "g")).ToArray()).Replace('\0', ' '));
    }

    [Fact]
    public void AProcessKeepsItsRootThreadAndInsertsShortcutsAtAnyPlace()
    {
        Boot();
        Assert.True(WaitScreen("ConnectOS - Main Menu"));
        var root = Open(lib => lib.VProcess.GetRootThread())();
        // The root thread is the one with no parent.
        Assert.Null(root.ParentThread);
        KInput.InputEvent Key(KeyCode code) => new KInput.InputEvent(new KInput.KeyPressed(false, code, "\0", new KInput.KeyModifierState(false, false, false)));
        var names = Open(lib =>
        {
            // Help goes in at 0, Exit in front of it at 0, then Save at index 2 after both, giving
            // Exit,Help,Save.
            lib.Input.ShortcutKeys.Clear();
            lib.Input.InsertShortcut(0, Tuple.Create("Help", Key(KeyCode.F2)));
            lib.Input.InsertShortcut(0, Tuple.Create("Exit", Key(KeyCode.F1)));
            lib.Input.InsertShortcut(2, Tuple.Create("Save", Key(KeyCode.F3)));
            return string.Join(",", lib.Input.ShortcutKeys.Select(s => s.Item1));
        })();
        Assert.Equal("Exit,Help,Save", names);
    }

    [Fact]
    public void DialogsReturnTheButtonOrTextChosen()
    {
        Boot();
        Assert.True(WaitScreen("Computer Info"));
        // Dialogs from Open draw on the custom terminal, so it must be active for keys to reach
        // them.
        PC.ActiveTerminal = (int)Computer.SpecialTerms.Custom;
        int Ask(Action answer)
        {
            // Buttons are numbered in list order: OK 0, Retry 1, Cancel 2.
            var choice = Open(lib => lib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Sure?", UserLib.ButtonAttribute.GenList(new List<string> { "OK", "Retry", "Cancel" })));
            Assert.True(WaitScreen("Sure?"), Harness.Screen());
            answer();
            return choice();
        }
        // r picks Retry by its letter and Return picks OK; F1 and a click on Cancel both give 2.
        Assert.Equal(1, Ask(() => Harness.Type("r")));
        Assert.Equal(0, Ask(() => Harness.Type("\n")));
        Assert.Equal(2, Ask(() => Harness.Keys(KeyCode.F1)));
        Assert.Equal(2, Ask(() =>
        {
            var rows = Harness.Screen().Split('\n');
            int row = Array.FindIndex(rows, r => r.Contains("Cancel"));
            // Finds the Cancel text's row and column on screen and clicks that cell.
            ClickCell(rows[row].IndexOf("Cancel"), row);
        }));
        // max: 4 keeps only the first four characters typed, so Morpheus comes back as Morp.
        var text = Open(lib => lib.Forms.ShowInputDialog(Styles.InputBoxAttributes, "Name?", max: 4));
        Assert.True(WaitScreen("Name?"));
        Harness.Type("Morpheus\n");
        Assert.Equal("Morp", text());
        var typed = Open(lib => lib.Input.GetInput(null, null, 4));
        // A backspace at the start does nothing, ab then backspace leaves a, and cdef is cut at
        // four characters, giving acde.
        Harness.Type("\bab\bcdef\n");
        Assert.Equal("acde", typed());
        // A progress callback that reaches exactly 100% ends the dialog
        Assert.True(Open(lib => lib.Forms.ShowProgressDialog(new UserLib.ProgressOptions(Styles.ProgressBoxAttributes, o => o.Percent = 1.0, 0d, "")))());
    }

    [Fact]
    public void FileDialogWalksTheDirectoriesAndReturnsThePickedFile()
    {
        Boot();
        Assert.True(WaitScreen("Computer Info"));
        PC.ActiveTerminal = (int)Computer.SpecialTerms.Custom;
        PC.VFS.AddDirectory("/Documents/sub", false);
        ((VFS.Directory)PC.VFS.GetNode("/Documents")).AddFile("readme", "hello", size: 10);
        // DownArrow and Return enter the sub directory, p goes back up, and Return on readme
        // returns its full path.
        var path = Open(lib => lib.Forms.ShowFileDialog(Styles.LgSelectBoxAttributes.Copy(title: "Open"), "/Documents", "OK", false, true, false));
        Assert.True(WaitScreen("readme"), Harness.Screen());
        Harness.Keys(KeyCode.DownArrow);
        Harness.Type("\n");
        Assert.True(WaitScreen("Viewing: /Documents/sub"), Harness.Screen());
        Harness.Type("p");
        Assert.True(WaitScreen("readme"), Harness.Screen());
        Harness.Type("\n");
        Assert.Equal("/Documents/readme", path());
    }

    static void Alt(string key)
    {
        // Alt stays held while the key is typed, so the program sees the chord.
        Input.PressKey(KeyCode.LeftAlt);
        Harness.Type(key);
        Input.ReleaseKey(KeyCode.LeftAlt);
    }

    [Fact]
    public void TerminalDialsLocalAndTheSysopFromTheDirectoryAndHangingUpFreesTheLine()
    {
        Boot();
        Assert.True(WaitScreen("Computer Info"));
        Harness.Type("t");
        Assert.True(WaitScreen("(disconnected)"));
        // The first pass dials the first directory entry, the player's own BBS; the second goes
        // one row down to the NPC's.
        foreach (var (down, bbs) in new[] { (false, PC), (true, Sean) })
        {
            Alt("d");
            Assert.True(WaitScreen("Phone Directory"), Harness.Screen());
            if (down) Harness.Keys(KeyCode.DownArrow);
            Harness.Type("\n");
            Assert.True(WaitScreen("(connected)"), Harness.Screen());
            Assert.True(WaitScreen("Username:"), Harness.Screen());
            Assert.Contains(bbs.BBS.Value.BBSName, Harness.Screen());
            Harness.Type("zq");
            Assert.True(WaitScreen("zq"), Harness.Screen());
            Assert.True(bbs.GetProcess(bbs == PC ? -1 : 0).Modem.IsConnected());
            PC.Hardware["Modem"] = 2;
            // With modem tier 2, a transfer of 1200 takes 1 second on the local call and 8 seconds
            // on the call to the NPC.
            Assert.Equal(TimeSpan.FromSeconds(bbs == PC ? 1 : 8), PC.GetProcess().Modem.GetTransferTime(1200));
            Alt("h");
            Assert.True(WaitScreen("Do you really want to Hangup?"), Harness.Screen());
            Harness.Type("\n");
            Assert.True(WaitScreen("NO CARRIER"), Harness.Screen());
            // Hanging up must also drop the answering side's connection.
            Assert.True(Wait(() => !bbs.GetProcess(bbs == PC ? -1 : 0).Modem.IsConnected()));
        }
    }

    [Fact]
    public void TheLineMirrorsWhatItPrintsToTheCallerAtTheSameMargin()
    {
        Boot();
        Assert.True(WaitScreen("Computer Info"));
        Harness.Type("t");
        Assert.True(WaitScreen("(disconnected)"));
        Alt("d");
        Assert.True(WaitScreen("Phone Directory"), Harness.Screen());
        Harness.Type("\n");
        Assert.True(WaitScreen("Username:"), Harness.Screen());
        Harness.Type("y");
        Assert.True(WaitScreen("Username: y"), Harness.Screen());
        var done = new ManualResetEventSlim();
        // Prints through line -1's client video from row 20 with a left margin of 4, so cd lands
        // at column 4 of row 21.
        PC.GetProcess(-1).StartMethod(vthread =>
        {
            vthread.VProcess.UserLib.Client.Video.SetCursorPos(0, 20);
            vthread.VProcess.UserLib.Client.Video.PrintString("ab\ncd", left: 4);
            done.Set();
        });
        // The caller's terminal runs the print once the key that the login waits for comes in
        Harness.Type("z");
        Assert.True(Wait(() => done.IsSet), Harness.Screen());
        // Both the active screen and line -1's screen show cd at the same column.
        Assert.Equal(4, Harness.Screen().Split('\n')[21].IndexOf("cd"));
        Assert.Equal(4, Harness.Screen(-1).Split('\n')[21].IndexOf("cd"));
    }

    [Fact]
    public void TerminalAnswersBadNumberBusyAndNoAnswerAsTheLinesAllow()
    {
        Boot();
        Assert.True(WaitScreen("Computer Info"));
        // The player's Terminal shows each answer, dialled as its directory dials, and hangs up after it
        var terminal = (Terminal)PC.GetProcess(-2).StartProgram(typeof(Terminal), new object[] { null }).Executable;
        // Polled until the program shows its disconnected status, so it is ready to dial.
        Assert.True(Wait(() => terminal.DefaultStatus == "Telecom Terminal (disconnected)"));
        void Dial(string number, string answer)
        {
            terminal.DialNumber(number);
            Assert.True(WaitScreen(answer), Harness.Screen());
            Assert.True(WaitScreen("NO CARRIER"), Harness.Screen());
        }
        // A number that belongs to no computer answers BAD NUMBER.
        Dial("555-0000", "BAD NUMBER");
        var caller = Computer.CreateComputer();
        // A throwaway computer takes the NPC's line so the next dial gets BUSY.
        Assert.Equal(KModem.ConnectResult.Success, caller.GetProcess(-2).Modem.Connect(Sean.PhoneNumber, out _));
        Dial(Sean.PhoneNumber, "BUSY");
        // With no lines, the existing caller is dropped and a new dial gets NO ANSWER.
        Sean.Lines = 0;
        Assert.True(Wait(() => !caller.GetProcess(-2).Modem.IsConnected()));
        Dial(Sean.PhoneNumber, "NO ANSWER");
        // A terminal given a number leaves when the call fails
        PC.GetProcess(-2).StartProgram(typeof(Terminal), Sean.PhoneNumber);
        // Exactly one Terminal thread must remain, the one started without a number.
        Assert.True(Wait(() => PC.GetProcess(-2).Threads.Count(t => t.Executable is Terminal) == 1), Harness.Screen());
    }

    [Fact]
    public void ConnectedModemsCancellingEachOtherAtOnceBothGetThrough()
    {
        Boot();
        Assert.True(WaitScreen("Computer Info"));
        var modem = Computer.CreateComputer().GetProcess(-2).Modem;
        // line is the answering side's modem for this call.
        Assert.Equal(KModem.ConnectResult.Success, modem.Connect(PC.PhoneNumber, out var line));
        var both = System.Threading.Tasks.Task.Run(() =>
        {
            lock (line) // the line is in its own cancel when the caller sends one
            {
                // The caller's cancel runs on another task while this one holds the line's lock;
                // both.Wait finishing within 10 seconds shows the two cancels don't block each
                // other.
                System.Threading.Tasks.Task.Run(modem.SendRemoteCancel);
                Thread.Sleep(500);
                line.SendRemoteCancel();
            }
        });
        Assert.True(both.Wait(10000));
    }

    [Fact]
    public void AComputerWithoutServerLinesTakesFewerModemsAndHasNoneActive()
    {
        Harness.NewGame();
        var computer = Computer.CreateComputer();
        // After setting Modems to 2 on a new computer, ModemsActive must be false.
        computer.Modems = 2;
        Assert.False(computer.ModemsActive);
    }
}
