/*
 * Drives each BBS module end to end through the game's terminal and then checks the module's state
 * as well as the screen. Call starts a local call into the player's board, installs the module
 * from its recipe on a main-menu key, runs an optional setup and logs in. After that, At waits for
 * screen text before typing keys, See only waits, Fast holds Ctrl to fast-forward, and Pick clicks
 * a dialogue on the tag keyboard. Some tests skip the call: they start a new game and use Install
 * alone, then drive module methods such as maintenance, file moves and NPC task weights directly.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

public class ModulesTests
{
    /// <summary>
    /// Each recipe GUID is parsed by Install, which builds the recipe and then finds the module
    /// under that same GUID; BBSKitID is never installed and only serves as the resource file
    /// passed to AddResourceFile.
    /// </summary>
    const string MailID = "cc163290-c25a-470b-9de2-50bf41749261", MessagesID = "5c74e047-ee76-4aac-984b-79a10f9e9822",
        GraffitiID = "2554bafb-7eb5-4459-a836-d5b62307207e", FilesID = "1154397a-1fde-40e9-85fa-88cd0e093eec",
        CallersID = "797290b8-4e96-43c3-99fe-4f0c2d35365e", VotingID = "57076025-7bd3-4cb4-9899-bf7d32eb1e50",
        ListID = "ac47f2bb-837d-4442-8d3a-e0790abeb383", PaymentID = "f828e1bf-dbd8-4a97-821e-23493f331e41",
        ContractsID = "961a6af9-890f-42fa-9875-a22a9f688020", MarketID = "7223356a-92af-477a-99a2-a15c65a82cc1",
        TelephoneID = "4176f3c4-844b-434e-8cb2-400dbea2f934", NodeID = "6db02801-5ca6-4ca7-8da7-22aa4d100a0f",
        BBSKitID = "823e7713-b0a6-4065-a50f-28d44e27d154";

    /// <summary>
    /// Player is read again on every use, so it follows the computer of whichever game Harness has
    /// started most recently.
    /// </summary>
    static Character Player => Harness.Computer.Character;
    /// <summary>
    /// First throws if no character has the username Sean, so every test using Sean relies on the
    /// new game containing that character.
    /// </summary>
    static Character Sean => Character.Characters.Values.First(c => c.Username == "Sean");

    static BBS.Module Install(BBS bbs, string recipe, char key)
    {
        // The recipe must be built first, because the GetModule call below finds the module that
        // this build added to the board.
        Recipe.Recipes[Guid.Parse(recipe)].Build(bbs.Computer);
        var module = bbs.GetModule(Guid.Parse(recipe));
        // The key bound here is the one each test later types at the "Main Menu [" prompt to enter
        // the module.
        bbs.GetPage("Main Menu").SetOption(module, key);
        return module;
    }

    // The player's BBS with the module installed by its recipe and on the main menu, a caller logged in by a Local call;
    // Sean's AI stays off (it calls boards from 9:00, and its dialing sets the clock's mode)
    static BBS.Module Call(string recipe, char key, string user = "Sysop", string password = "secret", Action<BBS.Module> setup = null,
        UGame.GameModeType mode = UGame.GameModeType.Normal)
    {
        var bbs = BBSTests.CallLocal(mode: mode);
        ((NPC)Sean).Enabled = false;
        var module = Install(bbs, recipe, key);
        // Setup runs after the install but before the login is typed, so it can change state that
        // the login sees, as the Payment tests do when they set the board's Cost.
        setup?.Invoke(module);
        // The defaults log in as the sysop; the tests that need a paying caller pass Sean's
        // username and password instead.
        Harness.Type(user + "\n");
        Harness.Type(password + "\n");
        return module;
    }

    // The player calls the NPC board of the new game and logs in
    static BBS CallSean()
    {
        // Dials the NPC board's number instead of the default one, and installs nothing because
        // the Chat test finds its module already on that board.
        var bbs = BBSTests.CallLocal("555-9083");
        Harness.Type("Sysop\n");
        Harness.Type("secret\n");
        return bbs;
    }

    // Types the keys one by one once the screen shows the text (a key repeated while unread is dropped, so wait first)
    static void At(string text, string keys)
    {
        See(text);
        for (int i = 0; i < keys.Length; i++)
        {
            // A key that repeats the previous one waits 300 ms instead of 20 ms. For example, "ss"
            // sleeps 20 ms before the first s and 300 ms before the second.
            Thread.Sleep(i > 0 && keys[i] == keys[i - 1] ? 300 : 20);
            Harness.Type(keys[i].ToString());
        }
    }

    /// <summary>
    /// On failure the assertion message is the current screen, so a wait that times out shows what
    /// was actually displayed.
    /// </summary>
    static void See(string text, double seconds = 30) => Assert.True(Harness.WaitScreen(text, null, seconds), Harness.Screen());

    // Holds Ctrl (fast-forward) until the screen shows the text
    static void Fast(string text)
    {
        Input.PressKey(KeyCode.LeftControl);
        // The finally block releases Ctrl and ticks even when the wait fails, so fast-forward is
        // never left held for the next test.
        try { See(text, 60); } finally { Input.ReleaseKey(KeyCode.LeftControl); Harness.Tick(); }
    }

    // Clicks the dialogue on the tag keyboard and waits until it has typed it
    static void Pick(string dialogue)
    {
        Assert.True(Harness.Until(() => Harness.UI.TagKeyboard.gameObject.activeSelf, 30));
        // Two ticks pass after the keyboard appears before its entries are searched.
        Harness.Tick(2);
        // First throws if no entry carries that dialogue ID, and passing null to OnPointerClick
        // stands for the click.
        Harness.UI.TagKeyboard.Entries.GetComponentsInChildren<UTagKeyboardEntry>().First(e => e.Dialogue?.ID == dialogue).OnPointerClick(null);
        // The dialogue is treated as typed once the process's tag keyboard mode is Disabled and no
        // UI is active.
        Assert.True(Harness.Until(() => Player.Computer.GetProcess().Input.TagKeyboardActive == KInput.TagKeyboardMode.Disabled && !Harness.UI.UIActive));
    }

    [Fact]
    public void MailToTheSysopIsReadFilteredAndDeleted()
    {
        var mail = (BBS.Mail)Call(MailID, 'M');
        At("Main Menu [", "m");
        At("Select Message", "w");
        At("Subject:", "Hi there\n");
        Harness.Type("Bye now");
        // F1 leaves the editor and brings up the send menu.
        Harness.Keys(KeyCode.F1);
        At("[S] Send", "s");
        At("Press any key", " ");
        At("Select Message", "0");
        See("Bye now");
        // Messages are keyed by the recipient's ID; the sysop wrote to the sysop, and opening
        // message 0 set Read.
        Assert.True(mail.Messages[Player.ID].Single().Read);
        Assert.Equal("1", mail.GetStatistics(0).Single().Item2);
        At("[X] Exit", "x");
        // Each press of f steps the filter from Unread to Awaiting to Read, and the message that
        // was just read only shows under Read.
        At("Select Message", "f");
        See("Viewing: Unread");
        See("No Messages");
        At("Select Message", "f");
        At("Viewing: Awaiting", "f");
        See("Viewing: Read");
        At("Hi there", "0");
        At("[D] Delete", "d");
        At("delete this message", "y");
        See("Message deleted!");
        Assert.Empty(mail.Messages[Player.ID]);
    }

    [Fact]
    public void MailPagesOnlyTheMessagesTheFilterShows()
    {
        Call(MailID, 'M', setup: m =>
        {
            // Eleven messages are filed under the player's key, all sent by the player to Sean.
            // The default view shows none of them, so the missing "[N] Next" proves that paging
            // counts only what the filter shows.
            var sent = ((BBS.Mail)m).Messages[Player.ID] = new SConcurrentBag<BBS.Message>();
            for (int i = 0; i < 11; i++) sent.Add(new BBS.Message(Harness.Computer.ID, Player.ID, Sean.ID, "Sent " + i));
        });
        At("Main Menu [", "m");
        See("No Messages");
        See("Select Message");
        Assert.DoesNotContain("[N] Next", Harness.Screen());
    }

    [Fact]
    public void MessagesTopicIsPostedAndItsThreadRead()
    {
        var board = (BBS.Messages)Call(MessagesID, 'B');
        At("Main Menu [", "b");
        At("[C] Create Topic", "c");
        Pick("MsgHi");
        Harness.Keys(KeyCode.F1);
        At("[P] Post", "p");
        At("Message posted", " ");
        At("Hello all", "0");
        See("Any good boards");
        // The board ends with one topic holding one message, and that message carries the picked
        // dialogue.
        Assert.Equal("MsgHi", board.Conversations.Single().Single().Dialogues.Single().ID);
    }

    // Typed, in Server mode: the editor shows no recipient line, so the subject is on row 1 and the body from row 3
    [Fact]
    public void MessagesTopicIsTypedWithClicksAndNotPostedEmpty()
    {
        var board = (BBS.Messages)Call(MessagesID, 'B', mode: UGame.GameModeType.Server);
        At("Main Menu [", "b");
        At("[C] Create Topic", "c");
        At("Subject:", "Topic\n");
        Harness.Keys(KeyCode.F1);
        // Typing p at a prompt that shows "[E] Edit" asks to post a topic with an empty body.
        At("[E] Edit", "p");
        // The condition never holds, so this is simply a one-second wait that gives a refused post
        // time to appear before the board is checked for emptiness.
        Harness.Until(() => false, 1);
        Assert.Empty(board.Conversations);
        At("[E] Edit", "e");
        Harness.Type("\nline1\nline2");
        // Screen columns count from zero: a click at column 2 of row 3 puts the cursor after "li"
        // in line1, so the X gives "liXne1".
        Harness.ClickScreen(2, 3);
        Harness.Type("X");
        See("liXne1");
        Harness.ClickScreen(12, 1);
        // The Y typed after the click on row 1 ends up in the subject, as the following wait for
        // "TopicY" and the final assertion confirm.
        Harness.Type("Y\n");
        See("TopicY");
        Harness.Keys(KeyCode.F1);
        At("[P] Post", "p");
        At("Message posted", " ");
        Assert.Equal("TopicY", board.Conversations.Single().Single().Subject);
    }

    [Fact]
    public void GraffitiTakesOnePostAUserADayAndSevenADay()
    {
        var wall = (BBS.Graffiti)Call(GraffitiID, 'G');
        At("Main Menu [", "g");
        At("[W] Write", "w");
        Pick("d61e1e9e-2ca2-5391-9a7e-2580c7513b9e");
        At("Discard", "s");
        See("KILROY WAS HERE");
        At("[W] Write", "w");
        // A second write by the same user on the same day is turned away with a message containing
        // "nearby".
        At("nearby", " ");
        // Back-dating the player's post by one day lifts the one-post-per-user-per-day rule.
        wall.Messages.Single().Timestamp = Clock.Game.Time.AddDays(-1);
        // Sean then adds seven posts dated today, which reaches the wall's daily cap.
        for (int i = 0; i < 7; i++) wall.AddPost(Sean.ID, Guid.Parse("2e0da8a5-246f-5dbb-aeba-81db9c6f300f"));
        At("[W] Write", "w");
        // The player is refused again, now by the day's cap of seven rather than by the per-user
        // rule.
        See("nearby");
        Assert.Equal(8, wall.Messages.Count);
        // The wall holds 1 + 7 = 8 posts, but the statistic reads 7, so it leaves out the
        // back-dated post.
        Assert.Equal("7", wall.GetStatistics(0).Single().Item2);
    }

    [Fact]
    public void FilesDownloadIsPaidToTheSysopAsRevenue()
    {
        var files = (BBS.Files)Call(FilesID, 'F', "Sean", "nightowl");
        // Offers BBSKit with 3 licences at 25 each; the later assertions bear out both numbers.
        files.AddResourceFile(Guid.Parse(BBSKitID), 3, 25);
        int sysop = Player.Funds.Get(), caller = Sean.Funds.Get();
        At("Main Menu [", "f");
        At("File Command", "0");
        At("licenses", "1\n");
        At("Confirm", "y");
        // The download takes game time, so Ctrl is held until it completes.
        Fast("Download complete");
        Assert.Equal(sysop + 25, Player.Funds.Get());
        Assert.Equal(caller - 25, Sean.Funds.Get());
        var revenue = Harness.Computer.BBS.Value.RevenueHistory.Single();
        Assert.Equal((25, BBS.RevenueType.FileSale), (revenue.Amount, revenue.Type));
        // Buying one licence leaves 3 - 1 = 2 on the board's copy of the file.
        Assert.Equal(2, ((VFS.File)Harness.Computer.VFS.GetNode(files.InstanceDataPath + "/files/BBSKit")).Licenses);
        Assert.Equal("1", files.GetStatistics(0).First().Item2);
    }

    [Fact]
    public void FilesRefuseMoreLicencesThanOfferedOrFundsThanTheCallerHas()
    {
        var files = (BBS.Files)Call(FilesID, 'F', "Sean", "nightowl");
        files.AddResourceFile(Guid.Parse(BBSKitID), 3, 25);
        Sean.SetFunds(10, false);
        At("Main Menu [", "f");
        At("File Command", "0");
        // Asking for 5 licences when only 3 are offered is refused before any payment step.
        At("licenses", "5\n");
        At("not available", " ");
        At("File Command", "0");
        At("licenses", "1\n");
        At("Confirm", "y");
        // The caller has 10 but one licence costs 25, so the purchase fails and neither the funds
        // nor the licences change.
        See("Insufficient funds");
        Assert.Equal(10, Sean.Funds.Get());
        Assert.Equal(3, ((VFS.File)Harness.Computer.VFS.GetNode(files.InstanceDataPath + "/files/BBSKit")).Licenses);
    }

    [Fact]
    public void FilesSysopMovesAddsAndDeletesFiles()
    {
        Harness.NewGame();
        var bbs = Harness.Computer.BBS.Value;
        var files = (BBS.Files)Install(bbs, FilesID, 'F');
        var vfs = Harness.Computer.VFS;
        var kit = files.InstanceDataPath + "/files/BBSKit";
        files.AddResourceFile(Guid.Parse(BBSKitID), 2, 40);
        Assert.Equal(40, files.Prices["BBSKit"]);
        ((VFS.Directory)vfs.GetNode("/Sources")).AddFile("BBSKit", ((VFS.File)vfs.GetNode(kit)).Value, 16384, false, 3);
        // Before this move, a copy of the kit holding 3 licences was placed in /Sources; moving 2
        // licences to the board leaves 3 - 2 = 1 there and gives the board 2 + 2 = 4.
        files.MoveFile((VFS.File)vfs.GetNode("/Sources/BBSKit"), 2);
        Assert.Equal((1, 4), (((VFS.File)vfs.GetNode("/Sources/BBSKit")).Licenses, ((VFS.File)vfs.GetNode(kit)).Licenses));
        // Deleting all 4 licences removes the file itself and also drops its price entry.
        files.DelFile("BBSKit", 4);
        Assert.False(vfs.ValidPath(kit));
        Assert.False(files.Prices.ContainsKey("BBSKit"));
    }

    [Fact]
    public void CallersListsTheLastCaller()
    {
        Call(CallersID, 'C', "Sean", "nightowl");
        At("Main Menu [", "c");
        See("Press any key");
        // Each row shows a number, the caller's name, a 12-hour time and "Today".
        Assert.Matches(@"\d+\s+Sean\s+\d+:\d\d [AP]M\s+Today", Harness.Screen());
        // The single active session's key is the process ID of the caller's line.
        var line = Harness.Computer.GetProcess(Harness.Computer.BBS.Value.ActiveSessions.Keys.Single());
        At("Press any key", " ");
        See("Main Menu [");
        // After the list is dismissed, the line's video stack is back on "base".
        Assert.Equal("base", line.Video.ActiveStackName);
    }

    [Fact]
    public void VotingCountsOneVoteACallerAndShowsResults()
    {
        var booth = (BBS.Voting)Call(VotingID, 'V');
        // Setting ActivePoll chooses the poll that the booth shows.
        var poll = booth.ActivePoll = Guid.Parse("04d19c25-af46-4dac-991b-ef8f2a2d1874");
        At("Main Menu [", "v");
        At("Voting Booth [", "1");
        At("Change Vote", "c");
        At("Voting Booth [", "2");
        At("Change Vote", "v");
        See("100%");
        // The change replaced the first vote instead of adding a second one, so the caller still
        // has a single vote, and its selected index points to the "9600 bps" choice.
        Assert.Equal("9600 bps", booth.Polls[poll].Choices[booth.Votes[poll].Single().Value.selected].Choice);
        Assert.Equal("1", booth.GetStatistics(0).Single().Item2);
    }

    [Fact]
    public void BBSListShowsTheSysopsListingOnTheLogoffScreen()
    {
        var list = (BBS.BBSList)Call(ListID, 'L');
        // The sysop's listing gets Sean's computer, which the logoff screen reached by x then
        // shows.
        list.Entries.Add(Sean.ComputerID);
        At("Main Menu [", "x");
        See("Night Owl BBS");
    }

    [Fact]
    public void PaymentSellsDayAccessAtLogin()
    {
        int funds = 0;
        // The setup sets a price of 10 and records Sean's funds before the login that offers the
        // purchase.
        var payment = (BBS.Payment)Call(PaymentID, 'Y', "Sean", "nightowl", m => { m.BBS.Value.Cost = 10; funds = Sean.Funds.Get(); });
        At("Purchase? (Y/N)", "y");
        At("Press any key", " ");
        See("Main Menu [");
        Assert.Equal(funds - 10, Sean.Funds.Get());
        Assert.Equal(BBS.RevenueType.Login, payment.BBS.Value.RevenueHistory.First().Type);
        // Normal maintenance ends the paid day for Sean, while the player, who owns the board, is
        // still reported as paid.
        payment.Maintenance(UGame.MaintenanceType.Normal);
        Assert.False(payment.CharacterPaid(Sean.ID));
        Assert.True(payment.CharacterPaid(Player.ID));
    }

    [Fact]
    public void PaymentRefusesACallerWithoutFunds()
    {
        Call(PaymentID, 'Y', "Sean", "nightowl", m => { m.BBS.Value.Cost = 10; Sean.SetFunds(5, false); });
        At("Purchase? (Y/N)", "y");
        See("Insufficient funds!");
        // A short two-second wait is enough to show that the refused caller never reaches the main
        // menu.
        Assert.False(Harness.WaitScreen("Main Menu [", null, 2));
        Assert.Equal(5, Sean.Funds.Get());
    }

    [Fact]
    public void ChatPagesTheSysopAndRunsTheDialogue()
    {
        // The Chat module is looked up on Sean's board by its GUID, since CallSean installs
        // nothing.
        var chat = (BBS.Service.Chat)CallSean().GetModule(Guid.Parse("cc57af2f-a26e-4c9d-85c4-3d4e40c05c83"));
        At("Main Menu [", "p");
        Pick("CCHelp");
        // The wait is long because paging the sysop takes time before the dialogue continues.
        See("Press any key", 90);
        See("What's up?");
        Assert.Equal(5, Player.GetExperience("Comms"));
        // Conversations are keyed first by the sysop and then by the caller, and this one records
        // the answer dialogue.
        Assert.Contains("CCHelpAnswer", chat.Conversations[Sean.ID][Player.ID].Keys);
    }

    [Fact]
    public void ContractIsClaimedWorkedAndPaid()
    {
        // Performing the work moves the game clock, so the start time is kept and restored in the
        // finally block.
        var start = Clock.Game.Time;
        var contracts = Call(ContractsID, 'J');
        // New-game maintenance fills the board's offer of contracts.
        contracts.Maintenance(UGame.MaintenanceType.New);
        int funds = Player.Funds.Get();
        At("Main Menu [", "j");
        At("Select Option", "a");
        See("Fix a Door Game");
        // The regex captures the contract's list key and its pay from the same row, for example
        // "[2] 3d  Fix a Door Game  $40" gives key 2 and pay 40.
        var row = Regex.Match(Harness.Screen(), @"\[(\d)\] \d+d\s+Fix a Door Game\s+\$(\d+)");
        At("Select Contract", row.Groups[1].Value);
        At("[C] Claim", "c");
        At("(Y/N)", "y");
        At("[W] Perform Work", "w");
        try { See("Contract complete!", 60); } finally { Clock.Game.SetTime(start); }
        Assert.Equal(funds + int.Parse(row.Groups[2].Value), Player.Funds.Get());
        At("Press any key", " ");
        At("Select Contract", "x");
        At("Stats and Experience", "e");
        See("Completed:");
        // The stats screen shows the one completed contract, with the award on the following line.
        Assert.Matches($@"Completed:\s+1\s.*\n.*Awarded:\s+\${row.Groups[2].Value}", Harness.Screen());
    }

    // The maintenance tops up the offer with the lowest contracts and keeps the one already claimed
    [Fact]
    public void ContractClaimOutlastsTheMaintenance()
    {
        const string door = "783b3a78-1da0-58e0-ae0c-6bb6080e8510";
        var contracts = Call(ContractsID, 'J');
        var all = Contract.Contracts;
        // Swapping in a table that holds only the door contract makes the maintenance offer just
        // that one, and the finally block restores the full table for other code.
        Contract.Contracts = new SConcurrentDictionary<string, Contract> { [door] = all[door] };
        try { contracts.Maintenance(UGame.MaintenanceType.New); } finally { Contract.Contracts = all; }
        At("Main Menu [", "j");
        At("Select Option", "a");
        At("Fix a Door Game", "0");
        At("[C] Claim", "c");
        At("(Y/N)", "y");
        // Typing x at the work prompt leaves the contract claimed but not worked.
        At("[W] Perform Work", "x");
        // Normal maintenance replaces the offer, yet the claimed contract still lists under the
        // In-Progress filter.
        contracts.Maintenance(UGame.MaintenanceType.Normal);
        At("Select Contract", "f");
        See("In-Progress");
        Assert.Contains("Fix a Door Game", Harness.Screen());
    }

    [Fact]
    public void MarketPurchaseShipsThePackage()
    {
        var market = (BBS.Service.Market)Call(MarketID, 'K');
        // New-game maintenance stocks the market before the purchase.
        market.Maintenance(UGame.MaintenanceType.New);
        int funds = Player.Funds.Get();
        At("Main Menu [", "k");
        At("Select Option", "c");
        At("Select Hardware", "1");
        At("(Y/N)", "y");
        See("Press any key");
        var package = Player.Events.Single(e => e.Action?.StartsWith("receive_package") == true);
        Assert.Equal($"receive_package(\"{Player.ID}\", \"CPU\", 1)", package.Action);
        // The package event is scheduled to arrive between one and five game days later.
        Assert.InRange((package.Time - Clock.Game.Time).TotalDays, 1, 5);
        Assert.Equal(funds - market.GetPrice("CPU", 1), Player.Funds.Get());
    }

    [Fact]
    public void TelephoneAddsALine()
    {
        Call(TelephoneID, 'T');
        At("Main Menu [", "t");
        At("Select Option", "a");
        At("(Y/N)", "y");
        // The line count is polled because the purchase completes after the confirmation key.
        Assert.True(Harness.Until(() => Harness.Computer.Lines == 2));
        See("Incoming Lines: 2");
    }

    [Fact]
    public void TelephoneChargesCallerIdUpFrontForTheDaysLeft()
    {
        Call(TelephoneID, 'T');
        int funds = Player.Funds.Get();
        At("Main Menu [", "t");
        See("Activate Caller ID");
        // The up-front price is read from the menu text, so the assertion follows whatever price
        // the module shows.
        int upFront = int.Parse(Regex.Match(Harness.Screen(), @"Activate Caller ID \(\$(\d+) up-front").Groups[1].Value);
        At("Select Option", "c");
        At("(Y/N)", "y");
        Assert.True(Harness.Until(() => Harness.Computer.CallerID));
        Assert.Equal(funds - upFront, Player.Funds.Get());
    }

    [Fact]
    public void TelephoneChargesTheWeekOnTuesdayAndCutsWhatIsNotPaid()
    {
        Harness.NewGame();
        var phone = Install(Harness.Computer.BBS.Value, TelephoneID, 'T');
        var computer = Harness.Computer;
        computer.Lines = 2;
        computer.CallerID = true;
        var now = Clock.Game.Time;
        // The clock is set to 30 minutes before the next Tuesday maintenance, when the weekly bill
        // falls due.
        Clock.Game.SetTime(Clock.Game.MaintNext(DayOfWeek.Tuesday).AddMinutes(-30));
        try
        {
            int funds = Player.Funds.Get();
            phone.Maintenance(UGame.MaintenanceType.Normal);
            // With two lines and caller ID on, the week costs 15 + 30 + 20 = 65.
            Assert.Equal(funds - 15 - 30 - 20, Player.Funds.Get());
            Player.SetFunds(20, false);
            // With only 20 available, just the 15 charge is paid; the extra line and caller ID are
            // cut and 5 is left.
            phone.Maintenance(UGame.MaintenanceType.Normal);
        }
        finally { Clock.Game.SetTime(now); }
        // The finally block has already restored the clock, so Lines, CallerID and funds are
        // checked as left by the second maintenance.
        Assert.Equal((1, false, 5), (computer.Lines, computer.CallerID, Player.Funds.Get()));
        // The next bill due lists only $15.00 a week, matching the single line left.
        Assert.Contains("$15.00/wk", Player.Events.Single(e => e.Title == "Phone Bill Due" && e.Time > Clock.Game.Time).Description);
    }

    [Fact]
    public void FalkenNodeLogsInOnlyWithTheUserAndThePort()
    {
        Call(NodeID, 'U');
        At("Main Menu [", "u");
        // Every command is a line ending in Enter. Login is refused without auth, a wrong username
        // is rejected, then connecting to port 1 is rejected, and login is refused again until the
        // caller connects to the port that "ports" listed.
        At("HELP available", "ports\n");
        See("Ports Online");
        var port = Regex.Match(Harness.Screen(), @"Ports Online: (\d+)").Groups[1].Value;
        At("Ports Offline", "login\n");
        At("please AUTH", "auth joshua\n");
        At("Invalid username", "auth falken\n");
        At("Username accepted", "connect 1\n");
        At("Invalid port", "login\n");
        At("please CONNECT", $"connect {port}\n");
        At("Connected to port", "login\n");
        See("Login successful");
        // Leaving the node takes game time, so Ctrl is held until the main menu returns.
        Fast("Main Menu [");
    }

    [Fact]
    public void MailTasksOfAnNpcFollowItsInboxAndThreadsArePosted()
    {
        Harness.NewGame();
        var bbs = Harness.Computer.BBS.Value;
        var mail = (BBS.Mail)Install(bbs, MailID, 'M');
        var npc = (NPC)Sean;
        // An NPC is always offered a "write" task with weight 2 on the Mail module.
        Assert.Contains((2f, "write"), mail.TaskProbabilities(npc));
        var message = new BBS.Message(Harness.Computer.ID, Player.ID, npc.ID, "Hi");
        mail.Messages[npc.ID] = new SConcurrentBag<BBS.Message> { message };
        // An unread message adds a "read:" task for that message ID, and setting Read removes it
        // again.
        Assert.Contains((2f, $"read:{message.ID}"), mail.TaskProbabilities(npc));
        Assert.Equal(1, mail.GetNumUnread(npc.ID));
        message.Read = true;
        Assert.DoesNotContain(mail.TaskProbabilities(npc), x => x.Item2 == $"read:{message.ID}");
        Assert.Equal("0", mail.GetStatistics(0).Single().Item2);

        var board = (BBS.Messages)Install(bbs, MessagesID, 'B');
        // PostThread adds the topic together with its reply, so ordering by timestamp gives MsgHi
        // first and then MsgHiReply.
        board.PostThread("MsgHi", Clock.Game.Time);
        var thread = board.Conversations.Single().OrderBy(x => x.Timestamp).ToList();
        Assert.Equal(new[] { "MsgHi", "MsgHiReply" }, thread.Select(x => x.Dialogues.Single().ID));
        thread[1].Body.String = "";
        // RefreshMessages rebuilds an emptied body from the message's dialogue.
        board.RefreshMessages();
        Assert.StartsWith("Welcome aboard!", thread[1].Body.String);
    }
}
