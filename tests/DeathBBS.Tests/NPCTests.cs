using System;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

public class NPCTests
{
    static readonly Guid Sean = Guid.Parse("ce552796-01f1-4793-a6db-b7e693c7de0e");
    static void Log(string s) => System.IO.File.AppendAllText("/tmp/npc.log", s + "\n");

    [Fact]
    public void NPCCallsThePlayersBBSAndLeavesMail()
    {
        Harness.NewGame();
        NPC.AIEnabled = false;
        var computer = Harness.Computer;
        computer.Character.SetFlag("tutorial");
        computer.Hardware["Special0"] = 0;
        var bbs = computer.BBS.Value;
        BBS.Module.RecipeCallback(computer, true, Guid.Parse("cc163290-c25a-470b-9de2-50bf41749261"), 1);
        var mail = (BBS.Mail)bbs.GetModule(Guid.Parse("cc163290-c25a-470b-9de2-50bf41749261"));
        bbs.GetPage("Main Menu").SetOption(mail, 'M');
        computer.Startup();
        Clock.Game.SetTime(new DateTime(1995, 1, 2, 10, 0, 0));
        NPC.AIEnabled = true;
        var npc = (NPC)Character.Characters[Sean];
        var sc = npc.Computer;
        var start = DateTime.Now;
        bool ok = Harness.Until(() => { Clock.Game.AddSeconds(1); return mail.GetNumUnread(computer.CharacterID) > 0; }, 60);
        Log($"{ok} {Clock.Game.Time} {(DateTime.Now-start).TotalSeconds}");
        try { Log(string.Join("\n", Scenes.ScreenText(sc.GetProcess()))); } catch (Exception e) { Log(e.ToString()); }
        Assert.True(ok);
    }
}
