/*
 * Runs the machine's boot shell: without a "Special0" hardware entry it plays a fake power-on self
 * test, prompts for a system disk and schedules a package event; with it, it starts a background
 * clock thread, runs first-time setup and a loading bar, binds F2 to help and enters the main menu
 * loop. Each pass of the menu loop resets the screen, draws nine program buttons and three status
 * panels, then polls input and launches the chosen program. RefreshStats both redraws the panels
 * and returns the connected line numbers, and that list is the only link between on-screen caller
 * rows and the lines that clicks and hovers act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class Sapphire : Program {
    
    public Sapphire(VThread vthread) : base(vthread) {}

    // sapphire
    public override void Run()
    {
        Character character = this.VProcess.Computer.Character;
        // The presence of the "Special0" hardware key picks the path: missing means the boot-disk
        // prompt, present means the full shell.
        if (VProcess.Computer.Hardware.ContainsKey("Special0") == false)
        {
            Post();
            UserLib.Video.Print("<<S:ltgreen:black:1>><<P:0:12>><<J:C>>Please insert system disk when ready!", textMode: true);
            // Nothing follows the sleep on this branch, so this call of Run never reaches the
            // menu.
            UserLib.Utils.Sleep(-1);
        }
        else
        {
            // This is a real OS thread, not a VThread, so RefreshClock runs alongside setup and
            // the menu loop and keeps the status clock ticking while they block on input.
            new System.Threading.Thread(RefreshClock).Start();
            LoadBBS();
            // The F2 binding matches the "View Help" shortcut entry that Main adds on every
            // redraw; the binding is made once here, while the shortcut list is rebuilt each time.
            UserLib.Input.RegisterKeyboardCallback(this.VThread, false, false, UnityEngine.KeyCode.F2, (vthread) => {
                OpenHelp(System.Guid.Parse("aee3453a-ec82-4392-98b2-62d6cc5f5129"));
            }, VThread.RelayType.None);
            // Main has no exit from its outer loop, so Run only leaves through an exception.
            Main();
        }           
    }

    public void Post()
    {
        Character character = this.VProcess.Computer.Character;
        UserLib.Audio.AddClip("boot");
        UserLib.Utils.Sleep(2000);
        UserLib.Video.Print("<<S:ltgreen:black:1>><<P:0:0>>Synthetic BIOS v1.337\n", textMode: true);
        UserLib.Video.Print("Copyright (C) 1980, Synthetic Dreams\n\n", textMode: true);
        UserLib.Utils.Sleep(3000);
        // Two passes, each counting 0 to 1024 in steps of 8: 129 prints per pass, at 15 ms each,
        // about 1.9 seconds per pass.
        for (int pass = 0; pass < 2; pass ++)
        {
            for (int i = 0; i < 1025; i += 8)
            {
                // The <<P:0:3>> prefix moves the cursor back to the same spot every time, so each
                // count overwrites the last; the trailing spaces wipe any leftover digits.
                UserLib.Video.Print(string.Format("<<P:0:3>>Memory Testing: {0}K OK   ", i), textMode: true);
                UserLib.Utils.Sleep(15);
            }
        }
        UserLib.Utils.Sleep(3000);
        UserLib.Video.PrintString("\n\nPOST SUCCESS");
        UserLib.Audio.AddVoice(new KAudio.Voice(1400, 100), 1);
        UserLib.Utils.Sleep(3000);
        // The event fires five game seconds after now, and its script text names this character's
        // ID and the same "Special0" key that Run checks.
        Event ev = new Event(Clock.Game.Time.AddSeconds(5d), UGame.LookupString("BBS.Service.Market.EventTitle"), "", string.Format("receive_package(\"{0}\", \"Special0\", 0)", character.ID));
        character.Events.Add(ev);
    }

    public void Main()
    {
        DefaultStatus = "ConnectOS - Main Menu";
        // Each pass of the outer loop rebuilds the whole screen, so after any launched program or
        // caller selection the menu is drawn fresh.
        while (true)
        {
            ResetHardware();
            // Clearing first stops the "View Help" entry from piling up once per redraw.
            UserLib.Input.ShortcutKeys.Clear();
            UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, KInput.InputEvent>("View Help", new KInput.InputEvent(new KInput.KeyPressed(true, UnityEngine.KeyCode.F2, "\0"), null, null, false)));
            UserLib.Forms.DrawBox(new UserLib.BoxAttributes(80, 24, new KVideo.TextAttribute(Color16.LtYellow, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), 1, new KVideo.TextAttribute(Color16.White, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid)));
            UserLib.Video.Print("<<P:0:2>><<A:white:blue>>Ç" + new string('Ä', 78) + "¶");
            UserLib.Video.Print("<<P:0:15>><<A:white:blue>>Ç" + new string('Ä', 78) + "¶");
            // Three rows of three buttons; the row index and the button index together decide
            // which program a click starts.
            List<List<UserLib.ButtonAttribute>> allButtons = new List<List<UserLib.ButtonAttribute>>() {new List<UserLib.ButtonAttribute>(), new List<UserLib.ButtonAttribute>(), new List<UserLib.ButtonAttribute>()};
            allButtons[0].Add(new UserLib.ButtonAttribute("Telecom Terminal", 0, false, false));
            allButtons[0].Add(new UserLib.ButtonAttribute("File Manager", 0, false, false));
            allButtons[0].Add(new UserLib.ButtonAttribute("Program Compiler", 0, false, false));
            allButtons[1].Add(new UserLib.ButtonAttribute("BBS Statistics", 0, false, false));
            allButtons[1].Add(new UserLib.ButtonAttribute("Event Calendar", 0, false, false));
            allButtons[1].Add(new UserLib.ButtonAttribute("User Directory", 0, false, false));
            allButtons[2].Add(new UserLib.ButtonAttribute("BBS Configuration", 4, false, false));
            allButtons[2].Add(new UserLib.ButtonAttribute("Text Paint", 5, false, false));
            allButtons[2].Add(new UserLib.ButtonAttribute("More Options", 0, false, false));
            // Rows are drawn at 17, 19 and 21, and the hover areas below are taken from each
            // button's Rect afterwards.
            UserLib.Forms.DrawButtons(17, allButtons[0], 4, 4, 18, false);
            UserLib.Forms.DrawButtons(19, allButtons[1], 4, 4, 18, false);
            UserLib.Forms.DrawButtons(21, allButtons[2], 4, 4, 18, false);
            UserLib.Input.RegisterHoverCallback(this.VThread, allButtons[0][0].Rect, (vthread) => {
                HoverButtonCallback("Connect to boards and services");
            }, (vthread) => ResetStatus(), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(this.VThread, allButtons[0][1].Rect, (vthread) => {
                HoverButtonCallback("Manage files on your computer");
            }, (vthread) => ResetStatus(), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(this.VThread, allButtons[0][2].Rect, (vthread) => {
                HoverButtonCallback("Compile libraries and software");
            }, (vthread) => ResetStatus(), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(this.VThread, allButtons[1][0].Rect, (vthread) => {
                HoverButtonCallback("View your BBS statistics");
            }, (vthread) => ResetStatus(), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(this.VThread, allButtons[1][1].Rect, (vthread) => {
                HoverButtonCallback("View your upcoming events");
            }, (vthread) => ResetStatus(), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(this.VThread, allButtons[1][2].Rect, (vthread) => {
                HoverButtonCallback("Manage callers to your BBS");
            }, (vthread) => ResetStatus(), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(this.VThread, allButtons[2][0].Rect, (vthread) => {
                HoverButtonCallback("Configure BBS menus and options");
            }, (vthread) => ResetStatus(), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(this.VThread, allButtons[2][1].Rect, (vthread) => {
                HoverButtonCallback("Draw BBS screens and images");
            }, (vthread) => ResetStatus(), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(this.VThread, allButtons[2][2].Rect, (vthread) => {
                HoverButtonCallback("More options");
            }, (vthread) => ResetStatus(), VThread.RelayType.Parent);
            // The lambdas below capture this variable, not its value, so when the inner loop
            // reassigns it they read the latest caller list.
            var terminals = new List<int>();
            for (int i = 0; i < Computer.MAX_LINES; i ++)
            {
                // Copying i gives each lambda its own row; capturing the loop variable directly
                // would leave every callback sharing one final value.
                int row = i;
                // Rows start at y=6 because the Recent Callers table begins at y=5 with a header
                // line, so row k of the area lines up with terminals[k].
                UserLib.Input.RegisterHoverCallback(this.VThread, new Rect(29, 6 + i, 21, 1), (vthread) => {
                    // The guard skips rows with no live caller, such as history rows or empty
                    // space below the list.
                    if (row < terminals.Count) HoverCallerCallback(terminals[row]);
                }, (vthread) => ResetStatus(), VThread.RelayType.Parent);
            }
            ResetStatus(true);
            while (true)
            {
                // Stats are redrawn on every pass, including each input timeout, and the returned
                // list replaces the one the hover callbacks read.
                terminals = RefreshStats();
                // An NPC-owned computer that isn't the one open in the debug panel goes straight
                // to the terminal, and the break returns to the outer loop for a redraw.
                if (VProcess.Computer.Character.IsNPC() && UUISceneRoot.Instance.DebugPanel?.Computer1?.Computer != VProcess.Computer)
                {
                    VProcess.StartProgram(typeof(Terminal), new object[] { null });
                    break;
                }
                try
                {
                    // A timeout throws TimeoutException, caught below, which restarts the pass and
                    // refreshes the stats.
                    var inputEvent = UserLib.Input.GetInputEvent(10);
                    // Starting at -1 means "nothing hit"; each later row is only checked while the
                    // result is still -1, so at most one button row can act on one event.
                    int result = -1;
                    if (result == -1)
                    {
                        // The result is the index of the pressed button in this row, or -1 when
                        // none was pressed.
                        result = UserLib.CheckButtons(inputEvent, allButtons[0]);
                        if (result == 0) this.VProcess.StartProgram(typeof(Terminal), new object[] { null });
                        if (result == 1) this.VProcess.StartProgram(typeof(FileManager));
                        if (result == 2) this.VProcess.StartProgram(typeof(Compiler));
                    }
                    if (result == -1)
                    {
                        result = UserLib.CheckButtons(inputEvent, allButtons[1]);
                        if (result == 0) this.VProcess.StartProgram(typeof(Stats));
                        if (result == 1) this.VProcess.StartProgram(typeof(Calendar));
                        if (result == 2) this.VProcess.StartProgram(typeof(UserManager));
                    }
                    if (result == -1)
                    {
                        // Index 2, "More Options", starts nothing, but the non-negative result
                        // still breaks out and redraws the menu.
                        result = UserLib.CheckButtons(inputEvent, allButtons[2]);
                        if (result == 0) this.VProcess.StartProgram(typeof(Configure));
                        if (result == 1) this.VProcess.StartProgram(typeof(Paint));
                    }
                    // A click on a live caller row makes that line the active terminal; for
                    // example, a click at y=7 picks terminals[1].
                    for (int i = 0; i < terminals.Count; i ++)
                    {
                        if (UserLib.CheckRect(inputEvent, default(KInput.KeyPressed), new Rect(29, 6 + i, 21, 1)))
                        {
                            this.VProcess.Computer.ActiveTerminal = terminals[i];
                            result = 0;
                        }
                    }
                    // Only an event that hit nothing keeps the inner loop going; any hit falls
                    // through to the break and a full redraw.
                    if (result == -1) continue;
                }
                catch (TimeoutException)
                {
                    continue;
                }
                break;
            }
        }
    }

    private void LoadBBS()
    {
        // One box style serves every setup dialog, with Copy changing size or position per dialog.
        UserLib.BoxAttributes boxAttributes = new UserLib.BoxAttributes(76, 13, new KVideo.TextAttribute(Color16.White, Color16.Cyan, KVideo.TextAttribute.TextVisibility.Solid), 2, new KVideo.TextAttribute(Color16.White, Color16.Cyan, KVideo.TextAttribute.TextVisibility.Solid), null, true);
        List<UserLib.ButtonAttribute> errorButtons = UserLib.ButtonAttribute.GenList(new List<string>() { "OK" });
        // The arguments are status text, prompt, error text, maximum length, box height and an
        // echo string; the lambda asks again until the reply is not empty, showing the error
        // dialog after each empty reply.
        Func<string, string, string, int, int, string, string> getInput = (status, message, error, maxLength, height, echo) => {
            DefaultStatus = status;
            PlayBeep();
            while (true)
            {
                string response = "";
                try
                {
                    VProcess.StartMethod((vthread) => {
                        response = UserLib.Forms.ShowInputDialog(boxAttributes.Copy(rows: height), message, echo, "", maxLength, false, ".+", false);
                    });
                    if (response != "") return response;
                    VProcess.StartMethod((vthread) => {
                        UserLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, error, errorButtons, true);
                    });
                }
                finally
                {
                    // This runs after every attempt, including the one that returns, so no dialog
                    // overlay is left on screen.
                    UserLib.Video.DelLayer("overlay");
                }
            }
        };
        // Only a player computer gets setup and the loading bar; any other owner returns with
        // nothing drawn here.
        if (VProcess.Computer.Character.IsPlayer() == false)
        {
            return;
        }
        Character character = this.VProcess.Computer.Character;
        // The whole first-time setup runs only while the "tutorial" flag is not set.
        if (character.IsFlagSet("tutorial", -1) == false)
        {
            UserLib.Forms.DrawPrgTemplate("ConnectOS Setup", Color16.Gray, Color16.Blue, Color16.LtGray, true, false);
            DefaultStatus = UGame.LookupString("Sapphire.Setup.Status");
            VProcess.StartMethod((vthread) => {
                UserLib.Forms.ShowQuestionDialog(boxAttributes, UGame.LookupString("Sapphire.Setup.1"), errorButtons, true);
            });
            // The answers are stored in order: first name and BBS name up to 16 characters,
            // username and password up to the Character limits, with the password echoed as "*".
            character.FirstName = getInput(UGame.LookupString("Sapphire.Setup.2.Title"), UGame.LookupString("Sapphire.Setup.2.Body"), UGame.LookupString("Sapphire.Setup.2.Error"), 16, 13, null);
            character.Username = getInput(UGame.LookupString("Sapphire.Setup.3.Title"), UGame.LookupString("Sapphire.Setup.3.Body"), UGame.LookupString("Sapphire.Setup.3.Error"), Character.MAX_USERNAME, 13, null);
            character.Password = getInput(UGame.LookupString("Sapphire.Setup.4.Title"), UGame.LookupString("Sapphire.Setup.4.Body"), UGame.LookupString("Sapphire.Setup.4.Error"), Character.MAX_PASSWORD, 13, "*");
            VProcess.Computer.BBS.Value.BBSName = getInput(UGame.LookupString("Sapphire.Setup.5.Title"), UGame.LookupString("Sapphire.Setup.5.Body"), UGame.LookupString("Sapphire.Setup.5.Error"), 16, 13, null);
            DefaultStatus = UGame.LookupString("Sapphire.Setup.Status");
            PlayComplete();
            VProcess.StartMethod((vthread) => {
                UserLib.Forms.ShowQuestionDialog(boxAttributes.Copy(60, 11, centerX: true, centerY: true), UGame.LookupString("Sapphire.Setup.6"), errorButtons, true);
            });
            string customStr = UGame.LookupString("Sapphire.Setup.7", System.Guid.Parse("ce552796-01f1-4793-a6db-b7e693c7de0e"), this.VProcess.Computer.CharacterID);
            // Every line after the first gets the same <<P:3:-1>> prefix, so the text stays
            // indented to match the <<P:3:7>> placed before the first line.
            customStr = string.Join("\n<<P:3:-1>>", customStr.Split('\n'));
            VProcess.StartMethod((vthread) => {
                UserLib.Forms.ShowQuestionDialog(boxAttributes.Copy(78, 16, y: 6, centerX: true), "<<P:3:7>>" + customStr, errorButtons, true);
            });
            // The terminal opens dialing the phone number of the character whose GUID was also
            // passed to the string lookup above.
            VProcess.StartProgram(typeof(Terminal), new object[]{Character.Characters[System.Guid.Parse("ce552796-01f1-4793-a6db-b7e693c7de0e")].Computer.PhoneNumber});
        }
        UserLib.Forms.DrawPrgTemplate("", Color16.Gray, Color16.Blue, Color16.LtGray, false, false);
        DateTime startTime = Clock.Game.Time;
        var progressOptions = new UserLib.ProgressOptions(Styles.ProgressBoxAttributes.Copy(rows: 5, title: "Loading BBS"),
        options => {
            // The percent is the elapsed game time in seconds, so half a game second gives 0.5 and
            // the text shows "50%".
            options.Percent = (Clock.Game.Time - startTime).TotalSeconds;
            options.Text = string.Format("{0}%", Math.Round(options.Percent * 100));
        }, 0d, "");
        VProcess.StartMethod((vthread) => {
            UserLib.Forms.ShowProgressDialog(progressOptions);
        });
    }

    // statistics
    private void ResetHardware()
    {
        UserLib.Video.Reset();
        UserLib.Audio.StopAll();
        UserLib.Owner.PhotoID = default;
    }
    private List<int> RefreshStats()
    {
        var terminals = new List<int>();
        // With no BBS the title falls back to "<Username>'s Computer".
        string bbsName = this.VProcess.Computer.BBS == null ? this.VProcess.Computer.Character.Username + "'s Computer" : this.VProcess.Computer.BBS.Value.BBSName;
        // The row is blanked across 78 columns before the name goes in, so a shorter name leaves
        // no old characters behind.
        UserLib.Video.Print("<<K:1>><<P:1:1>>" + new string(' ', 78) + "<<C:1>>" + bbsName + "<<K:0>>");
        // With no BBS the empty list means no caller rows can be clicked and the hover guard
        // ignores every row.
        if (this.VProcess.Computer.BBS == null) return terminals;
        var bbs = this.VProcess.Computer.BBS.Value;
        // The as-cast gives null when the module is absent or of another type, and the unread
        // count below then falls back to 0.
        var mail = bbs.Modules.GetValueOrDefault("cc163290-c25a-470b-9de2-50bf41749261", null) as BBS.Mail;
        var info = new List<List<string>>() { new List<string>() { "Today's Stats" }, new List<string>() { "Calls", bbs.GetTotalCalls().ToString() }, new List<string>() { "New users", bbs.GetNewCallers().ToString() },
            new List<string>() { "Unique callers", bbs.GetUniqueCallers().ToString() }, new List<string>() { "Usage (mins)", string.Format("{0:F0}", bbs.GetTotalTime().TotalMinutes) }, 
            new List<string>() { "Unread emails", string.Format("{0}", mail?.GetNumUnread(VProcess.Computer.CharacterID) ?? 0) }, new List<string>() { "Revenue", string.Format("${0}", bbs.GetTotalRevenue()) } };
        var headerAttrs = new List<UserLib.TableColAttribute>()
        {
            new UserLib.TableColAttribute(19, new KVideo.TextAttribute(Color16.LtGreen, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Center)
        };
        var colAttrs = new List<UserLib.TableColAttribute>()
        {
            new UserLib.TableColAttribute(15, new KVideo.TextAttribute(Color16.White, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Left),
            new UserLib.TableColAttribute(4, new KVideo.TextAttribute(Color16.LtCyan, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Right)
        };
        // Each panel's box, emboss and table are drawn inside one locked block; the three panels
        // sit at x=2, 28 and 54, each 23 wide.
        UserLib.Video.RunLocked(() => {
            UserLib.Forms.DrawBox(Styles.SapphireStatsBoxAttributes.Copy(x: 2, y: 4));
            UserLib.Forms.DrawEmboss(2, 4, 23, 10, new KVideo.TextAttribute(Color16.LtBlue, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid));
            UserLib.Forms.PrintTable(info, new Rect(4, 5, 19, 8), colAttrs, headerAttrs);
        });

        info = new List<List<string>>() { new List<string>() { "Recent Callers" } };
        for (int node = 0; node < Computer.MAX_LINES; node ++)
        {
            try
            {
                // A connected line adds one row and one terminals entry in the same order, which
                // keeps row k+1 of the table tied to terminals[k].
                if (VProcess.Computer.GetProcess(node).Modem.IsConnected())
                {
                    if (bbs.ActiveSessions.ContainsKey(node))
                    {
                        string username = bbs.ActiveSessions[node].Character.Username;
                        info.Add(new List<string>() { string.Format("[{0}]", username) });
                    }
                    else
                    {
                        // Node numbers are zero-based, so node 0 is shown as "L1".
                        info.Add(new List<string>() { string.Format("[Incoming: L{0}]", node + 1) });
                    }
                    terminals.Add(node);
                }
            }
            catch (Computer.ComputerOff)
            {
            }
        }
        // Finished sessions of other characters come after the live rows; they have no terminals
        // entry, so clicks and hovers on them do nothing.
        foreach (var session in bbs.SessionHistory.Where(x => x.CharacterID != VProcess.Computer.CharacterID && x.Logout.HasValue))
        {
            string username = session.Character.Username;
            info.Add(new List<string>() { username + "" });
        }
        headerAttrs = new List<UserLib.TableColAttribute>()
        {
            new UserLib.TableColAttribute(19, new KVideo.TextAttribute(Color16.LtGreen, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Center)
        };
        colAttrs = new List<UserLib.TableColAttribute>()
        {
            new UserLib.TableColAttribute(19, new KVideo.TextAttribute(Color16.LtCyan, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Center)
        };
        UserLib.Video.RunLocked(() => {
            UserLib.Forms.DrawBox(Styles.SapphireStatsBoxAttributes.Copy(x: 28, y: 4));
            UserLib.Forms.DrawEmboss(28, 4, 23, 10, new KVideo.TextAttribute(Color16.LtBlue, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid));
            UserLib.Forms.PrintTable(info, new Rect(30, 5, 19, 8), colAttrs, headerAttrs);
        });

        info = new List<List<string>>();
        info.Add(new List<string>() { "Computer Info" });
        info.Add(new List<string>() { "Phone", VProcess.Computer.PhoneNumber });
        // Shows current sessions against the number of lines, e.g. "2/4".
        info.Add(new List<string>() { "Online", string.Format("{0}/{1}", bbs.ActiveSessions.Count, VProcess.Computer.Lines) });
        // Each hardware row shows only the first string of the market description for the
        // installed item.
        info.Add(new List<string>() { "CPU", BBS.Service.Market.GetDescription("CPU", VProcess.Computer.Hardware["CPU"])[0] });
        info.Add(new List<string>() { "RAM", BBS.Service.Market.GetDescription("RAM", VProcess.Computer.Hardware["RAM"])[0] });
        info.Add(new List<string>() { "Disk", BBS.Service.Market.GetDescription("Disk", VProcess.Computer.Hardware["Disk"])[0] });
        info.Add(new List<string>() { "Modem", BBS.Service.Market.GetDescription("Modem", VProcess.Computer.Hardware["Modem"])[0] });
        headerAttrs = new List<UserLib.TableColAttribute>()
        {
            new UserLib.TableColAttribute(19, new KVideo.TextAttribute(Color16.LtGreen, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Center)
        };
        colAttrs = new List<UserLib.TableColAttribute>()
        {
            new UserLib.TableColAttribute(7, new KVideo.TextAttribute(Color16.White, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Left),
            new UserLib.TableColAttribute(12, new KVideo.TextAttribute(Color16.LtCyan, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Right)
        };
        UserLib.Video.RunLocked(() => {
            UserLib.Forms.DrawBox(Styles.SapphireStatsBoxAttributes.Copy(x: 54, y: 4));
            UserLib.Forms.DrawEmboss(54, 4, 23, 10, new KVideo.TextAttribute(Color16.LtBlue, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid));
            UserLib.Forms.PrintTable(info, new Rect(56, 5, 19, 8), colAttrs, headerAttrs);
        });
        return terminals;
    }
    private void RefreshClock()
    {
        // Registering as a co-thread ties this loop to the process whose thread count ends it.
        VProcess.AddCoThread();
        // The clock is redrawn about twice a second until the process has no threads left.
        while (VThread.VProcess.Threads.Count > 0)
        {
            UserLib.Forms.DrawStatusTime();
            System.Threading.Thread.Sleep(500);
        }
    }

    // misc
    private void PlayBeep()
    {
        UserLib.Audio.AddVoice(new KAudio.Voice(5000, 100), 1);
    }
    private void PlayComplete()
    {
        KAudio.Voice voice1 = new KAudio.Voice(784, 250);
        KAudio.Voice voice2 = new KAudio.Voice(784, 100);
        KAudio.Voice voice3 = new KAudio.Voice(1046, 500);
        // Five voices in a row: the three tones, with a zero-valued voice between each pair.
        List<KAudio.Voice> allVoices = new List<KAudio.Voice>()
        {
            voice1, new KAudio.Voice(0, 100, default, KAudio.Voice.WaveFormType.Sine), voice2,
            new KAudio.Voice(0, 50, default, KAudio.Voice.WaveFormType.Sine), voice3
        };
        UserLib.Audio.AddVoices(allVoices, 1);
    }

    // hover callbacks
    private void HoverButtonCallback(string status)
    {
        UserLib.Forms.DrawStatus(status);
        UserLib.Video.MouseCursor = "ArrowLight";
    }
    private void HoverCallerCallback(int terminal)
    {
        // The connection is checked again on hover because the caller list may be up to one
        // refresh out of date.
        if (VProcess.Computer.GetProcess(terminal).Modem.IsConnected() == true)
        {
            UserLib.Forms.DrawStatus(String.Format("Watch caller on line {0}", terminal + 1));
            UserLib.Video.MouseCursor = "ArrowLight";
        }
    }
}
