/*
 * Carries UserLib calls across a network connection or into an IronPython door script. Over a
 * network, one side builds one-line JSON commands with NetworkSerializeCommand. The other side's
 * ClientProcess loop runs each through NetworkExecute, which invokes it on its own UserLib by
 * reflection and sends an answer that the caller decodes with NetworkDeserializeReturn.
 * Supported-type instances are sent once, then named by Guid in two matching object stores. For
 * Python, GenPython must run once before ClientProcess. Queued tasks replay commands through the
 * same Execute: non-final ones after the script, final ones on ExecuteFinal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using IronPython.Runtime.Types;
using Microsoft.Scripting.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

// Runs a module's code across a boundary: a network connection (client and server UserLib calls carried as
// commands) or a Python door script.
// A command is one line: {"Command":"method|propget|propset|instget|instset","Type":"UserLib.Client.Video","Name":"Print","Values":[...]}
// and its answer {"Return":value}, {"Instance":"guid"} (a supported type, kept in the object stores) or {"Exception":"type","Message":"text"}.
public class Interop
{
    public enum InteropType
    {
        Network,
        Python
    }

    // Actions (commands) run when the door ends: final tasks always, the others when the script ends normally
    public class Task
    {
        /// <summary>
        /// Chooses the pass that runs the task: ExecuteTasks(false) after the script,
        /// ExecuteTasks(true) from ExecuteFinal.
        /// </summary>
        public bool Final { get; set; }
        public bool Cancelled { get; private set; }
        public List<string> Actions { get; private set; } = new List<string>();

        public Task(string actionJSON, bool final)
        {
            Final = final;
            if (actionJSON != null)
                RegisterAction(actionJSON, false);
        }

        public void RegisterAction(string actionJSON, bool reset)
        {
            // With reset the new action replaces all earlier ones and clears a cancellation.
            if (reset)
                Reset();
            Actions.Add(actionJSON);
        }

        public void Cancel()
        {
            // A cancelled task keeps its actions but is skipped by ExecuteTasks until Reset.
            Cancelled = true;
        }

        public void Reset()
        {
            Actions.Clear();
            Cancelled = false;
        }
    }

    public static class Python
    {
        /// <summary>
        /// Both stay null until GenPython runs, so the Python path of ClientProcess needs it first.
        /// </summary>
        internal static ScriptEngine Engine;
        internal static dynamic UserLib;

        // Builds the module "door" that scripts import: the supported types, and wrappers that reach the client
        // and server side of a UserLib through its interfaces (userlib.Client.Video.Print(...))
        public static void GenPython()
        {
            Engine = IronPython.Hosting.Python.CreateEngine();
            Engine.Runtime.LoadAssembly(typeof(Interop).Assembly);
            ScriptScope module = IronPython.Hosting.Python.CreateModule(Engine, "door");
            // Each supported type becomes a module variable, e.g. door.File is VFS.File.
            foreach (var type in SupportedTypes)
                module.SetVariable(type.Key, DynamicHelpers.GetPythonTypeFromType(type.Value));

            StringBuilder py = new StringBuilder();
            foreach (Type side in new[] { typeof(IClientUserLib), typeof(IServerUserLib) })
            {
                string init = "";
                foreach (PropertyInfo part in side.GetProperties())
                {
                    string lib = part.PropertyType.Name;
                    py.Append($"import {lib}\nclass {lib.Substring(1)}(object):\n    def __init__(s, lib): s._lib = lib\n");
                    foreach (MethodInfo method in part.PropertyType.GetMethods().Where(x => !x.IsSpecialName))
                    {
                        string generic = method.IsGenericMethod ? "t, " : "";
                        // Each method forwards to the interface method with the held UserLib as
                        // target, e.g. def Print(s, *a, **k): return IClientVideo.Print(s._lib,
                        // *a, **k); a generic method takes its type argument first and indexes the
                        // method with it.
                        py.Append($"    def {method.Name}(s, {generic}*a, **k): return {lib}.{method.Name}{(generic == "" ? "" : "[t]")}(s._lib, *a, **k)\n");
                    }
                    foreach (PropertyInfo property in part.PropertyType.GetProperties())
                        py.Append($"    {property.Name} = property(lambda s: {lib}.{property.Name}.__get__(s._lib), lambda s, v: {lib}.{property.Name}.__set__(s._lib, v))\n");
                    // Collects statements such as ; s.Video = ClientVideo(lib) that follow pass,
                    // keeping each side's constructor on one line.
                    init += $"; s.{part.Name} = {lib.Substring(1)}(lib)";
                }
                py.Append($"class {side.Name.Substring(1)}(object):\n    def __init__(s, lib): pass{init}\n");
            }
            // The top class gives scripts userlib.Client and userlib.Server over one UserLib.
            py.Append("class UserLib(object):\n    def __init__(s, lib): s.Client = ClientUserLib(lib); s.Server = ServerUserLib(lib)\n");
            Engine.Execute(py.ToString(), module);
            UserLib = module.GetVariable("UserLib");
        }
    }

    // Reference types that cross as instances: sent once as JSON, then named by their ID in the object stores
    public static Dictionary<string, Type> SupportedTypes { get; } = new Dictionary<string, Type>
    {
        { "File", typeof(VFS.File) }
    };

    /// <summary>
    /// Non-ASCII is escaped and date-like strings stay strings, so text reaches parameters
    /// unchanged.
    /// </summary>
    private static readonly JsonSerializerSettings _json = new JsonSerializerSettings
    {
        StringEscapeHandling = StringEscapeHandling.EscapeNonAscii,
        DateParseHandling = DateParseHandling.None
    };

    private InteropType _type;
    private VProcess _process;
    private Guid _moduleID;
    private string _scriptName;

    public Dictionary<Guid, Task> Tasks { get; } = new Dictionary<Guid, Task>();
    public Dictionary<Guid, object> ObjectStoreFwd { get; } = new Dictionary<Guid, object>();
    /// <summary>
    /// Compares by reference, so distinct objects that are equal by value still get separate IDs.
    /// </summary>
    public Dictionary<object, Guid> ObjectStoreRev { get; } = new Dictionary<object, Guid>(ReferenceEqualityComparer.Instance);

    public Interop(InteropType type, VProcess process, Guid moduleID, string scriptName)
    {
        _type = type;
        _process = process;
        _moduleID = moduleID;
        _scriptName = scriptName;
    }

    public static string GetTypeName(Type type)
    {
        return SupportedTypes.FirstOrDefault(x => x.Value == type).Key;
    }

    // Runs the door script, or serves the commands the remote sends until it disconnects
    // (the data end of a connection only sends)
    public void ClientProcess()
    {
        if (_type == InteropType.Python)
        {
            ScriptScope scope = Python.Engine.CreateScope();
            // The script gets the process's UserLib wrapped in the generated UserLib class, and
            // the module ID.
            scope.SetVariable("userlib", Python.UserLib(_process.UserLib));
            scope.SetVariable("moduleid", _moduleID);
            Python.Engine.Execute(Resources.Load<TextAsset>("Scripts/" + _scriptName).text, scope);
            // Reached only when the script returns normally; an exception from it skips the
            // non-final tasks.
            ExecuteTasks(false);
            return;
        }

        if (_process.Network.Type == KNetwork.ClientType.Data)
            return;
        try
        {
            // The loop ends on NetworkDisconnected, which also disconnects this end; a signal
            // exception rethrown by NetworkExecute leaves without disconnecting.
            while (true)
                NetworkExecute(_process.Network.ReceiveMessage());
        }
        catch (KNetwork.NetworkDisconnected)
        {
            _process.Network.Disconnect();
        }
    }

    public void ExecuteFinal()
    {
        ExecuteTasks(true);
    }

    private void ExecuteTasks(bool final)
    {
        // Each action is command JSON run as if received; its result is discarded.
        foreach (Task task in Tasks.Values.Where(x => x.Final == final && !x.Cancelled))
            foreach (string action in task.Actions)
                Execute(JsonConvert.DeserializeObject<JObject>(action, _json));
    }

    public string NetworkSerializeCommand(string command, string type, string name, object[] values)
    {
        return JsonConvert.SerializeObject(new Dictionary<string, object> { { "Command", command }, { "Type", type }, { "Name", name }, { "Values", values } }, _json);
    }

    // Executes a message if it is a command and sends back its answer; false if the message is an answer
    public bool NetworkExecute(string message)
    {
        JObject command = JsonConvert.DeserializeObject<JObject>(message, _json);
        // A message without Command is an answer and is not run.
        if (command["Command"] == null)
            return false;

        Dictionary<string, object> answer;
        Exception signal = null;
        try
        {
            object result = Execute(command);
            // A supported-type result goes as an ID; the same object sent again reuses its ID, and
            // the remote fetches its JSON with instget.
            if (result != null && SupportedTypes.ContainsValue(result.GetType()))
            {
                if (!ObjectStoreRev.ContainsKey(result))
                    AddObjectStore(result, Guid.NewGuid(), false);
                answer = new Dictionary<string, object> { { "Instance", ObjectStoreRev[result] } };
            }
            else
                answer = new Dictionary<string, object> { { "Return", result } };
        }
        catch (Exception e)
        {
            // Reflection wraps exceptions from the invoked method in TargetInvocationException;
            // the inner one is reported so the remote sees the real type.
            e = e is TargetInvocationException ? e.InnerException : e;
            answer = new Dictionary<string, object> { { "Exception", e.GetType().FullName }, { "Message", e.Message } };
            if (VThread.IsSignalException(e))
                signal = e;
        }
        _process.Network.SendMessage(JsonConvert.SerializeObject(answer, _json));

        // A hangup or termination here ends this side too
        if (signal != null)
            ExceptionDispatchInfo.Capture(signal).Throw();
        return true;
    }

    public void NetworkDeserializeReturn(string returned)
    {
        NetworkDeserializeReturn<object>(returned, out _, out _);
    }

    // True with the value, or false with the ID of an instance to fetch with instget; rethrows a remote exception
    public bool NetworkDeserializeReturn<ValueType>(string returned, out ValueType result, out Guid id)
    {
        JObject answer = JsonConvert.DeserializeObject<JObject>(returned, _json);
        if (answer["Exception"] != null)
        {
            // The type must resolve from its full name here and derive from Exception, or a plain
            // Exception carries the message. A string constructor keeps the message; with only a
            // parameterless one it is lost.
            Type type = System.Type.GetType((string)answer["Exception"]);
            type = typeof(Exception).IsAssignableFrom(type) ? type : null;
            string message = (string)answer["Message"];
            if (type?.GetConstructor(new[] { typeof(string) }) != null)
                throw (Exception)Activator.CreateInstance(type, message);
            throw type?.GetConstructor(System.Type.EmptyTypes) != null ? (Exception)Activator.CreateInstance(type) : new Exception(message);
        }

        // Example: {"Return":5} read as int gives true and 5; an Instance answer gives false, its
        // ID and a default result.
        id = answer["Instance"]?.ToObject<Guid>() ?? Guid.Empty;
        result = id == Guid.Empty ? answer["Return"].ToObject<ValueType>() : default;
        return id == Guid.Empty;
    }

    public void NetworkDeserializeInstance(string json, string typeName, Guid id)
    {
        // The remote's ID is kept, replacing any object already stored under it.
        AddObjectStore(JsonConvert.DeserializeObject(json, SupportedTypes[typeName], _json), id, true);
    }

    public void AddObjectStore(object obj, Guid id, bool replace)
    {
        // Replacing drops the old object from both stores first; otherwise Add throws
        // ArgumentException for an ID or object already stored.
        if (replace && ObjectStoreFwd.Remove(id, out object old))
            ObjectStoreRev.Remove(old);
        ObjectStoreFwd.Add(id, obj);
        ObjectStoreRev.Add(obj, id);
    }

    // Runs a command on this process's UserLib; "UserLib.Client.Video" names the interface IClientVideo
    private object Execute(JObject command)
    {
        string type = (string)command["Type"];
        string name = (string)command["Name"];
        JArray values = (JArray)command["Values"];
        switch ((string)command["Command"])
        {
            case "instget":
                return JsonConvert.SerializeObject(ObjectStoreFwd[Guid.Parse((string)values[0])], _json);
            case "instset":
                // With one value a new object is stored under a new ID; a second value names an ID
                // whose object is replaced.
                Guid id = values.Count > 1 ? Guid.Parse((string)values[1]) : Guid.NewGuid();
                AddObjectStore(JsonConvert.DeserializeObject((string)values[0], SupportedTypes[type], _json), id, values.Count > 1);
                return id.ToString();
        }

        string[] bits = type.Split('.');
        // UserLib.Client.Video splits into UserLib, Client, Video and names IClientVideo;
        // Type.GetType with a bare name searches only this assembly and the core library, so the
        // interface must have no namespace.
        Type library = System.Type.GetType("I" + bits[1] + bits[2]);
        if ((string)command["Command"] == "method")
        {
            // The first method with the name and enough parameters is taken, so same-named
            // overloads are not told apart by type.
            MethodInfo method = library.GetMethods().First(x => x.Name == name && x.GetParameters().Length >= values.Count);
            // Parameters past the sent values take their declared defaults.
            return method.Invoke(_process.UserLib, method.GetParameters()
                .Select((x, i) => i < values.Count ? ToValue(values[i], x.ParameterType) : x.DefaultValue).ToArray());
        }

        PropertyInfo property = library.GetProperty(name);
        if ((string)command["Command"] == "propget")
            return property.GetValue(_process.UserLib);
        // An assignment's value, as the setter's caller expects
        object value = ToValue(values[0], property.PropertyType);
        property.SetValue(_process.UserLib, value);
        return value;
    }

    // Instances of supported types arrive as their ID
    private object ToValue(JToken value, Type type)
    {
        // A string for a supported type is an ID looked up in the store; anything else is
        // converted by Json.NET.
        if (SupportedTypes.ContainsValue(type) && value.Type == JTokenType.String)
            return ObjectStoreFwd[Guid.Parse((string)value)];
        return value.ToObject(type);
    }
}
