/*
 * Forwards the client, server and data-side API of UserLib over a connection, and reads masked,
 * filtered line input for mirrored sessions. Almost every member fetches the same GetUserLib
 * object twice for one connection type (Client, Server or Data), once under the remote interface
 * and once under the local one. It then hands both delegates plus the arguments to SendAction and
 * returns whatever SendAction yields. The nested API objects (Modem, Network, Owner, Shared, Text,
 * Utils, Video) come from AccessUserLib<T>(this). A few state-changing text and video calls replay
 * themselves on VProcess.UserLib when SendMirror is set, after the SendAction call, so the mirror
 * sees the same stack and layer changes. GetInputMirror is separate: it loops over input events
 * until Enter or a terminating event.
 */
using static KVideo;
using System;
using System.Linq;
using System.Text.RegularExpressions;

public partial class UserLib : IAudio, IBBS, IForms, IInput, IInternal, IModem, INetwork, IOwner,
    IClientAudio, IClientBBS, IServerBBS, IClientForms, IClientInput, IClientModem, IClientNetwork, IServerNetwork, IClientOwner,
    IServerShared, IClientText, IClientUtils, IServerUtils, IClientVideo, IClientUserLib, IServerUserLib, IShared, IText, IUtils, IVideo
{
    /// <summary>
    /// Reads one line of keyboard input, starting from initial. echo null shows typed characters, a
    /// non-empty echo masks them, and "" shows nothing. max caps the length and filter is a regex
    /// that the whole candidate text must match. events selects which non-text events abort the
    /// read via InputException, and simulated ignores any event not flagged Simulated. Returns the
    /// text on Enter or a zero character.
    /// </summary>
    private string GetInputMirror(string echo = null, string initial = "", int? max = null, InputEventType events = InputEventType.None, TextAttribute? attr = null, string filter = null, bool simulated = false)
    {
        // output can start as null when initial is null; the later null-conditional length checks
        // and string concatenation both tolerate that.
        string output = initial;
        var regex = filter == null ? null : new Regex(filter);

        // Shows the starting text before any typing. With initial "abc" and echo "*", this prints
        // "***", built from echo[0] repeated output.Length times. With echo null it prints "abc",
        // and with echo "" it prints nothing.
        if(initial != null && echo != "")
            VProcess.UserLib.Client.Video.PrintString(echo == null ? output : new string(echo[0], output.Length), attr, true);

        // The cursor is turned on for the read and turned off in the finally block, so an
        // InputException or a return still leaves it disabled.
        VProcess.UserLib.Client.Video.SetCursorEnabled(true, null);
        try
        {
            while(true)
            {
                KInput.InputEvent ev = VProcess.UserLib.Client.Input.GetInputEvent();

                // In simulated mode, real user events are dropped unseen, including ones that
                // would otherwise end the read.
                if(simulated && !ev.Simulated)
                    continue;

                // Full mode aborts on any mouse event or any special key. The exception carries
                // the partial text so the caller can keep what was typed.
                if(events == InputEventType.Full && (ev.Mouse != null || ev.Keyboard != null && ev.Keyboard.Value.Special))
                    throw new InputException(output, ev);

                // Mouse mode aborts only on a mouse event with at least one button down, or on F1;
                // mouse movement without buttons falls through and is ignored below.
                if(events == InputEventType.Mouse && (ev.Mouse != null && ev.Mouse.Value.Buttons.Any(x => x) || ev.Keyboard != null && ev.Keyboard.Value.Code == UnityEngine.KeyCode.F1))
                    throw new InputException(output, ev);

                // Tags mode aborts on any event carrying a tag, or on F1.
                if(events == InputEventType.Tags && (ev.Tag != null || ev.Keyboard != null && ev.Keyboard.Value.Code == UnityEngine.KeyCode.F1))
                    throw new InputException(output, ev);

                // Whatever did not abort above is ignored unless it is a plain keyboard event;
                // special keys never add text.
                if(ev.Keyboard == null || ev.Keyboard.Value.Special)
                    continue;

                KInput.KeyPressed keyInfo = ev.Keyboard.Value;

                // One key event may carry several characters in Chr, and each is handled in order.
                // A terminator in the middle drops the characters after it.
                foreach(char key in keyInfo.Chr)
                {
                    // The echo string is printed whole for every accepted character, whereas the
                    // initial text above is masked with only echo[0]. A multi-character echo
                    // therefore prints several cells per key.
                    string chr = echo == null ? key.ToString() : echo;

                    // A zero character or newline ends input immediately and returns the text
                    // gathered so far, without printing anything for the terminator.
                    if(key == 0 || key == '\n')
                        return output;
                    // Backspace removes the last character and prints '\b' unless echo is "". On
                    // empty or null text it does nothing. It is not checked against the filter, so
                    // the shortened text may no longer match it.
                    if(key == '\b')
                    {
                        if(output?.Length > 0)
                        {
                            if(echo != "")
                                VProcess.UserLib.Client.Video.PrintString('\b'.ToString(), attr, true);
                            output = output.Substring(0, output.Length - 1);
                        }
                    }
                    else
                    {
                        // Once the limit is reached, further characters are skipped but the loop
                        // keeps running, so backspace and Enter still work. With max 3 and text
                        // "abc", typing 'd' is ignored.
                        if(max.HasValue && output?.Length >= max.Value)
                            continue;
                        // The regex is tested against the full text plus the new key, not the key
                        // alone. With filter "^[0-9]*$" and text "12", 'x' gives "12x", which
                        // fails, so the key is skipped. Regex.IsMatch matches anywhere unless the
                        // pattern is anchored.
                        if(regex != null && !regex.IsMatch(output + key))
                            continue;

                        if(echo != "")
                            VProcess.UserLib.Client.Video.PrintString(chr, attr, true);
                        // The character is printed before being appended, so the screen and output
                        // advance together.
                        output += key;
                    }
                }
            }
        }
        finally
        {
            // Both the client-side video and the local VProcess video have their cursor disabled,
            // even though only the client cursor was enabled above.
            VProcess.UserLib.Client.Video.SetCursorEnabled(false, null);
            VProcess.UserLib.Video.SetCursorEnabled(false, null);
        }
    }

    /// <summary>
    /// Both locals are the same Client-side GetUserLib object viewed through two interfaces.
    /// SendAction receives the IInput method as the remote path and the IClientInput method as the
    /// local one.
    /// </summary>
    void IClientInput.RemoveShortcutKey(string shortcut)
    {
        IClientInput clientInput = GetUserLib(KNetwork.ClientType.Client);
        IInput remoteInput = GetUserLib(KNetwork.ClientType.Client);

        SendAction(KNetwork.ClientType.Client, remoteInput.RemoveShortcutKey, clientInput.RemoveShortcutKey, shortcut);
    }

    /// <summary>
    /// Nested API accessors like this one return AccessUserLib&lt;T&gt;(this) instead of this
    /// directly, so callers reach the forwarding members only through the requested interface.
    /// </summary>
    IClientModem IClientUserLib.Modem
    {
        get
        {
            return AccessUserLib<IClientModem>(this);
        }
    }

    /// <summary>
    /// Property reads are wrapped in lambdas because a getter cannot be passed as a method group;
    /// SendAction invokes whichever lambda it chooses and returns its int.
    /// </summary>
    int IClientModem.Speed
    {
        get
        {
            IModem remoteModem = GetUserLib(KNetwork.ClientType.Client);
            IClientModem modem = GetUserLib(KNetwork.ClientType.Client);

            return SendAction(KNetwork.ClientType.Client, () => remoteModem.Speed, () => modem.Speed);
        }
    }

    int IClientModem.ConnectedSpeed
    {
        get
        {
            IModem remoteModem = GetUserLib(KNetwork.ClientType.Client);
            IClientModem modem = GetUserLib(KNetwork.ClientType.Client);

            return SendAction(KNetwork.ClientType.Client, () => remoteModem.ConnectedSpeed, () => modem.ConnectedSpeed);
        }
    }

    /// <summary>
    /// Void calls pass method groups with no arguments, so SendAction has no result to return here.
    /// </summary>
    void IClientModem.Hangup()
    {
        IModem remoteModem = GetUserLib(KNetwork.ClientType.Client);
        IClientModem modem = GetUserLib(KNetwork.ClientType.Client);

        SendAction(KNetwork.ClientType.Client, remoteModem.Hangup, modem.Hangup);
    }

    /// <summary>
    /// size is passed through unchanged; the TimeSpan result is whatever the chosen side's
    /// GetTransferTime computes.
    /// </summary>
    TimeSpan IClientModem.GetTransferTime(int size)
    {
        IModem remoteModem = GetUserLib(KNetwork.ClientType.Client);
        IClientModem modem = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, remoteModem.GetTransferTime, modem.GetTransferTime, size);
    }


    IClientNetwork IClientUserLib.Network
    {
        get
        {
            return AccessUserLib<IClientNetwork>(this);
        }
    }

    IServerNetwork IServerUserLib.Network
    {
        get
        {
            return AccessUserLib<IServerNetwork>(this);
        }
    }

    /// <summary>
    /// The remote side is bound to INetwork.DataConnect while the local side uses
    /// IClientNetwork.DataConnectH, so the two paths call differently named methods with the same
    /// hostname.
    /// </summary>
    bool IClientNetwork.DataConnectH(string hostname)
    {
        INetwork network = GetUserLib(KNetwork.ClientType.Client);
        IClientNetwork clientNetwork = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, network.DataConnect, clientNetwork.DataConnectH, hostname);
    }

    string IClientNetwork.GetRemoteAddress()
    {
        INetwork network = GetUserLib(KNetwork.ClientType.Client);
        IClientNetwork clientNetwork = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, network.GetRemoteAddress, clientNetwork.GetRemoteAddress);
    }

    /// <summary>
    /// Measures round-trip time in milliseconds around a Ping sent over the Client connection,
    /// using DateTime.Now, so the resolution is that of the system clock. If SendAction returns
    /// 42.5 ms after the start, the result is 42.5. Whatever the ping call itself yields is
    /// discarded.
    /// </summary>
    double IClientNetwork.Ping()
    {
        INetwork network = GetUserLib(KNetwork.ClientType.Client);
        IClientNetwork clientNetwork = GetUserLib(KNetwork.ClientType.Client);

        DateTime now = DateTime.Now;
        SendAction(KNetwork.ClientType.Client, network.Ping, clientNetwork.Ping);

        return (DateTime.Now - now).TotalMilliseconds;
    }

    /// <summary>
    /// Same timing as the client Ping, but the call goes over the Server connection and uses the
    /// IServerNetwork method as the local path.
    /// </summary>
    double IServerNetwork.Ping()
    {
        INetwork network = GetUserLib(KNetwork.ClientType.Server);
        IServerNetwork serverNetwork = GetUserLib(KNetwork.ClientType.Server);

        DateTime now = DateTime.Now;
        SendAction(KNetwork.ClientType.Server, network.Ping, serverNetwork.Ping);

        return (DateTime.Now - now).TotalMilliseconds;
    }

    IClientOwner IClientUserLib.Owner
    {
        get
        {
            return AccessUserLib<IClientOwner>(this);
        }
    }

    Guid IClientOwner.PhotoID
    {
        get
        {
            IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
            IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

            return SendAction(KNetwork.ClientType.Client, () => remoteOwner.PhotoID, () => owner.PhotoID);
        }
        // The setter forwards the new value as SendAction's argument. The explicit type argument
        // lets the compiler bind the untyped assignment lambdas, since a lambda parameter's type
        // cannot be inferred from its body.
        set
        {
            IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
            IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

            SendAction<Guid>(KNetwork.ClientType.Client, val => remoteOwner.PhotoID = val, val => owner.PhotoID = val, value);
        }
    }

    Guid IClientOwner.ComputerID
    {
        get
        {
            IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
            IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

            return SendAction(KNetwork.ClientType.Client, () => remoteOwner.ComputerID, () => owner.ComputerID);
        }
    }

    Guid IClientOwner.CharacterID
    {
        get
        {
            IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
            IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

            return SendAction(KNetwork.ClientType.Client, () => remoteOwner.CharacterID, () => owner.CharacterID);
        }
    }

    Guid IClientOwner.RoomID
    {
        get
        {
            IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
            IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

            return SendAction(KNetwork.ClientType.Client, () => remoteOwner.RoomID, () => owner.RoomID);
        }
    }

    bool IClientOwner.EnableAutoLogin
    {
        get
        {
            IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
            IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

            return SendAction(KNetwork.ClientType.Client, () => remoteOwner.EnableAutoLogin, () => owner.EnableAutoLogin);
        }
        // This setter names two type arguments where the PhotoID setter names one, so it binds to
        // a different SendAction overload; the value still flows to whichever assignment lambda
        // runs.
        set
        {
            IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
            IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

            SendAction<bool, bool>(KNetwork.ClientType.Client, val => remoteOwner.EnableAutoLogin = val, val => owner.EnableAutoLogin = val, value);
        }
    }

    int IClientOwner.DiskFree
    {
        get
        {
            IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
            IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

            return SendAction(KNetwork.ClientType.Client, () => remoteOwner.DiskFree, () => owner.DiskFree);
        }
    }

    Character.SleepType IClientOwner.Sleeping
    {
        get
        {
            IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
            IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

            return SendAction(KNetwork.ClientType.Client, () => remoteOwner.Sleeping, () => owner.Sleeping);
        }
    }

    /// <summary>
    /// tag is handed over as is; any effect of processing it happens in the chosen ProcessTag
    /// implementation.
    /// </summary>
    void IClientOwner.ProcessTag(Tag tag)
    {
        IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
        IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

        SendAction(KNetwork.ClientType.Client, remoteOwner.ProcessTag, owner.ProcessTag, tag);
    }

    int IClientOwner.GetExperience(string name)
    {
        IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
        IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, remoteOwner.GetExperience, owner.GetExperience, name);
    }

    /// <summary>
    /// The relative flag is forwarded untouched, so whether amount replaces or adjusts the stored
    /// experience is decided by the receiving SetExperience.
    /// </summary>
    bool IClientOwner.SetExperience(string name, int amount, bool relative)
    {
        IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
        IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, remoteOwner.SetExperience, owner.SetExperience, name, amount, relative);
    }

    /// <summary>
    /// age is passed through with flag unchanged; its interpretation belongs to the receiving
    /// IsFlagSet.
    /// </summary>
    bool IClientOwner.IsFlagSet(string flag, int age)
    {
        IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
        IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, remoteOwner.IsFlagSet, owner.IsFlagSet, flag, age);
    }

    void IClientOwner.SetFlag(string flag)
    {
        IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
        IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

        SendAction(KNetwork.ClientType.Client, remoteOwner.SetFlag, owner.SetFlag, flag);
    }

    bool IClientOwner.ViewingTerminal()
    {
        IOwner remoteOwner = GetUserLib(KNetwork.ClientType.Client);
        IClientOwner owner = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, remoteOwner.ViewingTerminal, owner.ViewingTerminal);
    }

    IServerShared IServerUserLib.Shared
    {
        get
        {
            return AccessUserLib<IServerShared>(this);
        }
    }

    /// <summary>
    /// Every IServerShared member goes over the Data connection rather than Client or Server. The
    /// generic method groups need the explicit ValueType argument, because a method group's type
    /// arguments cannot be inferred from the delegate alone.
    /// </summary>
    ValueType IServerShared.GetProcessValue<ValueType>(string key)
    {
        IShared remoteShared = GetUserLib(KNetwork.ClientType.Data);
        IServerShared shared = GetUserLib(KNetwork.ClientType.Data);

        return SendAction(KNetwork.ClientType.Data, remoteShared.GetProcessValue<ValueType>, shared.GetProcessValue<ValueType>, key);
    }

    string IServerShared.GetComputerValue(string partition, string key)
    {
        IShared remoteShared = GetUserLib(KNetwork.ClientType.Data);
        IServerShared shared = GetUserLib(KNetwork.ClientType.Data);

        return SendAction(KNetwork.ClientType.Data, remoteShared.GetComputerValue, shared.GetComputerValue, partition, key);
    }

    /// <summary>
    /// The dictionary returned is whatever the chosen side produces for the partition; no copy is
    /// made here.
    /// </summary>
    SConcurrentDictionary<string, string> IServerShared.GetComputerValues(string partition)
    {
        IShared remoteShared = GetUserLib(KNetwork.ClientType.Data);
        IServerShared shared = GetUserLib(KNetwork.ClientType.Data);

        return SendAction(KNetwork.ClientType.Data, remoteShared.GetComputerValues, shared.GetComputerValues, partition);
    }

    string[] IServerShared.GetComputerQueue(string partition, string key)
    {
        IShared remoteShared = GetUserLib(KNetwork.ClientType.Data);
        IServerShared shared = GetUserLib(KNetwork.ClientType.Data);

        return SendAction(KNetwork.ClientType.Data, remoteShared.GetComputerQueue, shared.GetComputerQueue, partition, key);
    }

    /// <summary>
    /// value is typed object, so any kind of value can be stored under the process key; its type is
    /// only recovered later through GetProcessValue&lt;ValueType&gt;.
    /// </summary>
    void IServerShared.SetProcessValue(string key, object value)
    {
        IShared remoteShared = GetUserLib(KNetwork.ClientType.Data);
        IServerShared shared = GetUserLib(KNetwork.ClientType.Data);

        SendAction(KNetwork.ClientType.Data, remoteShared.SetProcessValue, shared.SetProcessValue, key, value);
    }

    void IServerShared.SetComputerValue(string partition, string key, string value)
    {
        IShared remoteShared = GetUserLib(KNetwork.ClientType.Data);
        IServerShared shared = GetUserLib(KNetwork.ClientType.Data);

        SendAction(KNetwork.ClientType.Data, remoteShared.SetComputerValue, shared.SetComputerValue, partition, key, value);
    }

    /// <summary>
    /// maxSize is forwarded with the value; any trimming of the queue happens on the receiving
    /// side.
    /// </summary>
    void IServerShared.AddComputerQueue(string partition, string key, string value, int maxSize)
    {
        IShared remoteShared = GetUserLib(KNetwork.ClientType.Data);
        IServerShared shared = GetUserLib(KNetwork.ClientType.Data);

        SendAction(KNetwork.ClientType.Data, remoteShared.AddComputerQueue, shared.AddComputerQueue, partition, key, value, maxSize);
    }

    bool IServerShared.DelProcessValue(string key)
    {
        IShared remoteShared = GetUserLib(KNetwork.ClientType.Data);
        IServerShared shared = GetUserLib(KNetwork.ClientType.Data);

        return SendAction(KNetwork.ClientType.Data, remoteShared.DelProcessValue, shared.DelProcessValue, key);
    }

    bool IServerShared.DelComputerValue(string partition, string key)
    {
        IShared remoteShared = GetUserLib(KNetwork.ClientType.Data);
        IServerShared shared = GetUserLib(KNetwork.ClientType.Data);

        return SendAction(KNetwork.ClientType.Data, remoteShared.DelComputerValue, shared.DelComputerValue, partition, key);
    }

    /// <summary>
    /// Enter and exit lock calls are separate forwarded requests over the Data connection; this
    /// file does nothing to pair them, so callers must issue the exit themselves.
    /// </summary>
    void IServerShared.ComputerEnterLock(string partition, string key)
    {
        IShared remoteShared = GetUserLib(KNetwork.ClientType.Data);
        IServerShared shared = GetUserLib(KNetwork.ClientType.Data);

        SendAction(KNetwork.ClientType.Data, remoteShared.ComputerEnterLock, shared.ComputerEnterLock, partition, key);
    }

    void IServerShared.ComputerExitLock(string partition, string key)
    {
        IShared remoteShared = GetUserLib(KNetwork.ClientType.Data);
        IServerShared shared = GetUserLib(KNetwork.ClientType.Data);

        SendAction(KNetwork.ClientType.Data, remoteShared.ComputerExitLock, shared.ComputerExitLock, partition, key);
    }

    IClientText IClientUserLib.Text
    {
        get
        {
            return AccessUserLib<IClientText>(this);
        }
    }

    /// <summary>
    /// The SendAction result is kept and returned. When SendMirror is set, the same arguments are
    /// then replayed on VProcess.UserLib.Text, and that call's return value is ignored.
    /// </summary>
    int IClientText.StringToLayer(string str, bool wrap, int? strPos, string stackName, int? layerIdx)
    {
        IText remoteText = GetUserLib(KNetwork.ClientType.Client);
        IClientText text = GetUserLib(KNetwork.ClientType.Client);

        int result = SendAction(KNetwork.ClientType.Client, remoteText.StringToLayer, text.StringToLayer, str, wrap, strPos, stackName, layerIdx);

        if(VProcess.UserLib.SendMirror)
            VProcess.UserLib.Text.StringToLayer(str, wrap, strPos, stackName, layerIdx);

        return result;
    }

    /// <summary>
    /// Read-only text calls like this one are not mirrored; in this file only StringToLayer, the
    /// two active-layer setters and AddStack replay on VProcess.UserLib.
    /// </summary>
    string IClientText.LayerToString(string stackName, int? layerIdx)
    {
        IText remoteText = GetUserLib(KNetwork.ClientType.Client);
        IClientText text = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, remoteText.LayerToString, text.LayerToString, stackName, layerIdx);
    }

    string IClientText.UserImageToString(Guid image)
    {
        IText remoteText = GetUserLib(KNetwork.ClientType.Client);
        IClientText text = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, remoteText.UserImageToString, text.UserImageToString, image);
    }


    IClientUtils IClientUserLib.Utils
    {
        get
        {
            return AccessUserLib<IClientUtils>(this);
        }
    }


    IServerUtils IServerUserLib.Utils
    {
        get
        {
            return AccessUserLib<IServerUtils>(this);
        }
    }

    /// <summary>
    /// Log, Sleep and the file calls below go over the Client connection with their arguments
    /// passed through unchanged.
    /// </summary>
    void IClientUtils.Log(string message, UGame.LogLevel level)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Client);
        IClientUtils utils = GetUserLib(KNetwork.ClientType.Client);

        SendAction(KNetwork.ClientType.Client, remoteUtils.Log, utils.Log, message, level);
    }

    void IClientUtils.Sleep(int amount)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Client);
        IClientUtils utils = GetUserLib(KNetwork.ClientType.Client);

        SendAction(KNetwork.ClientType.Client, remoteUtils.Sleep, utils.Sleep, amount);
    }

    /// <summary>
    /// file, time and progress reach the chosen ReceiveFile as given; the bool result reports
    /// whatever that implementation decides.
    /// </summary>
    bool IClientUtils.ReceiveFile(VFS.File file, TimeSpan time, bool progress)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Client);
        IClientUtils utils = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, remoteUtils.ReceiveFile, utils.ReceiveFile, file, time, progress);
    }

    VFS.File IClientUtils.SendFile(string path, TimeSpan time, bool progress)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Client);
        IClientUtils utils = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, remoteUtils.SendFile, utils.SendFile, path, time, progress);
    }

    bool IClientUtils.HasFile(VFS.File file)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Client);
        IClientUtils utils = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, remoteUtils.HasFile, utils.HasFile, file);
    }

    /// <summary>
    /// The callback delegate itself is passed through SendAction along with the command name and
    /// argument count.
    /// </summary>
    void IClientUtils.RegisterDebugCallback(string command, int args, Action<string[]> callback)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Client);
        IClientUtils utils = GetUserLib(KNetwork.ClientType.Client);

        SendAction(KNetwork.ClientType.Client, remoteUtils.RegisterDebugCallback, utils.RegisterDebugCallback, command, args, callback);
    }

    void IClientUtils.ClearDebugCallbacks()
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Client);
        IClientUtils utils = GetUserLib(KNetwork.ClientType.Client);

        SendAction(KNetwork.ClientType.Client, remoteUtils.ClearDebugCallbacks, utils.ClearDebugCallbacks);
    }

    /// <summary>
    /// The client flag is an ordinary argument here; the call itself always travels over the Client
    /// connection regardless of its value.
    /// </summary>
    void IClientUtils.StartInterop(Interop.InteropType type, Guid moduleID, string scriptName, bool client)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Client);
        IClientUtils utils = GetUserLib(KNetwork.ClientType.Client);

        SendAction(KNetwork.ClientType.Client, remoteUtils.StartInterop, utils.StartInterop, type, moduleID, scriptName, client);
    }

    /// <summary>
    /// The Guid returned comes from the chosen RegisterInteropTask. The task argument is forwarded
    /// as given, so what an empty Guid means is left to that implementation.
    /// </summary>
    Guid IClientUtils.RegisterInteropTask(string actionJSON, bool final, Guid task)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Client);
        IClientUtils utils = GetUserLib(KNetwork.ClientType.Client);

        return SendAction(KNetwork.ClientType.Client, remoteUtils.RegisterInteropTask, utils.RegisterInteropTask, actionJSON, final, task);
    }

    void IClientUtils.CancelInteropTask(Guid task)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Client);
        IClientUtils utils = GetUserLib(KNetwork.ClientType.Client);

        SendAction(KNetwork.ClientType.Client, remoteUtils.CancelInteropTask, utils.CancelInteropTask, task);
    }

    void IClientUtils.ResetInteropTask(Guid task)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Client);
        IClientUtils utils = GetUserLib(KNetwork.ClientType.Client);

        SendAction(KNetwork.ClientType.Client, remoteUtils.ResetInteropTask, utils.ResetInteropTask, task);
    }

    /// <summary>
    /// The IServerUtils interop members mirror the IClientUtils ones above but go over the Server
    /// connection and bind the local path to the IServerUtils methods.
    /// </summary>
    Guid IServerUtils.RegisterInteropTask(string actionJSON, bool final, Guid task)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Server);
        IServerUtils utils = GetUserLib(KNetwork.ClientType.Server);

        return SendAction(KNetwork.ClientType.Server, remoteUtils.RegisterInteropTask, utils.RegisterInteropTask, actionJSON, final, task);
    }

    void IServerUtils.CancelInteropTask(Guid task)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Server);
        IServerUtils utils = GetUserLib(KNetwork.ClientType.Server);

        SendAction(KNetwork.ClientType.Server, remoteUtils.CancelInteropTask, utils.CancelInteropTask, task);
    }

    void IServerUtils.ResetInteropTask(Guid task)
    {
        IUtils remoteUtils = GetUserLib(KNetwork.ClientType.Server);
        IServerUtils utils = GetUserLib(KNetwork.ClientType.Server);

        SendAction(KNetwork.ClientType.Server, remoteUtils.ResetInteropTask, utils.ResetInteropTask, task);
    }


    IClientVideo IClientUserLib.Video
    {
        get
        {
            return AccessUserLib<IClientVideo>(this);
        }
    }

    /// <summary>
    /// The getter reads through SendAction without mirroring. The setter forwards the new name and
    /// then, if SendMirror is set, also assigns it on VProcess.UserLib.Video so the mirror
    /// activates the same stack.
    /// </summary>
    string IClientVideo.ActiveStackName
    {
        get
        {
            IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
            IClientVideo video = GetUserLib(KNetwork.ClientType.Client);

            return SendAction(KNetwork.ClientType.Client, () => remoteVideo.ActiveStackName, () => video.ActiveStackName);
        }
        set
        {
            IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
            IClientVideo video = GetUserLib(KNetwork.ClientType.Client);

            SendAction<string>(KNetwork.ClientType.Client, val => remoteVideo.ActiveStackName = val, val => video.ActiveStackName = val, value);

            if(VProcess.UserLib.SendMirror)
                VProcess.UserLib.Video.ActiveStackName = value;
        }
    }

    /// <summary>
    /// The setter follows the ActiveStackName pattern, with the forward first and the mirror
    /// second, but uses the two-type-argument SendAction overload for the int value.
    /// </summary>
    int IClientVideo.ActiveLayerIdx
    {
        get
        {
            IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
            IClientVideo video = GetUserLib(KNetwork.ClientType.Client);

            return SendAction(KNetwork.ClientType.Client, () => remoteVideo.ActiveLayerIdx, () => video.ActiveLayerIdx);
        }
        set
        {
            IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
            IClientVideo video = GetUserLib(KNetwork.ClientType.Client);

            SendAction<int, int>(KNetwork.ClientType.Client, val => remoteVideo.ActiveLayerIdx = val, val => video.ActiveLayerIdx = val, value);

            if(VProcess.UserLib.SendMirror)
                VProcess.UserLib.Video.ActiveLayerIdx = value;
        }
    }

    /// <summary>
    /// LastDraw is read-only here and not mirrored; it reports the chosen side's last draw time.
    /// </summary>
    DateTime IClientVideo.LastDraw
    {
        get
        {
            IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
            IClientVideo video = GetUserLib(KNetwork.ClientType.Client);

            return SendAction(KNetwork.ClientType.Client, () => remoteVideo.LastDraw, () => video.LastDraw);
        }
    }

    /// <summary>
    /// The stack is created through SendAction first and then, with SendMirror set, created on
    /// VProcess.UserLib.Video with identical name, size and activate flag. This keeps later
    /// mirrored StringToLayer and active-stack changes pointing at a stack that exists there.
    /// </summary>
    void IClientVideo.AddStack(string name, int cols, int rows, bool activate)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = GetUserLib(KNetwork.ClientType.Client);

        SendAction(KNetwork.ClientType.Client, remoteVideo.AddStack, video.AddStack, name, cols, rows, activate);

        if(VProcess.UserLib.SendMirror)
            VProcess.UserLib.Video.AddStack(name, cols, rows, activate);
    }
}
