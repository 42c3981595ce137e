/*
 * Implements the IUtils members by forwarding each call with its arguments unchanged: Log goes to
 * UGame.Log with a third argument of true, and every other member goes to Internal. Callers
 * normally come in through the Utils property, which runs AccessUserLib first, so each access
 * yields the process thread and blocks on the game clock's pause handle.
 */
using static Interop;
using static UnityEngine.Mathf;

using static VFS;
using Task = System.Guid;

public partial class UserLib {
    #region IUtils

    /// <summary>
    /// Returns this same instance typed as IUtils; the yield and the wait happen on every read of
    /// the property, not once.
    /// </summary>
    public IUtils Utils => AccessUserLib<IUtils>(this);
    
    void IUtils.Log(string message, UGame.LogLevel level) {
        UGame.Log(message, level, true);
    }

    void IUtils.Sleep(int amount) {
        Internal.Sleep(amount);
    }

    bool IUtils.ReceiveFile(File file, System.TimeSpan time, bool progress) {
        return Internal.ReceiveFile(file, time, progress);
    }

    File IUtils.SendFile(string path, System.TimeSpan time, bool progress) {
        return Internal.SendFile(path, time, progress);
    }

    bool IUtils.HasFile(File file) {
        return Internal.HasFile(file);
    }

    void IUtils.RegisterDebugCallback(string command, int args, System.Action<string[]> callback) {
        Internal.RegisterDebugCallback(command, args, callback);
    }
    
    void IUtils.ClearDebugCallbacks() {
        Internal.ClearDebugCallbacks();
    }
    
    #endregion
    
    #region IInterop
    
    /// <summary>
    /// The interop members pass the Task alias, a Guid, straight to Internal and return whatever
    /// Internal produces.
    /// </summary>
    void IUtils.StartInterop(InteropType type, System.Guid moduleID, string scriptName, bool client) {
        Internal.StartInterop(type, moduleID, scriptName, client);
    }

    System.Guid IUtils.RegisterInteropTask(string actionJSON, bool final, Task task) {
        return Internal.RegisterInteropTask(actionJSON, final, task);
    }

    void IUtils.CancelInteropTask(Task task) {
        Internal.CancelInteropTask(task);
    }

    void IUtils.ResetInteropTask(Task task) {
        Internal.ResetInteropTask(task);
    }

    #endregion
}
