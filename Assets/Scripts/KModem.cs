/*
 * Simulates dial-up modems that link processes on different terminals or computers. Each modem
 * registers itself in the static Directory under its computer ID and terminal when it is built,
 * and it creates the cancellation sources used as connect events. Connect finds the computer that
 * owns a phone number and offers the call to every modem registered there. On the first acceptance
 * it links both ends to each other under one random session number. While linked, SendAction
 * queues tasks on the peer's ActionQueue and GetAction takes them, and Hangup and SendRemoteCancel
 * interrupt the peer's active thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Concurrent;
using System.Threading.Tasks;

public class KModem : Kernel
{
    public class OperationAborted : Exception
    {
        public OperationAborted() { }
    }
    public class ModemDisconnected : Exception
    {
        public ModemDisconnected() { }
    }
    public class LineDeleted : Exception
    {
        public LineDeleted() { }
    }
    public class InvalidPhoneNumber : Exception
    {
        public InvalidPhoneNumber() { } 
    }

    public enum ConnectResult
    {
        Success,
        Busy,
        NoAnswer,
        Invalid
    }
    public enum ConnectState
    {
        Connect,
        Ring,
        Handshake
    }

    /// <summary>
    /// Indexed by the computer's "Modem" hardware level, so level 2 gives 9600.
    /// </summary>
    public static readonly int[] CONNECT_SPEEDS = new int[]
    {
         1200, 2400, 9600, 14400, 19200, 28800
    };

	/// <summary>
	/// Maps each computer ID to its modems, keyed by terminal number; Connect searches it to reach
	/// the modems of a dialled computer.
	/// </summary>
	public static SConcurrentDictionary<Guid, SConcurrentDictionary<int, KModem>> Directory { get; private set; } = new SConcurrentDictionary<Guid, SConcurrentDictionary<int, KModem>>();
	public int Session { get; private set; } = 0;
    /// <summary>
    /// Holds at most 1024 entries; each item pairs an action with the sender's session number.
    /// </summary>
    public BlockingCollection<Tuple<Task, int>> ActionQueue { get; private set; } = new BlockingCollection<Tuple<Task, int>>(new ConcurrentQueue<Tuple<Task, int>>(), 1024);
	public CancellationTokenSource RemoteCancellation { get; private set; } = new CancellationTokenSource();

    private KModem _remoteModem = null;

    public int Speed
    {
        get { return CONNECT_SPEEDS[_context.Computer.Hardware["Modem"]]; }
    }
    public int ConnectedSpeed
    {
        // The slower of the two linked modems, or 0 while unlinked: 28800 talking to 2400 gives
        // 2400.
        get { return Math.Min(Speed, _remoteModem?.Speed ?? 0); }
    }
    public bool Enabled
    {
        // A terminal's modem is usable only when its index is below both the line count and the
        // modem count; terminal 1 on a computer with 2 lines and 1 modem is disabled.
        get { return _context.Terminal < _context.Computer.Lines && _context.Terminal < _context.Computer.Modems; }
    }

    public string BBSName
	{
		get
		{
			BBS bbs = ((VFS.Directory)_context.Computer.VFS.GetNode("/System")).GetFile("BBS").GetValue<BBS>();
			return bbs.BBSName;
		}
	}

	public string BBSType
	{
		get
		{
			BBS bbs = ((VFS.Directory)_context.Computer.VFS.GetNode("/System")).GetFile("BBS").GetValue<BBS>();
			return bbs.BBSType;
		}
	}

	/// <summary>
	/// Linear search in which the first exact match wins; null means no computer has the number.
	/// </summary>
	public static Computer GetComputer(string number)
    {
        foreach(Computer computer in Computer.Computers.Values)
        {
            if (computer.PhoneNumber == number)
                return computer;
        }
        return null;
    }
    public static void ConnectLine(KModem modem, int terminal)
    {
        Guid computerID = modem._context.Computer.ID;
        // A later modem on the same computer and terminal replaces the earlier entry.
        Directory.GetOrAdd(computerID, _ => new SConcurrentDictionary<int, KModem>())[terminal] = modem;
    }
    public static void DisconnectLine(Guid computerID, int terminal)
    {
        KModem modem;
        Directory[computerID].TryRemove(terminal, out modem);
    }
    /// <summary>
    /// Throws InvalidPhoneNumber when a different computer already uses the number; giving a
    /// computer its own number again is allowed.
    /// </summary>
    public static void ChangeNumber(Guid computerID, string number)
    {
        foreach(Computer computer in Computer.Computers.Values)
        {
            if (computer.PhoneNumber == number && computer.ID != computerID)
                throw new InvalidPhoneNumber();
        }
        Computer.Computers[computerID].PhoneNumber = number;
    }

    public KModem(VProcess context) : base(context)
    {
        // TryAdd keeps any source the process already holds under these names.
        _context.IRQHandles.TryAdd("modem_action", new CancellationTokenSource());
        foreach (string name in Enum.GetNames(typeof(ConnectState)))
            _context.IRQHandles.TryAdd("modem_" + name, new CancellationTokenSource());
        ConnectLine(this, _context.Terminal);
    }

    public override void OnThreadStart(VThread vthread)
    {
    }
    public override void OnThreadStop(VThread vthread)
    {
    }

    /// <summary>
    /// Returns Invalid for an unknown number; otherwise it returns the best reply across the remote
    /// modems, so one Busy among NoAnswer replies yields Busy.
    /// </summary>
    public ConnectResult Connect(string number, out KModem bbsModem)
    {
        Random r = new Random();
        int session = r.Next();
        bbsModem = null;

		Computer remoteComputer = GetComputer(number);
		if (remoteComputer == null)
			return KModem.ConnectResult.Invalid;

		// Find the best result from receiving a connection on all remote modems
		ConnectResult result = ConnectResult.NoAnswer;
		foreach (KModem remoteModem in Directory.GetValueOrDefault(remoteComputer.ID, new SConcurrentDictionary<int, KModem>()).Values)
		{
			ConnectResult reply = remoteModem.ReceiveConnect(this, session, true);
			// Success is 0 and NoAnswer is 2, so taking the minimum keeps the most favourable
			// reply seen so far.
			result = (ConnectResult)Math.Min((int)reply, (int)result);
			if (result == ConnectResult.Success)
			{
				// Links this caller back to the answering modem with the same session, so both
				// ends share one session number.
				ReceiveConnect(remoteModem, session, false);
				bbsModem = remoteModem;
				break;
			}
		}

		return result;
    }
    public void Hangup()
    {
        UnityEngine.Debug.Log(String.Format("Hangup from thread ID {0} ({1})", System.Threading.Thread.CurrentThread.ManagedThreadId, _context.Computer.PhoneNumber));
        // Notifying the peer and clearing the link both happen under this modem's lock, which
        // SendAction also takes.
        lock (this)
        {
            if (_remoteModem != null)
                _remoteModem.ReceiveHangup(this);
            Reset();
        }
    }
    public bool SendAction(Task action)
    {
        lock (this)
        {
            if (!IsConnected()) throw new ModemDisconnected();
            if (!_remoteModem.IsConnected()) throw new ModemDisconnected();
            // The action carries this end's session, which Connect made equal on both ends.
            _remoteModem.ActionQueue.TryAdd(new Tuple<Task, int>(action, Session));
        }
        return true;
    }
	public void SendRemoteCancel()
	{
        KModem remoteModem;
        lock (this)
        {
            if (_remoteModem == null) throw new ModemDisconnected();
            remoteModem = _remoteModem;
        }
        // The remote's lock is taken after ours is released: both ends may cancel at once
        remoteModem.ReceiveRemoteCancel(this);
    }
	public UserLib GetRemoteUserLib()
	{
        lock (this)
        {
            if (_remoteModem == null) throw new ModemDisconnected();
            return _remoteModem._context.UserLib;
        }
    }
    public void WaitConnectEvent(ConnectState state)
    {
        // Blocks until the matching source is cancelled by SetConnectEvent or Reset.
        _context.IRQHandles[String.Format("modem_{0}", state)].Token.WaitHandle.WaitOne();
    }
    public void SetConnectEvent(ConnectState state)
    {
        _context.IRQHandles[String.Format("modem_{0}", state)].Cancel();
    }
    public void ResetConnectEvents()
    {
        foreach (ConnectState state in Enum.GetValues(typeof(ConnectState)))
            _context.ResetIRQ(String.Format("modem_{0}", state));
    }
	public Tuple<Task, int> GetAction(CancellationToken cancellationToken)
    {
        if (_remoteModem == null) throw new ModemDisconnected();
        // With an infinite timeout this waits until an action arrives; cancelling the token ends
        // the wait with OperationCanceledException.
        ActionQueue.TryTake(out Tuple<Task, int> action, -1, cancellationToken);
        return action;
    }

    public bool IsConnected()
    {
        return _remoteModem != null;
    }
    public TimeSpan GetTransferTime(int size)
    {
        // Whole seconds equal size times 8 divided by the linked speed, truncated: 1200 at 2400
        // gives 4 seconds.
        return new TimeSpan(0, 0, size * 8 / ConnectedSpeed);
    }

    private ConnectResult ReceiveConnect(KModem remoteModem, int session, bool initial)
    {
        lock (this)
        {
            // True when the caller is one of this computer's own modems, that is, a call placed
            // from the same computer.
            bool duplicate = Directory[_context.Computer.ID].Values.Contains(remoteModem);

            // On the first offer, a modem on a negative terminal never answers a caller from
            // another computer, and a disabled modem never answers.
            if ((initial && _context.Terminal < 0 && !duplicate) || !Enabled)
                return ConnectResult.NoAnswer;

            // A local caller can be answered only by the modem on terminal -1.
            if ((initial && _context.Terminal != -1) && duplicate)
                return ConnectResult.NoAnswer;

            // If the computer's line is busy, or not connected (line deletion)
            if (!Enabled || _remoteModem != null)
                return ConnectResult.Busy;

            // The caller and session are recorded before Connect is signalled, so a thread woken
            // by the event already sees the link.
            _remoteModem = remoteModem;
            Session = session;

            // Emit connect event
            SetConnectEvent(ConnectState.Connect);

            // Return info needed by sender
            return ConnectResult.Success;
        }
    }
    private void ReceiveHangup(KModem remoteModem)
    {
        UnityEngine.Debug.Log(String.Format("Receive hangup from thread ID {0} ({1})", System.Threading.Thread.CurrentThread.ManagedThreadId, _context.Computer.PhoneNumber));
        // A hangup from a modem this end is no longer linked to is ignored.
        if (_remoteModem != remoteModem) return;

        // The error goes on the active thread and the process IRQ is raised; this end's own link
        // is not cleared here.
        _context.GetActiveThread().Exception = new ModemDisconnected();
        _context.IRQ(null);
    }
	private void ReceiveRemoteCancel(KModem remoteModem)
	{
		lock (this)
		{
			if (_remoteModem != remoteModem)
				return;

			_context.GetActiveThread().Exception = new OperationAborted();
			_context.IRQ(null);
		}
	}

    /// <summary>
    /// Every connect event is signalled first so threads blocked in WaitConnectEvent wake, then all
    /// are reset for the next call, and finally the session and link are cleared.
    /// </summary>
    private void Reset()
    {
        // Signal to stop any transfers
        foreach(KModem.ConnectState state in Enum.GetValues(typeof(ConnectState)))
            SetConnectEvent(state);
        ResetConnectEvents();

        Session = 0;
        _remoteModem = null;
    }
}
