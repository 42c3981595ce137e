/// <summary>
/// UserLib API for problem solutions, programs, and the OS (client and server).
/// </summary>    
/// <remarks>An "S" before any collection indicates it supports concurrent access (explicit locks unneeded).</remarks>
public interface IServerShared
{
    /// <summary>
    /// ValueType is this method's type parameter, not System.ValueType; the caller names the
    /// expected type.
    /// </summary>
    ValueType GetProcessValue<ValueType>(string key);

    string GetComputerValue(string partition, string key);

    /// <summary>
    /// Per the S prefix, the returned dictionary can be used across threads without explicit locks.
    /// </summary>
    SConcurrentDictionary<string, string> GetComputerValues(string partition);

    string[] GetComputerQueue(string partition, string key);

    void SetProcessValue(string key, object value);

    void SetComputerValue(string partition, string key, string value);

    void AddComputerQueue(string partition, string key, string value, int maxSize);

    bool DelProcessValue(string key);

    bool DelComputerValue(string partition, string key);

    /// <summary>
    /// ComputerExitLock takes the same partition and key arguments as this call.
    /// </summary>
    void ComputerEnterLock(string partition, string key);

    void ComputerExitLock(string partition, string key);
}

/// <summary>
/// UserLib API for problem solutions, programs, and the OS.
/// </summary>
/// <remarks>An "S" before any collection indicates it supports concurrent access (explicit locks unneeded).</remarks>
public interface IShared
{
    /// <summary>
    /// Same members and signatures as IServerShared.
    /// </summary>
    ValueType GetProcessValue<ValueType>(string key);

    string GetComputerValue(string partition, string key);

    SConcurrentDictionary<string, string> GetComputerValues(string partition);

    string[] GetComputerQueue(string partition, string key);

    void SetProcessValue(string key, object value);

    void SetComputerValue(string partition, string key, string value);

    void AddComputerQueue(string partition, string key, string value, int maxSize);

    bool DelProcessValue(string key);

    bool DelComputerValue(string partition, string key);

    void ComputerEnterLock(string partition, string key);

    void ComputerExitLock(string partition, string key);
}
