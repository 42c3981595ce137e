/*
 * Tests the virtual file system on its own: paths, directories, file sizes, licence counts, JSON
 * saving, copying and merging, and the file-only dictionary view. NewVFS registers the string and
 * int type names that the files hold, then makes a file system with a new ID. The assembly
 * attribute turns off parallel runs for every test class, since they share static registries such
 * as VFS.VFSes and the game harness.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class VFSTests
{
    static VFS NewVFS()
    {
        // Only values of registered types can be stored, which is why a double is rejected in the
        // licence test.
        VFS.AddTypeName(typeof(string), "Raw.String");
        VFS.AddTypeName(typeof(int), "Raw.Int");
        return new VFS(Guid.NewGuid());
    }

    [Fact]
    public void AddMoveDeleteAndSizes()
    {
        var vfs = NewVFS();
        vfs.AddDirectory("/docs/old", recursive: true);
        var docs = (VFS.Directory)vfs.GetNode("/docs");
        docs.AddFile("a.txt", "hello", size: 10, licenses: 2);
        docs.AddFile("b.txt", "world", size: 5);

        // A directory's size counts each file's size once per licence: 10 * 2 + 5 = 25.
        Assert.Equal(10 * 2 + 5, docs.Size);
        Assert.Equal("/docs/a.txt", vfs.GetNode("/docs/a.txt").Path);

        vfs.MoveNode("/docs/b.txt", "/docs/old/c.txt");
        Assert.False(vfs.ValidPath("/docs/b.txt"));
        Assert.Equal("world", ((VFS.File)vfs.GetNode("/docs/old/c.txt")).Value);

        vfs.AddDirectory("/docs/new");
        // Moving onto an existing directory throws and leaves the source in place.
        Assert.Throws<VFS.NodeExists>(() => vfs.MoveNode("/docs/new", "/docs/old"));
        Assert.True(vfs.ValidPath("/docs/new"));

        vfs.DeleteNode("/docs/old");
        Assert.False(vfs.ValidPath("/docs/old/c.txt"));
        // The root cannot be deleted, and a path through a missing directory throws NodeMissing.
        Assert.Throws<ArgumentException>(() => vfs.DeleteNode("/"));
        Assert.Throws<VFS.NodeMissing>(() => vfs.GetNode("/nothing/here"));
    }

    [Fact]
    public void LicensesAreAddedAndTakenOneAtATime()
    {
        var vfs = NewVFS();
        var root = vfs.Root;
        var file = root.AddFile("prog", "x", size: 3, licenses: 1);
        // Adding a licensed file under a name that already exists adds licences to it: 1 + 2 = 3.
        // The size stays 3, so the total is 3 * 3 = 9.
        root.AddFile("prog", "x", licenses: 2);
        Assert.Equal(3, file.Licenses);
        Assert.Equal(9, file.TotalSize);

        // Deleting with a licence count takes that many licences and keeps the file; taking more
        // than it holds throws, and a plain delete removes the file.
        root.DeleteNode("prog", licenses: 2);
        Assert.Equal(1, file.Licenses);
        Assert.Throws<VFS.InsufficientLicenses>(() => root.DeleteNode("prog", licenses: 2));
        root.DeleteNode("prog");
        Assert.False(vfs.ValidPath("/prog"));

        root.AddFile("free", "y");
        // An existing file without licences cannot gain licences by being added again, and adding
        // without overwrite throws NodeExists.
        Assert.Throws<ArgumentException>(() => root.AddFile("free", "z", licenses: 1));
        Assert.Throws<VFS.NodeExists>(() => root.AddFile("free", "z"));
        root.AddFile("free", "z", overwrite: true);
        Assert.Equal("z", root.GetFile("free").Value);
        Assert.Throws<VFS.InvalidFileType>(() => root.AddFile("bad", 1.5));

        root.AddFile("lic", "w", licenses: 1);
        vfs.MoveNode("/lic", "/moved");
        // A move keeps the file licensed.
        Assert.True(root.GetFile("moved").Licensed);
    }

    [Fact]
    public void StructureAndDataSurviveAJsonRoundTrip()
    {
        var vfs = NewVFS();
        vfs.AddDirectory("/a/b", recursive: true);
        ((VFS.Directory)vfs.GetNode("/a/b")).AddFile("n", "42", size: 7, licenses: 3);
        // File contents are packed and serialized apart from the structure, and unpacked into the
        // copy after it is built.
        var data = JsonConvert.SerializeObject(vfs.PackData());

        var json = JsonConvert.SerializeObject(vfs);
        // The original leaves the registry, so the deserialized copy can take its place under the
        // same ID, as the last assertion checks.
        vfs.Registered = false;
        var copy = JsonConvert.DeserializeObject<VFS>(json);
        copy.UnpackData(JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, (object Value, string Type)>>(data));

        var file = (VFS.File)copy.GetNode("/a/b/n");
        Assert.Equal("42", file.Value);
        Assert.Equal(3, file.Licenses);
        // The root size includes nested directories: 7 * 3 = 21.
        Assert.Equal(21, copy.Root.Size);
        Assert.Same(copy, VFS.VFSes[copy.ID]);
    }

    [Fact]
    public void CopyMergeAndPurgeFilesOfAnyValue()
    {
        var vfs = NewVFS();
        vfs.Root.AddFile("n", 5);
        vfs.CopyFile("/n", "/m");
        Assert.Equal(5, vfs.Root.GetFile("m").Value);

        var target = NewVFS();
        // A merge copies the source's files into the target's root.
        target.MergeVFS(vfs);
        Assert.Equal(new[] { "m", "n" }, target.Root.Children.Keys.OrderBy(x => x));

        vfs.AddDirectory("/d");
        ((VFS.Directory)vfs.GetNode("/d")).AddFile("p", "x", licenses: 2);
        // Purging empties a directory, licensed files included, but keeps the directory itself.
        vfs.PurgeDirectory("/d");
        Assert.Empty(((VFS.Directory)vfs.GetNode("/d")).Children);
    }

    [Fact]
    public void DirectoryDictionaryListsOnlyFiles()
    {
        var vfs = NewVFS();
        vfs.AddDirectory("/d");
        var dict = new VFS.DirectoryDictionary<string>((VFS.Directory)vfs.GetNode("/d"));
        Assert.True(dict.TryAdd("one", "1"));
        Assert.False(dict.TryAdd("one", "again"));
        vfs.AddDirectory("/d/sub");
        // The view lists only the directory's files, so the subdirectory added after it was
        // created does not appear as a key.
        Assert.Equal(new[] { "one" }, dict.Keys.ToArray());
        Assert.Equal("1", dict["one"].Value);
        Assert.True(dict.TryRemove("one", out var removed));
        Assert.Equal("1", removed);
        // After the removal the key is gone, so the given fallback comes back.
        Assert.Equal("none", dict.GetValueOrDefault("one", "none"));
    }
}
