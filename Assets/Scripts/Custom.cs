/*
 * Runs an idle program that redraws the status clock every 500 ms on a second thread while Main
 * sleeps indefinitely. A ResetCustom exception raised into Main carries a status, photo ID, action
 * and terminal. Main stores it, and on the next pass applies the status and photo, runs the
 * action, then switches the active terminal.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;

public class Custom : Program {
	public Custom(VThread thread): base(thread) {}

	public override void Run() {
		try {new System.Threading.Thread(RefreshClock).Start(); Main();} catch (VProcess.ThreadTerminated) {VThread.State = VThread.ThreadState.Clean;}
	}
	public class ResetCustom: Exception {
		public Action<VThread> Action {get; private set;}
		public int ReturnTerm {get; private set;}
		public string Status {get; private set;}
		public Guid PhotoID {get; private set;}
		public ResetCustom(Action<VThread> action, int returnTerm, string status, Guid photoID) {
			Action = action;
			ReturnTerm = returnTerm;
			Status = status;
			PhotoID = photoID;
		}
	}
	
	public void Main() {
		ResetCustom resetCustom = null;
		UserLib.Video.Print("<<S:white:black:1>>");
		while (true) {
			try {
				// The stored reset is never cleared, so it is applied again whenever a later
				// exception restarts the loop.
				if (resetCustom != null) {
					DefaultStatus = resetCustom.Status;
					UserLib.Owner.PhotoID = resetCustom.PhotoID;
					VProcess.StartMethod(resetCustom.Action);
					VProcess.Computer.ActiveTerminal = resetCustom.ReturnTerm;
				}
				UserLib.Utils.Sleep(-1);
			} catch (ResetCustom e) {
				resetCustom = e;
			}
		}
	}
	
	private void RefreshClock() {
		// prevent auto-termination
		VProcess.AddCoThread();
		
		// The clock keeps drawing until the process has no threads left.
		while (VThread.VProcess.Threads.Count > 0) {
			UserLib.Forms.DrawStatusTime();
			System.Threading.Thread.Sleep(500);
		}
	}
}
