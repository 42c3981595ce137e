using System;
using System.Collections.Concurrent;

/// <summary>
/// This service sits in the centre of Hackerschool, and provides interfaces between programs/networks that cannot directly reference each other.
/// It is suggested to use KSharedX classes (KSharedStatic,KSharedNetwork,KSharedProcess) for better readability with minimal overhead.
/// </summary>
public class KShared : Kernel
{
    /// <summary>
    /// Static stores are shared by every KShared instance and keyed by computer ID, so all
    /// processes on one computer see the same partitions. The process store below is per instance.
    /// </summary>
    private static SConcurrentDictionary<Guid, SConcurrentDictionary<String, SConcurrentDictionary<String, string>>> _computerStore;
    private static SConcurrentDictionary<Guid, SConcurrentDictionary<string, SConcurrentDictionary<string, ConcurrentQueue<string>>>> _computerQueues;
    private static SConcurrentDictionary<Guid, SConcurrentDictionary<string, SConcurrentDictionary<string, string>>> _computerLocks;
    private SConcurrentDictionary<string, object> _processStore;

    static KShared()
    {
        _computerStore = new SConcurrentDictionary<Guid, SConcurrentDictionary<string, SConcurrentDictionary<string, string>>>();
        _computerQueues = new SConcurrentDictionary<Guid, SConcurrentDictionary<string, SConcurrentDictionary<string, ConcurrentQueue<string>>>>();
        _computerLocks = new SConcurrentDictionary<Guid, SConcurrentDictionary<string, SConcurrentDictionary<string, string>>>();
    }

    public KShared(VProcess context) : base(context)
    {
        _processStore = new SConcurrentDictionary<string, object>();
    }

    #region Event Methods

    public override void OnThreadStart(VThread vthread)
    {
    }

    public override void OnThreadStop(VThread vthread)
    {
    }

    #endregion

    #region Media Functions

    /// <summary>
    /// Get a non-persistent value for the current process with the specified key.
    /// </summary>
    public ValueType GetProcessValue<ValueType>(string key)
    {
        var val = _processStore[key];
        return val != null ? (ValueType)val : default(ValueType);
    }

    /// <summary>
    /// Get a persistent value for the current computer inside the specified set with the specified key.
    /// </summary>
    public string GetComputerValue(string partition, string key)
    {
        var compid = _context.Computer.ID;

        PrepareComputer(_computerStore, compid, partition);

        return _computerStore[compid][partition][key];
    }

    /// <summary>
    /// Get every value for the current computer inside the specified set.
    /// </summary>
    public SConcurrentDictionary<String, String> GetComputerValues(string partition)
    {
        var compid = _context.Computer.ID;

        PrepareComputer(_computerStore, compid, partition);

        return _computerStore[compid][partition];
    }

    /// <summary>
    /// Set a process-only persistent value in the c# context for the current process referencable by the key.
    /// </summary>
    public void SetProcessValue(string key, object value)
    {
        _processStore[key] = value;
    }

    /// <summary>
    /// Set a computer persistent value for the current computer inside the specific set referencable by the key.
    /// </summary>
    public void SetComputerValue(string partition, string key, string value)
    {
        var compid = _context.Computer.ID;

        PrepareComputer(_computerStore, compid, partition);

        _computerStore[compid][partition][key] = value;
    }

    /// <summary>
    /// Attempt to delete a process-only value in the c# context from the current process.
    /// </summary>
    public bool DelProcessValue(string key)
    {
        object removed;
        return _processStore.TryRemove(key, out removed);
    }

    /// <summary>
    /// Attempt to delete a computer value of a specified set for the current computer.
    /// </summary>
    public bool DelComputerValue(string partition, string key)
    {
        var comp = _context.Computer.ID;

        PrepareComputer(_computerStore, comp, partition);

        string removed;

        return _computerStore[comp][partition].TryRemove(key, out removed);
    }

    #endregion

    #region Message Queue Functions

    /// <summary>
    /// Get the queue contents of the specified key as an array.
    /// </summary>
    public string[] GetComputerQueue(string partition, string key)
    {
        var comp = _context.Computer.ID;
        PrepareComputer(_computerQueues, comp, partition, key);
        // ToArray returns a snapshot; later adds or trims do not change the returned array.
        return _computerQueues[comp][partition][key].ToArray();
    }

    /// <summary>
    /// Add to a queue for the current computer with the intended value and a set message limit.
    /// </summary>
    public void AddComputerQueue(string partition, string key, string value, int maxSize)
    {
        var comp = _context.Computer.ID;
        PrepareComputer(_computerQueues, comp, partition, key);
        var queue = _computerQueues[comp][partition][key];
        queue.Enqueue(value);
        // Drops the oldest entries until at most maxSize remain. A maxSize of zero or less leaves
        // the queue empty right after the add.
        while (queue.Count > maxSize)
        {
            string unused;
            queue.TryDequeue(out unused); //ignore result
        }
    }

    #endregion

    #region Computer lock access

    /// <summary>
    /// Wait and lock computer to current process until ComputerExitLock is executed by another thread or process.
    /// </summary>
    public void ComputerEnterLock(string partition, string key)
    {
        var comp = _context.Computer.ID;
        PrepareComputer(_computerLocks, comp, partition);
        _computerLocks[comp][partition].TryAdd(key, Guid.NewGuid().ToString());
        // Every caller locks the string stored by the first successful TryAdd, so all threads for
        // the same computer, partition and key contend on one object. Monitor ownership is per
        // thread, so the matching exit must run on the thread that entered.
        System.Threading.Monitor.Enter(_computerLocks[comp][partition][key]);
    }

    /// <summary>
    /// Release the lock on the specified computer and partition. ComputerEnterLock must be called before.
    /// </summary>
    public void ComputerExitLock(string partition, string key)
    {
        var comp = _context.Computer.ID;
        PrepareComputer(_computerLocks, comp, partition);
        // Same TryAdd as in ComputerEnterLock, so both methods resolve the key to the same lock
        // string.
        _computerLocks[comp][partition].TryAdd(key, Guid.NewGuid().ToString());
        System.Threading.Monitor.Exit(_computerLocks[comp][partition][key]);
    }

    #endregion

    #region Utility

    /// <summary>
    /// TryAdd leaves existing entries untouched, so repeated calls never reset stored values. The
    /// new inner dictionaries are still allocated on every call even when discarded.
    /// </summary>
    private void PrepareComputer(SConcurrentDictionary<Guid, SConcurrentDictionary<string, SConcurrentDictionary<string, string>>> source, Guid computer, string partition)
    {
        //initialize lists if does not exist
        source.TryAdd(computer, new SConcurrentDictionary<string, SConcurrentDictionary<string, string>>());
        source[computer].TryAdd(partition, new SConcurrentDictionary<string, string>());
    }

    private void PrepareComputer(SConcurrentDictionary<Guid, SConcurrentDictionary<string, SConcurrentDictionary<string, ConcurrentQueue<string>>>> source, Guid computer, string partition, string key)
    {
        source.TryAdd(computer, new SConcurrentDictionary<string, SConcurrentDictionary<string, ConcurrentQueue<string>>>());
        source[computer].TryAdd(partition, new SConcurrentDictionary<string, ConcurrentQueue<string>>());
        source[computer][partition].TryAdd(key, new ConcurrentQueue<string>());
    }

    #endregion
}
