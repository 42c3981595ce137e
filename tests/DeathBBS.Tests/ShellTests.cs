/*
 * Tests the game shell around the computers: saving and loading, the main menu, load and settings
 * dialogs, debug commands, HUD, keys, daily maintenance, room objects and the computer view. Each
 * test either starts a game through Harness.NewGame or drives a dialog found on the shared UI
 * root. It then acts by clicking, typing, moving the game clock or calling dialog handlers, and
 * polls with Harness.Until wherever the game answers on a later frame. Several tests hide a dialog
 * they showed at the end, so that the next test starts without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ShellTests
{
    static UUISceneRoot UI => Harness.UI;

    [Fact]
    public void SaveThenLoadRestoresComputersAndClock()
    {
        Harness.NewGame();
        // Computer IDs are sorted so the comparison after loading does not depend on dictionary
        // order.
        var ids = Computer.Computers.Keys.OrderBy(x => x).ToList();
        Harness.Computer.Character.SetFunds(4321, false);
        ((VFS.Directory)Harness.Computer.VFS.GetNode("/Documents")).AddFile("note", "kept");
        Harness.Debug("game.save");
        var saved = Clock.Game.Time;
        // Two hours are added after saving, so a restored clock within 60 s of the saved time
        // proves the time came from the save.
        Clock.Game.AddSeconds(7200);

        // As after a restart: nothing of the game is left but its save.
        Harness.Game.StopGame();
        Computer.Computers.Clear();
        Character.Characters.Clear();
        Room.Rooms.Clear();
        VFS.VFSes.Clear();
        Harness.Game.LoadGame(UGame.State.ID);
        Assert.Equal(ids, Computer.Computers.Keys.OrderBy(x => x).ToList());
        Assert.Equal(4321, Harness.Computer.Character.Funds.Get());
        Assert.Equal("kept", ((VFS.File)Harness.Computer.VFS.GetNode("/Documents/note")).Value);
        Assert.InRange((Clock.Game.Time - saved).TotalSeconds, 0, 60);
    }

    [Fact]
    public void MainMenuNewGameStartsAGameAndAsksBeforeOverwriting()
    {
        UI.MainMenuDialog.Show(true, true);
        ((UMainMenuDialog)UI.MainMenuDialog).ButtonClickNew();
        Harness.Type("Dialog");
        // Dropdown index 1 is the server game mode, as the assertion on UGame.State.Mode below
        // confirms.
        UI.NewGameDialog.GameModeDropdown.value = 1;
        UI.NewGameDialog.ButtonClickStart();
        Assert.True(Harness.Until(() => !UI.NewGameDialog.gameObject.activeSelf && UGame.State.Name == "Dialog"));
        Assert.Equal(UGame.GameModeType.Server, UGame.State.Mode);
        var first = UGame.State.ID;
        // The clock is moved well away from its start, so the "Mon" and "8" check at the end shows
        // the second new game reset it.
        Clock.Game.AddSeconds(3.5 * 86400); // Thursday night

        UI.NewGameDialog.Show(true, true);
        Harness.Type("Dialog");
        UI.NewGameDialog.ButtonClickStart();
        // Starting a game under a name that already exists asks before overwriting, and only Yes
        // goes on to a new game with a new ID.
        Assert.Equal("'Dialog' already exists, overwrite?", UI.QuestionDialog.Message.text);
        UI.QuestionDialog.ButtonClickYes();
        Assert.True(Harness.Until(() => UGame.State.ID != first && !UI.NewGameDialog.gameObject.activeSelf));
        // The overwritten game leaves exactly one save with that name.
        Assert.Single(Harness.Game.AvailGames(), x => x.Name == "Dialog");
        Harness.Tick();
        Assert.Equal(("Mon", "8"), (UI.ClockDay.text, UI.ClockHour.text)); // a second new game starts at the clock's start
    }

    [Fact]
    public void LoadDialogListsNewestFirstLoadsAndDeletes()
    {
        Harness.NewGame("Older");
        Harness.NewGame("Newer");
        // The dialog is shown again on each call, so the rows are rebuilt after a load or delete.
        // Only active rows count, which skips the inactive SaveTemplate that sits under the same
        // parent.
        Transform Row(string name)
        {
            UI.LoadGameDialog.Show(true, true);
            return UI.LoadGameDialog.SaveTemplate.transform.parent.Cast<Transform>()
                .First(x => x.gameObject.activeSelf && x.Find("NameText").GetComponent<Text>().text == name);
        }
        // The game started last comes first in the list; a lower sibling index means higher on
        // screen.
        Assert.True(Row("Newer").GetSiblingIndex() < Row("Older").GetSiblingIndex());
        Row("Older").Find("LoadButton").GetComponent<Button>().onClick.Invoke();
        Assert.True(Harness.Until(() => UGame.State.Name == "Older" && !UI.LoadGameDialog.gameObject.activeSelf));

        Row("Newer").Find("DeleteButton").GetComponent<Button>().onClick.Invoke();
        Assert.Equal("Delete game 'Newer'?", UI.QuestionDialog.Message.text);
        UI.QuestionDialog.ButtonClickYes();
        Assert.DoesNotContain(Harness.Game.AvailGames(), x => x.Name == "Newer");
        // Hides the load dialog so it does not stay open into the next test.
        UI.LoadGameDialog.Show(false, true);
    }

    [Fact]
    public void SettingsAreSavedAndCancelRestoresThem()
    {
        var dialog = (USettingsDialog)UI.SettingsDialog;
        dialog.Show(true, true);
        dialog.SensitivitySlider.value = 7;
        dialog.EffectsVolumeSlider.value = -30;
        dialog.DisplayModeDropdown.value = 0;
        dialog.ButtonClickSave();
        Harness.Until(() => !dialog.gameObject.activeSelf);
        // Reads the stored settings back, so the check covers what was saved and not only the
        // dialog's fields.
        var read = Settings.LoadSettings();
        Assert.Equal((7f, -30f, 0), (read.MouseSensitivity, read.EffectsVolume, read.DisplayModeIdx));

        dialog.Show(true, true);
        dialog.SensitivitySlider.value = 3;
        // Cancel drops the unsaved 3 and keeps the 7 saved above.
        dialog.ButtonClickCancel();
        Assert.Equal(7f, UGame.Settings.MouseSensitivity);

        var resolutions = Screen.resolutions; // a display whose modes are all outside the list's aspect range
        // A single 4:3 mode leaves the resolution list empty, and Save must still close the
        // dialog.
        Screen.resolutions = new[] { new Resolution { width = 1024, height = 768 } };
        try
        {
            dialog.Show(true, true);
            dialog.ButtonClickSave();
            Assert.True(Harness.Until(() => !dialog.gameObject.activeSelf));
        }
        finally { Screen.resolutions = resolutions; }
        UI.MainMenuDialog.Show(false, true);
    }

    [Fact]
    public void DebugCommandsChangeWhatTheyName()
    {
        Harness.NewGame();
        Assert.Contains("game.save", Harness.Debug("help"));
        string[] got = null;
        // The callback stores whatever arguments the command passes in, and the test reaches it as
        // "program.echo".
        UDebugCommand.RegisterCallback(null, "echo", 1, x => got = x);
        // Destroying another console object leaves the registered callback in place, as the echo
        // call after it shows.
        UnityEngine.Object.Destroy(new GameObject().AddComponent<UDebugCommand>().gameObject); // a second console keeps it
        Harness.Debug("program.echo hi");
        Assert.Equal(new[] { "hi" }, got);
        Harness.Debug("computer.ram 2");
        // The RAM change is polled for, because it takes effect on a later frame, while funds and
        // BBS name are checked right away.
        Assert.True(Harness.Until(() => Harness.Computer.Hardware["RAM"] == 2));
        Harness.Debug("character.funds 777");
        Assert.Equal(777, Harness.Computer.Character.Funds.Get());
        Harness.Debug("bbs.name Night Owl");
        Assert.Equal("Night Owl", Harness.Computer.BBS.Value.BBSName);
        var time = Clock.Game.Time;
        Harness.Debug("game.time 3600");
        // "game.time 3600" moves the clock forward by an hour; one minute of slack allows for
        // ticks in between.
        Assert.InRange((Clock.Game.Time - time).TotalMinutes, 60, 61);
        Assert.Contains("Unknown command 'nosuch'", Harness.Debug("nosuch"));
    }

    [Fact]
    public void KeysSwitchViewOpenMenuAndFastForward()
    {
        Harness.NewGame();
        // Tab switches into the computer view and back.
        Harness.Keys(KeyCode.Tab);
        Assert.True(Harness.Room.ComputerCameraActive);
        Harness.Keys(KeyCode.Tab);
        Assert.False(Harness.Room.ComputerCameraActive);

        // Fast-forward lasts only while Control is held, and the speed returns to 1 on release.
        Input.PressKey(KeyCode.LeftControl);
        Harness.Tick();
        Assert.True(Clock.Game.FastForward && Clock.Game.Speed > 1);
        Input.ReleaseKey(KeyCode.LeftControl);
        Harness.Tick();
        Assert.Equal(1, Clock.Game.Speed);

        Harness.Keys(KeyCode.Escape);
        // Escape opens the main menu and pauses the clock, and Continue undoes both.
        Assert.True(UI.MainMenuDialog.gameObject.activeSelf && Clock.Game.Paused);
        ((UMainMenuDialog)UI.MainMenuDialog).ButtonClickContinue();
        Assert.True(Harness.Until(() => !UI.MainMenuDialog.gameObject.activeSelf && !Clock.Game.Paused));
    }

    [Fact]
    public void HudShowsClockFundsFocusAndNotifications()
    {
        Harness.NewGame();
        Harness.Computer.Character.SetFunds(1234, false);
        // Funds are shown padded after the dollar sign, as in "$     1234".
        Assert.True(Harness.Until(() => UI.FundsAmount.text == "$     1234"));
        // The HUD uses a 12-hour clock: (h + 11) % 12 + 1 maps hour 0 to 12, 13 to 1 and 12 to 12.
        Assert.Equal(((Clock.Game.Time.Hour + 11) % 12 + 1).ToString(), UI.ClockHour.text);
        Assert.True(UI.FocusBar.fillAmount > 0);

        Harness.Game.Notifications.Enqueue(("Hello there", null));
        // A queued notification takes over the funds text for a while, and the funds come back
        // after it.
        Assert.True(Harness.Until(() => UI.FundsAmount.text.Contains("Hello")));
        Assert.True(Harness.Until(() => UI.FundsAmount.text == "$     1234"));
        var character = Harness.Computer.Character;
        // The third argument spreads the change over time, so a value strictly between old and new
        // can be read while it runs.
        new Thread(() => character.SetFunds(2234, false, 1000)).Start(); // counts up over a second, read meanwhile
        Assert.True(Harness.Until(() => character.Funds.Get() is > 1234 and < 2234, 3));
        Assert.True(Harness.Until(() => UI.FundsAmount.text == "$     2234"));
    }

    [Fact]
    public void DailyMaintenanceThenRebootAtEight()
    {
        Harness.NewGame();
        var player = Harness.Computer;
        var npc = Computer.Computers.Values.First(x => x != player);
        // One second before 7:45 tomorrow, so the first clock ticks cross the start of daily
        // maintenance.
        Clock.Game.SetTime(Clock.Game.TimeToday(7, 45).AddDays(1).AddSeconds(-1));
        // During maintenance an NPC computer shows the update screen on terminal -3, and the
        // player's computer is off.
        Assert.True(Harness.Until(() => string.Join("", Scenes.ScreenText(npc.GetProcess(-3))).Contains("Receiving daily updates")));
        Assert.Equal(-3, npc.ActiveTerminal);
        Assert.False(player.On);
        var saved = new FileInfo(UGame.State.FilePath).LastWriteTime;
        Clock.Game.SetTime(Clock.Game.TimeToday(8).AddSeconds(-1));
        // Crossing 8:00 saves the game, which the file's newer write time shows, then turns the
        // player's computer back on and returns the NPC to terminal -2.
        Assert.True(Harness.Until(() => new FileInfo(UGame.State.FilePath).LastWriteTime > saved));
        Assert.True(player.On && npc.ActiveTerminal == -2);
    }

    // The room and the computer view

    [Fact]
    public void ComputerInputTypesPastesAndSwitchesTerminals()
    {
        Harness.NewGame();
        // Setting this hardware value before the computer view opens leads to the welcome and
        // first-name screens checked below.
        Harness.Computer.Hardware["Special0"] = 0;
        Harness.ComputerView();
        Assert.True(Harness.WaitScreen("Welcome"));
        Harness.Type("\n");
        Assert.True(Harness.WaitScreen("first name"));
        Harness.Type("Anna");
        GUIUtility.systemCopyBuffer = "Amy";
        Harness.Keys(KeyCode.LeftControl, KeyCode.V);
        // Ctrl+V appends the clipboard to what was typed, giving "AnnaAmy".
        Assert.True(Harness.WaitScreen("AnnaAmy"), Harness.Screen());

        // Alt with a number key switches terminals: 1 gives terminal 0, 9 gives -1 and 0 gives -2.
        Harness.Keys(KeyCode.LeftAlt, KeyCode.Alpha1);
        Assert.Equal(0, Harness.Computer.ActiveTerminal);
        Harness.Keys(KeyCode.LeftAlt, KeyCode.Alpha9);
        Assert.Equal(-1, Harness.Computer.ActiveTerminal);
        Harness.Keys(KeyCode.LeftAlt, KeyCode.Alpha0);
        Assert.Equal(-2, Harness.Computer.ActiveTerminal);
    }

    [Fact]
    public void DoorBringsPackagesInsideWhileThereIsFloorSpace()
    {
        Harness.NewGame();
        var room = Harness.Computer.Room;
        void OpenDoor(string message)
        {
            Harness.Click(Harness.Room.Door);
            Assert.Equal(message, UI.MessageDialog.Message.text);
            UI.MessageDialog.ButtonClickOkay();
            Harness.Until(() => !UI.MessageDialog.gameObject.activeSelf);
        }
        OpenDoor("No packages outside!");
        room.ReceivePackage("CPU", 1);
        OpenDoor("1 package was outside!");
        // A package brought inside shows its object in the room.
        Assert.True(Harness.Room.Packages.Packages[0].gameObject.activeSelf);
        Assert.Equal(("CPU", 1), room.PackagesInside.Single().ToValueTuple());
        Assert.Empty(room.PackagesHallway);

        foreach (var (category, item) in new[] { ("RAM", 1), ("RAM", 2), ("Disk", 1), ("Modem", 1) })
            room.ReceivePackage(category, item);
        // This time only part of the packages fit: the floor ends with 4 inside and 1 left in the
        // hallway.
        OpenDoor("4 packages were outside!");
        Assert.Equal((4, 1), (room.PackagesInside.Count(), room.PackagesHallway.Count()));
        // A door opened with the floor full leaves the hallway package where it is.
        OpenDoor("No floor space for packages!");
    }

    [Fact]
    public void PackageInstallsAsHardwareUnlessMaintenanceIsNear()
    {
        Harness.NewGame();
        var computer = Harness.Computer;
        // A package has to be both in the room's list and shown as an object before it can be
        // clicked.
        computer.Room.PackagesInside.Add(Tuple.Create("RAM", 1));
        Harness.Room.Packages.Show("RAM", 1);
        Harness.Click(Harness.Room.Packages.Packages[0]);
        Assert.StartsWith("Install RAM: ", UI.QuestionDialog.Message.text);
        UI.QuestionDialog.ButtonClickYes();
        Assert.Equal("Installing...", UI.MessageDialog.Message.text);
        Harness.Tick();
        // Installing takes game time; after an hour the computer is back on with the RAM fitted
        // and the package gone.
        Clock.Game.AddSeconds(3600);
        Assert.True(Harness.Until(() => UI.MessageDialog.Message.text.StartsWith("Installed RAM: ")));
        Assert.True(computer.On);
        Assert.Equal(1, computer.Hardware["RAM"]);
        Assert.Empty(computer.Room.PackagesInside);
        UI.MessageDialog.ButtonClickOkay();
        Harness.Until(() => !UI.MessageDialog.gameObject.activeSelf);

        // At 7:30, 15 minutes before the 7:45 maintenance start used in the maintenance test,
        // installing is refused.
        Clock.Game.SetTime(Clock.Game.TimeToday(7, 30).AddDays(1));
        Harness.Room.Packages.Show("CPU", 1);
        Harness.Click(Harness.Room.Packages.Packages[0]);
        UI.QuestionDialog.ButtonClickYes();
        Assert.Equal("Not enough time before daily maintenance!", UI.MessageDialog.Message.text);
        UI.MessageDialog.ButtonClickOkay();
    }

    [Fact]
    public void ConversationTagFillsTagKeyboardAndTheChoiceSendsItsDialogueTag()
    {
        Harness.NewGame();
        var computer = Harness.Computer;
        computer.Hardware["Special0"] = 0;
        Harness.ComputerView();
        // Takes the dialogue with the shortest first full text among those that have a short text,
        // so there is one choice with a known label.
        var dialogue = Dialogue.Dialogues.Values.Where(x => x.ShortText != null).OrderBy(x => x.FullText.Values.First().Length).First();
        var tag = new Tag("Conversation", new Dictionary<string, object>
        {
            ["write"] = true, ["action"] = "active", ["title"] = "Reply",
            ["dialogue"] = new List<(Dialogue, float)> { (dialogue, 1f) },
        });
        Player.GetPlayer().ProcessTag(tag, -3); // twice, while another terminal is active
        Player.GetPlayer().ProcessTag(tag, -3);
        // Both copies of the tag were processed for terminal -3 while it was not active; after
        // switching, the keyboard must show one entry, not two.
        computer.ActiveTerminal = -3;
        Assert.True(Harness.Until(() => UI.TagKeyboard.gameObject.activeSelf));
        Assert.Equal("Reply", UI.TagKeyboard.Title.text);
        var entry = UI.TagKeyboard.Entries.GetComponentsInChildren<UTagKeyboardEntry>().Single();
        Assert.Equal(dialogue.ShortText, entry.Text.text);

        Clock.Game.ActiveMode = Clock.Mode.Fast;
        entry.GetComponent<Selectable>().Select();
        Harness.Keys(KeyCode.Return);
        Tag sent = null;
        Assert.True(Harness.Until(() =>
        {
            // GetInputEvent with a timeout of 0 throws TimeoutException when no event is queued.
            // The loop drains events without a tag until the chosen reply arrives, and polling
            // continues on the next try.
            try { while (sent == null) sent = computer.GetProcess(-3).Input.GetInputEvent(CancellationToken.None, 0).Tag; }
            catch (TimeoutException) { }
            return sent != null;
        }));
        // The sent tag names the chosen dialogue by its ID.
        Assert.Equal(dialogue.ID, sent.GetAttribute<string>("id"));
        Assert.True(Harness.Until(() => !UI.TagKeyboard.gameObject.activeSelf));
    }

    [Fact]
    public void BedNapsByDaySleepsDeepByNightAndSpaceWakesANap()
    {
        Harness.NewGame();
        var player = Player.GetPlayer();
        Harness.Click(Harness.Room.Bed);
        Assert.Equal("Sleep?", UI.QuestionDialog.Message.text);
        UI.QuestionDialog.ButtonClickYes();
        Harness.Until(() => !UI.QuestionDialog.gameObject.activeSelf);
        // A nap during the day runs the clock in fast mode at 2400 with the lights left on, and
        // Space ends it.
        Assert.Equal((Character.SleepType.Napping, Clock.Mode.Fast, 2400.0), (player.Sleeping, Clock.Game.ActiveMode, Clock.Game.Speed));
        Assert.True(Harness.Room.Lights.All(x => x.activeSelf));
        Harness.Keys(KeyCode.Space);
        Assert.Equal((Character.SleepType.Awake, Clock.Mode.Auto, 1.0), (player.Sleeping, Clock.Game.ActiveMode, Clock.Game.Speed));

        Clock.Game.SetTime(Clock.Game.TimeToday(23));
        player.StartSleep();
        Harness.Tick();
        // Sleeping at 23:00 is deep sleep at speed 4000 with the lights off, and Space does not
        // wake from it.
        Assert.Equal((Character.SleepType.Deep, 4000.0), (player.Sleeping, Clock.Game.Speed));
        Assert.True(Harness.Room.Lights.All(x => !x.activeSelf));
        Harness.Keys(KeyCode.Space);
        Assert.Equal(Character.SleepType.Deep, player.Sleeping);
    }

    [Fact]
    public void ComputerViewShowsScreenPhotoStickyNotesAndPlaysSounds()
    {
        Harness.NewGame();
        var computer = Harness.Computer;
        var screen = (Texture2D)Harness.Room.Computer.Screen.GetComponent<MeshRenderer>().material.mainTexture;
        computer.Hardware["Special0"] = 0;
        Harness.ComputerView();
        // Startup draws something onto the screen texture, seen as any pixel with alpha above
        // zero; shutdown at the end turns it fully transparent again.
        Assert.True(Harness.Until(() => screen.GetPixels().Any(x => x.a > 0)));
        computer.ActiveTerminal = -3;
        var process = computer.GetProcess(-3);

        var sysop = Character.Characters.Values.First(x => x.IsSysop() && x.IsNPC());
        // Setting the process owner's photo shows that character's photo and username beside the
        // screen.
        process.Owner.PhotoID = sysop.ID;
        var photo = Harness.Room.Computer.GetComponentInChildren<UPhoto>();
        Assert.True(Harness.Until(() => photo.Photo.activeSelf));
        Assert.Equal(sysop.Username, photo.Name.text);

        process.Input.ShortcutKeys.Enqueue(Tuple.Create("View Help", new KInput.InputEvent(new KInput.KeyPressed(true, KeyCode.F1, "\0"))));
        process.Input.ShortcutKeys.Enqueue(Tuple.Create("Console", new KInput.InputEvent(new KInput.KeyPressed(false, KeyCode.Alpha0, "0", new KInput.KeyModifierState(false, false, true)))));
        // Each queued shortcut becomes a sticky note in order; the third note is the empty one
        // after the two queued here.
        Harness.Tick();
        var notes = Harness.Room.Computer.GetComponentsInChildren<UStickyText>();
        Assert.Equal(new[] { "View Help", "Console", "" }, notes.Take(3).Select(x => x.GetComponent<TMPro.TMP_Text>().text));
        Harness.Click(notes[0]);
        // Clicking a note feeds its key event into the process's input, here F1.
        Assert.Equal(KeyCode.F1, process.Input.GetInputEvent(CancellationToken.None, 0).Keyboard.Value.Code);
        Harness.Click(notes[1]);
        // The second note's key is 0 with its modifier's third flag set, and clicking it switches
        // to terminal -2, as Alt+0 does in the input test.
        Assert.Equal(-2, computer.ActiveTerminal);

        computer.GetProcess(-2).Audio.Clips.Enqueue("ring");
        // Terminal -2 plays through the audio source named for it, so a clip queued on that
        // process shows up there.
        var channel = Harness.Room.Computer.GetComponentsInChildren<AudioSource>().Single(x => x.name == "SoundChannel-2");
        Assert.True(Harness.Until(() => channel.LastOneShot?.name == "ring"));
        var sequence = computer.GetProcess(-2).Audio.AddVoices(new List<KAudio.Voice> { new KAudio.Voice(440, 50, plays: 2), new KAudio.Voice(0, 50) }, -1);
        // The sequence moves to voice 1 and back to 0, which shows it repeats; the -1 passed with
        // the voices keeps it going.
        Assert.True(Harness.Until(() => sequence.Current == 1) && Harness.Until(() => sequence.Current == 0));
        Assert.Equal(2, sequence.Voices[0].Remaining); // each round plays the first voice twice again

        computer.Shutdown();
        Assert.True(Harness.Until(() => screen.GetPixels().All(x => x.a == 0)));
    }

    // Every character on the screen has a glyph in the 256-glyph font, or the screen stops refreshing.
    [Fact]
    public void UserManagerScreenDrawsInTheFont()
    {
        Harness.NewGame();
        Harness.Computer.Hardware["Special0"] = 0;
        Harness.Computer.Character.SetFlag("tutorial");
        Harness.ComputerView();
        // Adds half a second each poll, so the startup after the flag and reboot finishes within
        // the 20-unit wait.
        Assert.True(Harness.Until(() => { Clock.Game.AddSeconds(0.5); return Harness.Screen().Contains("Computer Info"); }, 20));
        Harness.Type("u");
        Assert.True(Harness.WaitScreen("User Manager"));
        // Draws the User Manager's text once more straight from the test, once the screen is up.
        Harness.Computer.GetProcess().Video.DrawText();
    }
}
