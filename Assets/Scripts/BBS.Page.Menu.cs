/*
 * Edits and runs menu-type BBS pages. The IConfigurable.Process handler drives a two-list editor
 * whose state lives in the shared values dictionary: a list of pages and a list of modules.
 * menuMode picks which list has focus and what the four buttons do. A page's bindings sit in
 * MenuOptions, which maps a key char to a module handle and a hidden flag, and in
 * _menuReverseCache, which maps a module ID back to its key; GetOption, SetOption and
 * GetModuleEnabled read and write both. At run time Main calls Render to draw the page image with
 * its menu, names and BBS listings, then prompts for a key and starts the chosen module.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static VFS;

public partial class BBS
{
    public partial class Page : Module, IConfigurable
    {
        /// <summary>
        /// Handles one input event for the menu editor and returns whether it used it. It copies
        /// the editor state out of values and changes the local copies. The finally block writes
        /// them back on every exit path, including the early returns when a select list takes the
        /// event.
        /// </summary>
        bool IConfigurable.Process(Program program, SConcurrentDictionary<string, object> values, KInput.InputEvent inputEvent)
        {
            object removedPage;
            UserLib userLib = program.UserLib;
            VProcess vProcess = program.VProcess;
            List<List<string>> pages = (List<List<string>>)values["pages"];
            List<List<string>> modules = (List<List<string>>)values["modules"];
            UserLib.SelectAttributes menuSelectAttrs = (UserLib.SelectAttributes)values["menuSelectAttrs"];
            UserLib.SelectAttributes moduleSelectAttrs = (UserLib.SelectAttributes)values["moduleSelectAttrs"];
            List<UserLib.ButtonAttribute> menuButtons = (List<UserLib.ButtonAttribute>)values["menuButtons"];
            // activePage and activeModule are the items that the page-side and module-side button
            // actions work on.
            Page activePage = (Page)values["activePage"];
            Module activeModule = (Module)values["activeModule"];
            // menuMode 0 gives focus to the page list, whose buttons mean add, delete, rename and
            // choose image. 1 gives focus to the module list, whose buttons mean set key, remove
            // key, toggle hidden and cycle the sort column.
            int menuMode = (int)values["menuMode"];
            int sortCol = (int)values["sortCol"];
            // Two buttons, OK then Cancel; the error dialogs pass only the first one through
            // GetRange(0, 1).
            List<UserLib.ButtonAttribute> dialogButtons = UserLib.ButtonAttribute.GenList(new List<string>
            {
                "OK",
                "Cancel"
            });
            bool handled;

            try
            {
                // Return on the page list moves focus to the modules, and F1 on the module list
                // moves it back. The F1 test reads the mode the Return test may have changed, but
                // one key code can match only one of them, so a single event switches focus at
                // most once.
                bool switchToModules = (menuMode == 0 && inputEvent.Keyboard.HasValue && inputEvent.Keyboard.Value.Code == UnityEngine.KeyCode.Return);

                if (switchToModules)
                {
                    menuMode = 1;
                }

                bool switchToMenus = (menuMode == 1 && inputEvent.Keyboard.HasValue && inputEvent.Keyboard.Value.Code == UnityEngine.KeyCode.F1);

                if (switchToMenus)
                {
                    menuMode = 0;
                }

                // Runs both select boxes, the focused one first. With menuMode 0, i = 0 gives (0 +
                // 0) % 2 = 0, the page list, then i = 1 the module list. With menuMode 1, i = 0
                // gives 1, so the module list goes first. The first list that reports a selection
                // ends processing and takes the focus.
                for (int i = 0; i < 2; i++)
                {
                    if ((i + menuMode) % 2 == 0)
                    {
                        UserLib.SelectResult menuSelectResult;
                        bool menuSelected = userLib.Forms.ProcessSelect(inputEvent, menuSelectAttrs, out menuSelectResult);
                        // The returned attributes are kept even when nothing was selected, so
                        // cursor and scroll changes are saved by the finally block.
                        menuSelectAttrs = menuSelectResult.SelectAttributes;

                        if (menuSelected)
                        {
                            menuMode = 0;
                            return true;
                        }
                    }

                    if ((i + menuMode) % 2 == 1)
                    {
                        UserLib.SelectResult moduleSelectResult;
                        bool moduleSelected = userLib.Forms.ProcessSelect(inputEvent, moduleSelectAttrs, out moduleSelectResult);
                        moduleSelectAttrs = moduleSelectResult.SelectAttributes;

                        if (moduleSelected)
                        {
                            menuMode = 1;
                            return true;
                        }
                    }
                }

                // Gives the index of the pressed button, or a negative value when the event hit
                // none of them; in that case the event is reported as not handled.
                int buttonPressed = UserLib.CheckButtons(inputEvent, menuButtons, 0);

                if (buttonPressed < 0)
                {
                    handled = false;
                }
                else
                {
                    if (menuMode == 0 && buttonPressed == 0)
                    {
                        // Add page: asks until a non-empty, unused name is given or the dialog is
                        // cancelled.
                        string menuName = "";

                        while (true)
                        {
                            try
                            {
                                // The dialog runs through vProcess.StartMethod and sets menuName
                                // inside the delegate; the checks below read that value after the
                                // call returns.
                                vProcess.StartMethod(delegate (VThread vthread)
                                {
                                    menuName = userLib.Forms.ShowInputDialog(Styles.InputBoxAttributes, "Enter menu name", null, "", null, false, null, true);
                                }, null, VThread.RelayType.None);

                                // A null result means the input dialog was cancelled, which leaves
                                // the loop without adding anything.
                                if (menuName == null)
                                {
                                    break;
                                }

                                // An empty name shows an error and the loop asks again.
                                if (menuName == "")
                                {
                                    vProcess.StartMethod(delegate (VThread vthread)
                                    {
                                        userLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Invalid menu name!", dialogButtons.GetRange(0, 1), true);
                                    }, null, VThread.RelayType.None);
                                }
                                else if (BBS.Value.GetPage(menuName) != null)
                                {
                                    vProcess.StartMethod(delegate (VThread vthread)
                                    {
                                        userLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Menu name already exists!", dialogButtons.GetRange(0, 1), true);
                                    }, null, VThread.RelayType.None);
                                }
                                else
                                {
                                    // Only a non-empty name that GetPage does not find creates a
                                    // new menu-type page.
                                    BBS.Value.AddPage(menuName, PageType.Menu);
                                    break;
                                }
                            }
                            finally
                            {
                                // Runs after every attempt, break included, so the dialog's
                                // overlay layer is removed before the next prompt or before
                                // control returns to the editor.
                                userLib.Video.DelLayer("overlay", -1, false);
                            }
                        }
                    }

                    if (menuMode == 0 && buttonPressed == 1)
                    {
                        // Delete page: index 0 of dialogButtons is OK, and any other answer keeps
                        // the page. The page is removed from BBS.Value.Pages using its ID as a
                        // string key.
                        if (userLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Delete \"" + activePage.Name + "\"?", dialogButtons, true) == 0)
                        {
                            BBS.Value.Pages.TryRemove(activePage.ID.ToString(), out removedPage);
                        }
                    }

                    if (menuMode == 0 && buttonPressed == 2)
                    {
                        string menuName = "";

                        while (true)
                        {
                            try
                            {
                                vProcess.StartMethod(delegate (VThread vthread)
                                {
                                    // Rename page: the same loop as adding, but the dialog starts
                                    // with the current name filled in.
                                    menuName = userLib.Forms.ShowInputDialog(Styles.InputBoxAttributes, "Enter menu name", null, activePage.Name, null, false, null, true);
                                }, null, VThread.RelayType.None);

                                if (menuName == null)
                                {
                                    break;
                                }

                                if (menuName == "")
                                {
                                    vProcess.StartMethod(delegate (VThread vthread)
                                    {
                                        userLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Invalid menu name!", dialogButtons.GetRange(0, 1), true);
                                    }, null, VThread.RelayType.None);
                                }
                                else if (BBS.Value.GetPage(menuName) != null && BBS.Value.GetPage(menuName) != activePage)
                                {
                                    vProcess.StartMethod(delegate (VThread vthread)
                                    {
                                        userLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Menu name already exists!", dialogButtons.GetRange(0, 1), true);
                                    }, null, VThread.RelayType.None);
                                }
                                else
                                {
                                    // Reaching here means the name is non-empty and is either
                                    // unused or already belongs to activePage, so keeping the same
                                    // name counts as a valid rename.
                                    activePage.Name = menuName;
                                    break;
                                }
                            }
                            finally
                            {
                                userLib.Video.DelLayer("overlay", -1, false);
                            }
                        }
                    }

                    if (menuMode == 0 && buttonPressed == 3)
                    {
                        // Choose page image: row 0 is a fixed Default entry, and each later row is
                        // one file from the /Images directory, sorted by name with case ignored.
                        UserLib.SelectResult imageSelectResult = default(UserLib.SelectResult);
                        List<UserLib.ButtonAttribute> buttons = UserLib.ButtonAttribute.GenList
                        (
                            new List<string>
                            {
                                "OK",
                                "Cancel"
                            }
                        );
                        List<List<string>> imageRows = new List<List<string>>();
                        imageRows.Add(new List<string>
                        {
                            "Default"
                        });
                        // Row of the current image, so the dialog opens on it. It stays 0
                        // (Default) when the page has no image or its name matches no file.
                        int selectedIndex = 0;
                        List<FileHandle<UserFile.Image>> images = new List<FileHandle<UserFile.Image>>(Enumerable.OrderBy(new DirectoryDictionary<UserFile.Image>((VFS.Directory)BBS.Value.Computer.VFS.GetNode("/Images")), (FileHandle<UserFile.Image> x) => x.Name, StringComparer.OrdinalIgnoreCase));

                        for (int j = 0; j < images.Count; j++)
                        {
                            FileHandle<UserFile.Image> image = images[j];
                            imageRows.Add(new List<string>
                            {
                                image.Name
                            });

                            if (activePage.Image != null && activePage.Image.Name == image.Name)
                            {
                                // Rows are shifted by one for the Default row. Example: files b
                                // and A sort to A, b, giving rows Default, A, b, so a page using b
                                // starts on row 2.
                                selectedIndex = j + 1;
                            }
                        }

                        // One left-aligned column 36 wide, with the current row preselected.
                        UserLib.SelectAttributes selectAttrs = new UserLib.SelectAttributes(Styles.SmSelectBoxAttributes.Copy(null, null, null, null, null, null, null, "Select Image", null, null, null, false, false), imageRows, Color16.Blue, UserLib.TableColAttribute.GenList(new List<int>
                        {
                            36
                        }, new KVideo.TextAttribute(Color16.White, Color16.Cyan, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Left), null, 1, 0, selectedIndex, 0, false);

                        vProcess.StartMethod(delegate (VThread vthread)
                        {
                            imageSelectResult = userLib.Forms.ShowSelectDialog(selectAttrs, buttons, true, null, -1, null);
                        }, null, VThread.RelayType.None);

                        if (imageSelectResult.Confirmed)
                        {
                            // Row 0 clears the image, so Render falls back to its built-in image
                            // for the page type. Row n maps back to images[n - 1], so row 2 in the
                            // example above picks b.
                            if (imageSelectResult.SelectAttributes.SelectRow == 0)
                            {
                                activePage.Image = null;
                            }
                            else
                            {
                                activePage.Image = images[imageSelectResult.SelectAttributes.SelectRow - 1];
                            }
                        }
                    }

                    if (menuMode == 1 && buttonPressed == 0)
                    {
                        // Set menu key for the focused module.
                        string key = "";

                        while (true)
                        {
                            try
                            {
                                vProcess.StartMethod(delegate (VThread vthread)
                                {
                                    // The pattern ^.?$ allows at most one character, so only the
                                    // empty answer needs the extra check below.
                                    key = userLib.Forms.ShowInputDialog(Styles.InputBoxAttributes, "Enter menu key", null, "", null, false, "^.?$", true);
                                }, null, VThread.RelayType.None);

                                if (key == null)
                                {
                                    break;
                                }

                                if (key == "")
                                {
                                    vProcess.StartMethod(delegate (VThread vthread)
                                    {
                                        userLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Invalid menu key!", dialogButtons.GetRange(0, 1), true);
                                    }, null, VThread.RelayType.None);
                                }
                                else if (!activePage.SetOption(activeModule, key.ToUpper()[0], null))
                                {
                                    // Reached when SetOption returns false because the uppercased
                                    // key already belongs to a different module.
                                    vProcess.StartMethod(delegate (VThread vthread)
                                    {
                                        userLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Menu key already set!", dialogButtons.GetRange(0, 1), true);
                                    }, null, VThread.RelayType.None);
                                }
                                else
                                {
                                    // Success: SetOption has stored the first character uppercased
                                    // and kept the module's hidden flag, so typing a gives key A.
                                    break;
                                }
                            }
                            finally
                            {
                                userLib.Video.DelLayer("overlay", -1, false);
                            }
                        }
                    }

                    if (menuMode == 1 && buttonPressed == 1)
                    {
                        // Remove key: GetOption returns null when the module has no key, and then
                        // nothing changes.
                        Tuple<char, bool> option = activePage.GetOption(activeModule);

                        if (option != null)
                        {
                            Tuple<IFileHandleVariant<BBS.Module>, bool> tuple;
                            // Both maps are cleared, MenuOptions by key and _menuReverseCache by
                            // module ID, so GetModuleEnabled reports the module as off afterward.
                            activePage.MenuOptions.TryRemove(option.Item1, out tuple);
                            activePage._menuReverseCache.TryRemove((tuple != null) ? tuple.Item1.Value.ID : default(Guid), out char c);
                        }
                    }

                    if (menuMode == 1 && buttonPressed == 2)
                    {
                        Tuple<char, bool> option = activePage.GetOption(activeModule);

                        if (option != null)
                        {
                            // Toggle hidden: a null key keeps the current key, so only the flag
                            // flips. Hidden options are left out of Render's menu list, but their
                            // keys still work at the Main prompt.
                            activePage.SetOption(activeModule, null, !option.Item2);
                        }
                    }

                    if (menuMode == 1 && buttonPressed == 3)
                    {
                        // Cycles sortCol through 0, 1, 2 and back again: from 2, (1 + 2) % 3 = 0.
                        sortCol = (1 + sortCol) % 3;
                    }

                    // Any pressed button counts as handled, even when its index matches none of
                    // the cases above.
                    handled = true;
                }
            }
            finally
            {
                // Written back on every exit, so the next call starts from this call's selections
                // and sort column.
                values["menuSelectAttrs"] = menuSelectAttrs;
                values["moduleSelectAttrs"] = moduleSelectAttrs;
                values["activePage"] = activePage;
                values["activeModule"] = activeModule;
                values["sortCol"] = sortCol;

                // values still holds the mode read at entry, so Select is called with the updated
                // values only when focus actually changed.
                if (menuMode != (int)values["menuMode"])
                {
                    values["menuMode"] = menuMode;
                    ((IConfigurable)this).Select(program, values);
                }
            }
            return handled;
        }

        /// <summary>
        /// Scans MenuOptions one entry at a time for the handle whose value is module and returns
        /// its key and hidden flag, or null when the module has no key. With 'A' mapped to module m
        /// and hidden false, GetOption(m) gives ('A', false).
        /// </summary>
        public Tuple<char, bool> GetOption(Module module)
        {
            foreach (char key in MenuOptions.Keys)
            {
                Tuple<IFileHandleVariant<BBS.Module>, bool> tuple = MenuOptions[key];

                if (tuple.Item1.Value == module)
                {
                    return new Tuple<char, bool>(key, tuple.Item2);
                }
            }

            return null;
        }

        /// <summary>
        /// Sets or updates a module's key and hidden flag, and a null argument keeps the module's
        /// current value. A null hidden with no current option means not hidden. Returns false when
        /// no key is given and the module has none, or when the key belongs to another module.
        /// </summary>
        public bool SetOption(Module module, char? key = null, bool? hidden = null)
        {
            Tuple<char, bool> option = GetOption(module);

            if (!hidden.HasValue)
            {
                hidden = option != null && option.Item2;
            }

            if (!key.HasValue)
            {
                if (option == null)
                {
                    return false;
                }

                key = option.Item1;
            }

            // Reusing the module's own key is allowed, so SetOption(m, null, true) on m's current
            // key passes this check.
            if (MenuOptions.ContainsKey(key.Value) && MenuOptions[key.Value].Item1.Value != module)
            {
                return false;
            }

            // The stored handle is looked up among all modules and pages, so pages can be menu
            // targets too. If no handle's value is module, nothing is stored, yet the method still
            // returns true.
            List<IFileHandleVariant<Module>> list = new List<IFileHandleVariant<Module>>();
            list.AddRange(BBS.Value.Modules);
            list.AddRange(BBS.Value.Pages);

            foreach (IFileHandleVariant<Module> fileHandle in list)
            {
                if (fileHandle.Value == module)
                {
                    // Example: with m at 'A', SetOption(m, 'B') keeps hidden false and finds 'B'
                    // free. 'B' then maps to m, the reverse cache maps m's ID to 'B', and the old
                    // 'A' entry is removed below.
                    MenuOptions[key.Value] = new Tuple<IFileHandleVariant<Module>, bool>(fileHandle, hidden.Value);
                    _menuReverseCache[fileHandle.Value.ID] = key.Value;

                    if (option != null && option.Item1 != key.Value)
                    {
                        MenuOptions.TryRemove(option.Item1, out Tuple<IFileHandleVariant<Module>, bool> tuple);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A module counts as enabled on this page when its ID has a key in _menuReverseCache,
        /// which SetOption fills and the editor's remove button clears.
        /// </summary>
        public bool GetModuleEnabled(Guid moduleID)
        {
            return _menuReverseCache.ContainsKey(moduleID);
        }

        /// <summary>
        /// Renders the page, then acts by page type. The while loop repeats only through continue;
        /// every other path reaches the final break and returns. Page types other than Menu and
        /// Splash just render and return.
        /// </summary>
        public override void Main(VThread vthread)
        {
            UserLib userLib = vthread.VProcess.UserLib;

            while (true)
            {
                Render(vthread);

                switch (Type)
                {
                    case PageType.Menu:
                        UGame.Log(string.Format("Menu page {0} thread ID {1} relay {2}", Name, Thread.CurrentThread.ManagedThreadId, vthread.RelayCallbacks), UGame.LogLevel.Debug, true);
                        // Prompt keys come from every MenuOptions key, hidden ones included, and
                        // promptResult is an index into this list.
                        var chars = new List<char>(MenuOptions.Keys);
                        int promptResult = BBS.Value.DisplayPrompt(vthread, chars, Name, false, true, ": ", new Dictionary<string, object>
                        {
                            {
                                "navigation",
                                GenNavigation(null)
                            }
                        });
                        // The index chosen at the prompt maps back through chars to the key and
                        // then to that key's module.
                        Module selectedModule = MenuOptions[chars[promptResult]].Item1.Value;
                        if (selectedModule.GetType() != typeof(Page))
                        {
                            // A plain module is started with this thread, and continue then
                            // renders this menu again and shows the prompt once more.
                            vthread.VProcess.StartModule(selectedModule, vthread);
                            continue;
                        }
                        else
                        {
                            // Another page is started on the parent thread, and break ends this
                            // page's Main.
                            vthread.VProcess.StartModule(selectedModule, vthread.ParentThread);
                        }
                        break;

                    case PageType.Splash:
                        // A splash page waits for the user to continue, then starts the module
                        // bound to key '0' on the parent thread; a splash page is expected to have
                        // that key.
                        BBS.Value.DisplayContinue(vthread, null);
                        vthread.VProcess.StartModule(MenuOptions['0'].Item1.Value, vthread.ParentThread);
                        break;
                }

                break;
            }
        }

        public override void FinalizePromptTag(Tag tag)
        {
            // Gives prompt tags the same navigation data that Main passes to DisplayPrompt.
            tag.Attributes["navigation"] = GenNavigation(null);
        }

        /// <summary>
        /// Draws the page in steps. It picks the image and copies its tags, then adds Text,
        /// MenuItem and Execute tags built from this BBS. It sends the Text tags to the client
        /// owner and finally prints the image contents built from all the tags.
        /// </summary>
        public void Render(VThread vthread)
        {
            UserLib userLib = vthread.VProcess.UserLib;
            var virtualFileSystem = vthread.VProcess.Computer.VFS;
            // BBS listing entries come from the BBSList module when this BBS has one. Otherwise
            // the list is empty and BBSBlock tags stay unfilled.
            bool hasBBSList = BBS.Value.Modules.ContainsKey(BBSList.RECIPE_GUID);
            SConcurrentBag<Guid> computers = hasBBSList ? ((BBSList)BBS.Value.Modules[BBSList.RECIPE_GUID].Value).Entries : new SConcurrentBag<Guid>();
            UserFile.Image image = Image?.Value;

            // Without an assigned image, a built-in one is taken from UserFile.UserFiles by a
            // fixed ID that depends on the page type. Logout pages use one of two, depending on
            // whether the BBS list module exists, and splash pages draw nothing.
            if (image == null)
            {
                if (Type == PageType.Menu)
                {
                    image = UserFile.UserFiles[new Guid("1fb2ec14-eea6-4e59-b8d9-a2edb217e686")].GetValue<UserFile.Image>();
                }

                if (Type == PageType.Login)
                {
                    image = UserFile.UserFiles[new Guid("0d934a35-9c36-43e7-bd61-613a3649906e")].GetValue<UserFile.Image>();
                }

                if (Type == PageType.Logout)
                {
                    if (!hasBBSList)
                    {
                        image = UserFile.UserFiles[new Guid("21d41d25-00b7-407a-b9ea-b40fd3290798")].GetValue<UserFile.Image>();
                    }
                    else
                    {
                        image = UserFile.UserFiles[new Guid("89d558b9-37d3-4974-b111-2dbd7aaf12e6")].GetValue<UserFile.Image>();
                    }
                }

                if (Type == PageType.Splash)
                {
                    return;
                }
            }

            List<Tag> tags = new List<Tag>(image.Tags);
            // Menu keys shown on the page: only options whose hidden flag is false, ordered by key
            // with case ignored.
            List<char> menu = new List<char>(Enumerable.Select(Enumerable.OrderBy(MenuOptions.Where(x => !x.Value.Item2), x => x.Key.ToString(), StringComparer.OrdinalIgnoreCase), x => x.Key));
            // Listed computers, ordered by their BBS names with case ignored.
            List<Guid> bbsComputers = new List<Guid>(Enumerable.OrderBy(computers, x => global::Computer.Computers[x].BBS.Value.BBSName, StringComparer.OrdinalIgnoreCase));
            int menuIndex = 0;
            int bbsIndex = 0;

            // Scans every cell and checks each of the image's own tags at that cell. BBSName and
            // PageName tags are filled only once, at cell (0, 0).
            for (int row = 0; row < image.Layer.Dimensions.Rows; row++)
            {
                for (int col = 0; col < image.Layer.Dimensions.Cols; col++)
                {
                    foreach (Tag tag in image.Tags)
                    {
                        if (row == 0 && col == 0 && tag.IsTypeOf("BBSName"))
                        {
                            tags.Add(new Tag("Text", new Dictionary<string, object>
                            {
                                {
                                    "text",
                                    BBS.Value.BBSName
                                },
                                {
                                    "rect",
                                    (Rect)tag.Attributes["rect"]
                                },
                                {
                                    "align",
                                    "center"
                                }
                            }));
                        }

                        if (row == 0 && col == 0 && tag.IsTypeOf("PageName"))
                        {
                            tags.Add(new Tag("Text", new Dictionary<string, object>
                            {
                                {
                                    "text",
                                    Name
                                },
                                {
                                    "rect",
                                    (Rect)tag.Attributes["rect"]
                                },
                                {
                                    "align",
                                    "center"
                                }
                            }));
                        }

                        // A MenuBlock takes one menu item per row at its left column, in scan
                        // order, and menuIndex is shared across blocks. With a block at X 2, Y 5,
                        // 3 rows high, and keys A, B, C, D, rows 5, 6 and 7 get A, B and C, while
                        // D waits for a later block.
                        if (menuIndex < menu.Count && tag.IsTypeOf("MenuBlock"))
                        {
                            Rect rect = (Rect)tag.Attributes["rect"];

                            if (col == rect.X && row >= rect.Y && row < rect.Y + rect.Rows)
                            {
                                Rect itemRect = new Rect(col, row, rect.Cols, 1);
                                // Item text is the key in brackets followed by the target's name.
                                // Each item is one row high and as wide as the block.
                                string text = string.Format("[{0}] {1}", menu[menuIndex], MenuOptions[menu[menuIndex]].Item1.Value.Name);
                                Tag item = new Tag("MenuItem", new Dictionary<string, object>
                                {
                                    {
                                        "text",
                                        text
                                    },
                                    {
                                        "rect",
                                        itemRect
                                    },
                                    {
                                        "key",
                                        menu[menuIndex]
                                    }
                                });
                                tags.Add(item);
                                menuIndex++;
                            }
                        }

                        // BBSBlock rows are filled the same way from bbsComputers. Each row gets
                        // the remote BBS's listing string, built for the block width, plus an
                        // Execute tag whose action carries that computer's ID.
                        if (bbsIndex < bbsComputers.Count && tag.IsTypeOf("BBSBlock"))
                        {
                            Rect bbsRect = (Rect)tag.Attributes["rect"];

                            if (col == bbsRect.X && row >= bbsRect.Y && row < bbsRect.Y + bbsRect.Rows)
                            {
                                Rect entryRect = new Rect(col, row, bbsRect.Cols, 1);
                                Computer computer = global::Computer.Computers[bbsComputers[bbsIndex]];
                                BBS remoteBBS = computer.BBS.Value;
                                string content = remoteBBS.GetListingStr(bbsRect.Cols.Value);
                                tags.Add(new Tag("Text", new Dictionary<string, object>
                                {
                                    {
                                        "text",
                                        content
                                    },
                                    {
                                        "rect",
                                        entryRect
                                    }
                                }));
                                tags.Add(new Tag("Execute", new Dictionary<string, object>
                                {
                                    {
                                        "id",
                                        Guid.Empty
                                    },
                                    {
                                        "repeat",
                                        true
                                    },
                                    {
                                        "sender",
                                        Guid.Empty
                                    },
                                    {
                                        "action",
                                        string.Format("add_entry(%r_id%, \"{0}\")", computer.ID)
                                    }
                                }));
                                bbsIndex++;
                            }
                        }
                    }
                }
            }

            // Only Text tags go to the client's owner through ProcessTag before printing; the full
            // list, MenuItem and Execute tags included, goes to GetContents.
            foreach (Tag tag in tags)
            {
                if (tag.IsTypeOf("Text"))
                {
                    userLib.Client.Owner.ProcessTag(tag);
                }
            }

            // Sets the overwrite end mode before the whole image is printed through the client's
            // video.
            userLib.Client.Video.SetEndMode(KVideo.BufferEndMode.Overwrite, null);
            userLib.Client.Video.Print("<<S:white:black:1>>" + image.GetContents(vthread.VProcess, tags, userLib.Client.Owner.CharacterID).Data, true, true, null, null);
        }
    }
}
