/*
 * Carries line-based text messages between game processes over TCP and turns interop method calls
 * into such messages. A static constructor starts one listener thread. Each connection it accepts
 * while the player's computer is on gets a new BBS.Server process, whose start callback,
 * ServerConnect, reads the peer's ClientType number and answers OK or ERROR. ClientConnect and
 * DataConnect open the other end and send that number. Every message is one ASCII line ending in a
 * newline, and RemoteSend uploads object arguments as remote instances, sends the command and
 * reads replies until one is the return value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Reflection;
using static VFS;
using Newtonsoft.Json;

public class KNetwork : Kernel
{
    public class NetworkDisconnected : Exception
    {
        public NetworkDisconnected() { }
    }

    public enum ClientType
    {
        None,
        Client,
        Data,
        Server
    }

    /// <summary>
    /// Used both by the listener and by outgoing connections.
    /// </summary>
    public static int Port { get; set; } = 9999;
    public static int Timeout { get; set; } = 30000;
    /// <summary>
    /// Milliseconds slept before each SendMessage and RemoteSend; 0 adds no delay.
    /// </summary>
    public static int Latency { get; set; } = 0;

    public TcpClient Client { get; set; } = null;
    public ClientType Type { get; private set; } = ClientType.None;
    public ClientType RemoteType { get; private set; } = ClientType.None;

    /// <summary>
    /// Shared by all instances; null means no listener is running, which StartServer and StopServer
    /// both test.
    /// </summary>
    private static Thread _serverThread;
    private static CancellationTokenSource _serverCancel;

    public Interop Interop { get; set; } = null;

    /// <summary>
    /// Text read past the last returned newline, kept to form the next message; cleared on every
    /// new outgoing connection.
    /// </summary>
    private string _buffer = "";
    /// <summary>
    /// The last JSON exchanged with the remote for each instance ID, so PrepareValues can skip
    /// instances whose JSON has not changed.
    /// </summary>
    private Dictionary<Guid, string> _serverJSONCache = new Dictionary<Guid, string>();

    static KNetwork()
    {
        // The listener starts once, the first time the KNetwork type is used.
        StartServer();
    }
    public static void StartServer()
    {
        if (_serverThread != null)
        {
            UGame.Log("Server already started", UGame.LogLevel.Debug);
            return;
        }
        UGame.Log("Server started", UGame.LogLevel.Debug);
        _serverCancel = new CancellationTokenSource();
        _serverThread = new Thread(new ThreadStart(ServerListen));
        _serverThread.Start();
    }
    public static void StopServer()
    {
        if (_serverThread == null)
        {
            UGame.Log("Server not running", UGame.LogLevel.Debug);
            return;
        }
        // Cancelling ends the listener's wait for a client; Join then waits for the thread to stop
        // the listener before the field is cleared for a later StartServer.
        _serverCancel.Cancel();
        _serverThread.Join();
        _serverThread = null;
        UGame.Log("Server stopped", UGame.LogLevel.Debug);
    }
    private static void ServerListen()
    {
        TcpListener server = new TcpListener(IPAddress.Any, Port);
        try
        {
            server.Start();
            while (true)
            {
                UGame.Log("Ready to accept clients", UGame.LogLevel.Debug);
                Task<TcpClient> serverTask = server.AcceptTcpClientAsync();
                // Wait throws OperationCanceledException when StopServer cancels, and the first
                // catch turns that into stopping the listener.
                serverTask.Wait(_serverCancel.Token);
                TcpClient client = serverTask.Result;
                // Nobody answers while the player's computer is off
                if (Computer.PlayerComputer()?.On != true)
                {
                    client.Close();
                    continue;
                }
                // The accepted client reaches the new process through the start callback, which
                // runs ServerConnect with that process.
                Action<VProcess> callback = (VProcess vprocess) => { ServerConnect(vprocess, client); };
                VProcess process = Computer.PlayerComputer().StartProcess(typeof(BBS.Server), null, callback);
            }
        }
        catch(OperationCanceledException)
        {
            server.Stop();
        }
        catch (Exception e) when (e is SocketException || e.InnerException is SocketException)
        {
            // A failed accept arrives either as a SocketException or as a wrapper whose inner
            // exception is one, because Task.Wait wraps faults; both paths stop the listener and
            // end the thread.
            server.Stop();
            UGame.Log(String.Format("Socket error {0}", e), UGame.LogLevel.Debug);
        }
    }
    public static void ServerConnect(VProcess vprocess, TcpClient server)
    {
        KNetwork network = vprocess.Network;
        network.Client = server;
        network.Type = ClientType.Server;
        network.RemoteType = ClientType.None;

        string message = network.ReceiveMessage();
        // A peer sending "1" is accepted as Client and "2" as Data; "0", "3" or any line
        // containing a comma gets ERROR.
        string[] args = message.Trim().Split(',');
        if (args.Length == 1)
        {
            if (args[0] == ((int)ClientType.Client).ToString())
                network.RemoteType = ClientType.Client;
            if (args[0] == ((int)ClientType.Data).ToString())
                network.RemoteType = ClientType.Data;
        }
        if (args.Length != 1 || network.RemoteType == ClientType.None)
        {
            network.SendMessage("ERROR");
            network.Disconnect();
            return;
        }

        network.SendMessage("OK");
        UGame.Log(String.Format("New client: {0}", ((IPEndPoint)server.Client.RemoteEndPoint).Address), UGame.LogLevel.Debug);
    }

    public KNetwork(VProcess context) : base(context) { }

    public override void OnThreadStart(VThread vthread)
    {
    }
    public override void OnThreadStop(VThread vthread)
    {
    }

    public bool ClientConnect(string hostname)
    {
        try
        {
            // The old socket is closed and the buffer cleared so leftover bytes from an earlier
            // connection cannot come before replies on the new one.
            Client?.Close();
            Client = new TcpClient();
            Client.Connect(hostname, Port);
            Type = ClientType.Client;
            _buffer = "";
        }
        catch (SocketException e)
        {
            Client.Close();
            UGame.Log(String.Format("Socket error {0}", e), UGame.LogLevel.Debug);
            return false;
        }

        // Handshake: the ClientType number, here "1", must be answered by a line that trims to
        // "OK"; otherwise the socket is closed and false is returned.
        string message = ((int)ClientType.Client).ToString();
        if (SendReceiveMessage(message).Trim() != "OK")
        {
            Disconnect();
            return false;
        }

        return true;
    }
    public bool DataConnect(string hostname)
    {
        try
        {
            Client?.Close();
            Client = new TcpClient();
            Client.Connect(hostname, Port);
            Type = ClientType.Data;
            _buffer = "";
            UGame.Log("Data connection established from computer " + _context.Computer.PhoneNumber + " to " + hostname, UGame.LogLevel.Debug);
        }
        catch (SocketException e)
        {
            Client.Close();
            UGame.Log(String.Format("Socket error {0}", e), UGame.LogLevel.Debug);
            return false;
        }

        // Same handshake, sending "2" for a data connection.
        string message = ((int)ClientType.Data).ToString();
        if (SendReceiveMessage(message).Trim() != "OK")
        {
            Disconnect();
            return false;
        }

        return true;
    }
    public void Disconnect()
    {
        if (Client != null)
        {
            UGame.Log("Closing socket on " + _context.Computer.PhoneNumber, UGame.LogLevel.Debug);
            Client.Close();
        }
        // Clears the interop link and type; RemoteType keeps its last value.
        Interop = null;
        Client = null;
        Type = ClientType.None;
    }
    public string GetRemoteAddress()
    {
        // Returns null instead of throwing when there is no live socket.
        if (Client == null || !Client.Connected)
            return null;
        return ((IPEndPoint)Client.Client.RemoteEndPoint).Address.ToString();
    }

    public void SendMessage(string message)
	{
        Thread.Sleep(Latency);
        NetworkStream stream = Client.GetStream();
		// ASCII encoding turns any character above 127 into '?', and the appended newline is what
		// ReceiveMessage splits on.
		Byte[] data = System.Text.Encoding.ASCII.GetBytes(message + '\n');
		stream.Write(data, 0, data.Length);
        stream.Flush();
    }
	public string ReceiveMessage()
	{
        NetworkStream stream = Client.GetStream();
        Byte[] data = new Byte[65535];
		while (!_buffer.Contains("\n"))
		{
            // Read blocks until some bytes arrive; a read that returns 0 means the peer closed the
            // connection.
            int length = stream.Read(data, 0, data.Length);
            if (length == 0)
            {
                UGame.Log(String.Format("Throwing NetworkDisconnected on computer {0} type {1} remote {2}!", _context.Computer.PhoneNumber, Type, RemoteType), UGame.LogLevel.Debug);
                throw new NetworkDisconnected();
            }
            _buffer += System.Text.Encoding.ASCII.GetString(data, 0, length);
        }

		// The returned line keeps its newline, so callers trim it: with _buffer "OK\nabc" this
		// returns "OK\n" and leaves "abc".
		int index = _buffer.IndexOf('\n');
		string message = _buffer.Substring(0, index + 1);
		if (index == _buffer.Length)
            _buffer = "";
		else
			_buffer = _buffer.Substring(index + 1);

        return message;
    }

    /// <summary>
    /// With send false nothing is written and only the next line is read, for a reply still pending
    /// on a message already sent.
    /// </summary>
    private string SendReceiveMessage(string message, bool send = true)
    {
        if (send)
            SendMessage(message);
		return ReceiveMessage();
    }

    /// <summary>
    /// Needs Interop to be set; PrepareValues rewrites values in place before serialization.
    /// </summary>
    public void RemoteSend(MethodInfo method, params object[] values)
    {
        Thread.Sleep(Latency);
        PrepareValues(values);
        string message = SerializeCommand(method, values);

        // Send the message, after pushing the return value in case of exception
        string returned = SendReceiveMessage(message);
        // While Interop.NetworkExecute reports that it handled the reply, another line is read
        // without resending, until the return value arrives.
        while (Interop.NetworkExecute(returned))
            returned = SendReceiveMessage(message, false);

        // Parse the return value string, which may be either success or exception
        Interop.NetworkDeserializeReturn(returned);
    }

    public ValueType RemoteSend<ValueType>(MethodInfo method, params object[] values)
    {
        Thread.Sleep(Latency);
        PrepareValues(values);
        string message = SerializeCommand(method, values);

        // Send the message, after pushing the return value in case of exception
        string returned = SendReceiveMessage(message);
        while (Interop.NetworkExecute(returned))
            returned = SendReceiveMessage(message, false);

        // Parse the return value string, which may be either success or exception
        if (Interop.NetworkDeserializeReturn<ValueType>(returned, out ValueType result, out Guid id))
            return result;

        // Otherwise we received an instance ID, sync data and send back the result
        message = Interop.NetworkSerializeCommand("instget", "", "", new string[] { id.ToString() });
        returned = SendReceiveMessage(message);
        Interop.NetworkDeserializeReturn<string>(returned, out string json, out _);
        Interop.NetworkDeserializeInstance(json, global::Interop.GetTypeName(typeof(ValueType)), id);
        _serverJSONCache[id] = json;

        // Coerce return instance implicitly (otherwise it is of type interop)
        return (ValueType)Interop.ObjectStoreFwd[id];
    }

    /// <summary>
    /// Each non-null argument of a supported type is replaced by its instance ID string. A known
    /// instance is resent with instset only when its JSON differs from the cache or has no cache
    /// entry, and an unknown one is created remotely and registered under the returned ID. Null and
    /// unsupported arguments pass unchanged.
    /// </summary>
    private void PrepareValues(object[] values)
    {
        // Go through each value and find out how it should be sent
        for (int i = 0; i < values.Length; i++)
        {
            object obj = values[i];
            if (obj == null)
                continue;

            string json = SerializeValue(obj);
            if (json == null)
                continue;

            // If the instance is known, check the cache to see if it is up-to-date
            if (Interop.ObjectStoreRev.ContainsKey(obj))
            {
                // Get the associated Instance ID
                Guid id = Interop.ObjectStoreRev[obj];
                if (!_serverJSONCache.ContainsKey(id) || json != _serverJSONCache[id])
                {
                    if (!_serverJSONCache.ContainsKey(id))
                        UGame.Log("Temporary note, ObjectStoreRev was updated by Interop so JSONcache was inconsistent", UGame.LogLevel.Debug);
                    
                    // Send the message to update the instance
                    string setcmd = Interop.NetworkSerializeCommand("instset", global::Interop.GetTypeName(obj.GetType()), "", new string[] { json, id.ToString() });
                    string setid = SendReceiveMessage(setcmd);

                    // Update the cached value
                    _serverJSONCache[id] = json;
                }

                // Replace this argument with the Instance ID (string encoded, to be parsed on the server-side)
                values[i] = id.ToString();
            }
            else
            {
                // Tell the server to create an instance
                string setcmd = Interop.NetworkSerializeCommand("instset", global::Interop.GetTypeName(obj.GetType()), "", new string[] { json });
                string setid = SendReceiveMessage(setcmd);
                Interop.NetworkDeserializeReturn(setid, out string instanceString, out Guid _);

                // Update the ObjectStores & cache
                Guid instanceID = Guid.Parse(instanceString);
                Interop.AddObjectStore(obj, instanceID, false);
                _serverJSONCache[instanceID] = json;

                values[i] = instanceString;
            }
        }
    }
    /// <summary>
    /// Only objects whose exact runtime type is among the values of Interop.SupportedTypes get
    /// JSON; a derived type gets null.
    /// </summary>
    private string SerializeValue(object obj)
    {
        if (global::Interop.SupportedTypes.ContainsValue(obj.GetType()))
        {
            return JsonConvert.SerializeObject(obj);
        }
        else
        {
            return null;
        }
    }

    private string SerializeCommand(MethodInfo method, object[] values)
    {
        // Get the type and method of the code being executed
        string[] bits = method.Name.Split('.');
        if (bits.Length < 2)
            throw new ArgumentException("Invalid network method (" + method.Name + ")");

        // Abstract network method calls look like IClient/IServer.xxx, and code built by the interop
        // always puts the classname first, so we can extract the type of the abstract network method
        if (bits[0].StartsWith("IClient") || bits[0].StartsWith("IServer"))
        {
            string type = "UserLib." + bits[0].Substring(1, 6) + "." + bits[0].Substring(7);
            return Interop.NetworkSerializeCommand("method", type, bits[1], values);
        }

        // Abstract accessors are enclosed in angle brackets and prefixed with "get_" or "set_" in their property name
        if ((bits[0].StartsWith("<IClient") || bits[0].StartsWith("<IServer")) && bits[1].StartsWith("get_"))
        {
            string type = "UserLib." + bits[0].Substring(2, 6) + "." + bits[0].Substring(8);
            // Example: "<IServerChat" with "get_Topic>x" gives type "UserLib.Server.Chat" and
            // property "Topic", the text between the prefix and the first '>'.
            string property = bits[1].Substring(4, bits[1].IndexOf(">") - 4);
            return Interop.NetworkSerializeCommand("propget", type, property, values);
        }
        else if ((bits[0].StartsWith("<IClient") || bits[0].StartsWith("<IServer")) && bits[1].StartsWith("set_"))
        {
            string type = "UserLib." + bits[0].Substring(2, 6) + "." + bits[0].Substring(8);
            string property = bits[1].Substring(4, bits[1].IndexOf(">") - 4);
            return Interop.NetworkSerializeCommand("propset", type, property, values);
        }
        else
            throw new ArgumentException("Unsupported network method (" + method.Name + ")");
    }
}
