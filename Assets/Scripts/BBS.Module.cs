using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using TMPro;
using static VFS;
using static VFS;

public partial class BBS {
    // This is a base class for all BBS modules
    // For instance, you would use a daughterboard module to add a usable piece of hardware
    // to a player's computer, while a page module is used to create an entire BBS page
    // for users to visit
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class Module {
        // This is the main function called when this module is run
        // NOTE: This is not called if NetworkCompatible is false and no modem connection is established
        public abstract void Main(VThread vthread);

        // Module ID, this is the Recipe ID that was used to make this module
        [JsonProperty]
        public Guid ID { get; private set; }

        // Special folder paths, each is unique to each BBS installation, which means
        // each module on all BBS' have their own storage space for vfs information and such
        // See accessors for more information, does nothing by default
        [JsonProperty] public string ModulePath { get; private set; }
        [JsonProperty] public string ModuleDataPath { get; private set; }
        [JsonProperty] public string InstanceDataPath { get; private set; }
        // BBS this module is installed on
        [JsonProperty] public FileHandle<BBS> BBS { get; private set; }

        // Note that this is auto-generated and cannot be changed at init
        public virtual string Name {
            // The name always comes from the recipe whose ID equals this module's ID.
            get => Recipe.Recipes[ID].Name;
            set => throw new InvalidOperationException("Module names are readonly");
        }

        // This makes this module override page rendering mode for that module
        public virtual bool Hidden => false;

        // If a ethernet connection is established and this is false, the module will not be run
        // (Typically because the module has CRTD functions and the client is network only)
        public virtual bool NetworkCompatible => true;

        // A generic callback which can be used as the recipe function which is called when this module
        // is crafted, see craft3d's code for example; done this way because actually calling the derived
        // module constructor is not allowed unless typeof(T) is passed in, which goes against
        // the pattern of recipe functions being strings; could also create the module in the recipe function
        // and return it to AddModule but this ensures that modules are all created the same way with proper
        // defaults in the event that the constructor changes
        public static bool RecipeCallback(Computer computer,
                bool perform, Guid recipeID, int quantity) {
            var bbs = computer.BBS.Value;
            // Recipe ID used for four things - BBS ID from the computer,
            // so the computer will have one installed and listed in the inventory
            // BBS module ID in the BBS
            // Module ID in the module's base class
            // Recipe ID in the module's base class
            if(bbs.AddModule(recipeID, perform)) {
                if(perform) {
                    // Finalize runs only for a real craft (perform true), never for a check-only
                    // call. The module is found by recipeID because the module ID is the recipe
                    // ID.
                    bbs.GetModule(recipeID).AddFinalize();
                }
                return true;
            }
            else {
                return false;
            }
        }

        // Callback init to avoid recursive constructor hell
        public Module(FileHandle<BBS> bbs, Guid id, bool createDir = false, string subdir = null) {
            BBS = bbs;
            // Module ID
            ID = id;

            // Init props
            InitProperties();

            // Add the path to instances of this module
            ModulePath = $"/System/Modules/{ID}";

            // Setup module data paths if necessary
            // Done with ModuleDataPath instead of base.GetType() so that derived
            // classes can call the base constructor and control where its data is stored
            if(createDir) {
                var vfs = Computer.Computers[bbs.Value._computerID].VFS;
                // Add this modules general data storage path (/System/ModuleData/{Type}/{Subdir?});
                ModuleDataPath = $"/System/ModuleData/{base.GetType()}";
                // NodeExists is ignored because another instance of the same type may already have
                // created this directory.
                try {
                    vfs.AddDirectory(ModuleDataPath);
                }
                catch(VFS.NodeExists) { }
                // The subdirectory is appended only after the type directory exists, so both
                // levels get created.
                if(subdir != null) {
                    ModuleDataPath += "/" + subdir;
                }
                try {
                    vfs.AddDirectory(ModuleDataPath);
                }
                catch(VFS.NodeExists) { }

                // And an instance only storage path
                InstanceDataPath = $"{ModuleDataPath}_{ID}";
                // The per-instance directory is suffixed with the module ID and has no NodeExists
                // catch, unlike the shared ones above.
                vfs.AddDirectory(InstanceDataPath);
            }
        }

        // Called when deserializing
        [JsonConstructor]
        protected Module() {
            // Both data paths start null, and the serialized property values then overwrite them.
            InitProperties();
        }

        private void InitProperties() {
            ModuleDataPath = null;
            InstanceDataPath = null;
        }

        public void Run(VThread vthread) {
            var userLib = vthread.VProcess.UserLib;
            // Main is skipped entirely when the module cannot run without a modem connection.
            if(!CheckCompatibility(vthread)) {
                return;
            }

            Main(vthread);

            // Clean up
            userLib.Client.Utils.ClearDebugCallbacks();
            // DelLayer is repeated until it returns false, which removes every layer on both
            // client and server video.
            while(userLib.Client.Video.DelLayer()) { }
            while(userLib.Video.DelLayer()) { }
            userLib.Client.Video.SetCursorEnabled(false);
            userLib.Video.SetCursorEnabled(false);
        }

        // This will generate a unique GUID based on moduleID and data
        // The unique GUID will never be the same for any given module with different guid inputs
        // Because it is done with XOR - inverse operation (accepted as input from viewer) is the original
        public Guid GenModuleGuid(Guid guid) {
            // Could use xor operator but then Guids would need to be casted into longs
            var moduleGuidArray = ID.ToByteArray();
            var guidArray = guid.ToByteArray();
            var uniqueGuidArray = new byte[moduleGuidArray.Length];

            for(int i = 0; i < moduleGuidArray.Length; i++) {
                // XOR is its own inverse, so applying this twice with the same module returns the
                // input, and different inputs never collide. For example, 0x0F ^ 0x05 = 0x0A and
                // 0x0A ^ 0x0F = 0x05.
                uniqueGuidArray[i] = (byte)(moduleGuidArray[i] ^ guidArray[i]);
            }

            return new Guid(uniqueGuidArray);
        }

        // This is called after a module is crafted but before it is ever run
        // This allows for if r3d to generate a unique dialogue ID, or a 3D PRG module
        // to create a game, for instance
        public virtual void AddFinalize() { }

        // Logic for maintinance, for instance if a daily usage quota needs to be reset
        public virtual void Maintenance(UGame.MaintenanceType maintType) {
        }

        // Returns a list of probabilities for module types
        public virtual List<(float, string)> TaskProbabilities(NPC npc) {
            // The default is a single entry with weight 1 and no type.
            return new List<(float, string)> { (1f, null) };
        }

        public virtual void FinalizePromptTag(Tag tag) { }

        public virtual List<(string, string)> GetStatistics(int range = -1) {
            return new List<(string, string)>();
        }

        /*******************************************************************************
         * Core UI functions
         * 
         * Other things can be handled by using graphics render commands and BBS: instead of client:
         * BBS.Video.SetLayer(UserFile.Image.LoadFile/Layer);
         * BBS.Video.Print(BBS.Video.PrintableLayerToFormatString(new Rect(0, 0, BBS.Video.LayerDims.Cols, BBS.Video.LayerDims.Rows)))
         ******************************************************************************/

        /* Helper functions for simple UI */

        // Clears both the screen reserved for menus and the title bar screen with a title
        protected void ShowTitle(VThread vthread, string title = null) {
            var userLib = vthread.VProcess.UserLib;
            // Falls back to the recipe-derived Name when no title is given.
            title ??= Name;
            userLib.Client.Video.Print("<<S:white:black:1>><<P:0:0>><<L:black:gray:1>><<P:0:0>>²±°<<P:77:0>>°±²", true, true);
            userLib.Client.Video.Print("<<P:0:0>><<J:C>><<A:black:gray>>" + title + "\n\n", true, true);
        }

        // Clears both and the screen reserved for menus and the title bar screen with a title,
        // then displays the background image
        protected void ShowScreen(VThread vthread, string title, Guid image) {
            var userLib = vthread.VProcess.UserLib;
            userLib.Video.AddStack("module_screen", 80, 24, false);
            // Sets a clone of the image layer rather than the stored layer object.
            userLib.Video.SetLayer((KVideo.Layer)UserFile.UserFiles[image].GetValue<UserFile.Image>().Layer.Clone(), "module_screen");
            userLib.Video.Print("<<P:0:0>><<L:black:gray:1>><<P:0:0>>²±°<<P:77:0>>°±²", true, false, "module_screen");
            userLib.Video.Print("<<P:0:0>><<J:C>><<A:black:gray>>" + title + "\n\n", true, false, "module_screen");
            userLib.Client.Video.Print("<<S:white:black:1>>", true, true);
            userLib.Client.Video.Print(userLib.Video.LayerToFormatString(new Rect(0, 0, 1, 1), null, "module_screen"), true, true);
        }

        // Clears the screen and shows the logout page as if the day is over
        protected void ShowLogoff(VThread vthread) {
            var page = BBS.Value.Pages.Select((x) => x.Value)
                .Where((x) => x.Type == Page.PageType.Logout)
                .FirstOrDefault();

            // Nothing is rendered when the BBS has no Logout page.
            if(page != null) {
                page.Render(vthread);
            }
        }

        // Shows a simple yes/no confirmation prompt
        protected bool ConfirmPrompt(VThread vthread, string message) {
            // 'N' is index 0 and 'Y' is index 1, so only 'Y' returns true.
            return BBS.Value.DisplayPrompt(vthread, new List<char> { 'N', 'Y' }, message, false, false, "") == 1;
        }

        private bool CheckCompatibility(VThread vthread) {
            var userLib = vthread.VProcess.UserLib;

            if(!NetworkCompatible && !userLib.Server.BBS.IsModemConnection()) {
                userLib.Client.Video.Print($"<<S:white:black:1>><<P:0:11>><<J:C>>This module is not network compatible!\n\n", true, true);
                userLib.Server.BBS.DisplayContinue();
                return false;
            }

            return true;
        }
    }

}
