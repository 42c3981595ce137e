using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class BBSTests
{
    // A new game whose player has set up the computer, calling the own BBS from the console's Terminal.
    internal static BBS CallLocal()
    {
        Harness.NewGame();
        var computer = Harness.Computer;
        computer.Character.SetFlag("tutorial");
        computer.Character.Username = "Sysop";
        computer.Character.Password = "secret";
        computer.Hardware["Special0"] = 0;
        computer.Shutdown();
        computer.Startup();
        Harness.ComputerView();
        computer.GetProcess(-2).StartProgram(typeof(Terminal), new object[] { "Local" });
        Assert.True(Harness.WaitScreen("Username:"), Harness.Screen());
        return computer.BBS.Value;
    }

    [Fact]
    public void LoginReachesTheMainMenu()
    {
        var bbs = CallLocal();
        Harness.Type("Sysop\n");
        Harness.Type("secret\n");
        Assert.True(Harness.WaitScreen("Main Menu ["), Harness.Screen());
    }
}
