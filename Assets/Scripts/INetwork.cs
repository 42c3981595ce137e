using System;

/// <summary>
/// UserLib API for problem solutions, programs, and the OS (client and server).
/// </summary>
public interface IClientNetwork
{
    /// <summary>
    /// The only connect call clients get; client connect, disconnect and type queries stay on
    /// INetwork.
    /// </summary>
    bool DataConnectH(string hostname);

    string GetRemoteAddress();

    double Ping();
}

/// <summary>
/// UserLib API for problem solutions, programs, and the OS.
/// </summary>
public interface INetwork
{
    KNetwork.ClientType Type { get; }

    KNetwork.ClientType RemoteType { get; }

    bool ClientConnect(string hostname);

    bool DataConnect(string hostname);

    void Disconnect();

    string GetRemoteAddress();

    double Ping();
}

/// <summary>
/// UserLib API for the server.
/// </summary>
public interface IServerNetwork
{
    /// <summary>
    /// Servers get only Ping from this interface.
    /// </summary>
    double Ping();
}
