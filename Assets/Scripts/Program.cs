/*
 * Base for programs that run on a VThread: the constructor caches that thread's process, its
 * UserLib and the computer's VFS, and subclasses supply Run. OpenHelp hands a help-dialog action
 * to the Custom terminal's process and switches to that terminal.
 */
using System;

public abstract class Program
{
	public VProcess VProcess { get; private set; }
	public VThread VThread { get; private set; }
	public UserLib UserLib { get; private set; }

	protected VFS _vfs;

	string defaultStatus;
	public string DefaultStatus
	{
		get => defaultStatus;
		// Assigning a value redraws the status right away.
		set
		{
			defaultStatus = value;
			ResetStatus();
		}
	}

	public Program(VThread vthread)
	{
		VThread = vthread;
		VProcess = vthread.VProcess;
		UserLib = VProcess.UserLib;
		_vfs = VProcess.Computer.VFS;
		defaultStatus = "";
	}

	public abstract void Run();

	public void ResetStatus(bool check = false)
	{
		// When check is set, the default status is drawn only if ExecHover returns false. The
		// cursor is reset either way.
		if (!check || !UserLib.Input.ExecHover(VThread))
			UserLib.Forms.DrawStatus(defaultStatus);
		UserLib.Video.MouseCursor = "ArrowNormal";
	}

	public void OpenHelp(Guid helpFileID)
	{
		var helpProcess = VProcess.Computer.GetProcess((int)Computer.SpecialTerms.Custom);

		var textFile = UserFile.UserFiles[helpFileID];

		var showHelp = new Action<VThread>(
			vthread =>
				vthread.VProcess.UserLib.Forms.ShowHelpDialog(textFile.GetValue<UserFile.Text>().String, textFile.Name)
		);

		helpProcess.GetActiveThread().Exception = new Custom.ResetCustom(
			showHelp,
			VProcess.Computer.ActiveTerminal,
			textFile.Name,
			VProcess.Owner.PhotoID
		);

		helpProcess.IRQ();

		VProcess.Computer.ActiveTerminal = (int)Computer.SpecialTerms.Custom;
	}
}
