/*
 * Keeps an in-memory tree of directories and files, with per-file license counts, and saves and
 * loads it as JSON with Newtonsoft. Each VFS registers itself by Guid in the static VFSes table.
 * FileHandle and DirectoryDictionary serialize as a (VFS id, path) pair and find their node again
 * through that table. Path-based VFS methods walk from Root through Directory.GetNode, while
 * Directory methods change their own children under that directory's Lock. A file's value must be
 * of a type registered with AddTypeName, or InvalidFileType is thrown. Nodes can be exported to
 * disk as folders and .txt JSON files and imported back.
 */
using UnityEngine;

using System;
using System.Linq;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Collections;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;

using File = System.IO.File;
using Directory = System.IO.Directory;

[JsonObject(MemberSerialization.OptIn)] public partial class VFS {
    /// <summary>
    /// Parent is not serialized; Directory.ChildrenSerializer sets it again when a tree is read
    /// back.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public abstract class Node {
        [JsonProperty] public string Name {get; internal set;}
        public Node Parent {get; internal set;}
        [JsonProperty] public bool Active {get; internal set;}
        [JsonProperty] public Guid VFSID {get; internal set;}

        /// <summary>
        /// Walks up until the parent-less root, which adds no segment, so a node a inside directory
        /// b inside the root gives /b/a.
        /// </summary>
        public string Path {
            get {
                Node cNode = this;
                string cPath = "";
                while(cNode.Parent != null) {
                    cPath = '/' + cNode.Name + cPath;
                    cNode = cNode.Parent;
                }
                return cPath;
            }
        }
        /// <summary>
        /// For a file this is its own Size, not multiplied by licenses; for a directory it is the
        /// recursive total computed by Directory.Size.
        /// </summary>
        public int Size {
            get {
                return IsFile() ? ((File) this).Size : ((Directory) this).Size;
            }
        }

        /// <summary>
        /// VFSID comes from the explicit argument first, then from the parent, then falls back to
        /// Guid.Empty, so children created through AddFile or AddDirectory inherit their VFS's ID.
        /// </summary>
        public Node(string name, Node parent, Guid? vfsID=null) {
            Name = name;
            Parent = parent;
            Active = true;
            if(vfsID != null)
                VFSID = (Guid) vfsID;
            else if(parent != null)
                VFSID = parent.VFSID;
            else
                VFSID = Guid.Empty;
        }

        [JsonConstructor] protected Node() {}

        /// <summary>
        /// Compares exact runtime types, so IsFile and IsDirectory hold only for File and Directory
        /// themselves.
        /// </summary>
        public bool IsFile() {
            return GetType() == typeof(File);
        }
        public bool IsDirectory() {
            return GetType() == typeof(Directory);
        }
    }
    [JsonObject(MemberSerialization.OptIn)] public class Directory : Node {
        /// <summary>
        /// Guards Children; DirectoryDictionary and VFS.MoveNode take this same object, and Monitor
        /// locks are reentrant, so a thread already holding it can call these methods.
        /// </summary>
        internal object Lock;
        public SConcurrentDictionary<string, VFS.Node> Children;

        /// <summary>
        /// Each file adds Licenses times Size, and Licenses is the absolute raw count, so an
        /// unlicensed file of size 4 adds 4 and a file with 3 licenses of size 4 adds 12.
        /// </summary>
        public int Size {
            get {
                int size = 0;
                foreach(Node child in Children.Values)
                    if(child.IsFile()) {
                        File cfile = (File) child;
                        size += cfile.Licenses * cfile.Size;
                    } else {
                        size += ((Directory) child).Size;
                    }
                return size;
            }
        }

        /// <summary>
        /// Children are written as three parallel arrays: kind, key and node. The kind is kept
        /// because on reading each node arrives as a JObject and must be turned into the right
        /// subclass. Order=2 places it after the unordered properties.
        /// </summary>
        [JsonProperty(Order=2, ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private (string[] Types, string[] Names, object[] Values) ChildrenSerializer {
            get {
                string[] Types = Children.Select(x => x.Value.IsDirectory() ? "Directory" : "File").ToArray();
                string[] Names = Children.Select(x => x.Key).ToArray();
                object[] Values = Children.Select(x => x.Value).ToArray();
                return (
                    Types,
                    Names,
                    Values
                );
            }
            set {
                // TryAdd keeps the first node when a name repeats in the data.
                for(int i = 0; i < value.Types.Count(); i ++) {
                    if(value.Types[i].ToString() == "Directory")
                        Children.TryAdd(value.Names[i], ((JObject) value.Values[i]).ToObject<Directory>());
                    else
                        Children.TryAdd(value.Names[i], ((JObject) value.Values[i]).ToObject<File>());
                    // Parent is not in the JSON, so each child is linked back here; without this,
                    // Path and the VFS-level methods that use Parent would not work on a loaded
                    // tree.
                    Children[value.Names[i]].Parent = this;
                }
            }
        }

        public Directory(string name, Node parent, Guid? vfsID=null) : base(name, parent, vfsID: vfsID) {
            InitProperties();
        }

        /// <summary>
        /// The JSON constructor must also create Lock and Children, because the children setter
        /// adds into the existing dictionary.
        /// </summary>
        [JsonConstructor] protected Directory() : base() {
            InitProperties();
        }

#region core methods
        private void InitProperties() {
            Lock = new object();
            Children = new SConcurrentDictionary<string, VFS.Node>();
        }
#endregion
#region directory methods
        public Node GetNode(string name) {
            lock(Lock) { // Get the name from children or throw error if it fails
                if(!Children.ContainsKey(name))
                    throw new NodeMissing(name);
                return Children[name];
            }
        }
        public Directory GetDirectory(string name) {
            lock(Lock) { // Get the name from children or throw error if it fails
                if(!Children.ContainsKey(name) || !Children[name].IsDirectory())
                    throw new NodeMissing(name);
                return (Directory) Children[name];
            }
        }
        public File GetFile(string name) {
            lock(Lock) { // Get the name from children or throw error if it fails
                if(!Children.ContainsKey(name) || !Children[name].IsFile())
                    throw new NodeMissing(name);
                return (File) Children[name];
            }
        }

        /// <summary>
        /// An existing directory with this name gives NodeExists. An unlicensed file is replaced
        /// only when overwrite is true, and then only its Value changes, not its size. A licensed
        /// file gains the licenses instead, for example 2 plus 3 gives 5. Mixing licensed and
        /// unlicensed gives ArgumentException.
        /// </summary>
        public File AddFile(string name, object value, int size=DEFAULT_FILE_SIZE, bool overwrite=false, int licenses=FILE_UNLICENSED) {
            lock(Lock) { // Append File to children or throw error if node exists
                if(Children.ContainsKey(name)) {
                    if(!Children[name].IsFile())
                        throw new NodeExists(name);
                    File cFile = (File) Children[name];
                    if(!cFile.Licensed && licenses != FILE_UNLICENSED)
                        throw new System.ArgumentException("Cannot add license to unlicensed file");
                    if(cFile.Licensed && licenses == FILE_UNLICENSED)
                        throw new System.ArgumentException("Cannot set licensed file to unlicensed");

                    if(!cFile.Licensed) {
                        if(!overwrite)
                            throw new NodeExists(name);
                        cFile.Value = value;
                    } else
                        cFile.Licenses += licenses;
                } else {
                    // Only a new file takes the size argument; the existing-file paths above
                    // ignore it.
                    Children[name] = new File(name, value, parent: this, size: size, licenses: licenses);
                }

                return (File) Children[name];
            }
        }
        public void AddDirectory(string name) {
            lock(Lock) { // Append Directory to children or throw error if Node exists
                if(Children.ContainsKey(name))
                    throw new NodeExists(name);
                Children[name] = new Directory(name, parent: this);
            }
        }

        /// <summary>
        /// The node is stored under the new key before the old key is removed, and Name is updated
        /// too, because Path is built from Name.
        /// </summary>
        public void RenameNode(string oldName, string newName) {
            lock(Lock) { // Change the key name for given node in children or throw error if break
                if(!Children.ContainsKey(oldName))
                    throw new NodeMissing(oldName);
                if(Children.ContainsKey(newName))
                    throw new NodeExists(newName);

                Children[newName] = Children[oldName];
                Node tmp; Children.TryRemove(oldName, out tmp);
                Children[newName].Name = newName;
            }
        }
        /// <summary>
        /// A directory, or a file whose count minus licenses is exactly zero, is removed and marked
        /// inactive. A smaller request only lowers the count, for example 5 minus 2 leaves 3. A
        /// larger one gives InsufficientLicenses. An unlicensed file counts as 1, so the default of
        /// 1 removes it.
        /// </summary>
        public void DeleteNode(string name, int licenses=1) {
            lock(Lock) { // Remove node from children or throw error if break
                if(!Children.ContainsKey(name))
                    throw new NodeMissing(name);
                if(licenses < 1)
                    throw new System.ArgumentException("Must delete a positive number of licenses");

                File cfile = Children[name].GetType() == typeof(Directory) ? null : (File) Children[name];
                if(cfile == null || cfile.Licenses - licenses == 0) {
                    Children[name].Active = false;
                    Node tmp; Children.TryRemove(name, out tmp);
                } else {
                    if(licenses > cfile.Licenses)
                        throw new InsufficientLicenses(name);
                    cfile.Licenses -= licenses;
                }
            }
        }

        /// <summary>
        /// The first row is a header. Each later row gives name, kind or registered value-type name
        /// ("Unknown" if unregistered), Node.Size and license count, with "U" for unlicensed. Rows
        /// are sorted by name through a SortedDictionary copy.
        /// </summary>
        public List<List<string>> GetChildListing() {
            lock(Lock) { // Sorts the children by name and returns key properties
                List<List<string>> listing = new List<List<string>>();
                listing.Add(new List<string>() {
                    "Name", "Type", "Size", "Licenses"
                });
                foreach(Node child in (new SortedDictionary<string, Node>(Children)).Values) {
                    string type = child.IsDirectory() ? "Directory" : GetTypeName(((File) child).Value.GetType());
                    int licenses = child.IsFile() && ((File) child).Licensed ? ((File) child).Licenses : FILE_UNLICENSED;
                    string slicenses = licenses == VFS.FILE_UNLICENSED ? "U" : licenses.ToString();
                    listing.Add(new List<string>() {
                        child.Name, type, child.Size.ToString(), slicenses
                    });
                }
                return listing;
            }
        }
#endregion
    }
    /// <summary>
    /// Presents the files of one directory as a dictionary of FileHandles and skips subdirectories.
    /// It is serialized as the directory's VFS id and path.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class DirectoryDictionary<FileType> : IEnumerable<FileHandle<FileType>> {
        public Directory TargetDir {get; private set;}

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private string[] TargetDirSerializer {
            get {
                return new string[] {
                    TargetDir.VFSID.ToString(),
                    TargetDir.Path
                };
            }
            // Works only if the VFS with that ID is already in VFSes, since the directory is
            // looked up there by path.
            set {
                TargetDir = (Directory) VFSes[Guid.Parse(value[0])].GetNode(value[1]);
            }
        }

        /// <summary>
        /// Rebuilt from Keys on every call, so it reflects the directory's current file count.
        /// </summary>
        public int Count {
            get {
                return Keys.Count;
            }
        }
        /// <summary>
        /// A missing name or a subdirectory gives NodeMissing from GetFile.
        /// </summary>
        public FileHandle<FileType> this[string key] {
            get {
                return new FileHandle<FileType>(TargetDir.GetFile(key));
            }
        }
        /// <summary>
        /// GetFile throws NodeMissing for directories, which is how only file names are collected.
        /// </summary>
        public ICollection<string> Keys {
            get {
                lock(TargetDir.Lock) {
                    List<string> keys = new List<string>();
                    foreach(string key in TargetDir.Children.Keys) {
                        try {
                            TargetDir.GetFile(key);
                            keys.Add(key);
                        } catch(NodeMissing) {}
                    }
                    return keys;
                }
            }
        }
        public ICollection<FileHandle<FileType>> Values {
            get {
                lock(TargetDir.Lock) {
                    List<FileHandle<FileType>> values = new List<FileHandle<FileType>>();
                    foreach(string key in TargetDir.Children.Keys) {
                        try {
                            values.Add(new FileHandle<FileType>(TargetDir.GetFile(key)));
                        } catch(NodeMissing) {}
                    }
                    return values;
                }
            }
        }

        [JsonConstructor] private DirectoryDictionary() {}
        public DirectoryDictionary(Directory directory) {
            TargetDir = directory;
        }

        public IEnumerator<FileHandle<FileType>> GetEnumerator() {
            return Values.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() {
            return Values.GetEnumerator();
        }
        public bool ContainsKey(string key) {
            lock(TargetDir.Lock) {
                try {
                    TargetDir.GetFile(key);
                    return true;
                } catch(NodeMissing) {
                    return false;
                }
            }
        }
        /// <summary>
        /// Adds only unlicensed files and returns false when the name is already a directory or an
        /// unlicensed file. An existing licensed file makes AddFile throw ArgumentException, which
        /// this method does not catch.
        /// </summary>
        public bool TryAdd(string key, object value, int size=DEFAULT_FILE_SIZE) {
            lock(TargetDir.Lock) {
                try {
                    TargetDir.AddFile(key, value, size, licenses: FILE_UNLICENSED);
                    return true;
                } catch(NodeExists) {
                } return false;
            }
        }

        /// <summary>
        /// Deletes one license, so a licensed file with several licenses stays with one fewer, and
        /// true is still returned with its value.
        /// </summary>
        public bool TryRemove(string key, out object value) {
            lock(TargetDir.Lock) {
                try {
                    value = TargetDir.GetFile(key).Value;
                    TargetDir.DeleteNode(key);
                    return true;
                } catch(NodeMissing) {
                    value = null;
                } return false;
            }
        }

        public bool TryGet(string key, out object value) {
            lock(TargetDir.Lock) {
                try {
                    value = TargetDir.GetFile(key).Value;
                    return true;
                } catch(NodeMissing) {
                    value = null;
                    return false;
                }
            }
        }

        public object GetValueOrDefault(string key, object defaultValue) {
            if(TryGet(key, out object value))
                return value;
            else
                return defaultValue;
        }
    }
    /// <summary>
    /// Holds a value and a raw license count in which a negative number means unlicensed.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class File : Node {
        /// <summary>
        /// Not marked for JSON; the value is written only through ValueSerializer, and only for
        /// independent files.
        /// </summary>
        private object _value;
        [JsonProperty] private int _licenses;
        [JsonProperty] public int Size {get; set;}
        [JsonProperty] public bool Independent {get; set;}

        public object Value {
            get {
                return _value;
            }
            // The value's runtime type must be registered with AddTypeName, so unregistered types
            // are refused here.
            internal set {
                if(!VFS.ValidType(value?.GetType()))
                    throw new InvalidFileType($"{VFSID}:{Path} ({value.GetType()})");
                _value = value;
            }
        }
        public int TotalSize {
            get {
                return Size * Licenses;
            }
        }
        /// <summary>
        /// Reading returns the absolute value, so an unlicensed file reads as 1. Writing is allowed
        /// only on licensed files and only for values of 1 or more.
        /// </summary>
        public int Licenses {
            get {
                return Math.Abs(_licenses);
            } set {
                if(!Licensed)
                    throw new System.ArgumentException("Cannot set licenses of unlicensed file");
                if(value < 1)
                    throw new System.ArgumentException("Cannot set licenses to less than 1");
                _licenses = value;
            }
        }
        /// <summary>
        /// Reading keeps the sign, so unlicensed shows as FILE_UNLICENSED. Writing goes through the
        /// checked Licenses setter.
        /// </summary>
        public int RawLicenses {
            get {
                return _licenses;
            } set {
                Licenses = value;
            }
        }
        /// <summary>
        /// Any raw count above -1 counts as licensed.
        /// </summary>
        public bool Licensed {
            get {
                return _licenses > -1;
            }
        }

        /// <summary>
        /// Newtonsoft's ShouldSerialize naming convention means ValueSerializer is written only
        /// when Independent is true.
        /// </summary>
        public bool ShouldSerializeValueSerializer() {
            return Independent;
        }

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private (object Value, string Type) ValueSerializer {
            get {
                return (Value, GetTypeName(Value.GetType()));
            }
            set {
                // Object values come back as JObject and are turned into the type registered under
                // the stored name. Each assignment here passes the Value setter's type check.
                Value = (value.Value.GetType() == typeof(JObject)) ? ((JObject) value.Value).ToObject(GetNameType(value.Type)) : value.Value;
                // The Raw names convert the read primitive to int, float or Guid.
                if(value.Type == "Raw.Int")
                    Value = Convert.ToInt32(Value);
                if(value.Type == "Raw.Float")
                    Value = Convert.ToSingle(Value);
                if(value.Type == "Raw.Guid")
                    Value = Guid.Parse((string) Value);
            }
        }

        /// <summary>
        /// The raw license count is stored without the Licenses setter's checks, so FILE_UNLICENSED
        /// is accepted.
        /// </summary>
        public File(string name, object value, Node parent, int size=DEFAULT_FILE_SIZE, int licenses=FILE_UNLICENSED, bool independent=false) : base(name, parent) {
            Value = value;
            Size = size;
            Independent = independent;
            _licenses = licenses;
        }
        [JsonConstructor] private File() {}

        public FileHandle<FileType> GetHandle<FileType>() {
            return new FileHandle<FileType>(this);
        }
        public FileType GetValue<FileType>() {
            return (FileType) Value;
        }

        /// <summary>
        /// The copy has no parent, so its VFSID is Guid.Empty, and it is independent, so its value
        /// is serialized. With empty set it holds an EmptyValue. Without an explicit count it keeps
        /// the raw licenses, sign included.
        /// </summary>
        public File GetIndependentCopy(bool empty=false, int? licenses=null) {
            object value = empty ? (object) new EmptyValue() : Value;
            return new File(Name, value, null, size: Size, licenses: licenses != null ? (int) licenses : RawLicenses, independent: true);
        }
    }

    /// <summary>
    /// Points at one File and is serialized as that file's VFS id and path, so the VFS must be
    /// registered in VFSes before a handle is read back.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class FileHandle<FileType> : IFileHandleVariant<FileType> {
        public File File {get; private set;}

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private string[] FileSerializer {
            get {
                return new string[] {
                    File.VFSID.ToString(),
                    File.Path
                };
            }
            set {
                File = (File) VFSes[Guid.Parse(value[0])].GetNode(value[1]);
            }
        }
        FileType IFileHandleVariant<FileType>.Value {
            get {
                // A stored value of a different type makes this cast throw InvalidCastException.
                return (FileType) File.Value;
            }
        }
        public string Name {
            get {
                return File.Name;
            }
        }
        public FileType Value {
            get {
                return File.GetValue<FileType>();
            }
        }

        public FileHandle(File file) { File = file; }
        [JsonConstructor] private FileHandle() {}
    }

    /// <summary>
    /// The out parameter makes the interface covariant, so a handle for a derived reference type
    /// can be used where a base type is expected.
    /// </summary>
    public interface IFileHandleVariant<out FileType> {
        FileType Value {get;}
    }

    /// <summary>
    /// A placeholder value type, registered as "Empty" by default.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class EmptyValue {}

    /// <summary>
    /// These exceptions carry the node name or path as their message.
    /// </summary>
    public class NodeMissing : Exception {
        public NodeMissing() {}
        public NodeMissing(string name) : base(name) {}
    }
    public class NodeExists : Exception {
        public NodeExists() {}
        public NodeExists(string name) : base(name) {}
    }
    public class InsufficientLicenses : Exception {
        public InsufficientLicenses() {}
        public InsufficientLicenses(string name) : base(name) {}
    }
    public class InvalidFileType : Exception {
        public InvalidFileType() {}
        public InvalidFileType(string name) : base(name) {}
    }
}

#region VFS static

public partial class VFS {
    public const int DEFAULT_FILE_SIZE = 0;
    /// <summary>
    /// The raw license value that marks a file as unlicensed; Licensed tests for values above it.
    /// </summary>
    public const int FILE_UNLICENSED = -1;

    /// <summary>
    /// The two tables map in both directions between value types and their names, and are used for
    /// the Type column, for serialization and for the Value check. Only EmptyValue is present until
    /// AddTypeName is called.
    /// </summary>
    private static Dictionary<Type, string> _typeNames = new Dictionary<Type, string>{
        {typeof(EmptyValue), "Empty"}
    };
    private static Dictionary<string, Type> _nameTypes = new Dictionary<string, Type>{
        {"Empty", typeof(EmptyValue)}
    };
    /// <summary>
    /// The registry that handle serializers and the Registered property resolve IDs through.
    /// </summary>
    public static SConcurrentDictionary<Guid, VFS> VFSes = new SConcurrentDictionary<Guid, VFS>();

    /// <summary>
    /// Overwrites both directions, but if a name is moved to another type, the old type keeps its
    /// entry in _typeNames.
    /// </summary>
    public static void AddTypeName(Type type, string name) {
        _typeNames[type] = name;
        _nameTypes[name] = type;
    }
    public static string GetTypeName(Type type) {
        if(_typeNames.ContainsKey(type))
            return _typeNames[type];
        return "Unknown";
    }
    public static Type GetNameType(string name) {
        if(_nameTypes.ContainsKey(name))
            return _nameTypes[name];
        return null;
    }
    public static bool ValidType(Type type) {
        return _typeNames.ContainsKey(type);
    }
    /// <summary>
    /// "/a/b" splits into "", "a" and "b", and the first two join back to "/a"; "/a" gives an empty
    /// string, which GetNode treats as the root.
    /// </summary>
    public static string GetPathParent(string path) {
        string[] p = path.Split('/');
        return string.Join("/", p.Take(p.Length - 1));
    }
    /// <summary>
    /// "/a/b" gives "b", and a trailing slash gives an empty name.
    /// </summary>
    public static string GetPathChild(string path) {
        string[] p = path.Split('/');
        return p[p.Length - 1];
    }
}

#endregion
#region VFS members

public partial class VFS {
    [JsonProperty] public Guid ID {get; private set;}
    [JsonProperty] public Directory Root {get; set;}

    /// <summary>
    /// Order=2 makes it read after ID, so the setter registers under the loaded ID and replaces any
    /// VFS already registered with that ID.
    /// </summary>
    [JsonProperty(Order=2, ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public bool Registered {
        get {
            return VFSes.ContainsKey(ID);
        }
        set {
            if(value)
                VFSes[ID] = this;
            else
                VFSes.TryRemove(ID, out VFS _);
        }
    }

    /// <summary>
    /// The root has no name and no parent, and carries the VFS ID that its descendants inherit.
    /// </summary>
    public VFS(Guid id, bool register=true) {
        ID = id;
        Root = new Directory(null, null, vfsID: id);
        Registered = register;
    }
    [JsonConstructor] private VFS() {}

    /// <summary>
    /// Collects every file's value and type name keyed by absolute path, so values can be carried
    /// apart from the tree, whose non-independent files serialize without values.
    /// </summary>
    public Dictionary<string, (object Value, string Type)> PackData() {
        Dictionary<string, (object Value, string Type)> values = new Dictionary<string, (object Value, string Type)>();
        FlattenData(Root, ref values);
        return values;
    }
    /// <summary>
    /// Each key must resolve to an existing file, and each value must be of a registered type.
    /// </summary>
    public void UnpackData(Dictionary<string, (object Value, string Type)> values) {
        foreach(KeyValuePair<string, (object Value, string Type)> pair in values) {
            ((File) GetNode(pair.Key)).Value = pair.Value.Value;
        }
    }
}

#endregion
#region VFS node methods

public partial class VFS {
    /// <summary>
    /// Empty segments are skipped, so "/", "" and "a//b" all resolve. Each step locks only the
    /// directory it reads, and a file in the middle of the path fails the Directory cast.
    /// </summary>
    public Node GetNode(string path) {
        Node cnode = Root;
        foreach(string p in path.Split('/')) {
            if(p == "")
                continue;
            cnode = ((Directory) cnode).GetNode(p);
        }
        return cnode;
    }
    /// <summary>
    /// Resolves the node and then asks its parent to remove it, so license rules are the same as
    /// Directory.DeleteNode.
    /// </summary>
    public void DeleteNode(string path, int licenses=1) {
        if(path == "/")
            throw new ArgumentException("Cannot delete root node");
        Node cnode = GetNode(path);
        ((Directory) cnode.Parent).DeleteNode(cnode.Name, licenses: licenses);
    }
    /// <summary>
    /// The destination's parent is resolved first, so a missing parent gives NodeMissing before any
    /// other check.
    /// </summary>
    public void CopyFile(string oldPath, string newPath) {
        Directory ndir = (Directory) GetNode(GetPathParent(newPath));
        string nname = GetPathChild(newPath);

        if(GetNode(oldPath).IsDirectory())
            throw new System.Exception("Cannot copy directories");
        if(ValidPath(newPath))
            throw new VFS.NodeExists();
        File ofile = (File) GetNode(oldPath);
        // Boxed value types are used as they are, while reference types must implement ICloneable
        // or the cast throws.
        object valueCopy = ofile.Value.GetType().IsValueType ? ofile.Value : ((ICloneable) ofile.Value).Clone();
        // The copy holds 1 license if the source is licensed, otherwise it is unlicensed.
        ndir.AddFile(nname, valueCopy, ofile.Size, licenses: ofile.Licensed ? 1 : FILE_UNLICENSED);
    }
    public void MoveNode(string oldPath, string newPath, int licenses=1) {
        Directory odir = (Directory) GetNode(GetPathParent(oldPath));
        Directory ndir = (Directory) GetNode(GetPathParent(newPath));
        string oname = GetPathChild(oldPath);
        string nname = GetPathChild(newPath);

        // This function cannot lock until it has a guaranteed resource so two independent locks are required
        // Once the source lock is aquired, it trys to grab the destination lock. If that fails, it unlocks the source and starts over.
        // This way, no other threads should be able to lock the destination if the source lock has already been aquired.
        while(true)
            lock(odir.Lock) {
                // When source and destination are the same directory the lock is already held, and
                // since it is reentrant TryEnter succeeds at once. When it times out after 100 ms,
                // the source lock is released at the end of the block and the loop tries again.
                if(Monitor.TryEnter(ndir.Lock, 100)) { // Destination lock equired
                    try {
                        Node onode = GetNode(oldPath);
                        // The given number of licenses is removed from the source first; a
                        // licensed source with more licenses stays with a lower count.
                        odir.DeleteNode(onode.Name, licenses: licenses);
                        if(onode.IsDirectory()) {
                            if(!ndir.Children.ContainsKey(nname)) {
                                // The same directory object is moved under the new key and its
                                // Parent is changed, so descendants' paths follow it.
                                ndir.Children[nname] = onode;
                                onode.Parent = ndir;
                                onode.Active = true;
                            } else {
                                odir.Children[oname] = onode; // Undo source deletion
                                onode.Active = true;
                                throw new NodeExists(nname);
                            }
                        } else {
                            File ofile = (File) onode;
                            if(!ofile.Licensed)
                                licenses = FILE_UNLICENSED;
                            try {
                                // The destination gets a new File object built from the value and
                                // size, not the original instance, and existing licensed files
                                // there gain the licenses.
                                ndir.AddFile(nname, ofile.Value, ofile.Size, licenses: licenses);
                            } catch(Exception e) {
                                // The same licenses are given back to the source name, which
                                // recreates it or raises its remaining count.
                                odir.AddFile(oname, ofile.Value, ofile.Size, licenses: licenses); // Undo source deletion
                                // Rethrows the original exception with its stack trace kept.
                                ExceptionDispatchInfo.Capture(e).Throw();
                            }
                        }
                    } finally {
                        Monitor.Exit(ndir.Lock);
                    } return;
                }
            }
    }
}

#endregion
#region VFS import/export methods

public partial class VFS {
    /// <summary>
    /// Reads JSON from a Unity Resources TextAsset or from disk. Without data, it attaches the File
    /// stored in Item1 at vfsPath and creates the parent directories if needed. With data, it only
    /// replaces the value of an existing file, using the type name in Item2 and the value in Item3.
    /// </summary>
    public void ImportNode(string vfsPath, string realPath, bool resource=false, bool data=false) {
        string ppath = GetPathParent(vfsPath);
        string name = GetPathChild(vfsPath);
        string jsontext = resource ? ((TextAsset) Resources.Load(realPath)).text : System.IO.File.ReadAllText(realPath);
        var jsonObj = JObject.Parse(jsontext);

        if(!data) {
            // Item1 carries a value only for independent files, since ValueSerializer is skipped
            // otherwise.
            File cfile = jsonObj["Item1"].ToObject<File>();
            try {
                AddDirectory(ppath, recursive: true);
            } catch(NodeExists) {}
            Directory pnode = (Directory) GetNode(ppath);
            // The file is re-linked to this VFS and its location, because ID, parent and name from
            // the file may not match.
            cfile.VFSID = ID;
            cfile.Parent = pnode;
            cfile.Name = name;
            // TryAdd leaves an existing child with that name unchanged.
            pnode.Children.TryAdd(cfile.Name, cfile);
        } else {
            File cfile = (File) GetNode(vfsPath);
            Type type = GetNameType(jsonObj["Item2"].ToString());
            cfile.Value = jsonObj["Item3"].ToObject(type);
        }
    }
    /// <summary>
    /// A directory becomes a folder with an empty ".dir" marker file, and its children are exported
    /// into it recursively. A file becomes realPath plus ".txt", holding JSON for the node, its
    /// type name and its value.
    /// </summary>
    public void ExportNode(string vfsPath, string realPath) {
        string rparent = Path.GetDirectoryName(realPath);
        Node node = GetNode(vfsPath);

        System.IO.Directory.CreateDirectory(rparent);

        if(node.IsDirectory()) {
            vfsPath = vfsPath.TrimEnd('/');
            string rProjectPath = "Assets/" + realPath.Substring(Application.dataPath.Length);
            try {
                // Any previous folder and its Unity .meta file are removed first, so nodes that no
                // longer exist do not stay on disk.
                System.IO.Directory.Delete(realPath, true);
                System.IO.File.Delete(realPath + ".meta");
            } catch(DirectoryNotFoundException) {
            } catch(FileNotFoundException) {}
            System.IO.Directory.CreateDirectory(realPath);
            System.IO.File.WriteAllText(Path.Combine(realPath, ".dir"), "");
            foreach(Node cnode in ((Directory) node).Children.Values) {
                ExportNode(vfsPath + '/' + cnode.Name, Path.Combine(realPath, cnode.Name));
            }
        } else {
            var jsonObj = (node, Type: GetTypeName(((File) node).Value.GetType()), ((File) node).Value);
            // Newtonsoft writes the tuple as Item1, Item2 and Item3, the keys that ImportNode
            // reads.
            System.IO.File.WriteAllText(realPath + ".txt", JsonConvert.SerializeObject(jsonObj));
        }
    }
    /// <summary>
    /// Recursive mode creates each prefix first, ignoring ones that already exist, then the full
    /// path. For "/a/b/c" it creates "/a", then "/a/b", then "/a/b/c". The final step still throws
    /// NodeExists if the target exists.
    /// </summary>
    public void AddDirectory(string path, bool recursive=false) {
        List<string> parts = path.Split('/').ToList();
        if(recursive) {
            for(int i = 2; i < parts.Count; i ++) {
                try {
                    AddDirectory(String.Join("/", parts.GetRange(0, i)), recursive: false);
                } catch(NodeExists) {}
            }
            AddDirectory(path, recursive: false);
        } else {
            string ppath = String.Join("/", parts.GetRange(0, parts.Count - 1));
            // For a top-level path such as "/a" the parent string is empty, which GetNode resolves
            // to the root.
            Directory dirParent = ppath == "/" ? Root : (Directory) GetNode(ppath);
            // A trailing slash or "/" leaves an empty last name, which is reported as NodeExists;
            // MergeVFS relies on this for "/".
            if(parts.Last() == "")
                throw new NodeExists(path);
            dirParent.AddDirectory(parts.Last());
        }
    }
    /// <summary>
    /// Removes each child entirely by passing a file's full license count, or 1 for a directory.
    /// </summary>
    public void PurgeDirectory(string path) {
        Directory dirParent = (Directory) GetNode(path);
        foreach(Node cnode in dirParent.Children.Values)
            dirParent.DeleteNode(cnode.Name, licenses: cnode.IsFile() ? ((File) cnode).Licenses : 1);
    }
}

#endregion
#region VFS misc methods

public partial class VFS {
    /// <summary>
    /// Only NodeMissing is turned into false; other errors from GetNode still propagate.
    /// </summary>
    public bool ValidPath(string path) {
        try {
            GetNode(path);
        } catch(NodeMissing) {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Paths are the same in both VFSs, so each subdirectory is merged by its own path. Files go
    /// through AddFile with their raw count, so existing licensed files gain licenses and an
    /// existing unlicensed file gives NodeExists.
    /// </summary>
    public void MergeVFS(VFS vfs, string path="/") {
        try {
            AddDirectory(path);
        } catch(NodeExists) {}

        Directory targetDir = (Directory) vfs.GetNode(path);
        Directory thisDir = (Directory) GetNode(path);

        foreach(Node tnode in targetDir.Children.Values) {
            if(tnode.IsFile()) {
                File tfile = (File) tnode;
                object valueCopy = tfile.Value.GetType().IsValueType ? tfile.Value : ((ICloneable) tfile.Value).Clone();
                thisDir.AddFile(tfile.Name, valueCopy, tfile.Size, licenses: tfile.RawLicenses);
            } else {
                MergeVFS(vfs, ((Directory) tnode).Path);
            }
        }
    }
    // This function should not be used externally.
    private void FlattenData(Directory directory, ref Dictionary<string, (object Value, string Type)> values) {
        // Recurses into subdirectories and records each file under its absolute path with its
        // registered type name.
        foreach(Node cnode in directory.Children.Values) {
            if(cnode.IsDirectory())
                FlattenData((Directory) cnode, ref values);
            if(cnode.IsFile())
                values[cnode.Path] = (((File) cnode).Value, GetTypeName(((File) cnode).Value.GetType()));
        }
    }
}

#endregion
