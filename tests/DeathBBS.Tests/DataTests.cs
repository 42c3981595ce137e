/*
 * Loads the game's static data tables and checks one sample value from each, then starts a new
 * game and checks the world it builds: two computers, the player's machine without its OS
 * hardware, and the SEAN character's running BBS with its modules, mail and file licences.
 * Touching Harness runs its static constructor, which builds the scenes and clicks through to the
 * main menu, so both tests rely on that having finished.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class DataTests
{
    /// <summary>
    /// The NPC whose computer hosts the starting BBS; KernelTests uses the same ID.
    /// </summary>
    static readonly Guid SEAN = Guid.Parse("ce552796-01f1-4793-a6db-b7e693c7de0e");
    /// <summary>
    /// Looks up a module of the given BBS by its ID written as a string.
    /// </summary>
    static BBS.Module Module(BBS bbs, string id) => bbs.GetModule(Guid.Parse(id));

    [Fact]
    public void EachStaticFileImports()
    {
        // Reading Harness.Game triggers Harness's static setup, so the game instance exists before
        // any lookup below.
        Assert.NotNull(Harness.Game);
        Assert.Equal("ConnectOS Setup", UGame.LookupString("Sapphire.Setup.Status"));
        Assert.Contains("mod_main", UGame.LookupString("CompilerCode"));
        Assert.Equal(4096, Resources.Load<TextAsset>("Data/VGAFont").bytes.Length);
        // Each Import call loads one table and the assertion right after it checks a single entry,
        // so a table that fails to load shows up at its own line.
        Recipe.ImportRecipes();
        Assert.Equal(typeof(BBS.Mail), Recipe.Recipes[Guid.Parse("cc163290-c25a-470b-9de2-50bf41749261")].GetProduct().type);
        TagType.ImportTypes();
        Assert.True(TagType.GetType("Username").IsTypeOf("Prompt"));
        Stat.ImportStats();
        Assert.Equal("Programming", Stat.Descriptions["Coding"]);
        Dialogue.ImportDialogues();
        Assert.Contains("MailHello", Dialogue.Dialogues["StartMail"].ChildIDs);
        NPC.Task.Filter.ImportFilters();
        Assert.Equal(0, NPC.Task.Filter.Filters.First(x => x.Module == "Market").Weight);
        UserFile.ImportUserFiles();
        Assert.Equal("Login Screen", UserFile.UserFiles[Guid.Parse("0d934a35-9c36-43e7-bd61-613a3649906e")].Name);
        BBS.Service.Market.ImportHardware();
        // Prices are indexed by hardware kind and then tier; tier 3 of Modem is 900.
        Assert.Equal(900, BBS.Service.Market.PricesBase["Modem"][3]);
        Assert.StartsWith("20 MB", BBS.Service.Market.Descriptions["Disk"][0]);
        BBS.Files.ImportPrices();
        Assert.Equal(60, BBS.Files.DefaultPrices["BBSKit"]);
        BBS.PromptTrigger.ImportTriggers();
        // This checks import order too: the last trigger loaded has the descriptor write.
        Assert.Equal("write", BBS.PromptTrigger.PromptTriggers.Last().Descriptor);
        Poll.ImportPolls();
        Assert.Equal("What modem do you call with?", Poll.Polls[Guid.Parse("04d19c25-af46-4dac-991b-ef8f2a2d1874")].Question);
        Contract.ImportContracts();
        Assert.Contains(Contract.Contracts.Values, x => x.Title == "FastComm Patch");
        Assert.Contains("Byteworks", Contract.Offerors);
    }

    [Fact]
    public void NewGameCreatesThePlayersAndSeansComputers()
    {
        // NewGame clears every world table first, so the counts below hold whatever earlier tests
        // created.
        Harness.NewGame();
        // Only the player's computer and the NPC's exist at the start.
        Assert.Equal(2, Computer.Computers.Count);
        var player = Computer.PlayerComputer();
        var sean = (NPC)Character.Characters[SEAN];
        // KernelTests' Boot sets Special0 to install the OS, so a new player computer must be off
        // and lack it.
        Assert.False(player.On || player.Hardware.ContainsKey("Special0"));
        // Each side lists the other in its phone directory, checked here and below.
        Assert.Contains(sean.ComputerID, player.Character.PhoneDirectory);
        Assert.True(sean.Computer.On);
        // The NPC's room points back at the NPC's own computer ID.
        Assert.Equal(sean.ComputerID, sean.Computer.Room.ComputerID);
        Assert.Equal("Sean", sean.Username);
        Assert.Contains(player.ID, sean.PhoneDirectory);
        Assert.Equal(7, sean.WaitTiming.Schedule.Count);
        var bbs = sean.Computer.BBS.Value;
        Assert.Equal("Night Owl BBS", bbs.BBSName);
        Assert.Equal(14, bbs.Modules.Count);
        // The mail module holds exactly one message for the player, the welcome.
        Assert.Equal("Welcome to Night Owl", ((BBS.Mail)Module(bbs, "cc163290-c25a-470b-9de2-50bf41749261")).Messages[Player.PlayerID].Single().Subject);
        Assert.Equal(5, ((VFS.File)sean.Computer.VFS.GetNode("/System/ModuleData/BBS+Files_1154397a-1fde-40e9-85fa-88cd0e093eec/files/BBSKit")).Licenses);
        // The tier 0 CPU price is checked only within 80 to 120, not as an exact figure.
        Assert.InRange(((BBS.Service.Market)Module(bbs, "7223356a-92af-477a-99a2-a15c65a82cc1")).GetPrice("CPU", 0), 80, 120);
    }
}
