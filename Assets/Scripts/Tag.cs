/*
 * Each tag stores a tag type ID and a dictionary of named attribute values, and JSON serialization
 * (opt-in) saves only the ID and a type-labelled copy of the attributes. On load, the private
 * setter rebuilds each attribute: JObject values are converted to the recorded type, and Raw.Int,
 * Raw.Float and Raw.Guid entries are coerced back from their JSON primitive form. The TagType
 * property looks up the stored ID in TagType.TagTypes on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
public class Tag : ICloneable {
	[Newtonsoft.Json.JsonProperty]
	private string _tagType;

	// READ ONLY
	public TagType TagType {
		get { return TagType.TagTypes[_tagType]; }
		private set { _tagType = value.ID;  }
	}

	// READ ONLY
	public Dictionary<string, object> Attributes { get; private set; }

	/// <summary>
	/// Replace makes the deserializer build a new dictionary and pass it to the setter; otherwise
	/// it would fill the throwaway copy returned by the getter, and the setter would never run.
	/// </summary>
	[Newtonsoft.Json.JsonProperty(ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace)]
	private Dictionary<string, (string, object)> AttributesSerializer {
		// Each value is paired with its VFS type name so the setter can rebuild it.
		get { return Attributes.ToDictionary(x => x.Key, x => (VFS.GetTypeName(x.Value.GetType()), x.Value)); }
		set {
			foreach(var key in value.Keys) {
				var item = value[key].Item2;
				Attributes[key] = ((item.GetType() != typeof(Newtonsoft.Json.Linq.JObject)) ? item :
					((Newtonsoft.Json.Linq.JObject)item).ToObject(VFS.GetNameType(value[key].Item1)));
				// Fix JValues
				if(value[key].Item1 == "Raw.Int")
					Attributes[key] = Convert.ToInt32(Attributes[key]);
				if(value[key].Item1 == "Raw.Float")
					Attributes[key] = Convert.ToSingle(Attributes[key]);
				if(value[key].Item1 == "Raw.Guid")
					Attributes[key] = Guid.Parse((string)Attributes[key]);
			}
		}
	}

	/// <summary>
	/// A dictionary passed in is used directly, not copied, so the caller's later edits show up on
	/// the tag.
	/// </summary>
	public Tag(TagType tagType, Dictionary<string, object> attributes = null) {
		TagType = tagType;
		InitProperties();
		if(attributes != null)
			Attributes = attributes;
	}

	public Tag(string tagType, Dictionary<string, object> attributes = null) : this(TagType.TagTypes[tagType], attributes) { }

	// Serializer
	[Newtonsoft.Json.JsonConstructor]
	private Tag() {
		InitProperties();
	}

	private void InitProperties() {
		Attributes = new Dictionary<string, object>();
	}

	// Other methods
	public object Clone() {
		var clone = new Tag(TagType);
		// The clone gets its own dictionary, but the attribute value objects are shared with the
		// original.
		clone.Attributes = new Dictionary<string, object>(Attributes);
		return clone;
	}

	/// <summary>
	/// A missing key yields default(AttrType); a stored value of another type throws on the cast,
	/// such as a boxed int read as long.
	/// </summary>
	public AttrType GetAttribute<AttrType>(string key) {
		if(!Attributes.ContainsKey(key))
			return default(AttrType);
		return (AttrType)Attributes[key];
	}

	// Comparison
	public bool IsTypeOf(TagType tagType) {
		return TagType.IsTypeOf(tagType);
	}
	public bool IsTypeOf(string tagType) {
		return TagType.IsTypeOf(tagType);
	}
}
