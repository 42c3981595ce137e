using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

// The player's BBS answering calls from its own Terminal ("Local"), and the sysop's programs that run it.
public class BBSTests
{
    static Computer Computer => Harness.Computer;
    static BBS Bbs => Computer.BBS.Value;
    static Character guest;

    // A new game whose player has set up the computer (Sysop/secret), at the ConnectOS main menu; Sean calls in.
    static void Start(UGame.GameModeType mode = UGame.GameModeType.Normal)
    {
        Harness.NewGame(mode: mode);
        UPreferences.RealisticPrint = false;
        var sysop = Computer.Character;
        sysop.SetFlag("tutorial");
        (sysop.Username, sysop.Password) = ("Sysop", "secret");
        guest = Character.Characters[Guid.Parse("ce552796-01f1-4793-a6db-b7e693c7de0e")];
        Computer.Hardware["Special0"] = 0;
        Computer.Shutdown();
        Computer.Startup();
        Harness.ComputerView();
        Wait("ConnectOS - Main Menu");
    }

    // Starts a game and dials the number ("Local": the own BBS) from the Terminal's phone directory; returns the BBS
    // that shows its login. Other areas' tests call in through it.
    public static BBS CallLocal(string number = "Local", UGame.GameModeType mode = UGame.GameModeType.Normal)
    {
        Start(mode);
        Dial(number);
        return KModem.GetComputer(number == "Local" ? Computer.PhoneNumber : number).BBS.Value;
    }

    static void Dial(string number)
    {
        if (!Harness.Screen().Contains("Telecom Terminal (")) Harness.Type("t");
        Wait("Telecom Terminal (disconnected)");
        Alt("d");
        Wait("Phone Directory");
        var entries = Computer.Character.PhoneDirectory.Select(x => global::Computer.Computers[x]).OrderByDescending(x => x == Computer)
            .ThenBy(x => x.BBS.Value.BBSType).ThenBy(x => x.BBS.Value.BBSName).Select(x => x == Computer ? "Local" : x.PhoneNumber).ToList();
        for (int i = entries.IndexOf(number); i > 0; i--) Key(KeyCode.DownArrow);
        Harness.Type("\n");
        Wait("Username:");
    }

    // Dials the own BBS and logs in.
    static void Call(string username, string password, string expect)
    {
        Dial("Local");
        Harness.Type(username + "\n");
        Harness.Type(password + "\n");
        Wait(expect);
    }

    // Leaves the Terminal (or another program) for the ConnectOS main menu.
    static void Exit()
    {
        Alt("x");
        if (Harness.WaitScreen("really want to Exit?", null, 1)) Harness.Type("\n");
        Wait("ConnectOS - Main Menu");
    }

    static void Wait(string text) => Assert.True(Harness.WaitScreen(text, null, 30), Harness.Screen());

    static void Alt(string key)
    {
        Input.PressKey(KeyCode.LeftAlt);
        Harness.Type(key);
        Input.ReleaseKey(KeyCode.LeftAlt);
        Harness.Tick();
    }

    // A left click on the console's screen at the column and row.
    static void Click(int col, int row)
    {
        Computer.GetProcess(-2).Input.PutInputEvent(new KInput.InputEvent(null, new KInput.MouseState(col * 8, row * 16, new[] { true, false, false }, 0, null)));
        Harness.Until(() => false, 0.5);
    }

    static void Key(KeyCode key)
    {
        Harness.Keys(key);
        Harness.Until(() => false, 0.3);
    }

    [Fact]
    public void LoginReachesTheMainMenuAndLogoutRecordsTheSession()
    {
        Start();
        Call(guest.Username, guest.Password, "Main Menu [");
        Assert.Contains("Current User: " + guest.Username, string.Join("\n", Scenes.ScreenText(Computer.GetProcess(-1))));
        Harness.Type("x");
        Wait("Thanks for calling");
        Wait("NO CARRIER");

        Assert.Equal(1, Bbs.Users[guest.ID].Calls);
        var session = Bbs.SessionHistory.Single();
        Assert.Equal(guest.ID, session.CharacterID);
        Assert.NotNull(session.Logout);
        Assert.Empty(Bbs.ActiveSessions);
    }

    [Fact]
    public void WrongPasswordsAndAFullUserListDisconnect()
    {
        Start();
        Call(guest.Username, "bad", "Bad Login, Try Again!");
        Harness.Type(guest.Username + "\n");
        Harness.Type("secret\n");
        Harness.Type(guest.Username + "\n");
        Harness.Type("nope\n");
        Wait("NO CARRIER");

        for (int i = 0; i <= Bbs.MaxUsers; i++) Bbs.Users[Guid.NewGuid()] = new BBS.User(Guid.NewGuid(), Bbs);
        Call(guest.Username, guest.Password, "BBS Cannot Accept New Users!");
        Wait("NO CARRIER");
        Assert.False(Bbs.Users.ContainsKey(guest.ID));
        Assert.Empty(Bbs.SessionHistory);
    }

    [Fact]
    public void MenuKeyStartsItsModuleAndHiddenOptionsStayOffTheMenu()
    {
        Start();
        Assert.True(BBS.Module.RecipeCallback(Computer, true, Guid.Parse("797290b8-4e96-43c3-99fe-4f0c2d35365e"), 1));
        var menu = Bbs.GetPage("Main Menu");
        menu.SetOption(Bbs.GetModule(Guid.Parse("797290b8-4e96-43c3-99fe-4f0c2d35365e")), 'C');
        menu.SetOption(Bbs.GetPage("Logout"), null, true);
        Call(guest.Username, guest.Password, "Main Menu [");
        Assert.Contains("[C] Callers", Harness.Screen());
        Assert.DoesNotContain("Logout", Harness.Screen());

        Harness.Type("c");
        Wait("Press any key to continue");
        Assert.Contains(guest.Username, Harness.Screen());
        Harness.Type(" ");
        Wait("Main Menu [");
        Harness.Type("x");
        Wait("NO CARRIER");

        // a caller's way to a module on a sub-page is the sub-page's key, then the module's
        var games = Bbs.AddPage("Games", BBS.Page.PageType.Menu);
        menu.SetOption(games, 'G');
        var callers = Bbs.GetModule(Guid.Parse("797290b8-4e96-43c3-99fe-4f0c2d35365e"));
        games.SetOption(callers, 'K');
        Assert.Contains(menu.GenNavigation(), x => x.ModuleID == callers.ID && x.Keys == "GK");
    }

    [Fact]
    public void ConfigureChangesWhatTheCallerSees()
    {
        Start();
        Harness.Type("c");
        Wait("BBS Name:");
        Click(13, 9);
        Wait("Enter BBS Name");
        Harness.Type(" Two\n");
        Wait("New BBS Two");

        Click(10, 7);
        Wait("Select Section");
        Key(KeyCode.DownArrow);
        Harness.Type("\n");
        Wait("Configure Screens");
        Harness.Type("a");
        Wait("Enter menu name");
        Harness.Type("Games\n");
        Wait("Games");
        Key(KeyCode.UpArrow);
        Key(KeyCode.UpArrow);
        Harness.Type("r");
        Wait("Enter menu name");
        Harness.Type(" Zone\n");
        Wait("Games Zone");
        Key(KeyCode.DownArrow);
        Key(KeyCode.DownArrow);
        Key(KeyCode.DownArrow);
        Harness.Type("\n");
        Wait("Set Key");
        Harness.Type("e");
        Wait("Enter menu key");
        Harness.Type("G\n");
        Harness.Until(() => Bbs.GetPage("Main Menu").MenuOptions.ContainsKey('G'));
        Exit();

        Call(guest.Username, guest.Password, "Main Menu [");
        Assert.Contains("New BBS Two", Harness.Screen());
        Assert.Contains("[G] Games Zone", Harness.Screen());
        Harness.Type("g");
        Wait("Games Zone [");
    }

    // A listing with no phone directory entries, and a Login screen with no item, show empty tables
    [Fact]
    public void ConfigureShowsEmptyTables()
    {
        Start();
        Assert.True(BBS.Module.RecipeCallback(Computer, true, Guid.Parse(BBS.BBSList.RECIPE_GUID), 1));
        Computer.Character.PhoneDirectory.Clear();
        Bbs.GetPage("Login").MenuOptions.Clear();
        Harness.Type("c");
        Wait("BBS Name:");
        Click(10, 7);
        Wait("Select Section");
        Key(KeyCode.UpArrow);
        Harness.Type("\n");
        Wait("Configure BBS Listing");

        Click(10, 7);
        Wait("Select Section");
        Key(KeyCode.DownArrow);
        Key(KeyCode.DownArrow);
        Harness.Type("\n");
        Wait("Configure Screens");
        Key(KeyCode.UpArrow);
        Key(KeyCode.UpArrow);
        Key(KeyCode.DownArrow);
        Wait("Hangup");
    }

    [Fact]
    public void StatsShowTheSessionsByRangeAlsoAfterSaving()
    {
        Start();
        Bbs.SimulateLogin(guest.ID, Clock.Game.Time.AddDays(-10), Clock.Game.Time.AddDays(-10).AddHours(1));
        Bbs.RegisterRevenue(guest.ID, 3, BBS.RevenueType.Login);
        Call(guest.Username, guest.Password, "Main Menu [");
        Harness.Type("x");
        Wait("NO CARRIER");
        Exit();

        Harness.Type("b");
        Wait("Calls:          2");
        Wait("New users:         1");
        Wait("Revenue:        $3");
        Click(10, 7);
        Wait("Select Range");
        Key(KeyCode.DownArrow);
        Key(KeyCode.DownArrow);
        Harness.Type("\n");
        Wait("Last 7 Days");
        Wait("Calls:          1");
        Wait("New users:         0");

        var saved = JsonConvert.DeserializeObject<BBS>(JsonConvert.SerializeObject(Bbs));
        Assert.Equal(Bbs.Users[guest.ID].FirstCall, saved.Users[guest.ID].FirstCall);
        Assert.Equal(0, saved.GetNewCallers(7));
        Assert.Equal(2, saved.GetTotalCalls());
    }

    [Fact]
    public void UserManagerLocksAUserWhoIsThenRefused()
    {
        Start();
        Call(guest.Username, guest.Password, "Main Menu [");
        Harness.Type("x");
        Wait("NO CARRIER");
        Exit();

        Harness.Type("u");
        Wait("Users: 1/100");
        Assert.Contains(guest.Username, Harness.Screen());
        Harness.Type("l");
        Wait("Lock user?");
        Harness.Type("\n");
        Harness.Until(() => Bbs.Users[guest.ID].Locked);
        Harness.Type("v");
        Wait("Locked: Yes");
        Harness.Type("\n");
        Wait("Users: 1/100");
        Exit();

        Call(guest.Username, guest.Password, "Your Account is Locked Out!");
        Wait("NO CARRIER");
        Assert.Single(Bbs.SessionHistory);
    }

    [Fact]
    public void TimeLimitLogsOutUntilTheDailyMaintenance()
    {
        Start();
        Call(guest.Username, guest.Password, "Main Menu [");
        Clock.Game.AddSeconds(Bbs.TimeDay * 60 + 60);
        Wait("Time expired, call back tomorrow!");
        Wait("NO CARRIER");
        Assert.True(Harness.Until(() => Bbs.Users[guest.ID].TimeRemaining == TimeSpan.Zero));

        var funds = Computer.Character.Funds.Get();
        Bbs.Maintenance(UGame.MaintenanceType.Normal);
        Assert.Equal(TimeSpan.FromMinutes(Bbs.TimeDay), Bbs.Users[guest.ID].TimeRemaining);
        Assert.Equal(funds - 20, Computer.Character.Funds.Get());
        Call(guest.Username, guest.Password, "Main Menu [");
    }
}
