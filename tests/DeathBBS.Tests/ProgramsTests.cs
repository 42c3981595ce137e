/*
 * Drives the game's built-in programs from the main menu of a freshly set-up computer, in the file
 * manager, paint, calendar and compiler tests. Each test gets its computer from Menu, then acts
 * only through simulated keys, clicks and mouse drags. It checks the result on the rendered screen
 * text, in the virtual file system or in recipe progress. The helpers Wait, Click and Alt poll
 * until the screen or process reaches the expected state before acting, so input never lands on a
 * screen that is not yet drawn.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class ProgramsTests
{
    // A new game whose computer has its OS and has been set up, at Sapphire's main menu.
    static Computer Menu()
    {
        // Each test starts from its own new game, so no file, event or compile progress carries
        // over between tests.
        Harness.NewGame();
        var computer = Harness.Computer;
        computer.Hardware["Special0"] = 0;
        // The tutorial flag is set before the reboot so that startup goes to the main menu; the
        // test then waits for the "Text Paint" entry to confirm it.
        computer.Character.SetFlag("tutorial");
        // The shutdown and startup let the hardware and flag changes above take effect before the
        // screen is read.
        computer.Shutdown();
        computer.Startup();
        Harness.ComputerView();
        Assert.True(Harness.WaitScreen("Text Paint"), Harness.Screen());
        return computer;
    }

    // The mouse over a cell of the screen with its left button held or not, as a drag goes.
    static void Mouse(int col, int row, bool held)
    {
        Physics.MouseOver = Harness.Room.Computer.Screen.GetComponent<Collider>();
        // Maps a text cell to a point centred on the screen object, with cells 8 wide and 16 tall
        // offset by 19 and 23 across a 670 by 430 area. For example, cell (5, 5) gives x = (40 +
        // 19) / 670 - 0.5 ≈ -0.412 and y = 0.5 - (80 + 23) / 430 ≈ 0.260.
        Physics.MousePoint = new Vector3((col * 8 + 19) / 670f - 0.5f, 0.5f - (row * 16 + 23) / 430f, 0);
        Input.SetMouseButton(0, held);
        // Three ticks let the program see the press or release before the next step moves the
        // mouse again.
        Harness.Tick(3);
    }

    // Clicks the screen where it first shows the text.
    static void Click(string text, int offset = 0)
    {
        // Waiting first means FindIndex below always finds a row, because a missing text fails the
        // assertion instead of giving row -1.
        Wait(text);
        var lines = Harness.Screen().Split('\n');
        int row = Array.FindIndex(lines, l => l.Contains(text));
        // The offset moves the click right from the start of the match. For example,
        // Click("Directory:", 11) lands one cell past the 10-character label and its space, on the
        // value beside it.
        Harness.ClickScreen(lines[row].IndexOf(text) + offset, row);
    }

    static void Alt(string key)
    {
        // An Alt key goes to the newest thread that takes keys; wait until that is the one holding it (not a passing export or dialog).
        Wait(() => Harness.Computer.GetProcess().Threads.First(t => t.RelayCallbacks == VThread.RelayType.None).KeyboardCallbacks.Keys.Any(c => c.Item2 && c.Item3 == (KeyCode)key[0]));
        Input.PressKey(KeyCode.LeftAlt);
        Harness.Type(key);
        Input.ReleaseKey(KeyCode.LeftAlt);
        Harness.Tick();
    }

    static string Line(int row) => Harness.Screen().Split('\n')[row];
    /// <summary>
    /// Compares only first occurrences, and is false while either text is missing. This lets Wait
    /// use it as a sort-order check that also waits for both entries to be drawn.
    /// </summary>
    static bool Before(string a, string b) { var s = Harness.Screen(); return s.Contains(a) && s.Contains(b) && s.IndexOf(a) < s.IndexOf(b); }
    /// <summary>
    /// The current screen is passed as the assertion message, so a timeout shows what was on screen
    /// instead of a bare false.
    /// </summary>
    static void Wait(Func<bool> condition) => Assert.True(Harness.Until(condition), Harness.Screen());
    static void Wait(string text) => Wait(() => Harness.Screen().Contains(text));

    [Fact]
    public void FileManagerSortsRenamesDeletesAndSells()
    {
        var computer = Menu();
        var images = (VFS.Directory)computer.VFS.GetNode("/Images");
        // Two images of different sizes whose name order is the opposite of their size order, so
        // each sort the test cycles through puts them in a different order.
        images.AddFile("pic", new UserFile.Image(), 9 * 1024);
        images.AddFile("big", new UserFile.Image(), 15 * 1024);
        Harness.Type("f");
        Wait("Directory: Documents");
        Click("Directory:", 11);
        Wait("Select Directory");
        // Down arrow then Enter in the directory picker moves the listing off Documents; by name,
        // "big" then sorts before "pic".
        Harness.Keys(KeyCode.DownArrow);
        Harness.Type("\n");
        Wait(() => Before("big.Image", "pic.Image"));
        Harness.Type("o");
        Wait("Viewed \u001e");
        Harness.Type("o");
        Wait(() => Before("pic.Image", "big.Image")); // by size: 9K before 15K
        Harness.Type("m");
        Harness.Type("r");
        Wait("File name");
        // The rename prompt starts with the old name, so typing "2" gives pic2 and not a name of
        // "2" alone.
        Harness.Type("2\n");
        Wait(() => computer.VFS.ValidPath("/Images/pic2") && !computer.VFS.ValidPath("/Images/pic"));
        Wait("pic2.Image");
        Harness.Type("d");
        Wait("Delete \"pic2.Image\"?");
        Harness.Type("\n");
        Wait(() => !computer.VFS.ValidPath("/Images/pic2") && !Harness.Screen().Contains("pic2.Image"));

        // Sell: licences move to the Files module, no more than the file holds
        Recipe.Recipes[Guid.Parse("1154397a-1fde-40e9-85fa-88cd0e093eec")].Build(computer);
        // The installed library carries 3 licences, which sets the 1-3 range of the sell prompt
        // below. Asking for 4 shows an error, and Enter dismisses it back to the same prompt.
        Resource.InstallResourceFile(Guid.Parse("248e5180-c2bd-4385-80fe-444ddbc69840"), computer.VFS, true, 3);
        Click("Directory:", 11);
        Wait("Select Directory");
        Harness.Keys(KeyCode.DownArrow);
        Harness.Type("\n");
        Wait("ANSILib.Library");
        Harness.Type("m");
        Harness.Type("s");
        Wait("Number of licenses (1-3)");
        Harness.Type("4\n");
        Wait("Invalid license count!");
        Harness.Type("\n");
        Wait("Number of licenses (1-3)");
        Harness.Type("2\n");
        Wait("Move 2 licenses");
        Harness.Type("\n");
        // Of the 3 licences, 2 move into the Files module's data directory named after the recipe
        // built above and 1 stays in /Libraries.
        Wait(() => ((VFS.File)computer.VFS.GetNode("/Libraries/ANSILib")).Licenses == 1);
        Assert.Equal(2, ((VFS.File)computer.VFS.GetNode("/System/ModuleData/BBS+Files_1154397a-1fde-40e9-85fa-88cd0e093eec/files/ANSILib")).Licenses);
    }

    [Fact]
    public void PaintDrawsABoxSavesLoadsExportsAndImportsIt()
    {
        var computer = Menu();
        Click("Text Paint");
        Wait("[Draw]");
        Harness.Type("s");
        Wait("[Selection]");
        // Pressing and releasing with the selection tool on an empty spot first, so the box tool
        // then starts from a canvas with no selection.
        Mouse(5, 5, true); // a click that selects nothing
        Mouse(5, 5, false);
        Harness.Type("b");
        Wait("[Box]");
        Mouse(5, 5, true);
        // During a drag the box is drawn on layer 1 above the base layer, and it is written into
        // "base" only on release, which the check of the buffer below waits for.
        Wait(() => computer.GetProcess().Video.ActiveLayerIdx == 1); // the tool took the press
        Mouse(12, 9, true);
        Wait(() => Line(9).Contains("È"));
        Mouse(12, 9, false);
        // The base text buffer is row-major with 80 columns, so index 5 * 80 + 5 = 405 is the cell
        // at column 5, row 5, where the drag began.
        Wait(() => computer.GetProcess().Video.GetLayer("base", 0).TextBuffer[5 * 80 + 5] == 'É');
        // Row 5 as drawn is kept to check that reloading and reimporting reproduce the same top
        // edge exactly.
        var box = Line(5);

        Alt("s");
        Wait("Name:");
        // Offset 7 is two cells past the 5-character "Name:" label, inside the entry field.
        Click("Name:", 7);
        Harness.Type("pic\n");
        Wait(() => computer.VFS.ValidPath("/Images/pic"));
        Alt("c");
        Wait("Clear Canvas?");
        Harness.Type("\n");
        Wait(() => !Harness.Screen().Contains("É"));
        Alt("r");
        Wait("Load File");
        // Enter in the load dialog opens the entry already selected there, which brings back the
        // saved drawing of row 5.
        Harness.Type("\n");
        Wait(() => Line(5) == box);

        var ans = Path.Combine(Path.GetTempPath(), "paint-test.ans");
        // Deleting any old export first means File.Exists below only turns true once this run has
        // written the file.
        File.Delete(ans);
        Harness.Debug("program.export " + ans);
        Wait(() => File.Exists(ans));
        Alt("c");
        Wait("Clear Canvas?");
        Harness.Type("\n");
        Wait(() => !Harness.Screen().Contains("É"));
        Harness.Debug("program.import " + ans);
        Wait(() => Line(5) == box);
    }

    [Fact]
    public void CalendarListsUpcomingAndPastEvents()
    {
        var computer = Menu();
        computer.Character.Events.Add(new Event(Clock.Game.Time.AddDays(1), "Dentist", "See the dentist.", null));
        computer.Character.Events.Add(new Event(Clock.Game.Time.AddDays(-2), "Party", "It was fun.", null));
        Harness.Type("e");
        // The upcoming view lists the event a day ahead and hides the one two days past; the
        // second Show option below reverses that.
        Wait("1     Dentist");
        Assert.DoesNotContain("Party", Harness.Screen());
        Click("Show:", 6);
        Wait("Select Events");
        Harness.Keys(KeyCode.DownArrow);
        Harness.Type("\n");
        Wait("2     Party");
        Wait("It was fun.");
        Assert.DoesNotContain("Dentist", Harness.Screen());
    }

    [Fact]
    public void CompilerBuildsOnlyInMaintenanceAndKeepsProgress()
    {
        var computer = Menu();
        var recipe = Recipe.Recipes[Guid.Parse("248e5180-c2bd-4385-80fe-444ddbc69840")]; // ANSILib, needs BBSKit
        Resource.InstallResourceFile(Guid.Parse("823e7713-b0a6-4065-a50f-28d44e27d154"), computer.VFS, true);
        Harness.Type("p");
        Wait("All Requirements Met");
        // The two trailing spaces keep the match off other text that contains "Compile", such as
        // the "Program Compiler" title.
        Click("Compile  ");
        Wait("Cannot compile: BBS not in maintenance mode");
        Harness.Type("c");
        // Progress stays at -1, meaning no compile is running, for the whole one-unit wait while
        // the BBS is out of maintenance mode.
        Assert.False(Harness.Until(() => recipe.GetProgress(computer) != -1, 1));

        computer.BBS.Value.CurrentMode = BBS.Mode.Maintenance;
        Harness.Keys(KeyCode.DownArrow);
        Harness.Type("c");
        Wait("Compiling");
        // Progress is counted in thousandths of the adjusted time's seconds, so moving the clock
        // by half that time should reach half of time * 1000.
        Clock.Game.AddSeconds(recipe.GetAdjustedTime(computer) / 2);
        Wait(() => recipe.GetProgress(computer) >= recipe.GetAdjustedTime(computer) * 500);
        Harness.Type("c"); // cancel, then leave the compiler
        Wait(() => !Harness.Screen().Contains("Compiling"));
        // The percentage from raw progress, capped at 100. For example, an adjusted time of 600 s
        // and progress of 330000 give 330000 / 600000 * 100 = 55.
        var done = (int)Math.Min(100, (float)recipe.GetProgress(computer) / (recipe.GetAdjustedTime(computer) * 1000) * 100);
        // Cancelling at least halfway and before the end must give 50 to 99, and the value must
        // reappear as "Done: n%" after leaving and reopening the compiler.
        Assert.InRange(done, 50, 99);
        Alt("x");
        Wait("Text Paint");
        Harness.Type("p");
        Wait($"Done: {done}%");
        Assert.True(computer.VFS.ValidPath("/Sources/BBSKit")); // a source is needed, not used up

        Harness.Type("c");
        Wait("Compiling");
        // As at normal speed, the clock crosses the last percent in small steps, each seen by the dialog
        int total = recipe.GetAdjustedTime(computer) * 1000;
        // Jumps straight to 99% of the total, leaving only the last percent to be covered in
        // 2-second steps.
        Clock.Game.AddSeconds((total * 0.99 - recipe.GetProgress(computer)) / 1000);
        for (int progress; (progress = recipe.GetProgress(computer)) != -1; )
        {
            Clock.Game.AddSeconds(2);
            // Each step waits for progress to move 2000 further or to hit the total, or for -1
            // once the compile ends. The Math.Min covers a last step shorter than 2000.
            Wait(() => recipe.GetProgress(computer) is var now && (now == -1 || now >= Math.Min(progress + 2000, total)));
        }
        Wait(() => computer.VFS.ValidPath("/Libraries/ANSILib") && recipe.GetProgress(computer) == -1);
        // The library now shows up in the list with a count of 1.
        Wait("ANSILib                1");
        Wait(() => Harness.UI.FundsAmount.text.Contains("compiled")); // the notification
    }

    [Fact]
    public void CompilerListScrolledThenFilteredIsStillDrawn()
    {
        var computer = Menu();
        Resource.InstallResourceFile(Guid.Parse("823e7713-b0a6-4065-a50f-28d44e27d154"), computer.VFS, true); // BBSKit
        Resource.InstallResourceFile(Guid.Parse("ed8ed9d5-20d3-4c6b-b08c-7a05ddfa723a"), computer.VFS, true); // NetKit
        Harness.Type("p");
        Click("Type:", 7);
        Wait("Select Type");
        Harness.Keys(KeyCode.DownArrow);
        Harness.Type("\n");
        Wait("BBS List");
        // Presses down once per poll until the tenth module is drawn, so the list has scrolled
        // before the filter shrinks it.
        Wait(() => { Harness.Keys(KeyCode.DownArrow); return Harness.Screen().Contains("Voting"); }); // the last of ten modules
        Click("Show:", 7);
        Click("Missing dependencies");
        // With the filter applied, only three modules remain. Those rows lay above the scrolled
        // position, and the check is that they are still drawn.
        Harness.Type("\n"); // three modules
        Wait(() => Harness.Screen().Contains("Graffiti") && Harness.Screen().Contains("Payment"));
        Assert.Contains("Program Compiler", Harness.Screen());
    }

}
