/*
 * Draws the screen-configuration editor: a list of BBS page names on the left and, on the right, a
 * table of modules and pages with their type and menu key on the selected page. Init puts empty
 * tables, select attributes and state into a shared values dictionary. Select sets the status text
 * and binds F2 to help. Draw rebuilds both tables from BBS.Value on every call and resolves the
 * active page and module from the selected rows. It then lays out buttons and hover text by
 * menuMode and writes its state back into values so the next call resumes from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ANSI;
using Newtonsoft.Json;
using static KVideo;
using static UserLib;
using static UserFile;
using static VFS;

public partial class BBS : BBS.IConfigurable {
	public partial class Page : Module, IConfigurable {

        /// <summary>
        /// Seeds every key that Draw later casts, so the stored types must match those casts:
        /// lists, SelectAttributes, nullable Page/Module and boxed ints.
        /// </summary>
        void IConfigurable.Init (Program program, SConcurrentDictionary <string, object> values) {
			var pages = new List <List <string>> ();
			var modules = new List <List <string>> ();
			// Sorted the same way as the page list Draw builds, so an index into menuOrder matches
			// a data row of that list; IndexOf gives -1 if no page is named "Main Menu".
			var menuOrder = new List<string>(BBS.Value.Pages.OrderBy(x => x.Value.Name, StringComparer.OrdinalIgnoreCase).Select(x => x.Value.Name));
			var menuCols = new List <TableColAttribute> () { 
				new TableColAttribute (20, new TextAttribute (Color16.White,  Color16.Blue, TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
			};
			var menuSortCols = new List <TableColAttribute> () { 
				new TableColAttribute (20, new TextAttribute (Color16.LtYellow,  Color16.Blue, TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
			};
			// The pages list object is also stored as values["pages"], and Draw clears and refills
			// that same list in place.
			var menuSelectAttrs = new SelectAttributes (
				new BoxAttributes (22, 8, new TextAttribute (Color16.White, Color16.Blue, TextAttribute.TextVisibility.Solid), 
					0, null, null, false, null, 3, 9), 
				pages, Color16.Cyan, menuCols, menuSortCols, 
				0, 0, menuOrder.IndexOf("Main Menu"), 0, false
			); 
			// The fourth, zero-width column carries the moduleFiles index that Draw writes, so a
			// row can be traced back after sorting.
			var moduleCols = new List <TableColAttribute> () {
				new TableColAttribute (25, new TextAttribute (Color16.White,  Color16.Blue, TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
				new TableColAttribute (15, new TextAttribute (Color16.White,  Color16.Blue, TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
				new TableColAttribute (10, new TextAttribute (Color16.White,  Color16.Blue, TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
				new TableColAttribute (0, new TextAttribute (Color16.White,  Color16.Blue, TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
			};
			var moduleSortCols = new List <TableColAttribute> () {
				new TableColAttribute (25, new TextAttribute (Color16.LtYellow,  Color16.Blue, TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
				new TableColAttribute (15, new TextAttribute (Color16.LtYellow,  Color16.Blue, TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
				new TableColAttribute (10, new TextAttribute (Color16.LtYellow,  Color16.Blue, TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
				new TableColAttribute (0, new TextAttribute (Color16.LtYellow,  Color16.Blue, TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
			};
			var moduleSelectAttrs = new SelectAttributes (
				new BoxAttributes (53, 8, new TextAttribute (Color16.White, Color16.Blue, TextAttribute.TextVisibility.Solid), 
					0, null, null, false, null, 26, 9), 
				modules, Color16.Cyan, moduleCols, moduleSortCols, 
				0, 0, 0, 0, false
			); 
			values ["pages"] = pages;
			values ["modules"] = modules;
			values ["menuSelectAttrs"] = menuSelectAttrs;
			values ["moduleSelectAttrs"] = moduleSelectAttrs;
			values ["menuButtons"] = new List <ButtonAttribute> ();
			values ["activePage"] = null;
			values ["activeModule"] = null;
			// 0 gives the page list focus (its buttons and highlight colours); any other value
			// gives the module table focus.
			values ["menuMode"] = 0;
			// Column index handed to SortTable when Draw orders the module rows.
			values ["sortCol"] = 0;
		}

        /// <summary>
        /// Runs when this screen is selected: shows the status title and registers F2 to open the
        /// help topic with the fixed GUID.
        /// </summary>
        void IConfigurable.Select (Program program, SConcurrentDictionary <string, object> values) {
			var userLib = program.UserLib;
			program.DefaultStatus = "Configure Screens";
			userLib.Input.RegisterKeyboardCallback (program.VThread, false, false, KeyCode.F2, 
				(vthread) => { program.OpenHelp (new Guid ("9dd24429-eb72-4281-97a1-51c5bb4e4f18")); }, VThread.RelayType.None);
		}

        void IConfigurable.Draw (Program program, SConcurrentDictionary <string, object> values) {
			var userLib = program.UserLib;	
			var pages = (List <List <string>>)values ["pages"];
			var modules = (List <List <string>>)values ["modules"];
			var menuSelectAttrs = (SelectAttributes)values ["menuSelectAttrs"];
			var moduleSelectAttrs = (SelectAttributes)values ["moduleSelectAttrs"];
			var menuButtons = (List <ButtonAttribute>)values ["menuButtons"];
			var activePage = (Page)values ["activePage"];
			var activeModule = (Module)values ["activeModule"];
			var menuMode = (int)values ["menuMode"];
			var sortCol = (int)values ["sortCol"];
			try {
				userLib.Forms.DrawLineHoriz (1, 17, 78, LineType.Single, new TextAttribute (Color16.LtGray, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), LineType.Double, LineType.Double);
				userLib.Forms.DrawLineVert (24, 6, 17, LineType.Single, new TextAttribute (Color16.LtGray, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), LineType.Double, LineType.Single);
				// Overwrites the single cell at 24,8 on the vertical divider with a single-line
				// cross.
				userLib.Forms.DrawLine (24, 8, 24, 8, ANSI.GetLineChar (LineShape.Cross, LineType.Single, LineType.Single), new TextAttribute (Color16.LtGray, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid));

				// Menu items
				pages.Clear (); 
				// Row 0 is the header, so select row r shows pages[r+1] and corresponds to
				// pageFiles[r].
				pages.Add (new List <string> { "Name" });
				var pageFiles = new List <FileHandle <Page>> (BBS.Value.Pages.OrderBy(x => x.Value.Name, StringComparer.OrdinalIgnoreCase));
				foreach (var file in pageFiles) {
					pages.Add (new List <string> { 
						file.Value.Name 
					});
				}
				var specialPages = new List<string> { "Main Menu", "Login", "Logout" };

				// Clamps the selection to the last data row, e.g. 5 pages make pages.Count 6 and
				// the highest row 4, so a deleted page cannot leave the selection past the end.
				menuSelectAttrs = menuSelectAttrs.Copy (
					boxAttributes: null, 
					table: null,
					highlightColor: menuMode == 0 ? Color16.Cyan : Color16.Gray,
                    selectRow: Math.Min (menuSelectAttrs.SelectRow, pages.Count-2)
                );              
				activePage = pageFiles [menuSelectAttrs.SelectRow].Value;
				userLib.Forms.DrawSelect (menuSelectAttrs);

				// Modules items
				modules.Clear (); 
				modules.Add (new List <string> { "Item", "Type", "Key", "" });
				// Modules ordered by ID followed by non-Login pages ordered by ID; the position i
				// in this combined list is what column 3 stores.
				var moduleFiles = new List <IFileHandleVariant <Module>> (BBS.Value.Modules.OrderBy(x => x.Value.ID));
				moduleFiles.AddRange (BBS.Value.Pages.OrderBy(x => x.Value.ID).Where (x => x.Value.Type != PageType.Login));
				for (var i = 0; i < moduleFiles.Count; i++) {
					var module = moduleFiles [i].Value;
					// Hidden entries are skipped, but i still advances, so stored indices stay
					// aligned with moduleFiles.
					if (module.Hidden) { continue; }
					var pageOptions = activePage.GetOption (module);
					// No option yields the placeholder "ÿ", which is sorted on and only replaced
					// by "None" after sorting. Non-menu pages outside expert mode show "Auto".
					// Otherwise the key is Item1, with "*" appended when Item2 is set, e.g. ("A",
					// true) gives "A*".
					var moduleKey = pageOptions == null ? "ÿ" : (activePage.Type != PageType.Menu && !BBS.Value.ExpertMode) ? "Auto" : pageOptions.Item1 + (pageOptions.Item2 ? "*" : "");
					var type = module.GetType() == typeof (Page) ? "Page" : "Module";
					// An entry without an option is dropped only on non-menu pages; menu pages
					// list everything, and expert mode lists every non-hidden entry.
					if (!(pageOptions == null && activePage.Type != PageType.Menu) || BBS.Value.ExpertMode) {
						modules.Add (new List <string> {
							module.Name,
							type,
							moduleKey,
							i.ToString ()
						});
					}
				}
				// Adds a synthetic Hangup row whose index column is "0", so selecting it resolves
				// to moduleFiles[0].
				if (activePage.Type == PageType.Logout && !BBS.Value.ExpertMode) {
					modules.Add (new List <string> { "Hangup", "Module", "Auto", "0" });
				}
				// SortTable returns a new list, which is why modules is stored back in finally;
				// row 0 is still read as the header below.
				modules = userLib.Forms.SortTable (modules, sortCol, true, true, 0, false, 0, false);
				foreach (var x in modules) { x [2] = x [2] == "ÿ" ? "None" : x [2]; }

				// With only the header left, Count-2 is -1 and Max lifts the selection to 0.
				moduleSelectAttrs = moduleSelectAttrs.Copy (
                    selectRow: Math.Max (0, Math.Min (moduleSelectAttrs.SelectRow, modules.Count-2))
                );
				// Maps the selected data row (offset by the header) back to its entry through the
				// index in column 3; null when the table has no data rows.
				activeModule = modules.Count > 1 ? moduleFiles [int.Parse (modules [moduleSelectAttrs.SelectRow+1][3])].Value : null;
				var activeOptions = activePage.GetOption (activeModule);
				moduleSelectAttrs = moduleSelectAttrs.Copy (
					boxAttributes: null,
					table: modules,
					highlightColor: menuMode == 0 ? Color16.Blue : Color16.Cyan
				);
				var isSpecialPage = specialPages.Contains (activePage.Name);
				// Only Logout pages need the BBS List module installed for the Image button; every
				// other page type always allows it.
				var imageValid = activePage.Type != PageType.Logout || BBS.Value.Modules.ContainsKey (BBSList.RECIPE_GUID);
				userLib.Forms.DrawSelect (moduleSelectAttrs);
				menuButtons.Clear();
				if (menuMode == 0) {
					menuButtons.Add (new ButtonAttribute ("Add", 0, false, false));
					// The three special pages from specialPages cannot be deleted or renamed.
					menuButtons.Add (new ButtonAttribute ("Delete ", 0, false, false, disabled: isSpecialPage));
					menuButtons.Add (new ButtonAttribute ("Rename", 0, false, false, disabled: isSpecialPage));
					menuButtons.Add (new ButtonAttribute ("Image", 0, false, false, disabled: !imageValid));
				} else {
					// Set Key works on menu pages or in expert mode. Disable also needs an
					// existing option. Show/Hide needs a menu page and an option even in expert
					// mode, and reads "Show" when Item2 is set.
					menuButtons.Add (new ButtonAttribute ("Set Key", 1, false, false, disabled: activePage.Type != PageType.Menu && !BBS.Value.ExpertMode));
					menuButtons.Add (new ButtonAttribute ("Disable", 1, false, false, disabled: (activePage.Type != PageType.Menu && !BBS.Value.ExpertMode) || activeOptions == null));
					menuButtons.Add (new ButtonAttribute (activeOptions == null ? "Hide" : activeOptions.Item2 ? "Show" : "Hide", 2, false, false, disabled: activePage.Type != PageType.Menu || activeOptions == null));
					menuButtons.Add (new ButtonAttribute ("Sort", 0, false, false));
				}

				// Buttons are drawn before the hover callbacks below, which read each button's
				// Rect.
				userLib.Video.RunLocked (() => { userLib.Forms.DrawButtons (19, menuButtons, 4, 4, 10, true); });
	
				// Reads the stored mode, which equals the local menuMode since Draw does not
				// change it.
				if ((int)values ["menuMode"] == 0) { // Page
					// Status strings are computed now and captured by the callbacks, so they
					// reflect the Disabled flags of this draw.
					var deleteStatus = !menuButtons[1].Disabled ? "Delete selected screen" : "Cannot delete selected screen";
					var renameStatus = !menuButtons[2].Disabled ? "Rename selected screen" : "Cannot rename selected screen";
					var imageStatus = !menuButtons[3].Disabled ? "Set image for selected screen" : "BBS List module required";
					userLib.Input.RegisterHoverCallback (program.VThread, menuButtons [0].Rect, 
						(vthread) => { userLib.Forms.DrawStatus("Add new screen"); }, (vthread) => program.ResetStatus(), VThread.RelayType.Parent);
					userLib.Input.RegisterHoverCallback (program.VThread, menuButtons [1].Rect, 
						(vthread) => { userLib.Forms.DrawStatus(deleteStatus); }, (vthread) => program.ResetStatus(), VThread.RelayType.Parent);
					userLib.Input.RegisterHoverCallback (program.VThread, menuButtons [2].Rect, 
						(vthread) => { userLib.Forms.DrawStatus(renameStatus); }, (vthread) => program.ResetStatus(), VThread.RelayType.Parent);
					userLib.Input.RegisterHoverCallback (program.VThread, menuButtons [3].Rect, 
						(vthread) => { userLib.Forms.DrawStatus(imageStatus); }, (vthread) => program.ResetStatus(), VThread.RelayType.Parent);
				} else { // Module
					var keyStatus = !menuButtons[0].Disabled ? "Set menu key for selected item" : "Menu key cannot be changed for selected item";
					var disableStatus = !menuButtons[1].Disabled ? "Disable selected item in menu" : "Selected item cannot be disabled in menu";
					var hideStatus = !menuButtons[2].Disabled ? "Show/Hide selected item in menu" : "Selected item cannot be shown/hidden in menu";
					userLib.Input.RegisterHoverCallback (program.VThread, menuButtons[0].Rect, 
						(vthread) => { userLib.Forms.DrawStatus(keyStatus); }, (vthread) => program.ResetStatus(), VThread.RelayType.Parent);
					userLib.Input.RegisterHoverCallback (program.VThread, menuButtons[1].Rect, 
						(vthread) => { userLib.Forms.DrawStatus(disableStatus); }, (vthread) => program.ResetStatus(), VThread.RelayType.Parent);
					userLib.Input.RegisterHoverCallback (program.VThread, menuButtons[2].Rect, 
						(vthread) => { userLib.Forms.DrawStatus(hideStatus); }, (vthread) => program.ResetStatus(), VThread.RelayType.Parent);					
					userLib.Input.RegisterHoverCallback (program.VThread, menuButtons[3].Rect, 
						(vthread) => { userLib.Forms.DrawStatus("Change sort column for menu items"); }, (vthread) => program.ResetStatus(), VThread.RelayType.Parent);
				}
			} finally {
                // Runs even if drawing throws, so the clamped selections and active items persist;
                // pages needs no write-back because it was refilled in place.
                values ["modules"] = modules;
                values ["menuSelectAttrs"] = menuSelectAttrs;
                values ["moduleSelectAttrs"] = moduleSelectAttrs;
                values ["activePage"] = activePage;
                values ["activeModule"] = activeModule;
                values ["menuMode"] = menuMode;
                values ["sortCol"] = sortCol;
			}
        }

    }

}
