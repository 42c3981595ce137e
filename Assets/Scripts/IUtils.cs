using System;
using static VFS;

/// <summary>
/// UserLib API for problem solutions, programs, and the OS (client and server).
/// </summary>    
public interface IClientUtils
{
    /// <summary>
    /// Interop resolves a command typed "UserLib.Client.Utils" to this interface by name.
    /// </summary>
    void Log(string message, UGame.LogLevel level = UGame.LogLevel.Debug);
    
    void Sleep(int amount);

    /// <summary>Download a file, adding it to the computer's virtual filesystem.</summary>
    /// <param name="time">The amount of time until the transfer completes. If zero, it will be calculated automatically based on current IP state and bandwidth.</param>
    bool ReceiveFile(File file, TimeSpan time = default, bool progress = true);

    /// <summary>Upload a file from the computer's virtual filesystem.</summary>
    /// <param name="path">The name of the file to send, relative to the current directory.</param>
    /// <param name="time">The amount of time until the transfer completes. If zero, it will be calculated automatically based on current IP state and bandwidth.</param>
    File SendFile(string path = null, TimeSpan time = default, bool progress = true);

    /// <summary>Whether a file exists in the computer's virtual filesystem.</summary>
    bool HasFile(File file);

    /// <summary>Registers a debug command.</summary>
    void RegisterDebugCallback(string command, int args, Action<string[]> callback);

    /// <summary>Clears all debug commands.</summary>
    void ClearDebugCallbacks();

    void StartInterop(Interop.InteropType type, Guid moduleID = default, string scriptName = null, bool client = true);

    /// <summary>
    /// The action is one Interop command line. Final tasks run from Interop.ExecuteFinal. The
    /// others run only after a Python door script returns normally.
    /// </summary>
    Guid RegisterInteropTask(string actionJSON = null, bool final = false, Guid task = default);

    /// <summary>
    /// An Interop.Task that is cancelled keeps its actions, but it is skipped when tasks run. A
    /// reset clears its actions and lifts the cancel.
    /// </summary>
    void CancelInteropTask(Guid task);

    void ResetInteropTask(Guid task);
}

/// <summary>
/// UserLib API for problem solutions, programs, and the OS.
/// </summary>
public interface IUtils
{
    void Log(string message, UGame.LogLevel level = UGame.LogLevel.Debug);

    void Sleep(int amount);

    bool ReceiveFile(File file, TimeSpan time = default, bool progress = true);

    File SendFile(string path = null, TimeSpan time = default, bool progress = true);

    bool HasFile(File file);

    void RegisterDebugCallback(string command, int args, Action<string[]> callback);

    void ClearDebugCallbacks();

    void StartInterop(Interop.InteropType type, Guid moduleID = default, string scriptName = null, bool client = true);

    Guid RegisterInteropTask(string actionJSON = null, bool final = false, Guid task = default);

    void CancelInteropTask(Guid task);

    void ResetInteropTask(Guid task);
}

/// <summary>
/// UserLib API for the server.
/// </summary>
public interface IServerUtils
{
    Guid RegisterInteropTask(string actionJSON = null, bool final = false, Guid task = default);

    void CancelInteropTask(Guid task);

    void ResetInteropTask(Guid task);
}
