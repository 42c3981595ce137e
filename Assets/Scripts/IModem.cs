/*
 * Declares two modem views: a client one limited to speeds, hangup and transfer-time estimates,
 * and a full one that adds a session, connection-state events and a blocking action queue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// UserLib API for clients.
/// </summary>
public interface IClientModem
{
    int Speed { get; }

    int ConnectedSpeed { get; }

    void Hangup();

    TimeSpan GetTransferTime(int size);

}

/// <summary>
/// UserLib API for problem solutions, programs, and the OS.
/// </summary>
public interface IModem
{
    int Speed { get; }

    int ConnectedSpeed { get; }

    int Session { get; }

    /// <summary>
    /// Each item pairs a Task with an int; BlockingCollection lets a consumer block until an item
    /// arrives, and GetAction takes a CancellationToken.
    /// </summary>
    BlockingCollection<Tuple<Task, int>> ActionQueue { get; }

    KModem.ConnectResult Connect(string number, out KModem bbsModem);

    void Hangup();

    void SendRemoteCancel();

    void WaitConnectEvent(KModem.ConnectState state);

    void SetConnectEvent(KModem.ConnectState state);

    void ResetConnectEvents();

    Tuple<Task, int> GetAction(CancellationToken cancellationToken);

    bool IsConnected();

    TimeSpan GetTransferTime(int size);
}
