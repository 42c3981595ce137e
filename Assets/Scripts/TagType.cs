/*
 * Keeps a shared registry of tag types keyed by ID and loads or saves it as JSON. The types form a
 * hierarchy through lists of parent and child IDs. ImportTypes replaces the whole registry from a
 * Unity text resource, and ExportTypes writes it into the data folder. Connect links two
 * registered types in both directions, and IsTypeOf walks the parent links upward to test
 * membership.
 */
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.IO;
using UnityEngine;

[JsonObject(MemberSerialization.OptIn)]
public class TagType
{
    public static SConcurrentDictionary<string, TagType> TagTypes { get; private set; } = new SConcurrentDictionary<string, TagType>();

    [JsonProperty]
    public string ID { get; private set; }
    [JsonProperty]
    public string Name { get; private set; }
    [JsonProperty]
    public SConcurrentBag<string> Parents { get; private set; }
    [JsonProperty]
    public SConcurrentBag<string> Children { get; private set; }

    public static void ExportTypes()
    {
        string filePath = Path.Combine(UGame.DataPath, "Resources/Static", "TagTypes.txt");
        File.WriteAllText(filePath, JsonConvert.SerializeObject(TagTypes));
    }

    public static void ImportTypes()
    {
        TextAsset file = (TextAsset) Resources.Load("Static/TagTypes");
        TagTypes = JsonConvert.DeserializeObject<SConcurrentDictionary<string, TagType>>(file.text);
    }

    public static TagType GetType(string id)
    {
        return TagTypes[id];
    }

    public static void Connect(TagType parent, TagType child)
    {
        // Both types must already be in the registry, since they are looked up by ID rather than
        // used directly.
        TagTypes[parent.ID].Children.Add(child.ID);
        TagTypes[child.ID].Parents.Add(parent.ID);
    }

    public TagType(string id)
    {
        ID = id;
        InitProperties();
    }

    /// <summary>
    /// Json.NET builds instances through this constructor, so the bags exist even when the JSON
    /// leaves them out.
    /// </summary>
    [JsonConstructor]
    private TagType()
    {
        InitProperties();
    }
    
    private void InitProperties()
    {
        Parents = new SConcurrentBag<string>();
        Children = new SConcurrentBag<string>();
    }

    /// <summary>
    /// Depth-first search up the parent chain: true when this type or any ancestor has the given
    /// ID.
    /// </summary>
    public bool IsTypeOf(TagType tagType)
    {
        if (tagType.ID == ID) return true;

        foreach (string parentID in Parents)
        {
            if (TagTypes[parentID].IsTypeOf(tagType)) return true;
        }

        return false;
    }

    public bool IsTypeOf(string tagType)
    {
        // The string is resolved through the registry, so it must be a registered ID.
        return IsTypeOf(TagTypes[tagType]);
    }
}
