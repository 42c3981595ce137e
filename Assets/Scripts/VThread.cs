using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Virtual thread running inside a process
/// </summary>
public class VThread
{
	/// <summary>
	/// Execution state of the thread
	/// </summary>
	public enum ThreadState
	{
		/// <summary>
		/// Run: graceful exit. Terminate: forced exit, and YieldThread then throws
		/// ThreadTerminated. Clean: cleaned up.
		/// </summary>
		Run,
		Terminate,
		Clean
	}
	public enum RelayType
	{
		None,
		Parent,
		Child
	}

	/// <summary>
	/// Owning process
	/// </summary>
	public VProcess VProcess { get; private set; }
	/// <summary>
	/// Thread that spawned this one
	/// </summary>
	public VThread ParentThread { get; private set; }
	/// <summary>
	/// Function the thread runs
	/// </summary>
	public Action Action { get; private set; }
	/// <summary>
	/// Graceful exit: Run, Force exit: Terminate, Cleaned up: Clean
	/// </summary>
	public ThreadState State { get; set; }
	/// <summary>
	/// Internal thread object
	/// </summary>
	public Thread Thread { get; private set; }//System.Threading.Thread
	/// <summary>
	/// Any exception, for the parent thread to pick up
	/// </summary>
	public Exception Exception { get; set; }

	/// <summary>
	/// The Program or module being run. Threads from StartMethod share their parent's.
	/// </summary>
	public object Executable { get; set; }
	/// <summary>
	/// Handles that VProcess.IRQ sets and removes.
	/// </summary>
	public ConcurrentQueue<EventWaitHandle> WaitHandles { get; private set; }
	public ConcurrentDictionary<Tuple<bool, bool, KeyCode>, Tuple<Action<VThread>, RelayType>> KeyboardCallbacks { get; private set; }
	public ConcurrentDictionary<Rect,Tuple<Action<VThread>, Action<VThread>, RelayType>> HoverCallbacks { get; private set; }
	/// <summary>
	/// Children queued by StartModule or StartMethod. They are started one at a time by YieldThread
	/// on this thread.
	/// </summary>
	public ConcurrentQueue<Tuple<VThread, Action<VThread>>> WaitingChildren { get; private set; }

	public RelayType RelayCallbacks { get; private set; }
	/// <summary>
	/// Title bar default status
	/// </summary>
	public string DefaultStatus { get; set; }

	/// <summary>
	/// True for the listed socket, IO, network, modem, hangup and termination exceptions, so
	/// callers can tell them apart from other failures.
	/// </summary>
	public static bool IsSignalException(Exception e)
	{
		return e is System.Net.Sockets.SocketException or
			KNetwork.NetworkDisconnected or
			IOException or
			Terminal.RequestHangup or 
			KModem.LineDeleted or 
			KModem.ModemDisconnected or 
			KModem.OperationAborted or 
			VProcess.ThreadTerminated;
	}


	public VThread(VProcess vprocess, VThread parentThread, RelayType relayCallbacks = RelayType.None, string defaultStatus = null)
	{
		VProcess = vprocess;
		ParentThread = parentThread;
		Action = null;
		State = ThreadState.Run;
		Exception = null;
		Executable = null;

		KeyboardCallbacks = new ConcurrentDictionary<Tuple<bool, bool, KeyCode>, Tuple<Action<VThread>, RelayType>>();
		HoverCallbacks = new ConcurrentDictionary<Rect, Tuple<Action<VThread>, Action<VThread>, RelayType>>();
		WaitingChildren = new ConcurrentQueue<Tuple<VThread, Action<VThread>>>();

		RelayCallbacks = relayCallbacks;
		DefaultStatus = defaultStatus;
		WaitHandles = new ConcurrentQueue<EventWaitHandle>();
	}
	
	/// <summary>
	/// Thread stays null until this is called.
	/// </summary>
	public void Start(Action action)
	{
		Action = action;
		Thread = new Thread(() => { try { action(); } catch (Exception e) { Debug.LogException(e); } }); // as Unity: logged, the game goes on
		Thread.Start();
	}
}
