/*
 * Runs the OS threads of one virtual process one at a time. Threads sit on a stack, and only the
 * thread at its top holds the process monitor and runs, while the others wait inside YieldThread.
 * Programs start at once; modules and methods are queued on a parent and started when that parent
 * yields. A child's exception is stored on its parent and rethrown at the parent's next yield.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.ExceptionServices;
using UnityEngine;

public class VProcess
{
	public class ThreadTerminated : Exception { }
	
	/// <summary>
	/// Nesting count of interrupt-disable requests; while it is above zero, YieldThread returns
	/// without starting queued children.
	/// </summary>
	private int _intLocks;

	public int Terminal {get; private set;}
	public Computer Computer {get; private set;}
	public KVideo Video { get; private set; }
	public KAudio Audio { get; private set; }
	public KInput Input { get; private set; }
	public KShared Shared { get; private set; }
	public KModem Modem { get; private set; }
	public KNetwork Network { get; private set; }
	public KOwner Owner { get; private set; }
	public UserLib UserLib { get; private set; }
	
	public ConcurrentStack<VThread> Threads { get; private set; }
	/// <summary>
	/// OS threads marked by AddCoThread; YieldThread returns at once for them, so they never wait
	/// for the stack top.
	/// </summary>
	public ConcurrentDictionary<Thread, Thread> CoThreads {get; private set;}
	/// <summary>
	/// Named cancellation sources; IRQ cancels all of them, and ResetIRQ swaps one for a fresh
	/// source.
	/// </summary>
	public ConcurrentDictionary<string, CancellationTokenSource> IRQHandles { get; private set; }
	
	public Interop Interop { get; set; }
	public bool Quit { get; set; }

	public VProcess(int terminal, Computer computer)
	{
		_intLocks = 0;
		Terminal = terminal;
		Computer = computer;
		
		Threads = new ConcurrentStack<VThread>();
		CoThreads = new ConcurrentDictionary<Thread, Thread>();
		IRQHandles = new ConcurrentDictionary<string, CancellationTokenSource>();
		
		Video = new KVideo(this);
		Audio = new KAudio(this);
		Input = new KInput(this);
		Shared = new KShared(this);
		Owner = new KOwner(this);
		UserLib = new UserLib(this);
		Modem = new KModem(this);
		Network = new KNetwork(this);

		Interop = null;

		Quit = false;
	}
	
	public VThread StartProgram(Type programType, params object[] initParams)
	{
		// With an empty stack, parentThread stays null and the new thread becomes the root;
		// IRQ(null) then falls back to the stack top, which is this child.
		Threads.TryPeek(out VThread parentThread);
		var childThread = new VThread(this, parentThread);

		var runParams = new List<object> { childThread };
		runParams.AddRange(initParams);

		var program = (Program) Activator.CreateInstance(programType, runParams.ToArray());
		childThread.Executable = program;
		// Pushed before starting, so the child is already the stack top when it takes the monitor.
		Threads.Push(childThread);
		childThread.Start(() =>
		{
			try
			{
				try
				{
					SetupThread(childThread);
					program.Run();
				}
				catch (ThreadTerminated)
				{ }
			}
			finally
			{
				CleanThread(childThread);
			}
		});

		IRQ(parentThread);
		return childThread;
	}
	
	public VThread StartModule(BBS.Module module, VThread parentThread = null)
	{
		if (parentThread == null)
		{
			Threads.TryPeek(out parentThread);
		}
		var childThread = new VThread(this, parentThread, VThread.RelayType.Child);
		childThread.Executable = module;
		parentThread.WaitingChildren.Enqueue(new Tuple<VThread, Action<VThread>>(childThread, module.Run));
		
		IRQ(parentThread);
		// From the parent's own thread, yielding starts the child now and blocks until it ends;
		// from elsewhere, IRQ wakes the parent so it starts the child at its next yield.
		if (parentThread.Thread == Thread.CurrentThread)
		{
			YieldThread();
		}
		
		return childThread;
	}
	
	public VThread StartMethod(Action<VThread> action, VThread parentThread = null, VThread.RelayType relayCallbacks = VThread.RelayType.None)
	{
		if (parentThread == null)
		{
			Threads.TryPeek(out parentThread);
		}
		var childThread = new VThread(this, parentThread, relayCallbacks);
		childThread.Executable = parentThread.Executable;
		parentThread.WaitingChildren.Enqueue(new Tuple<VThread, Action<VThread>>(childThread, action));
		
		IRQ(parentThread);
		if (parentThread.Thread == Thread.CurrentThread)
		{
			YieldThread();
		}

		return childThread;
	}

	public void IRQ(VThread vThread = null)
	{
		if (vThread == null)
		{
			Threads.TryPeek(out vThread);
		}
		

		foreach (var irq in IRQHandles.Values)
		{
			try
			{
				irq.Cancel();
			}
			catch(ObjectDisposedException)
			{
			}
		}
		

		EventWaitHandle waitHandle = null;
		// Drains the queue, so one IRQ signals each handle from CreateWaitHandle at most once.
		while (vThread.WaitHandles.TryDequeue(out waitHandle))
		{
			waitHandle.Set();
		}
	}
	
	public EventWaitHandle CreateWaitHandle(VThread vThread = null)
	{
		if (vThread == null)
		{
			Threads.TryPeek(out vThread);
		}
		
		EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
		vThread.WaitHandles.Enqueue(waitHandle);
		
		return waitHandle;
	}
	
	public VThread GetActiveThread()
	{
		Threads.TryPeek(out VThread activeThread);
		return activeThread;
	}

	public VThread GetRootThread()
	{
		VThread[] threads = Threads.ToArray();
		// ConcurrentStack.ToArray lists items top first, so the last is the bottom thread; on an
		// empty stack this indexes -1 and throws.
		return threads[threads.Length - 1];
	}

	public void AddCoThread()
	{
		CoThreads[Thread.CurrentThread] = Thread.CurrentThread;
	}
	
	public void YieldThread(bool final = false)
	{
		if (CoThreads.ContainsKey(Thread.CurrentThread))
		{
			return;
		}
		VThread vThread;
		while (true)
		{
			while (true)
			{
				if (!Threads.TryPeek(out vThread))
				{
					return;
				}
				
				if (vThread.Thread != Thread.CurrentThread)
				{
					// Releases the monitor so the top thread can run; PulseAll from CleanThread
					// wakes this thread to check the top again.
					Monitor.Wait(this);
					continue;
				}
				break;
			}

			// CleanThread passes final so that a terminating thread still runs its queued children
			// instead of throwing.
			if (vThread.State == VThread.ThreadState.Terminate && !final)
			{
				throw new ThreadTerminated();
			}

			if (vThread.Exception != null)
			{
				SetIntDisabled(false);
				var exception = vThread.Exception;
				vThread.Exception = null;
				// Rethrows a child's exception on the parent with its original stack trace, after
				// dropping one interrupt lock.
				ExceptionDispatchInfo.Capture(exception).Throw();
			}
			if (_intLocks > 0)
			{
				return;
			}
			
			
			if (vThread.WaitingChildren.TryDequeue(out Tuple<VThread, Action<VThread>> waitingChild))
			{
				// The child starts before it is pushed; its SetupThread blocks on the monitor
				// until this thread, now below the top, waits on the next loop pass.
				waitingChild.Item1.Start(() =>
				{
					try
					{
						try
						{
							SetupThread(waitingChild.Item1);
							waitingChild.Item2(waitingChild.Item1);
						} catch (Exception  e)
						{
							waitingChild.Item1.ParentThread.Exception = e;
						}
					}
					finally
					{
						CleanThread(waitingChild.Item1);
					}
				});
				Threads.Push(waitingChild.Item1);
				continue;
			}

			return;
		}
	}

	public void SetIntDisabled(bool disabled)
	{
		// Clamped at zero: from 0, enabling stays 0; two disables and then one enable leave 1.
		_intLocks = Math.Max(0, _intLocks + (disabled ? 1 : -1));
	}

	private void SetupThread(VThread vthread)
	{
		UGame.Log($"Starting thread {vthread.Thread.ManagedThreadId} ({Computer.PhoneNumber}) {Terminal} Threads: {vthread.VProcess.Threads.Count + 1}", UGame.LogLevel.Debug, true);
		Kernel[] kernels = { Video, Audio, Input, Shared, Owner, Modem, Network };
		foreach (var kernel in kernels)
		{
			kernel.OnThreadStart(vthread);
		}

		// Blocks until the running thread waits or exits; the monitor is held until CleanThread.
		Monitor.Enter(this);
	}

	private void CleanThread(VThread vthread)
	{
		vthread.State = VThread.ThreadState.Terminate;

		try
		{
			// Runs children still queued on this thread; their exceptions go to the parent.
			YieldThread(final: true);
		}
		catch (Exception e)
		{
			if (vthread.ParentThread != null)
			{
				vthread.ParentThread.Exception = e;
			}
		}
		
		// Pops the stack top, expected to be this thread; PulseAll then lets the waiting threads
		// recheck the top.
		Threads.TryPop(out var old);
		Monitor.PulseAll(this);
		Monitor.Exit(this);
		
		Kernel[] kernels = { Video, Audio, Input, Shared, Owner, Modem, Network };
		foreach (var kernel in kernels)
		{
			kernel.OnThreadStop(vthread);
		}
		UGame.Log($"Shutting down thread {vthread.Thread.ManagedThreadId} in process {vthread.VProcess.Terminal} on {vthread.VProcess.Computer.PhoneNumber} remaining {vthread.VProcess.Threads.Count} has exception {vthread.Exception}", UGame.LogLevel.Debug, true);
	}

	public void ResetIRQ(string name)
	{
		IRQHandles[name].Dispose();
		IRQHandles[name] = new CancellationTokenSource();
	}

}
