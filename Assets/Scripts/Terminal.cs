/*
 * Runs an in-game modem terminal: it waits for a number, plays a dialing sequence, connects
 * through the modem, then runs modem work until the call ends, and loops back to wait unless it
 * was started with a fixed number. Run starts a background OS thread that charges the player's
 * focus while connected, then calls Main and hangs up afterwards. Keyboard callbacks and
 * DialNumber end a call by assigning RequestHangup to the virtual thread's Exception. _dialNumber
 * is shared: DialNumber sets it, Main polls it and Connect takes and clears it. Connect changes
 * the game clock's mode and fast range and restores them in its finally block.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using System.Threading;
using System.Runtime.ExceptionServices;
using UnityEngine;

using static UserLib;

public class Terminal : Program
{
    /// <summary>
    /// Carries no data; it is thrown, or assigned to VThread.Exception, to end the current dial or
    /// session and send Main into its cleanup steps.
    /// </summary>
    public class RequestHangup : System.Exception
    {
    }

    /// <summary>
    /// Number waiting to be dialled; null means idle. Main polls it every 100 ms and Connect clears
    /// it when it takes it.
    /// </summary>
    private string _dialNumber;
    /// <summary>
    /// Number given at construction; when non-null, Main returns after the first call ends instead
    /// of waiting for another number.
    /// </summary>
    private string _immediateNumber;

    public Terminal(VThread thread, string immediateNumber) : base(thread)
    {
        _immediateNumber = immediateNumber;
        // Copying it into _dialNumber makes the first pass of Main dial at once; with null the
        // terminal waits for DialNumber.
        _dialNumber = immediateNumber;
    }

    public override void Run()
    {
        CancellationTokenSource focusCancellation = new CancellationTokenSource();
        // A real OS thread rather than a virtual one, so it keeps polling game time while the
        // virtual thread sleeps or blocks; the token source stops it at the end of Run.
        new Thread( () => { UpdateFocus(focusCancellation.Token); }).Start();

        try
        {
            Main();
        }
        catch (VProcess.ThreadTerminated)
        {
            // Termination ends Main; the state is marked Clean and the cleanup below still runs
            // instead of the exception leaving Run.
            this.VThread.State = VThread.ThreadState.Clean;
        }

        // Hangs up again after Main ends, whether it returned or was terminated.
        Disconnect();
        // No point of auto-login once disconnected
        UserLib.Owner.PhotoID = new System.Guid();

        // Ends the UpdateFocus polling loop.
        focusCancellation.Cancel();
    }

    public void Main()
    {
        var character = this.VThread.VProcess.Computer.Character;

        // The shortcut list is rebuilt from empty so entries queued earlier do not remain.
        UserLib.Input.ShortcutKeys.Clear();
        // Directory, hangup and exit shortcuts are offered only to NPCs or once the tutorial flag
        // is set; before that only the F4 help key is registered.
        if (character.IsFlagSet("tutorial", -1) || character.IsNPC())
        {
            UserLib.Input.RegisterKeyboardCallback(this.VThread, false, true, KeyCode.X, callbackQuit, VThread.RelayType.None);
            UserLib.Input.RegisterKeyboardCallback(this.VThread, false, true, KeyCode.H, callbackHangup, VThread.RelayType.None);
            UserLib.Input.RegisterKeyboardCallback(this.VThread, false, true, KeyCode.D, callbackDirectory, VThread.RelayType.None);

            UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, KInput.InputEvent>(
                "Phone Directory", new KInput.InputEvent(
                    new KInput.KeyPressed?(new KInput.KeyPressed(
                        false, KeyCode.D, "d",
                        new KInput.KeyModifierState(false, false, true))), null, null)));

            UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, KInput.InputEvent>(
                "Hangup Modem", new KInput.InputEvent(
                    new KInput.KeyPressed?(new KInput.KeyPressed(
                        false, KeyCode.H, "h",
                        new KInput.KeyModifierState(false, false, true))), null, null)));

            UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, KInput.InputEvent>(
                "Exit Terminal", new KInput.InputEvent(
                    new KInput.KeyPressed?(new KInput.KeyPressed(
                        false, KeyCode.X, "q",
                        new KInput.KeyModifierState(false, false, true))), null, null)));
        }

        // Input handler for all programs should be specified before calling this function
        UserLib.Input.RegisterKeyboardCallback(this.VThread, false, false, KeyCode.F4, (vth) =>
        {
            // Registered in every case, so help stays reachable during the tutorial.
            OpenHelp(Guid.Parse("8b9fe5c4-1049-4d40-9a82-2c3474d00f18"));
        }, VThread.RelayType.None);
        UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, KInput.InputEvent>(
            "View Help", new KInput.InputEvent(
                new KInput.KeyPressed?(new KInput.KeyPressed(
                    true, KeyCode.F4, "\0")), null, null)));

        // The screen is set up once here and again before each dial.
        SetupScreen();

        // Each pass is one call: reset, wait for a number, connect, run the session, then clean
        // up.
        while (true)
        {
            // Disable cursor / stop interrupts
            VProcess.SetIntDisabled(true);

            // Connect sets this by ref once the dial sounds have played, so NO CARRIER is printed
            // after any attempt that got that far, failed ones included.
            bool carrier = false;
            UserLib.Video.SetCursorEnabled(false);

            // Disable auto-login
            UserLib.Owner.PhotoID = new System.Guid();

            // Allow interupts again
            VProcess.SetIntDisabled(false);

            try
            {
                // Wait here for ATDT command...
                while (_dialNumber == null)
                {
                    // Polling at 100 ms; the number arrives from DialNumber or from the
                    // constructor.
                    UserLib.Utils.Sleep(100);
                }

                // Take focus away from player,
                // this advances/moves player character,
                // fail if player is not able to move and we cannot look away
                if (character.IsPlayer() && !character.SetFocus(-1, true, 0, true))
                {
                    // Clearing the number stops the next pass from retrying the same dial straight
                    // away.
                    _dialNumber = null;
                    throw new RequestHangup();
                }

                SetupScreen();

                // Connect takes and clears _dialNumber and sets carrier.
                var result = Connect(ref carrier);
                ReportConnectResult(result);
                // Every non-success result takes the same cleanup path as a hangup.
                if (result != KModem.ConnectResult.Success)
                {
                    throw new RequestHangup();
                }
                UpdateStatus("connected");

                // Short pause after the CONNECT line before modem actions start.
                UserLib.Utils.Sleep(1000);
                // TaskLoop has no normal exit; the session ends only through an exception.
                TaskLoop();
            }
            catch (Exception e) when (VThread.IsSignalException(e) && !(e is VProcess.ThreadTerminated))
            {
            }

            // Interrupts stay disabled through the cleanup, following the pattern at the top of
            // the loop.
            VProcess.SetIntDisabled(true);

            // On disconnect, make sure we hang up!
            Disconnect();
            // Auto-login is switched off after each call.
            UserLib.Owner.EnableAutoLogin = false;

            // Clear "Dialing ..." form
            while (UserLib.Video.DelLayer())
            {
            };

            // print NO CARRIER if necessary
            if (carrier)
            {
                // Printed at the screen position given by the markup prefix, over the cleared
                // layers.
                UserLib.Video.Print("<<P:0:23>><<A:white:black>>" + "NO CARRIER");
                carrier = false;
            }

            // Stop all audio
            UserLib.Audio.StopAll();

            UpdateStatus("disconnected");

            VProcess.SetIntDisabled(false);

            // forced dialogue for tutorial
            if (character.IsPlayer() && !character.IsFlagSet("tutorial", -1))
            {
                // EndTutorial blocks until a key is pressed and then sets the tutorial flag, so
                // this runs once per player.
                EndTutorial();
            }
            
            // Exit terminal
            if (_immediateNumber != null)
            {
                // A terminal started with a fixed number ends after one call; Run then hangs up
                // once more.
                return;
            }
        }
    }

    /// <summary>
    /// Called from callbackDirectory; besides setting the number it injects RequestHangup, so any
    /// current call is torn down by Main's cleanup and the next pass dials the new number.
    /// </summary>
    public void DialNumber(string number)
    {
        _dialNumber = number;
        // Remote hangup completes dialing process
        this.VThread.Exception = new RequestHangup();
    }

    /// <summary>
    /// Clears overlay layer 0 to transparent so base text shows through, then clears base layer 0
    /// to white on blue and leaves base as the active stack for later printing.
    /// </summary>
    private void SetupScreen()
    {
        // setup overlay layer
        UserLib.Video.ActiveStackName = "overlay";
        UserLib.Video.ActiveLayerIdx = 0;
        UserLib.Video.ClearText(new KVideo.TextAttribute(Color16.White,
            Color16.Black, KVideo.TextAttribute.TextVisibility.Transparent));

        // setup base layer
        UserLib.Video.ActiveStackName = "base";
        UserLib.Video.ActiveLayerIdx = 0;

        // Clear screen
        UserLib.Video.ClearText(new KVideo.TextAttribute(Color16.White,
            Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid));

        UpdateStatus("disconnected");
    }

    /// <summary>
    /// Takes the pending number, echoes modem commands, plays the dial sounds and calls
    /// Modem.Connect. On success it plays one ring and the handshake, reporting Ring then Handshake
    /// to the modem in that order. Example: "Local" turns on instant time for this thread and
    /// connects to this computer's own PhoneNumber.
    /// </summary>
    private KModem.ConnectResult Connect(ref bool carrier)
    {
        var character = this.VThread.VProcess.Computer.Character;

        // The OS thread id keys the instant-time setting; the finally block clears it with the
        // same id.
        int selfManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        string number = _dialNumber;
        // Cleared before connecting so the next pass of Main waits again.
        _dialNumber = null;

        // always move time in real mode during connect
        if (!character.IsFlagSet("tutorial", -1))
        {
            // Only while the tutorial flag is unset is the clock forced into real mode here.
            Clock.Game.ActiveMode = Clock.Mode.Real;
        }

        // don't move time for local connections
        if (number == "Local")
        {
            Clock.Game.SetInstantThread(selfManagedThreadId, true);
        }

        // The finally block stops audio and restores clock settings on every outcome, including an
        // injected hangup.
        try
        {
            // use real mode for up to 2 minutes,
            // but scale further requested after that
            Clock.Game.FastRange = (30, 2 * 60);

            // Enable a "Dialing ..." form which covers normal terminal output
            UserLib.Video.SetCursorPos(0, 0);
            // ATZ and OK are echoed with pauses to mimic a modem reset before the dial command.
            UserLib.Video.PrintString("ATZ\n", null, true, false, 0, true);
            UserLib.Utils.Sleep(100);
            UserLib.Video.PrintString("OK\n", null, true, false, 0, true);
            UserLib.Utils.Sleep(500);
            UserLib.Video.PrintString("ATDT " + number + "\n", null, true, false, 0, true);

            // Play dial / ringing / handshake tones
            DialSound(number);

            // Modem state is changing
            carrier = true;

            KModem modem = null;
            // "Local" is replaced only now, after DialSound, which skips non-digits and so plays
            // no digit tones for it.
            number = number == "Local" ? this.VProcess.Computer.PhoneNumber : number;
            var result = this.UserLib.Modem.Connect(number, out modem);

            if (result != KModem.ConnectResult.Success)
            {
                // Each failure plays its own sound before returning: Busy four beeps, NoAnswer
                // three ring cycles (about 18 s of sleeps), Invalid the 6.5 s operator clip.
                if (result == KModem.ConnectResult.Busy) BusySound();
                if (result == KModem.ConnectResult.NoAnswer) RingSound(3);
                if (result == KModem.ConnectResult.Invalid) OperatorSound();
                return result;
            }

            // One ring cycle precedes the handshake on success.
            RingSound(1);

            modem.SetConnectEvent(KModem.ConnectState.Ring);
            HandshakeSound();

            modem.SetConnectEvent(KModem.ConnectState.Handshake);
            return result;
        }
        finally
        {
            this.UserLib.Audio.StopAll();

            // Restores Auto mode and a fast range of (5, 120) in place of the (30, 120) used while
            // dialing.
            Clock.Game.ActiveMode = Clock.Mode.Auto;
            Clock.Game.FastRange = (5, 2 * 60);
            Clock.Game.SetInstantThread(selfManagedThreadId, false);
        }
    }

    /// <summary>
    /// Repeats hangup, network disconnect and yield until all three finish without a signal
    /// exception; ThreadTerminated and other exceptions still propagate.
    /// </summary>
    private void Disconnect()
    {
        while (true)
        {
            // We want to finish this operation! 
            try
            {
                this.UserLib.Modem.Hangup();
                this.UserLib.Network.Disconnect();
                this.VProcess.YieldThread(false);
            }
            catch (Exception e) when (VThread.IsSignalException(e) && !(e is VProcess.ThreadTerminated))
            {
                continue;
            }

            break;
        }
    }

    /// <summary>
    /// Runs queued modem actions on this virtual thread for the session. Timeouts and aborted
    /// operations are swallowed and the loop continues; any other exception, such as an injected
    /// hangup, leaves the loop.
    /// </summary>
    private void TaskLoop()
    {
        while (true)
        {
            try
            {
                System.Tuple<System.Threading.Tasks.Task, int> action = null;
                try
                {
                    // Blocks until the modem queues an action or the modem_action IRQ token is
                    // cancelled.
                    action = this.UserLib.Modem.GetAction(this.VProcess.IRQHandles["modem_action"].Token);
                }
                catch (OperationCanceledException)
                {
                    // Reset Token
                    this.VProcess.ResetIRQ("modem_action");

                    // After resetting the cancelled token, the thread yields before waiting again.
                    this.VProcess.YieldThread(false);
                    continue;
                }

                // Make sure we are still connect at this point
                if (action.Item2 != this.UserLib.Modem.Session)
                {
                    // Actions tagged with another session number are dropped without being run.
                    continue;
                }

                // Move execution to caller thread!
                action.Item1.RunSynchronously();

                // If task has an exception, spread the exception back out to the user
                if (action.Item1.Exception != null)
                {
                    // Task exceptions arrive as AggregateException; this walks to the innermost
                    // cause, e.g. Aggregate wrapping a TimeoutException yields the
                    // TimeoutException, which the catch below then swallows.
                    var inner = action.Item1.Exception as Exception;
                    while (inner.InnerException != null)
                    {
                        inner = inner.InnerException;
                    }

                    // Capture and Throw keep the original stack trace of the rethrown exception.
                    ExceptionDispatchInfo.Capture(inner).Throw();
                }
            }
            catch (TimeoutException)
            {
            }
            catch (KModem.OperationAborted)
            {
            }
        }
    }

    /// <summary>
    /// Example: "connected" gives "Telecom Terminal (connected)".
    /// </summary>
    private void UpdateStatus(string status)
    {
        DefaultStatus = "Telecom Terminal (" + status + ")";
    }

    /// <summary>
    /// Only for a player: registers a co-thread and every 500 ms checks game time. Once at least a
    /// game minute has passed, and the modem is connected with the owner awake, SetFocus gets minus
    /// the rounded minutes, e.g. 2.6 minutes gives -3. lastFocus is reset each minute even when
    /// offline, so time spent offline is not charged later.
    /// </summary>
    private void UpdateFocus(CancellationToken focusCancellation)
    {
        var character = this.VProcess.Computer.Character;

        DateTime lastFocus = Clock.Game.Time;
        // NPC sleeps over time on their own
        if (!character.IsPlayer())
        {
        }
        // Player must be woken up manually
        else
        {
            this.VProcess.AddCoThread();
            while (this.VThread.VProcess.Threads.Count > 0 && !focusCancellation.IsCancellationRequested)
            {
                var sleepTime = Clock.Game.Time - lastFocus;
                if (sleepTime.TotalMinutes >= 1)
                {
                    lastFocus = Clock.Game.Time;
                    if (this.VProcess.Modem.IsConnected() && this.VProcess.Owner.Sleeping == Character.SleepType.Awake)
                    {
                        character.SetFocus((int)-Math.Round(sleepTime.TotalMinutes), true, 0, false);
                    }
                }

                Thread.Sleep(500);
            }
        }
    }

    // All sleeps in this function can acccelerate past realtime
    // to prevent long delays at the terminal.
    // Boost clock to complete within 2 minutes

    private void DialSound(string number)
    {
        // bring computer to life
        this.UserLib.Audio.PlayDTMF("dial", 1500);
        // The sleep matches the tone length.
        this.UserLib.Utils.Sleep(1500);

        // dial tone for each phone number value
        foreach (var chr in number)
        {
            // Only digits produce tones; spaces, dashes and "Local" are skipped. Each digit costs
            // a 150 ms tone within a 300 ms pause.
            if (chr < '0' || chr > '9')
            {
                continue;
            }
            this.UserLib.Audio.PlayDTMF("" + chr, 150);
            this.UserLib.Utils.Sleep(300);
        }

        // simulate connection
        this.UserLib.Utils.Sleep(2000);
    }
    
    /// <summary>
    /// Each ring cycle sleeps 6 s in all: 2 s before, 4 s after the ring.
    /// </summary>
    private void RingSound(int count)
    {
        for (int i = 0; i < count; i++)
        {
            this.UserLib.Utils.Sleep(2000);
            this.UserLib.Audio.PlayDTMF("ring", 2000);
            this.UserLib.Utils.Sleep(4000);
        }
    }

    private void HandshakeSound()
    {
        // Plays the handshake clip for 5.5 s, cuts it, then pauses 0.5 s.
        this.UserLib.Audio.AddClip("connect2400");
        this.UserLib.Utils.Sleep(5500);
        this.UserLib.Audio.StopAll();
        this.UserLib.Utils.Sleep(500);
    }

    private void BusySound()
    {
        for (int i = 0; i < 4; i++)
        {
            this.UserLib.Audio.PlayDTMF("busy", 500);
            this.UserLib.Utils.Sleep(1000);
        }
    }

    // 6.5 seconds
    private void OperatorSound()
    {
        this.UserLib.Audio.AddClip("operator");
        this.UserLib.Utils.Sleep(6500);
    }

    /// <summary>
    /// Prints the result text and sends a matching State tag to the owner; Success also prints the
    /// connected speed. Only these four results print anything.
    /// </summary>
    private void ReportConnectResult(KModem.ConnectResult result)
    {
        // Print result of connection to screen
        if (result == KModem.ConnectResult.Success)
        {
            UserLib.Video.PrintString(String.Format("CONNECT {0}\n", UserLib.Modem.ConnectedSpeed), null, true, false, 0, false);
            this.UserLib.Owner.ProcessTag(new Tag("State",
                new Dictionary<string, object> {
                    { "id", "TerminalConnect" }
                }));
        }
        if (result == KModem.ConnectResult.Busy)
        {
            UserLib.Video.PrintString("BUSY", null, true, false, 0, false);
            this.UserLib.Owner.ProcessTag(new Tag("State",
                new Dictionary<string, object> {
                    { "id", "TerminalBusy" }
                }));
        }
        if (result == KModem.ConnectResult.NoAnswer)
        {
            UserLib.Video.PrintString("NO ANSWER", null, true, false, 0, false);
            this.UserLib.Owner.ProcessTag(new Tag("State",
                new Dictionary<string, object> {
                    { "id", "TerminalNoAnswer" }
                }));
        }
        if (result == KModem.ConnectResult.Invalid)
        {
            UserLib.Video.PrintString("BAD NUMBER", null, true, false, 0, false);
            this.UserLib.Owner.ProcessTag(new Tag("State",
                new Dictionary<string, object> {
                    { "id", "TerminalBadNumber" }
                })
            );
        }
    }

    /// <summary>
    /// Until a key is pressed, the status message blinks and a beep plays on alternate game-clock
    /// seconds; afterwards the status is cleared and the tutorial flag set.
    /// </summary>
    private void EndTutorial()
    {
        var character = this.VThread.VProcess.Computer.Character;

        // Wait for keypress
        int lastSec = -1;
        while (true)
        {
            // GetInputEvent will block unless we take action,
            // which we don't for Terminal, because terminal input
            // is handled by the Modem class.
            //
            // The particular command we are looking for is KeyPressed
            // while the window is focused, which means an exception
            // will be thrown if the window is not focused.
            //
            // We could pass in useFocused=false, but then a non-owned terminal
            // would cause the game to start when the window is not in focus
            // and right away when switching to the game and that is confusing.
            //
            // As such, wrap in a try/catch which will allow us to comfirm
            // that we are focused, and get the initial delay that we expect.
            try
            {
                var inputEvent = UserLib.Input.GetInputEvent(100);
                if (inputEvent.Keyboard != null)
                {
                    break;
                }
            }
            catch (Exception e) when (!(e is VProcess.ThreadTerminated))
            {
            }

            // Parity of the game-clock second: even shows the message and beeps, odd blanks it;
            // acting only on change means one beep per even second.
            int sec = Clock.Game.Time.Second % 2;
            if (sec != lastSec)
            {
                if (sec == 0)
                {
                    DefaultStatus = "Installation complete, press any key to reboot!";
                    this.UserLib.Audio.AddVoice(new KAudio.Voice(4000, 100, null, KAudio.Voice.WaveFormType.Square, 1, false));
                }
                else
                {
                    DefaultStatus = "";
                }

                lastSec = sec;
            }
        }
        DefaultStatus = "";

        // Mark server init operations as done
        character.SetFlag("tutorial");
    }

    /// <summary>
    /// Choosing OK (index 0) injects RequestHangup into the terminal's thread; Cancel does nothing.
    /// </summary>
    private void callbackHangup(VThread vthread)
    {
        var buttons = UserLib.ButtonAttribute.GenList(new List<string> { "OK", "Cancel" });

        var ioChoice = vthread.VProcess.UserLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Do you really want to Hangup?", buttons);
        if (ioChoice == 0)
        {
            this.VThread.Exception = new RequestHangup();
        }
    }

    private void callbackQuit(VThread vthread)
    {
        var buttons = UserLib.ButtonAttribute.GenList(new List<string> { "OK", "Cancel" });

        var ioChoice = vthread.VProcess.UserLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Do you really want to Exit?", buttons);
        if (ioChoice == 0)
        {
            // Marks the thread for termination instead of injecting an exception.
            this.VThread.State = VThread.ThreadState.Terminate;
        }
    }
    
    /// <summary>
    /// Builds a table whose first row is the header, lists this computer first and the rest by BBS
    /// type then name, shows this computer's number as "Local", and dials the chosen row on OK.
    /// </summary>
    private void callbackDirectory(VThread vthread)
    {
        // Column widths in characters, 64 in total.
        const int nameLen = 34;
        const int phoneLen = 20;
        const int typeLen = 10;

        // Get computers from computer registry
        var choices = new List<List<string>>
        {
            new List<string>()
        };

        choices[0].Add("Name");
        choices[0].Add("Number");
        choices[0].Add("Type");

        var character = vthread.VProcess.Computer.Character;

        // OrderByDescending on the boolean puts this computer's own ID (true) ahead of the others.
        var computers = character.PhoneDirectory.OrderByDescending(x => x == character.ComputerID).ThenBy(x => Computer.Computers[x].BBS.Value.BBSType).ThenBy(x => Computer.Computers[x].BBS.Value.BBSName).Select(x => Computer.Computers[x]).ToList();
        foreach (var computer in computers)
        {
            var phone = character.Computer == computer ? "Local" : computer.PhoneNumber;
            choices.Add(new List<string> { computer.BBS.Value.BBSName, phone, computer.BBS.Value.BBSType});
        }

        // Generate header from list of choices
        var header = UserLib.TableColAttribute.GenList(new List<int> { nameLen, phoneLen, typeLen },
                                         new KVideo.TextAttribute(Color16.Black, Color16.Gray, KVideo.TextAttribute.TextVisibility.Solid),
                                         UserLib.TableColAttribute.TextAlignment.Left);
        var rows = UserLib.TableColAttribute.GenList(new List<int> { nameLen, phoneLen, typeLen },
                                         new KVideo.TextAttribute(Color16.LtYellow, Color16.Gray, KVideo.TextAttribute.TextVisibility.Solid),
                                         UserLib.TableColAttribute.TextAlignment.Left);

        var selectAttributes = new UserLib.SelectAttributes(
            Styles.LgSelectBoxAttributes.Copy(title: "Phone Directory"),
            choices,
            Color16.Blue,
            rows,
            header,
            1);

        var ioButtons = UserLib.ButtonAttribute.GenList(new List<string> { "OK", "Cancel" });

        var ioResult = vthread.VProcess.UserLib.Forms.ShowSelectDialog(selectAttributes, ioButtons);

        // Dial the number of the selected directory entry
        if (ioResult.Confirmed)
        {
            // SelectRow counts data rows, so +1 skips the header; selecting row 0 reads
            // choices[1], column 1 being the number.
            DialNumber(choices[ioResult.SelectAttributes.SelectRow+1][1]);
        }
    }
}
