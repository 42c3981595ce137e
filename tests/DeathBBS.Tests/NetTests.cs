using System;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

public class NetTests
{
    static bool WaitScreen(string text) =>
        Harness.Until(() => { Clock.Game.AddSeconds(0.5); return Harness.Screen().Contains(text); }, 30);

    static bool Ended(int terminal) =>
        Harness.Until(() => { try { Harness.Computer.GetProcess(terminal); return false; } catch (Computer.ComputerOff) { return true; } });

    // The player, logged in at Night Owl BBS (555-9083), whose main menu has the Hello Door (D) and Internet (I)
    static void CallNightOwl(UGame.GameModeType mode)
    {
        Harness.NewGame("Net", mode);
        UPreferences.RealisticPrint = false;
        var computer = Harness.Computer;
        computer.Character.SetFlag("tutorial");
        computer.Character.Username = "Sysop";
        computer.Character.Password = "secret";
        computer.Hardware["Special0"] = 0;
        computer.Shutdown();
        computer.Startup();
        Harness.ComputerView();
        computer.GetProcess(-2).StartProgram(typeof(Terminal), new object[] { "555-9083" });
        Assert.True(WaitScreen("Username:"), Harness.Screen());
        Harness.Type("Sysop\n");
        Harness.Type("secret\n");
        Assert.True(WaitScreen("[I] Internet"), Harness.Screen());
    }

    // The player's own game in Server mode answers on a free loopback port, reached through Night Owl's ISP
    [Fact]
    public void IspReachesAServerGameThatLogsTheCallerIn()
    {
        CallNightOwl(UGame.GameModeType.Server);
        // Port 0 makes the OS pick a free port; the listener is stopped so the server can bind
        // that number.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        // The server is stopped before the port changes, then started again on the new port.
        KNetwork.StopServer();
        KNetwork.Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        KNetwork.StartServer();
        var own = Harness.Computer.BBS.Value;
        own.AddModule(Guid.Parse("0460e05e-9936-4eab-b463-cc4e733f3d95"), true);
        own.Modules.TryGet("0460e05e-9936-4eab-b463-cc4e733f3d95", out object door);
        Assert.True(own.GetPage("Main Menu").SetOption((BBS.Module)door, 'D'));
        try
        {
            Harness.Type("i");
            Assert.True(WaitScreen("Enter destination hostname:"), Harness.Screen());
            Harness.Type("127.0.0.1\n");
            // The login crosses as commands: methods (Print, GetInput), a propget (CharacterID), a propset (EnableAutoLogin)
            Assert.True(WaitScreen("New BBS"), Harness.Screen());
            Harness.Type("Neo\n");
            Harness.Type("pw\n");
            Assert.True(WaitScreen("Main Menu ["), Harness.Screen());
            // Terminal 6 runs the session as a network Server client.
            Assert.Equal(KNetwork.ClientType.Server, Harness.Computer.GetProcess(6).Network.Type);
            // The login registered the caller Neo as a character.
            Assert.Contains(Character.Characters.Values, c => c.Username == "Neo");
            // The player's computer is still the local one.
            Assert.Same(Harness.Computer, Computer.PlayerComputer());

            // External's network branch: the server has the caller's game run the door
            Harness.Type("d");
            Assert.True(WaitScreen("Welcome to the Hello Door!"), Harness.Screen());
            Harness.Type("x");
            Assert.True(WaitScreen("Main Menu ["), Harness.Screen());

            // Hanging up ends the server's session and data processes
            Input.PressKey(KeyCode.LeftAlt);
            Harness.Type("h");
            Input.ReleaseKey(KeyCode.LeftAlt);
            Assert.True(WaitScreen("Do you really want to Hangup?"), Harness.Screen());
            Harness.Type("\n");
            Assert.True(Ended(6) && Ended(7), Harness.Screen());

            // A caller that is neither client nor data is turned away
            using var raw = new TcpClient("127.0.0.1", KNetwork.Port);
            // A first line naming neither client nor data is answered with ERROR.
            raw.GetStream().Write(new byte[] { (byte)'7', (byte)'\n' });
            Assert.Equal("ERROR", new System.IO.StreamReader(raw.GetStream()).ReadLine());

            // Nor is anyone while the player's computer is off
            Harness.Computer.Shutdown();
            using var off = new TcpClient("127.0.0.1", KNetwork.Port);
            // With the computer off, the connection closes without a line, so ReadLine returns
            // null.
            Assert.Null(new System.IO.StreamReader(off.GetStream()).ReadLine());
        }
        finally
        {
            // Stopping the server frees the port even when an assert fails.
            KNetwork.StopServer();
        }
    }

    // A remote exception is raised as its own type only when it names an exception
    [Fact]
    public void AnswersRaiseTheRemoteExceptionOrItsMessage()
    {
        var interop = new Interop(Interop.InteropType.Network, null, Guid.Empty, null);
        // "KModem+ModemDisconnected" names a nested exception type and is raised as that type.
        // System.Object is not an exception, so its message comes back as a plain Exception.
        Assert.Throws<KModem.ModemDisconnected>(() => interop.NetworkDeserializeReturn("{\"Exception\":\"KModem+ModemDisconnected\",\"Message\":\"\"}"));
        var e = Assert.Throws<Exception>(() => interop.NetworkDeserializeReturn("{\"Exception\":\"System.Object\",\"Message\":\"Line busy\"}"));
        Assert.Equal("Line busy", e.Message);
    }

    [Fact]
    public void DoorScriptPrintsToTheCallerAndReadsAKey()
    {
        CallNightOwl(UGame.GameModeType.Normal);
        Harness.Type("d");
        Assert.True(WaitScreen("Welcome to the Hello Door!"), Harness.Screen());
        Harness.Type("x");
        Assert.True(WaitScreen("Main Menu ["), Harness.Screen());
    }
}
