/*
 * Routes UserLib calls to where they must run: directly in this process, over the network link, or
 * through the modem to a remote UserLib. Each IClientVideo member below gets its target from
 * GetUserLib and passes two bound delegates and the arguments to a SendAction overload. SendAction
 * then picks a path using IsLocal and IsNetwork. Most drawing members also replay the call on this
 * process's own Video when SendMirror is set. Modem calls go through WaitModem, which blocks the
 * caller, serves incoming modem requests and honours the modem_action interrupt; FlattenException
 * unwraps task exceptions before rethrowing them. The IShared and IText members forward straight
 * to this process's Shared store and Internal code.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using System.Threading;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


public partial class UserLib : IAudio, IBBS, IForms, IInput, IInternal, IModem, INetwork, IOwner, IClientAudio, IClientBBS, IServerBBS, IClientForms, IClientInput, IClientModem, IClientNetwork, IServerNetwork, IClientOwner, IServerShared, IClientText, IClientUtils, IServerUtils, IClientVideo, IClientUserLib, IServerUserLib, IShared, IText, IUtils, IVideo
{
    /// <summary>
    /// The video members below share one pattern. GetUserLib(Client) yields either this process's
    /// UserLib or the modem's remote one. SendAction runs the IVideo delegate when the call is
    /// local, sends the IClientVideo delegate's method over the network, or runs the IClientVideo
    /// delegate through the modem.
    /// </summary>
    void IClientVideo.DelStack(string stackName)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        // remoteVideo and video are the same UserLib object seen through two interfaces, so the
        // same-named member resolves to a different explicit implementation on each view.
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, remoteVideo.DelStack, video.DelStack, stackName);
        // With SendMirror on, the same operation is also applied to this process's own Video. This
        // happens after SendAction returns, so on the modem path it follows the remote call's
        // completion.
        if (this.VProcess.UserLib.SendMirror)
        {
            this.VProcess.UserLib.Video.DelStack(stackName);
        }
    }
    /// <summary>
    /// Same route-then-mirror shape as DelStack; activate is passed unchanged to both the routed
    /// call and the mirror.
    /// </summary>
    void IClientVideo.AddLayer(string stackName, bool activate)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, remoteVideo.AddLayer, video.AddLayer, stackName, activate);
        if (this.VProcess.UserLib.SendMirror)
        {
            this.VProcess.UserLib.Video.AddLayer(stackName, activate);
        }
    }
    /// <summary>
    /// The caller gets the routed call's result; the mirrored DelLayer's return value is discarded.
    /// </summary>
    bool IClientVideo.DelLayer(string stackName, int? layerIdx, bool flatten)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        var toReturn = SendAction(KNetwork.ClientType.Client, remoteVideo.DelLayer, video.DelLayer, stackName, layerIdx, flatten);
        if (this.VProcess.UserLib.SendMirror)
        {
            this.VProcess.UserLib.Video.DelLayer(stackName, layerIdx, flatten);
        }
        return toReturn;
    }
    /// <summary>
    /// Lock entry and exit are only routed; unlike the drawing members they are never replayed on
    /// the local Video.
    /// </summary>
    void IClientVideo.EnterLock(string stackName)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, remoteVideo.EnterLock, video.EnterLock, stackName);
    }
    void IClientVideo.ExitLock(string stackName)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, remoteVideo.ExitLock, video.ExitLock, stackName);
    }
    /// <summary>
    /// Queries use the value-returning SendAction overloads and are not mirrored. Over the modem
    /// the value comes back as WaitModem's task result, and over the network as RemoteSend's typed
    /// reply.
    /// </summary>
    KVideo.Dimensions IClientVideo.GetDims(string stackName)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        return SendAction(KNetwork.ClientType.Client, remoteVideo.GetDims, video.GetDims, stackName);
    }
    /// <summary>
    /// The layerIdx given is forwarded as-is to both the routed call and the mirror; null is passed
    /// on unchanged.
    /// </summary>
    void IClientVideo.ClearText(KVideo.TextAttribute attr, string stackName, int? layerIdx)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, remoteVideo.ClearText, video.ClearText, attr, stackName, layerIdx);
        if (this.VProcess.UserLib.SendMirror)
        {
            this.VProcess.UserLib.Video.ClearText(attr, stackName, layerIdx);
        }
    }
    void IClientVideo.SetCursorEnabled(bool enabled, string stackName, int? layerIdx)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, remoteVideo.SetCursorEnabled, video.SetCursorEnabled, enabled, stackName, layerIdx);
        if (this.VProcess.UserLib.SendMirror)
        {
            this.VProcess.UserLib.Video.SetCursorEnabled(enabled, stackName, layerIdx);
        }
    }
    void IClientVideo.SetEndMode(KVideo.BufferEndMode endMode, string stackName)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, remoteVideo.SetEndMode, video.SetEndMode, endMode, stackName);
        if (this.VProcess.UserLib.SendMirror)
        {
            this.VProcess.UserLib.Video.SetEndMode(endMode, stackName);
        }
    }
    /// <summary>
    /// Sets the cursor by a single linear position, where SetCursorPos below takes a column and row
    /// pair; both are mirrored the same way.
    /// </summary>
    void IClientVideo.SetLinearCursorPos(int pos, string stackName, int? layerIdx)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, remoteVideo.SetLinearCursorPos, video.SetLinearCursorPos, pos, stackName, layerIdx);
        if (this.VProcess.UserLib.SendMirror)
        {
            this.VProcess.UserLib.Video.SetLinearCursorPos(pos, stackName, layerIdx);
        }
    }
    void IClientVideo.SetCursorPos(int col, int row, string stackName, int? layerIdx)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, remoteVideo.SetCursorPos, video.SetCursorPos, col, row, stackName, layerIdx);
        if (this.VProcess.UserLib.SendMirror)
        {
            this.VProcess.UserLib.Video.SetCursorPos(col, row, stackName, layerIdx);
        }
    }
    /// <summary>
    /// The linear counterpart of GetCursorPos; like it, it is routed only and reads from whichever
    /// UserLib the call reaches.
    /// </summary>
    int IClientVideo.GetLinearCursorPos(string stackName, int? layerIdx)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        return SendAction(KNetwork.ClientType.Client, remoteVideo.GetLinearCursorPos, video.GetLinearCursorPos, stackName, layerIdx);
    }
    KVideo.Coordinates IClientVideo.GetCursorPos(string stackName, int? layerIdx)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        return SendAction(KNetwork.ClientType.Client, remoteVideo.GetCursorPos, video.GetCursorPos, stackName, layerIdx);
    }
    /// <summary>
    /// The routed call keeps the caller's allowRealistic, but the mirror always passes false
    /// whatever the caller asked.
    /// </summary>
    void IClientVideo.PrintChar(char chr, KVideo.TextAttribute? attr, bool textMode, bool allowRealistic, string stackName, int? layerIdx)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, remoteVideo.PrintChar, video.PrintChar, chr, attr, textMode, allowRealistic, stackName, layerIdx);
        if (this.VProcess.UserLib.SendMirror)
        {
            this.VProcess.UserLib.Video.PrintChar(chr, attr, textMode, false, stackName, layerIdx);
        }
    }
    /// <summary>
    /// center and left reach both the routed call and the mirror unchanged; only allowRealistic is
    /// forced to false on the mirror.
    /// </summary>
    void IClientVideo.PrintString(string str, KVideo.TextAttribute? attr, bool textMode, bool center, int left, bool allowRealistic, string stackName, int? layerIdx)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, remoteVideo.PrintString, video.PrintString, str, attr, textMode, center, left, allowRealistic, stackName, layerIdx);
        if (this.VProcess.UserLib.SendMirror)
        {
            this.VProcess.UserLib.Video.PrintString(str, attr, textMode, center, left, false, stackName, layerIdx);
        }
    }
    /// <summary>
    /// Same as PrintChar: allowRealistic is honoured on the routed call and forced to false on the
    /// local mirror.
    /// </summary>
    void IClientVideo.Print(string str, bool textMode, bool allowRealistic, string stackName, int? layerIdx)
    {
        IVideo remoteVideo = GetUserLib(KNetwork.ClientType.Client);
        IClientVideo video = this.GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, remoteVideo.Print, video.Print, str, textMode, allowRealistic, stackName, layerIdx);
        if (this.VProcess.UserLib.SendMirror)
        {
            this.VProcess.UserLib.Video.Print(str, textMode, false, stackName, layerIdx);
        }
    }
    /// <summary>
    /// Client and Server both return this same object, typed as its client-side or server-side
    /// interface.
    /// </summary>
    public IClientUserLib Client => this;
    public IServerUserLib Server => this;

    /// <summary>
    /// Decides whether a call for destination can run in this process without a transport. Example:
    /// Terminal 0, role Server, destination Data gives true. Terminal 0, role Client, destination
    /// Server gives false, which IsNetwork then catches.
    /// </summary>
    public bool IsLocal(KNetwork.ClientType destination)
    {
        // Terminal -2 makes every client-bound call local, whatever the network role.
        if(VProcess.Terminal == -2 && destination == KNetwork.ClientType.Client) return true;
        var remoteDestination = destination == KNetwork.ClientType.Server || destination == KNetwork.ClientType.Data;
        // Server- and data-bound calls are local only when Terminal is -1 or more and this process
        // does not hold the Client role; any other Terminal value, or a Client role, leaves them
        // non-local.
        if ((this.VProcess.Terminal >= -1 && this.VProcess.Network.Type != KNetwork.ClientType.Client) && remoteDestination) return true;
        return false;
    }
    
    /// <summary>
    /// True when destination is the other end of this process's role: Server from a Client, Client
    /// from a Server, and Data from Data. SendAction tests IsLocal first. So a Data call in a
    /// Data-role process with Terminal -1 or more runs locally even though this also returns true.
    /// </summary>
    public bool IsNetwork(KNetwork.ClientType destination)
    {
        if (destination == KNetwork.ClientType.Server && this.VProcess.Network.Type == KNetwork.ClientType.Client) return true;
        if (destination == KNetwork.ClientType.Data && this.VProcess.Network.Type == KNetwork.ClientType.Data) return true;
        if (destination == KNetwork.ClientType.Client && this.VProcess.Network.Type == KNetwork.ClientType.Server) return true;
        return false;
    }

    public UserLib GetUserLib(KNetwork.ClientType destination)
    {
        // Local and network routes both use this process's UserLib; the network route only takes a
        // delegate's method from it. Every other case is treated as reachable only through the
        // modem's remote UserLib.
        if(IsLocal(destination) || IsNetwork(destination)) { return this.VProcess.UserLib; }
        else return this.VProcess.Modem.GetRemoteUserLib();
    }

    /// <summary>
    /// This three-way dispatch is shared by every SendAction overload; they differ only in argument
    /// count and whether a value is returned. Local calls run localAction at once. Network calls
    /// pass remoteAction's MethodInfo and the argument values to Network.RemoteSend. All others
    /// wrap remoteAction in an unstarted task that WaitModem hands to the modem and waits on.
    /// </summary>
    private void SendAction(KNetwork.ClientType destination, Action localAction, Action remoteAction)
    {
        if (this.IsLocal(destination))
        {
            localAction();
        }
        else if (this.IsNetwork(destination))
        {
            this.VProcess.Network.RemoteSend(remoteAction.Method);
        }
        else
        {
            // The task is created unstarted here. WaitModem passes it to Modem.SendAction, and the
            // lambda captures the delegate for whoever runs it.
            var task = new Task(() => { remoteAction(); });
            WaitModem(task);
        }
    }
    private void SendAction<T1>(KNetwork.ClientType destination, Action<T1> localAction, Action<T1> remoteAction, T1 val1)
    {
        if (this.IsLocal(destination))
        {
            localAction(val1);
        }
        else if (this.IsNetwork(destination))
        {
            // Only the method metadata and argument values go to RemoteSend; remoteAction's target
            // object is not passed along.
            this.VProcess.Network.RemoteSend(remoteAction.Method, val1);
        }
        else
        {
            var task = new Task(() => { remoteAction(val1); });
            WaitModem(task);
        }
    }
    private void SendAction<T1, T2>(KNetwork.ClientType destination, Action<T1, T2> localAction, Action<T1, T2> remoteAction, T1 val1, T2 val2)
    {
        if (this.IsLocal(destination))
        {
            localAction(val1, val2);
        }
        else if (this.IsNetwork(destination))
        {
            this.VProcess.Network.RemoteSend(remoteAction.Method, val1, val2);
        }
        else
        {
            var task = new Task(() => { remoteAction(val1, val2); });
            WaitModem(task);
        }
    }
    private void SendAction<T1, T2, T3>(KNetwork.ClientType destination, Action<T1, T2, T3> localAction, Action<T1, T2, T3> remoteAction, T1 val1, T2 val2, T3 val3)
    {
        if (this.IsLocal(destination))
        {
            localAction(val1, val2, val3);
        }
        else if (this.IsNetwork(destination))
        {
            this.VProcess.Network.RemoteSend(remoteAction.Method, val1, val2, val3);
        }
        else
        {
            var task = new Task(() => { remoteAction(val1, val2, val3); });
            WaitModem(task);
        }
    }
    private void SendAction<T1, T2, T3, T4>(KNetwork.ClientType destination, Action<T1, T2, T3, T4> localAction, Action<T1, T2, T3, T4> remoteAction, T1 val1, T2 val2, T3 val3, T4 val4)
    {
        if (this.IsLocal(destination))
        {
            localAction(val1, val2, val3, val4);
        }
        else if (this.IsNetwork(destination))
        {
            this.VProcess.Network.RemoteSend(remoteAction.Method, val1, val2, val3, val4);
        }
        else
        {
            var task = new Task(() => { remoteAction(val1, val2, val3, val4); });
            WaitModem(task);
        }
    }
    private void SendAction<T1, T2, T3, T4, T5>(KNetwork.ClientType destination, Action<T1, T2, T3, T4, T5> localAction, Action<T1, T2, T3, T4, T5> remoteAction, T1 val1, T2 val2, T3 val3, T4 val4, T5 val5)
    {
        if (this.IsLocal(destination))
        {
            localAction(val1, val2, val3, val4, val5);
        }
        else if (this.IsNetwork(destination))
        {
            this.VProcess.Network.RemoteSend(remoteAction.Method, val1, val2, val3, val4, val5);
        }
        else
        {
            var task = new Task(() => { remoteAction(val1, val2, val3, val4, val5); });
            WaitModem(task);
        }
    }
    private void SendAction<T1, T2, T3, T4, T5, T6>(KNetwork.ClientType destination, Action<T1, T2, T3, T4, T5, T6> localAction, Action<T1, T2, T3, T4, T5, T6> remoteAction, T1 val1, T2 val2, T3 val3, T4 val4, T5 val5, T6 val6)
    {
        if (this.IsLocal(destination))
        {
            localAction(val1, val2, val3, val4, val5, val6);
        }
        else if (this.IsNetwork(destination))
        {
            this.VProcess.Network.RemoteSend(remoteAction.Method, val1, val2, val3, val4, val5, val6);
        }
        else
        {
            var task = new Task(() => { remoteAction(val1, val2, val3, val4, val5, val6); });
            WaitModem(task);
        }
    }
    private void SendAction<T1, T2, T3, T4, T5, T6, T7>(KNetwork.ClientType destination, Action<T1, T2, T3, T4, T5, T6, T7> localAction, Action<T1, T2, T3, T4, T5, T6, T7> remoteAction, T1 val1, T2 val2, T3 val3, T4 val4, T5 val5, T6 val6, T7 val7)
    {
        if (this.IsLocal(destination))
        {
            localAction(val1, val2, val3, val4, val5, val6, val7);
        }
        else if (this.IsNetwork(destination))
        {
            this.VProcess.Network.RemoteSend(remoteAction.Method, val1, val2, val3, val4, val5, val6, val7);
        }
        else
        {
            var task = new Task(() => { remoteAction(val1, val2, val3, val4, val5, val6, val7); });
            WaitModem(task);
        }
    }
    /// <summary>
    /// Eight arguments is the largest arity offered, so a routed member with more parameters has no
    /// overload to use.
    /// </summary>
    private void SendAction<T1, T2, T3, T4, T5, T6, T7, T8>(KNetwork.ClientType destination, Action<T1, T2, T3, T4, T5, T6, T7, T8> localAction, Action<T1, T2, T3, T4, T5, T6, T7, T8> remoteAction, T1 val1, T2 val2, T3 val3, T4 val4, T5 val5, T6 val6, T7 val7, T8 val8)
    {
        if (this.IsLocal(destination))
        {
            localAction(val1, val2, val3, val4, val5, val6, val7, val8);
        }
        else if (this.IsNetwork(destination))
        {
            this.VProcess.Network.RemoteSend(remoteAction.Method, val1, val2, val3, val4, val5, val6, val7, val8);
        }
        else
        {
            var task = new Task(() => { remoteAction(val1, val2, val3, val4, val5, val6, val7, val8); });
            WaitModem(task);
        }
    }
    /// <summary>
    /// Returning variant of the same dispatch. The network path asks RemoteSend for a typed TR
    /// reply, and the modem path returns what WaitModem yields from the task.
    /// </summary>
    private TR SendAction<TR>(KNetwork.ClientType destination, Func<TR> localAction, Func<TR> remoteAction)
    {
        if (this.IsLocal(destination))
        {
            return localAction();
        }
        else if (this.IsNetwork(destination))
        {
            return this.VProcess.Network.RemoteSend<TR>(remoteAction.Method);
        }
        else
        {
            // Task<TR> lets the generic WaitModem read the remote call's return value from
            // task.Result once the modem has run it.
            var task = new Task<TR>(() => { return remoteAction(); });
            return WaitModem(task);
        }
    }
    private TR SendAction<T1, TR>(KNetwork.ClientType destination, Func<T1, TR> localAction, Func<T1, TR> remoteAction, T1 val1)
    {
        if (this.IsLocal(destination))
        {
            return localAction(val1);
        }
        else if (this.IsNetwork(destination))
        {
            return this.VProcess.Network.RemoteSend<TR>(remoteAction.Method, val1);
        }
        else
        {
            var task = new Task<TR>(() => { return remoteAction(val1); });
            return WaitModem(task);
        }
    }
    private TR SendAction<T1, T2, TR>(KNetwork.ClientType destination, Func<T1, T2, TR> localAction, Func<T1, T2, TR> remoteAction, T1 val1, T2 val2)
    {
        if (this.IsLocal(destination))
        {
            return localAction(val1, val2);
        }
        else if (this.IsNetwork(destination))
        {
            return this.VProcess.Network.RemoteSend<TR>(remoteAction.Method, val1, val2);
        }
        else
        {
            var task = new Task<TR>(() => { return remoteAction(val1, val2); });
            return WaitModem(task);
        }
    }
    private TR SendAction<T1, T2, T3, TR>(KNetwork.ClientType destination, Func<T1, T2, T3, TR> localAction, Func<T1, T2, T3, TR> remoteAction, T1 val1, T2 val2, T3 val3)
    {
        if (this.IsLocal(destination))
        {
            return localAction(val1, val2, val3);
        }
        else if (this.IsNetwork(destination))
        {
            return this.VProcess.Network.RemoteSend<TR>(remoteAction.Method, val1, val2, val3);
        }
        else
        {
            var task = new Task<TR>(() => { return remoteAction(val1, val2, val3); });
            return WaitModem(task);
        }
    }
    private TR SendAction<T1, T2, T3, T4, TR>(KNetwork.ClientType destination, Func<T1, T2, T3, T4, TR> localAction, Func<T1, T2, T3, T4, TR> remoteAction, T1 val1, T2 val2, T3 val3, T4 val4)
    {
        if (this.IsLocal(destination))
        {
            return localAction(val1, val2, val3, val4);
        }
        else if (this.IsNetwork(destination))
        {
            return this.VProcess.Network.RemoteSend<TR>(remoteAction.Method, val1, val2, val3, val4);
        }
        else
        {
            var task = new Task<TR>(() => { return remoteAction(val1, val2, val3, val4); });
            return WaitModem(task);
        }
    }
    private TR SendAction<T1, T2, T3, T4, T5, TR>(KNetwork.ClientType destination, Func<T1, T2, T3, T4, T5, TR> localAction, Func<T1, T2, T3, T4, T5, TR> remoteAction, T1 val1, T2 val2, T3 val3, T4 val4, T5 val5)
    {
        if (this.IsLocal(destination))
        {
            return localAction(val1, val2, val3, val4, val5);
        }
        else if (this.IsNetwork(destination))
        {
            return this.VProcess.Network.RemoteSend<TR>(remoteAction.Method, val1, val2, val3, val4, val5);
        }
        else
        {
            var task = new Task<TR>(() => { return remoteAction(val1, val2, val3, val4, val5); });
            return WaitModem(task);
        }
    }
    private TR SendAction<T1, T2, T3, T4, T5, T6, TR>(KNetwork.ClientType destination, Func<T1, T2, T3, T4, T5, T6, TR> localAction, Func<T1, T2, T3, T4, T5, T6, TR> remoteAction, T1 val1, T2 val2, T3 val3, T4 val4, T5 val5, T6 val6)
    {
        if (this.IsLocal(destination))
        {
            return localAction(val1, val2, val3, val4, val5, val6);
        }
        else if (this.IsNetwork(destination))
        {
            return this.VProcess.Network.RemoteSend<TR>(remoteAction.Method, val1, val2, val3, val4, val5, val6);
        }
        else
        {
            var task = new Task<TR>(() => { return remoteAction(val1, val2, val3, val4, val5, val6); });
            return WaitModem(task);
        }
    }
    private TR SendAction<T1, T2, T3, T4, T5, T6, T7, TR>(KNetwork.ClientType destination, Func<T1, T2, T3, T4, T5, T6, T7, TR> localAction, Func<T1, T2, T3, T4, T5, T6, T7, TR> remoteAction, T1 val1, T2 val2, T3 val3, T4 val4, T5 val5, T6 val6, T7 val7)
    {
        if (this.IsLocal(destination))
        {
            return localAction(val1, val2, val3, val4, val5, val6, val7);
        }
        else if (this.IsNetwork(destination))
        {
            return this.VProcess.Network.RemoteSend<TR>(remoteAction.Method, val1, val2, val3, val4, val5, val6, val7);
        }
        else
        {
            var task = new Task<TR>(() => { return remoteAction(val1, val2, val3, val4, val5, val6, val7); });
            return WaitModem(task);
        }
    }
    private TR SendAction<T1, T2, T3, T4, T5, T6, T7, T8, TR>(KNetwork.ClientType destination, Func<T1, T2, T3, T4, T5, T6, T7, T8, TR> localAction, Func<T1, T2, T3, T4, T5, T6, T7, T8, TR> remoteAction, T1 val1, T2 val2, T3 val3, T4 val4, T5 val5, T6 val6, T7 val7, T8 val8)
    {
        if (this.IsLocal(destination))
        {
            return localAction(val1, val2, val3, val4, val5, val6, val7, val8);
        }
        else if (this.IsNetwork(destination))
        {
            return this.VProcess.Network.RemoteSend<TR>(remoteAction.Method, val1, val2, val3, val4, val5, val6, val7, val8);
        }
        else
        {
            var task = new Task<TR>(() => { return remoteAction(val1, val2, val3, val4, val5, val6, val7, val8); });
            return WaitModem(task);
        }
    }

    /// <summary>
    /// Blocks the calling virtual thread until the modem finishes task, serving requests the modem
    /// delivers in the meantime. A single cancellation source feeds every request poll made in the
    /// loop, so cancelling it in the finally stops any GetAction still waiting, however the loop
    /// ends.
    /// </summary>
    private void WaitModem(Task task)
    {
        var index = -1;
        var remoteCancellationTokenSource = new CancellationTokenSource();
        //Start modem task
        this.VProcess.Modem.SendAction(task);
        try
        {
            try
            {
                while (true)
                {
                    // Gives up the virtual thread once per pass, before each new wait starts.
                    this.VProcess.YieldThread(false);

                    //Start Request Task
                    var requestTask = GetRemoteRequest(remoteCancellationTokenSource.Token);

                    //Wait for modem task or request
                    var taskArray = new Task[] { task, requestTask };
                    try
                    {
                        // WaitAny returns 0 when the modem task has finished and 1 when a request
                        // has arrived. If the modem_action interrupt fires, the wait is cancelled
                        // and the handler below starts a fresh pass.
                        index = Task.WaitAny(taskArray, this.VProcess.IRQHandles["modem_action"].Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // The interrupt is reset before looping again so the next wait is not
                        // cancelled by the same signal.
                        this.VProcess.ResetIRQ("modem_action");
                        continue;
                    }


                    if (index == 1)
                    {
                        // A request from the modem is run right here on the waiting thread, so
                        // work sent back during a modem call is done before that call can finish.
                        // Its failures are swallowed unless the innermost cause is a signal
                        // exception.
                        requestTask.Result.Item1.RunSynchronously();
                        if (requestTask.Result.Item1.Exception != null)
                        {
                            var exception = FlattenException(requestTask.Result.Item1.Exception, false);
                            if (VThread.IsSignalException(exception))
                            {
                                // A signal exception is rethrown with its original stack and ends
                                // the wait. The outer catch then unwraps it, and if the innermost
                                // cause is VProcess.ThreadTerminated the caller sees
                                // KModem.ModemDisconnected.
                                ExceptionDispatchInfo.Capture(requestTask.Result.Item1.Exception).Throw();
                            }
                        }
                    }

                    // This check comes after any request is served, so a request and the task's
                    // completion landing in the same pass are both handled. IsCompleted is also
                    // true for a faulted or cancelled task.
                    if (task.IsCompleted)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Cancelling before Dispose releases any GetAction poll still blocked on this
                // token.
                remoteCancellationTokenSource.Cancel();
                remoteCancellationTokenSource.Dispose();
            }
        }
        catch (Exception e)
        {
            // Every exception leaving the loop is unwrapped to its innermost cause and rethrown;
            // with raise true FlattenException never returns normally.
            FlattenException(e, true);
        }
    }

    /// <summary>
    /// Same loop as the void WaitModem, except that the modem task's value is returned afterwards.
    /// </summary>
    private TR WaitModem<TR>(Task<TR> task)
    {
        var index = -1;
        var remoteCancellationTokenSource = new CancellationTokenSource();
        //Start modem task
        this.VProcess.Modem.SendAction(task);
        try
        {
            try
            {
                while (true)
                {
                    this.VProcess.YieldThread(false);

                    //Start Request Task
                    var requestTask = GetRemoteRequest(remoteCancellationTokenSource.Token);

                    //Wait for modem task or request
                    var taskArray = new Task[] { task, requestTask };
                    try
                    {
                        index = Task.WaitAny(taskArray, this.VProcess.IRQHandles["modem_action"].Token);
                    }
                    catch (OperationCanceledException)
                    {
                        this.VProcess.ResetIRQ("modem_action");
                        continue;
                    }


                    if (index == 1)
                    {
                        requestTask.Result.Item1.RunSynchronously();
                        if (requestTask.Result.Item1.Exception != null)
                        {
                            var exception = FlattenException(requestTask.Result.Item1.Exception, false);
                            if (VThread.IsSignalException(exception))
                            {
                                ExceptionDispatchInfo.Capture(requestTask.Result.Item1.Exception).Throw();
                            }
                        }
                    }

                    if (task.IsCompleted)
                    {
                        break;
                    }
                }
            }
            finally
            {
                remoteCancellationTokenSource.Cancel();
                remoteCancellationTokenSource.Dispose();
            }
            // If the modem task faulted, reading Result throws an AggregateException. The catch
            // below unwraps it, so the caller sees the innermost exception instead of the wrapper.
            return task.Result;
        }
        catch (Exception e)
        {
            FlattenException(e, true);
        }
        // FlattenException always throws when raise is true, so no path reaches this return. It is
        // here because the language requires a value on every path.
        return default(TR);
    }

    /// <summary>
    /// Starts a task on the current scheduler that blocks in Modem.GetAction until the modem
    /// delivers a request or the token is cancelled. WaitModem can then wait on it alongside the
    /// modem task. WaitModem runs the tuple's Task when the request arrives.
    /// </summary>
    private Task<Tuple<Task,int>> GetRemoteRequest(CancellationToken cancellationToken)
    {
        var getTask = new Task<Tuple<Task, int>>(() => { return this.VProcess.Modem.GetAction(cancellationToken); });
        // The task is started here, unlike the modem task, because WaitAny needs it already
        // running to ever see it complete.
        getTask.Start();
        return getTask;
    }

    /// <summary>
    /// Unpacks the inner exception.
    /// </summary>
    /// <param name="exception">Exception to flatten.</param>
    /// <param name="raise">If true, the exception is captured and rethrown to preserve the stack trace.</param>
    private Exception FlattenException(Exception exception, bool raise)
    {
        // Only the first inner exception of an AggregateException is followed, so any others are
        // dropped. Example: an AggregateException wrapping X, which itself wraps Y, yields Y.
        while (exception.InnerException != null)
        {
            exception = exception.InnerException;
        }

        // With raise false the innermost exception is only returned. WaitModem uses that to check
        // for signal exceptions before deciding whether to rethrow.
        if (raise)
        {
            // A terminated thread is reported to callers as a modem disconnection. The new
            // exception replaces the original, so the original's stack trace is not carried.
            if (exception is VProcess.ThreadTerminated)
            {
                exception = new KModem.ModemDisconnected();

            }

            // Throw keeps the captured exception's stack trace, and the return below is reached
            // only when raise is false.
            ExceptionDispatchInfo.Capture(exception).Throw();
        }

        return exception;
    }

    /// <summary>
    /// Access goes through AccessUserLib. The explicit IShared members below pass their arguments
    /// and results unchanged to this process's Shared store, without going through SendAction.
    /// </summary>
    public IShared Shared => this.AccessUserLib<IShared>(this);
    ValueType IShared.GetProcessValue<ValueType>(string key)
    {
        return this.VProcess.Shared.GetProcessValue<ValueType>(key);
    }

    string IShared.GetComputerValue(string partition, string key)
    {
        return this.VProcess.Shared.GetComputerValue(partition, key);
    }

    SConcurrentDictionary<string, string> IShared.GetComputerValues(string partition)
    {
        return this.VProcess.Shared.GetComputerValues(partition);
    }

    string[] IShared.GetComputerQueue(string partition, string key)
    {
        return this.VProcess.Shared.GetComputerQueue(partition, key);
    }

    void IShared.SetProcessValue(string key, object value)
    {
        this.VProcess.Shared.SetProcessValue(key, value);
    }

    void IShared.SetComputerValue(string partition, string key, string value)
    {
        this.VProcess.Shared.SetComputerValue(partition, key, value);
    }

    /// <summary>
    /// maxSize is passed through unchanged; this layer does no checking of the value or of the
    /// queue length.
    /// </summary>
    void IShared.AddComputerQueue(string partition, string key, string value, int maxSize)
    {
        this.VProcess.Shared.AddComputerQueue(partition, key, value, maxSize);
    }

    bool IShared.DelProcessValue(string key)
    {
        return this.VProcess.Shared.DelProcessValue(key);
    }

    bool IShared.DelComputerValue(string partition, string key)
    {
        return this.VProcess.Shared.DelComputerValue(partition, key);
    }

    /// <summary>
    /// Enter and exit are separate forwards with the same partition and key parameters.
    /// </summary>
    void IShared.ComputerEnterLock(string partition, string key)
    {
        this.VProcess.Shared.ComputerEnterLock(partition, key);
    }
    void IShared.ComputerExitLock(string partition, string key)
    {
        this.VProcess.Shared.ComputerExitLock(partition, key);
    }
    /// <summary>
    /// Like Shared, this is obtained through AccessUserLib. StringToLayer delegates to the Internal
    /// implementation rather than going through SendAction, and all five arguments, including null
    /// strPos or layerIdx, reach it unchanged.
    /// </summary>
    public IText Text => this.AccessUserLib<IText>(this);
    int IText.StringToLayer(string str, bool wrap, int? strPos, string stackName, int? layerIdx)
    {
        return this.Internal.StringToLayer(str, wrap, strPos, stackName, layerIdx);
    }
}
