using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class KernelTests
{
    static Computer PC => Harness.Computer;

    // Waits while moving the game clock on, so the programs' sleeps pass quickly.
    static bool Wait(Func<bool> condition, double seconds = 20) =>
        Harness.Until(() => { Clock.Game.AddSeconds(0.5); return condition(); }, seconds);

    static bool WaitScreen(string text, int? terminal = null) => Wait(() => Harness.Screen(terminal).Contains(text));

    // A new game whose player computer has its OS installed (and the setup done, with tutorial), in the computer view.
    static void Boot(bool tutorial = true)
    {
        Harness.NewGame();
        PC.Hardware["Special0"] = 0;
        if (tutorial) PC.Character.SetFlag("tutorial");
        Harness.ComputerView();
    }

    // A left click on the screen's cell, through the room's raycast as the host does it.
    static void ClickCell(int col, int row)
    {
        var screen = Harness.Room.Computer.GetComponentInChildren<UScreen>().transform;
        var local = new Vector3((col * 8 + 4 + 15) / 670f - 0.5f, 0.5f - (row * 16 + 8 + 15) / 430f, 0);
        Physics.MouseOver = screen.GetComponent<Collider>();
        Physics.MousePoint = new Vector3(local.x * screen.localScale.x + screen.position.x, local.y * screen.localScale.y + screen.position.y, screen.position.z);
        Input.SetMouseButton(0, true);
        Harness.Tick();
        Input.SetMouseButton(0, false);
        Harness.Tick();
        Physics.MouseOver = null;
    }

    // Runs the action as a thread of the terminal's process (as a program would) and returns its result.
    static T RunOn<T>(int terminal, Func<UserLib, T> action)
    {
        T result = default;
        var done = new ManualResetEventSlim();
        PC.GetProcess(terminal).StartMethod(vthread => { try { result = action(vthread.VProcess.UserLib); } finally { done.Set(); } });
        Assert.True(Wait(() => done.IsSet));
        return result;
    }

    [Fact]
    public void ComputerShowsBiosAndInsertDiskUntilTheOsIsInstalled()
    {
        Harness.NewGame();
        Harness.ComputerView();
        Assert.True(WaitScreen("Synthetic BIOS"), Harness.Screen());
        Assert.True(WaitScreen("Please insert system disk"), Harness.Screen());
        Assert.Contains("POST SUCCESS", Harness.Screen());
        Assert.Equal((int)Computer.SpecialTerms.Console, PC.ActiveTerminal);
    }

    [Fact]
    public void SetupWizardTakesTheAnswersAndRefusesAnEmptyOne()
    {
        Boot(tutorial: false);
        Assert.True(WaitScreen("Welcome to ConnectOS"), Harness.Screen());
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
        Harness.Type("secret");
        Assert.True(WaitScreen("******"), Harness.Screen());
        Assert.DoesNotContain("secret", Harness.Screen());
        Harness.Type("\n");
        Assert.True(WaitScreen("Name your BBS."));
        Harness.Type("Zion BBS\n");
        Assert.True(WaitScreen("Setup complete!"), Harness.Screen());
        var me = PC.Character;
        Assert.Equal(("Neo", "Trinity", "secret", "Zion BBS"), (me.FirstName, me.Username, me.Password, PC.BBS.Value.BBSName));
    }

    [Fact]
    public void MainMenuShowsTheStatsPanelsAndItsButtonsStartPrograms()
    {
        Boot();
        Assert.True(WaitScreen("ConnectOS - Main Menu"), Harness.Screen());
        var screen = Harness.Screen();
        foreach (var text in new[] { "Today's Stats", "Recent Callers", "Computer Info", PC.PhoneNumber, "Telecom Terminal", "Text Paint" })
            Assert.Contains(text, screen);
        ClickCell(12, 17);
        Assert.True(WaitScreen("Telecom Terminal (disconnected)"), Harness.Screen());
        Input.PressKey(KeyCode.LeftAlt);
        Harness.Type("x");
        Input.ReleaseKey(KeyCode.LeftAlt);
        Assert.True(WaitScreen("Do you really want to Exit?"), Harness.Screen());
        Harness.Type("\n");
        Assert.True(WaitScreen("ConnectOS - Main Menu"), Harness.Screen());
        Harness.Type("u");
        Assert.True(WaitScreen("User Manager"), Harness.Screen());
    }

    [Fact]
    public void HelpOpensOnTheCustomTerminalAndShutdownEndsEveryThread()
    {
        Boot();
        Assert.True(WaitScreen("ConnectOS - Main Menu"));
        Harness.Keys(KeyCode.F2);
        Assert.True(Wait(() => PC.ActiveTerminal == (int)Computer.SpecialTerms.Custom));
        Assert.True(WaitScreen("ConnectOS Help"), Harness.Screen());
        var processes = Enumerable.Range(-3, 9).Select(t => PC.GetProcess(t)).ToList();
        PC.Shutdown();
        Assert.False(PC.On);
        Assert.Equal("", Harness.Screen());
        Assert.All(processes, p => Assert.Empty(p.Threads));
        PC.Startup();
        Assert.True(WaitScreen("ConnectOS - Main Menu"), Harness.Screen());
    }

    [Fact]
    public void PrintMarkupLandsInTheRightCellsAndColours()
    {
        Boot();
        Assert.True(WaitScreen("ConnectOS - Main Menu"));
        RunOn(-3, lib =>
        {
            lib.Video.AddStack("t", 40, 5, false);
            lib.Video.Print("<<N:t>><<S:white:black:1>><<P:2:1>><<A:ltred:blue>>Hi<<A:-1:2>>!<<R:1:1>>x<<P:0:3>><<J:C>>mid<<P:0:4>><<T:3>>trunc");
            return 0;
        });
        var video = PC.GetProcess(-3).Video;
        string Row(int row) => new string(Enumerable.Range(0, 40).Select(c => video.GetChar(c, row, "t")).ToArray()).Replace('\0', ' ');
        Assert.Equal("  Hi!", Row(1).TrimEnd());
        Assert.Equal("x", Row(2).Trim());
        Assert.Equal(5, Row(2).IndexOf('x'));
        Assert.Equal(new string(' ', 18) + "mid", Row(3).TrimEnd());
        Assert.Equal("tru", Row(4).TrimEnd());
        var hi = video.GetAttribute(2, 1, "t");
        var bang = video.GetAttribute(4, 1, "t");
        Assert.Equal((Color16.LtRed, Color16.Blue), (hi.Fore, hi.Back));
        Assert.Equal((Color16.LtRed, Color16.Green), (bang.Fore, bang.Back));
        Assert.Equal((Color16.White, Color16.Black), (video.GetAttribute(0, 0, "t").Fore, video.GetAttribute(0, 0, "t").Back));
    }

    [Fact]
    public void DialogsReturnTheButtonOrTextChosen()
    {
        Boot();
        Assert.True(WaitScreen("ConnectOS - Main Menu"));
        PC.ActiveTerminal = (int)Computer.SpecialTerms.Custom;
        var buttons = new List<string> { "OK", "Retry", "Cancel" };
        int Ask(Action answer)
        {
            int choice = -2;
            var done = new ManualResetEventSlim();
            PC.GetProcess(-3).StartMethod(vt => { choice = vt.VProcess.UserLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Sure?", UserLib.ButtonAttribute.GenList(buttons)); done.Set(); });
            Assert.True(WaitScreen("Sure?"), Harness.Screen());
            answer();
            Assert.True(Wait(() => done.IsSet), Harness.Screen());
            return choice;
        }
        Assert.Equal(1, Ask(() => Harness.Type("r")));
        Assert.Equal(0, Ask(() => Harness.Type("\n")));
        Assert.Equal(2, Ask(() => Harness.Keys(KeyCode.F1)));
        Assert.Equal(2, Ask(() =>
        {
            var rows = Harness.Screen().Split('\n');
            int row = Array.FindIndex(rows, r => r.Contains("Cancel"));
            ClickCell(rows[row].IndexOf("Cancel"), row);
        }));
        string text = "";
        var typed = new ManualResetEventSlim();
        PC.GetProcess(-3).StartMethod(vt => { text = vt.VProcess.UserLib.Forms.ShowInputDialog(Styles.InputBoxAttributes, "Name?", max: 4); typed.Set(); });
        Assert.True(WaitScreen("Name?"));
        Harness.Type("Morpheus\n");
        Assert.True(Wait(() => typed.IsSet));
        Assert.Equal("Morp", text);
    }
}
