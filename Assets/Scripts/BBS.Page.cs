using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using TMPro;
using static VFS;
using static VFS;

public partial class BBS {
    [JsonObject(MemberSerialization.OptIn)]
    public partial class Page : Module, IConfigurable {
        // So we don't have to search menus or side menu files each time a menu needs to be regenerated
        // Represents range of menu options to actual symbol, and is calculated when first called
        [JsonProperty]
        private SConcurrentDictionary<Guid, char> _menuReverseCache;
        // Call CreateMenuCache after setting for cached info on access speed to be updated
        public SConcurrentDictionary<char, Tuple<IFileHandleVariant<Module>, bool>> MenuOptions;

        // User readable
        [JsonProperty]
        public override string Name { get; set; }
        // Set only on init
        [JsonProperty]
        public PageType Type { get; set; }
        // Middle of the background screen, which is a working video layer
        [JsonProperty]
        public FileHandle<UserFile.Image> Image { get; set; }

        public Page(FileHandle<BBS> bbs, string name, PageType type)
                : base (bbs, Guid.NewGuid()) {
            Name = name;
            Type = type;

            InitProperties();
        }

        // Custom serializer to deserialize FileHandle Values deep in the Tuple
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private Dictionary<char, (string, Tuple<object, bool>)> MenuOptionsSerializer {
            // Each entry keeps its concrete handle type name plus ".Handle". Without it, the
            // setter could not rebuild the right handle type from the untyped object.
            get => MenuOptions.ToDictionary((x) => x.Key, (x) =>
                (VFS.GetTypeName(x.Value.Item1.Value.GetType()) + ".Handle", 
                new Tuple<object, bool>(x.Value.Item1, x.Value.Item2)));
            // Writes into the dictionary created by InitProperties. The JsonConstructor runs that
            // first, so MenuOptions is never null here.
            set {
                foreach(var key in value.Keys) {
                    // The handle arrives as a JObject because the declared type is object. It is
                    // converted using the saved type name.
                    var item = (IFileHandleVariant<Module>)((JObject)value[key].Item2.Item1)
                            .ToObject(VFS.GetNameType(value[key].Item1));
                    MenuOptions[key] = new Tuple<IFileHandleVariant<Module>, bool>(item, value[key].Item2.Item2);
                }
            }
        }

        [JsonConstructor]
        private Page() {
            InitProperties();
        }

        /// <summary>
        /// Both constructors go through here, so the collections exist before deserialization fills
        /// them.
        /// </summary>
        private void InitProperties() {
            MenuOptions = new SConcurrentDictionary<char, Tuple<IFileHandleVariant<Module>, bool>>();
            _menuReverseCache = new SConcurrentDictionary<Guid, char>();
        }
    }
}
