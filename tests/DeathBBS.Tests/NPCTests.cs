/*
 * Tests the NPC Sean's scripts and AI against the player's board. PlayersBBS starts a new game
 * with AI off and one module on the main menu, sets Monday 10:00, and weights that module's tasks;
 * Run then advances game time in half-second steps until a condition holds or real time runs out.
 * Done turns the AI and fast-forward off and reloads the filters, and each test that turns the AI
 * on calls it in finally so later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

public class NPCTests
{
    /// <summary>
    /// Sean's character ID, used as the key into Character.Characters and into mailboxes.
    /// </summary>
    static readonly Guid Sean = Guid.Parse("ce552796-01f1-4793-a6db-b7e693c7de0e");
    static readonly Guid MailID = Guid.Parse("cc163290-c25a-470b-9de2-50bf41749261");
    static readonly Guid FilesID = Guid.Parse("1154397a-1fde-40e9-85fa-88cd0e093eec");

    // A new game, AI off, whose player's BBS answers with the module on its main menu, at Monday 10:00 (in
    // Sean's schedule); Sean's task filters weigh that module's tasks x100 (leaving weighs 1).
    static BBS PlayersBBS(Guid moduleID, char key, string module)
    {
        Harness.NewGame();
        NPC.AIEnabled = false;
        var computer = Harness.Computer;
        computer.Character.SetFlag("tutorial");
        computer.Hardware["Special0"] = 0;
        var bbs = computer.BBS.Value;
        // Installs the module through the recipe callback; Startup afterwards brings the computer
        // up with the module in place.
        BBS.Module.RecipeCallback(computer, true, moduleID, 1);
        bbs.GetPage("Main Menu").SetOption(bbs.GetModule(moduleID), key);
        computer.Startup();
        Clock.Game.SetTime(new DateTime(1995, 1, 2, 10, 0, 0));
        // Reloading the filters drops any earlier additions before the weight-100 filter for Sean
        // is added; Done reloads them again to remove it.
        NPC.Task.Filter.ImportFilters();
        NPC.Task.Filter.Filters.Add(new NPC.Task.Filter { CharacterID = Sean, Module = module, Weight = 100 });
        return bbs;
    }

    // Game time runs on, fast-forwarded as Ctrl does, until the condition holds
    static bool Run(Func<bool> condition, double seconds = 20)
    {
        // The limit is measured in real time, not game time.
        var end = DateTime.Now.AddSeconds(seconds);
        Clock.Game.FastForward = true;
        Clock.Game.FastPercent = 1;
        while (!condition() && DateTime.Now < end)
        {
            // Each loop adds half a game second and sleeps 1 ms, giving the AI a chance to act
            // between steps.
            Clock.Game.AddSeconds(0.5);
            Thread.Sleep(1);
        }
        // The condition is checked once more, so a success that comes just at the limit still
        // counts.
        return condition();
    }

    static void Done()
    {
        NPC.AIEnabled = false;
        Clock.Game.FastForward = false;
        Clock.Game.FastPercent = 0;
        NPC.Task.Filter.ImportFilters();
    }

    static string SeansScreen() => string.Join("\n", Scenes.ScreenText(Character.Characters[Sean].Computer.GetProcess()));

    [Fact]
    public void ScriptsFillVarsAndRunForDialoguesAndEvents()
    {
        Harness.NewGame();
        NPC.AIEnabled = false;
        Guid player = Harness.Computer.CharacterID, computer = Harness.Computer.ID;
        // An unknown variable such as %x_y% is left as it was.
        Assert.Equal("Sean to New User on New BBS %x_y%",
            Processing.ReplaceVars("%s_username% to %r_username% on %c_bbsname% %x_y%", Sean, player, computer));

        // A dialogue counts as offered only when its probability under StartMail is exactly 1.
        Func<string, bool> offered = id => Dialogue.GetDialogueProbs(Sean, player, computer, "StartMail").Any(x => x.dialogue.ID == id && x.probability == 1);
        Assert.True(offered("MailHello"));
        Assert.False(offered("MailFiles"));
        // Running MailHello's actions turns it off, so it is not offered a second time.
        Dialogue.Dialogues["MailHello"].ExecuteActions(Sean, player, computer, true);
        Assert.False(offered("MailHello"));

        // The event fires one game minute later and sets the flag that enables MailFiles;
        // advancing 61 seconds lets it run.
        new Event(Clock.Game.Time.AddMinutes(1), "", "", $"set_flag(\"{Sean}\", \"visited_files\")");
        Clock.Game.AddSeconds(61);
        Assert.True(Harness.Until(() => offered("MailFiles"), 2));
    }

    [Fact]
    public void NPCCallsLogsInLeavesMailAndAnswersTheReply()
    {
        var bbs = PlayersBBS(MailID, 'M', "Mail");
        var mail = (BBS.Mail)bbs.GetModule(MailID);
        var player = Harness.Computer.CharacterID;
        var modem = Character.Characters[Sean].Computer.GetProcess().Modem;
        try
        {
            // With the AI off, five game minutes pass without any session, and Sean's terminal
            // never dials.
            Run(() => Clock.Game.Time.Minute >= 5);
            Assert.Empty(bbs.SessionHistory);
            Assert.Contains("Telecom Terminal (disconnected)", SeansScreen());
            Assert.DoesNotContain("ATDT", SeansScreen());

            NPC.AIEnabled = true;
            // Success needs a completed session plus Sean's modem hung up.
            Assert.True(Run(() => bbs.SessionHistory.Any(x => x.Logout.HasValue) && !modem.IsConnected()), SeansScreen());
            var hello = mail.Messages[player].Single();
            Assert.Equal(("Hello from Sean", Sean), (hello.Subject, hello.Sender));
            Assert.StartsWith("Hi New User,", hello.Body.String);
            Harness.ComputerView();
            Assert.True(Harness.WaitScreen("Unread emails     1"), Harness.Screen());
            // Row 6 of the player's screen names Sean as the sender.
            Assert.Contains("Sean", Harness.Screen().Split('\n')[6]);

            var body = new UserFile.Text { String = "Any new files?" };
            body.Tags.Add(new Tag("Dialogue", new Dictionary<string, object> { { "id", "MailFiles" } }));
            var ask = new BBS.Message(Harness.Computer.ID, player, Sean, "New files?", body);
            mail.Messages[player].Add(ask);
            // The question goes into both mailboxes, and its tag carries the MailFiles dialogue
            // that Sean answers.
            mail.Messages[Sean].Add(ask);
            // Jumping three hours ahead moves on to Sean's next call.
            Clock.Game.AddSeconds(3 * 3600);
            // Waits for the reply to be marked, a second completed session and the modem hanging
            // up.
            Assert.True(Run(() => ask.Replied && bbs.SessionHistory.Count(x => x.Logout.HasValue) == 2 && !modem.IsConnected()), SeansScreen());
            Assert.True(ask.Read);
            Assert.Contains("Thanks for calling!", SeansScreen());
            Assert.Contains(mail.Messages[player], x => x.Sender == Sean && x.Body.String.StartsWith("Working on it, New User."));
        }
        finally { Done(); }
    }

    [Fact]
    public void NPCHangsUpWhereAPromptOffersNoWayOn()
    {
        var bbs = PlayersBBS(FilesID, 'F', "Files");
        try
        {
            NPC.AIEnabled = true;
            Assert.True(Run(() => bbs.SessionHistory.Any(x => x.Logout.HasValue)), SeansScreen());
            // The Files visit sets the visited_files flag on Sean.
            Assert.True(Character.Characters[Sean].IsFlagSet("visited_files", -1));
            // After Sean hangs up, the terminal shows NO CARRIER.
            Assert.True(Run(() => SeansScreen().Contains("NO CARRIER")), SeansScreen());
        }
        finally { Done(); }
    }
}
