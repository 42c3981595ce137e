/*
 * Base for the contents of files the game stores in virtual file systems. It keeps a static
 * catalogue of predefined files and a table mapping each content class to its default folder, name
 * suffix, category and flags. GetProperties resolves a class or subclass through that table, which
 * decides where InstallUserFile and the resource installer put files and how GetDisplayName names
 * them. RefreshUserFiles reinstalls catalogue and recipe files into the relevant folders of each
 * computer and resets their sizes. Image and Text are viewable contents that run Execute tags for
 * a viewer and render to a Contents result.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using static VFS;
using System.Collections.Concurrent;

[JsonObject(MemberSerialization.OptIn)]
public abstract class UserFile : ICloneable
{
    /// <summary>
    /// Size given to every file in a relevant folder before catalogue or recipe sizes are applied.
    /// </summary>
    public const int DEFAULT_USERFILE_SIZE = 1024;

    /// <summary>
    /// Catalogue of predefined files by ID; InstallUserFile copies contents out of it by cloning.
    /// </summary>
    public static SConcurrentDictionary<Guid, File> UserFiles = new SConcurrentDictionary<Guid, File>();
    /// <summary>
    /// Each entry is (folder, display suffix, category, largeFile, showInResourceMenu).
    /// </summary>
    private static Dictionary<Type, (string path, string appendix, FileType type, bool largeFile, bool showInResourceMenu)> _types = new()
    {
        [typeof(Resource.Patch)] = ("/Patches", "Patch", FileType.Resource, false, false),
        [typeof(Resource.Library)] = ("/Libraries", "Library", FileType.Resource, false, true),
        [typeof(Resource.Source)] = ("/Sources", "Source", FileType.Resource, false, false),
        [typeof(Image)] = ("/Images", "Image", FileType.Viewable, true, true),
        [typeof(Text)] = ("/Documents", "Text", FileType.Viewable, false, true),
        [typeof(BBS.Module)] = ("/System/Modules", "Module", FileType.Module, false, false),
    };

    public static void ExportUserFiles()
    {
        string path = System.IO.Path.Combine(UGame.DataPath, "Resources/Static", "UserFiles.txt");

        System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(UserFiles));
    }

    public static void ImportUserFiles()
    {
        UnityEngine.TextAsset file = (UnityEngine.TextAsset) UnityEngine.Resources.Load("Static/UserFiles");
        UserFiles = JsonConvert.DeserializeObject<SConcurrentDictionary<Guid, File>>(file.text);
    }

    /// <summary>
    /// With a VFS given, only the computer owning it is refreshed; with null, every computer is.
    /// </summary>
    public static void RefreshUserFiles(VFS vfs = null)
    {
        List<string> relevantFolders = _types.Select(x => x.Value.path).ToList();
        relevantFolders.Add("/System/ModuleData/BBS+Files_1154397a-1fde-40e9-85fa-88cd0e093eec/files");

        foreach (Computer computer in Computer.Computers.Values)
        {
            if (vfs != null && vfs != computer.VFS) continue;

            // Every path from PackData is treated as a file and zeroed first, so anything not
            // reset below ends with size 0.
            foreach (string path in computer.VFS.PackData().Keys)
            {
                ((File) computer.VFS.GetNode(path)).Size = 0;
            }

            foreach (string path in relevantFolders)
            {
                // Folders missing on this computer are skipped, not created.
                if (!computer.VFS.ValidPath(path))
                    continue;

                Directory dir = (Directory) computer.VFS.GetNode(path);
                foreach (var installedName in ((ConcurrentDictionary<string, Node>) dir.Children).Keys)
                {
                    // Sizes are set in layers: first the default, then any same-named catalogue
                    // entry is reinstalled with its stored size, then any recipe whose product
                    // name before ':' matches sets the recipe size, so the last match wins.
                    dir.GetFile(installedName).Size = DEFAULT_USERFILE_SIZE;

                    // Matching is by name only, so a catalogue entry lands in whichever relevant
                    // folder holds a same-named file, overwriting it.
                    foreach (Guid id in UserFiles.Where(x => x.Value.Name == installedName).Select(x => x.Key))
                    {
                        UserFile.InstallUserFile(id, computer.VFS, path);
                    }
                    
                    foreach (Recipe recipe in Recipe.Recipes.Values.Where(x => x.GetProduct().name.Split(':')[0] == installedName))
                    {
                        dir.GetFile(recipe.GetProduct().name.Split(':')[0]).Size = recipe.Size;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Contents are cloned so the installed copy is separate from the catalogue entry; the path
    /// defaults to the content type's folder.
    /// </summary>
    public static File InstallUserFile(Guid fileID, VFS vfs, string path = null)
    {
        File file = UserFiles[fileID];
        path ??= GetProperties(file.Value.GetType()).path;
        Directory dir = (Directory) vfs.GetNode(path);
        dir.AddFile(file.Name, ((UserFile) file.Value).Clone(), file.Size, overwrite: true, licenses: file.RawLicenses);

        return file;
    }

    public static List<Type> GetTypes()
    {
        return _types.Keys.ToList();
    }

    public static (string path, string appendix, FileType type, bool largeFile, bool showInResourceMenu) GetProperties(Type type)
    {
        foreach (Type key in _types.Keys)
        {
            // Subclasses match their base entry, and a null type matches nothing.
            if (type == key || (type != null && type.IsSubclassOf(key)))
            {
                return _types[key];
            }
        }

        // An unknown type gets the default tuple: null path and suffix, FileType.None, both flags
        // false.
        return default;
    }

    public static (string path, string appendix, FileType type, bool largeFile, bool showInResourceMenu) GetProperties(VFS.File file)
    {
        return GetProperties(file?.Value?.GetType());
    }

    public static string GetDisplayName(VFS.File file)
    {
        var (path, appendix, type, largeFile, showInResourceMenu) = GetProperties(file);
        // Module files are named by a recipe GUID, so their display name comes from that recipe,
        // such as "Name.Module". Other files get their suffix appended, such as "report.Text".
        if (type == FileType.Module)
        {
            Recipe recipe = Recipe.Recipes[Guid.Parse(file.Name)];
            return $"{recipe.Name}.Module";
        }
        else
        {
            return $"{file.Name}.{appendix}";
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Image: UserFile, IViewableUserFile
    {
        [JsonProperty]
        public KVideo.Layer Layer { get; set; }
        [JsonProperty]
        public List<Tag> Tags { get; set; }

        [JsonConstructor]
        public Image()
        {
            Layer = null;
            Tags = new List<Tag>();
        }

        public override object Clone()
        {
            Image clone = new Image();
            // The layer is cloned as well, which requires Layer to have been set.
            clone.Layer = (KVideo.Layer) Layer.Clone();

            foreach (Tag tag in Tags)
            {
                clone.Tags.Add((Tag) tag.Clone());
            }
            return clone;
        }

        public Contents GetContents(VProcess vprocess, Guid viewerID = default)
        {
            return GetContents(vprocess, Tags, viewerID);
        }

        /// <summary>
        /// The given tags take the place of the stored ones both for Execute handling and for
        /// rendering.
        /// </summary>
        public Contents GetContents(VProcess vprocess, List<Tag> tags, Guid viewerID = default)
        {
            UserLib lib = vprocess.UserLib;
            // A fresh GUID names a temporary video stack so rendering does not touch existing
            // stacks; the stack is deleted once the string is built.
            Guid id = Guid.NewGuid();

            if (viewerID != default)
            {
                foreach (Tag tag in tags)
                {
                    // Only tags descending from "Execute" are acted on, and only when a viewer ID
                    // is supplied.
                    if (tag.IsTypeOf("Execute"))
                    {
                        Character.Characters[viewerID].ProcessTag(tag, vprocess.Terminal);
                    }
                }
            }
            
            lib.Video.AddStack(id.ToString(), 80, 25, false);
            lib.Video.SetLayer((KVideo.Layer) Layer.Clone(), id.ToString());

            string imageStr = lib.Video.LayerToFormatString(new Rect(80, 21, 1, 1), tags, id.ToString());
            lib.Video.DelStack(id.ToString());
            // False marks the data as a rendered format string rather than plain text.
            return new Contents(imageStr, false);
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Text: UserFile, IViewableUserFile
    {
        [JsonProperty]
        public string String { get; set; }
        [JsonProperty]
        public List<Tag> Tags { get; set; }

        [JsonConstructor]
        public Text()
        {
            String = "";
            Tags = new List<Tag>();
        }

        public override object Clone()
        {
            Text clone = new Text();
            clone.String = String;
            foreach (Tag tag in Tags)
            {
                clone.Tags.Add((Tag) tag.Clone());
            }
            return clone;
        }

        public Contents GetContents(VProcess vprocess, Guid viewerID = default)
        {
            if (viewerID != default)
            {
                foreach (Tag tag in Tags)
                {
                    if (tag.IsTypeOf("Execute"))
                    {
                        Character.Characters[viewerID].ProcessTag(tag, vprocess.Terminal);
                    }
                }
            }

            // Variables are substituted using the computer's character ID and its own ID.
            string text = Processing.ReplaceVars(String, vprocess.Computer.CharacterID, computerID: vprocess.Computer.ID);
            return new Contents(text, true);
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Contents
    {
        /// <summary>
        /// Rendered output: plain text from Text, or a format string from Image.
        /// </summary>
        [JsonProperty]
        public string Data;
        [JsonProperty]
        public bool Text;

        [JsonConstructor]
        public Contents(string data, bool text)
        {
            Data = data;
            Text = text;
        }
    }

    public enum FileType
    {
        None,
        Viewable,
        Resource,
        Module
    }

    /// <summary>
    /// Each content type must return an independent copy, since installing a file relies on it.
    /// </summary>
    public abstract object Clone();
    protected UserFile() { }
}
