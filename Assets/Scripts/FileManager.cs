/*
 * A text-mode file manager that runs on a VThread. It lists the user file-type directories, shows
 * the files of the chosen directory in a sortable table, and offers View/Sell or Rename/Delete
 * actions on two button rows that the user switches between. Main loops without end. Each pass
 * rebuilds the table from the VFS, redraws the screen, re-registers hover help, waits for one
 * input event and dispatches it. The exit key only sets the thread state to Terminate, and Run
 * handles the unwinding when VProcess.ThreadTerminated reaches it. The locals `files`, `attrs`,
 * `directorySelectAttrs`, `sortCol` and `activeButton` carry state from one pass to the next and
 * are captured by the callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class FileManager : Program
{
    /// <summary>
    /// Keeps no state of its own; the thread is handed straight to the base Program.
    /// </summary>
    public FileManager(VThread thread)
        : base(thread) { }

    /// <summary>
    /// Main has no normal return because its loop is `while (true)`, so the catch below is the only
    /// way out. It marks the thread Clean and clears queued input events.
    /// </summary>
    public override void Run() 
    {
        try
        {
            Main();
        }
        catch (VProcess.ThreadTerminated)
        {
            VThread.State = VThread.ThreadState.Clean;
            UserLib.Input.ClearInputEvents();
        }
    }

    public void Main()
    {
        // callbackExit only flips the thread state; it does not stop Main itself.
        UserLib.Input.RegisterKeyboardCallback(
            VThread,
            false,
            true,
            KeyCode.X,
            callbackExit,
            VThread.RelayType.None);
        // Opens the help topic identified by this fixed GUID.
        UserLib.Input.RegisterKeyboardCallback(
            VThread,
            false,
            false,
            KeyCode.F2,
            vthread => OpenHelp(Guid.Parse("20a56c56-ad48-4518-bf82-734c586ba280")),
            VThread.RelayType.None);

        // The order matters: ViewFile assumes entry 0 is the "Exit Manager" shortcut, and it swaps
        // and restores that entry by index.
        UserLib.Input.ShortcutKeys.Clear();
        UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, KInput.InputEvent>(
            "Exit Manager",
            new KInput.InputEvent(new KInput.KeyPressed(false, KeyCode.X, "x", new KInput.KeyModifierState(false, false, true)))));
        UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, KInput.InputEvent>(
            "View Help",
            new KInput.InputEvent(new KInput.KeyPressed(true, KeyCode.F2, "\0"))));

        // Paths are ordered by their last segment, so "x/docs" sorts after "y/apps". The
        // `directories` list built from this sequence stays index-aligned with it, and one
        // SelectRow indexes both.
        var directoryPaths = UserFile.GetTypes() // List of dir paths
            .Select(x => UserFile.GetProperties(x).Item1)
            .OrderBy(x => x.Split('/').Last())
            .ToList();
        var directories = directoryPaths // List of ["Name"]
            .Select(x => new List<string> { x.Split('/').Last() })
            .ToList();
        // This header-plus-rows table is replaced on every pass by the list that SortTable
        // returns.
        var files = new List<List<string>>();
        // Index of the column the table is sorted by, cycled through 0..4 by the Sort button.
        var sortCol = 0;

        UserLib.Forms.DrawPrgTemplate("File Manager", Color16.Gray, Color16.Blue, Color16.LtGray, true, true);

        UserLib.Forms.DrawLineHoriz(1, 17, 78, ANSI.LineType.Single, new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), startType: ANSI.LineType.Double, endType: ANSI.LineType.Double);
        UserLib.Forms.DrawLineHoriz(1, 8, 78, ANSI.LineType.Single, new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), startType: ANSI.LineType.Double, endType: ANSI.LineType.Double);
        UserLib.Forms.DrawLineVert(31, 6, 8, ANSI.LineType.Single, new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), startType: ANSI.LineType.Double, endType: ANSI.LineType.Single);
        UserLib.Forms.DrawLineVert(55, 6, 8, ANSI.LineType.Single, new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), startType: ANSI.LineType.Double, endType: ANSI.LineType.Single);

        // The NUL characters reserve a 15-cell field after "Directory:", which is overwritten on
        // every pass with the current directory name.
        UserLib.Video.Print($"<<P:3:7>><<A:ltcyan:blue>>Directory: <<A:white:black>>{new string('\0', 15)}<<A:gray:black>>\x1f<<P:33:7>><<A:ltcyan:blue>>Dir Usage:<<P:57:7>>Space Free:");

        DefaultStatus = "File Manager";
        // Selects which button row is shown: 0 is View/Sell/Sort/More and 1 is
        // Rename/Delete/Sort/More.
        int activeButton = 0;

        // The sixth column has width 0 and holds the raw file name. That name, not the display
        // name, is used to look the file up again.
        var attrs = new UserLib.SelectAttributes(
            new UserLib.BoxAttributes(76, 8, new KVideo.TextAttribute(Color16.White, Color16.Blue), 0, x: 3, y: 9),
            files,
            Color16.Cyan,
            UserLib.TableColAttribute.GenList(new List<int> { 33, 11, 10, 13, 7, 0 },
                new KVideo.TextAttribute(Color16.White, Color16.Blue),
                UserLib.TableColAttribute.TextAlignment.Left),
            UserLib.TableColAttribute.GenList(new List<int> { 33, 11, 10, 13, 7, 0 },
                new KVideo.TextAttribute(Color16.LtYellow, Color16.Blue),
                UserLib.TableColAttribute.TextAlignment.Left));
        var directorySelectColAttrs = new List<UserLib.TableColAttribute>
        {
            new UserLib.TableColAttribute(10, new KVideo.TextAttribute(Color16.White, Color16.Cyan), UserLib.TableColAttribute.TextAlignment.Left)
        };
        var directoryButtons = UserLib.ButtonAttribute.GenList(new List<string> { "OK", "Cancel" });
        // The picker's SelectRow is the only record of the current directory, and every pass reads
        // `directoryPaths` and `directories` through it.
        var directorySelectAttrs = new UserLib.SelectAttributes(
            Styles.SmSelectBoxAttributes.Copy(null, null, null, null, null, null, null, "Select Directory", centerX: false),
            directories,
            Color16.Blue,
            directorySelectColAttrs,
            null,
            1);

        while (true)
        {
            // recalculate file lists
            files.Clear();
            // Row 0 is the header, so data row n sits at index n+1. This is why `SelectRow + 1`
            // and `Count - 2` appear below.
            files.Add(new List<string> { "Name", "Viewed", "Size", "Licenses", "Usage", "" });

            // The cast assumes every path taken from UserFile.GetTypes resolves to a directory
            // node.
            VFS.Directory currentDir = (VFS.Directory)VProcess.Computer.VFS.GetNode(directoryPaths[directorySelectAttrs.SelectRow]);
            foreach (var file in new VFS.DirectoryDictionary<object>(currentDir).Values)
            {
                // Types that cannot be viewed show "N/A"; the others show whether the character's
                // FilesViewed list contains the path.
                var viewedString = FileViewable(file.File) ? (VProcess.Computer.Character.FilesViewed.Contains(file.File.Path) ? "Yes" : "No") : "N/A";
                // Integer division truncates, so 1500 bytes shows as "1K" and 900 bytes as "0K".
                // The usage column on the next line works the same way.
                var sizeKString = $"{file.File.Size / 1024}K";
                var usageKString = $"{file.File.TotalSize / 1024}K";
                var licensesString = file.File.Licensed ? file.File.Licenses.ToString() : "Unlicensed";
                files.Add(new List<string>
                {
                    UserFile.GetDisplayName(file.File) ?? "",
                    viewedString,
                    sizeKString,
                    licensesString ?? "",
                    usageKString,
                    file.File.Name
                });
            }
            // The sixth argument is true only for columns 2 to 4 (Size, Licenses, Usage).
            files = UserLib.Forms.SortTable(files, sortCol, true, true, 0, sortCol > 1, 0);

            // Pulls the selection back when it points past the last data row, for example after a
            // deletion. With a header and 3 rows, Count is 4 and the last valid SelectRow is 2, so
            // a SelectRow of 3 becomes 2. The selection only moves back by one row.
            attrs = attrs.Copy(null, files,
                selectRow: attrs.SelectRow > files.Count - 2 ? attrs.SelectRow - 1 : attrs.SelectRow);
            // Taken before input is read, so every action in this pass works on the row that was
            // selected when the screen was drawn.
            var selectedFile = attrs.Empty ? null : currentDir.GetFile(files[attrs.SelectRow + 1][5]);

            var dirDisp = new Rect(14, 7, 16, 1);
            // Blanks the 15-cell field, moves back 15 cells and prints the name of the selected
            // directory.
            UserLib.Video.Print($"<<P:{dirDisp.X}:{dirDisp.Y}>><<A:white:black>>{new string('\0', 15)}<<R:-15:0>><<T:{dirDisp.Cols - 1}>>{directories[directorySelectAttrs.SelectRow][0]}");
            // Truncates to whole kilobytes, like the file columns.
            var dirUsedK = VProcess.Computer.VFS.GetNode(directoryPaths[directorySelectAttrs.SelectRow]).Size / 1024;
            var diskFreeK = VProcess.Computer.DiskFree / 1024;
            UserLib.Video.Print($"<<P:44:7>><<A:white:blue>>{new string('\0', 7)}<<R:-7:0>>{dirUsedK:N0}K");
            UserLib.Video.Print($"<<P:69:7>><<A:white:blue>>{new string('\0', 7)}<<R:-7:0>>{diskFreeK:N0}K");

            UserLib.Forms.DrawSelect(attrs);

            // Rebuilt on every pass, so each disabled flag is the inverse of the matching status
            // check for the current `selectedFile`.
            var buttons = new List<List<UserLib.ButtonAttribute>>
            {
                new List<UserLib.ButtonAttribute>
                {
                    new UserLib.ButtonAttribute(
                        " View ",
                        1,
                        true,
                        false,
                        !GetViewStatus(selectedFile, false)
                        ),
                    new UserLib.ButtonAttribute(
                        " Sell ",
                        1,
                        false,
                        false,
                        !GetSellStatus(selectedFile, false)
                        ),
                    new UserLib.ButtonAttribute(
                        " Sort ",
                        2,
                        false,
                        false
                        ),
                    new UserLib.ButtonAttribute(
                        " More ¯",
                        1,
                        false,
                        true,
                        false
                        )
                },
                new List<UserLib.ButtonAttribute>
                {
                    new UserLib.ButtonAttribute(
                        "Rename",
                        0,
                        true,
                        false,
                        !GetRenameStatus(selectedFile, false)),
                    new UserLib.ButtonAttribute(
                        "Delete",
                        0,
                        false,
                        false,
                        !GetDeleteStatus(selectedFile, false)),
                    new UserLib.ButtonAttribute(
                        " Sort ",
                        2, false, false),
                    new UserLib.ButtonAttribute(
                        " More ¯",
                        1,
                        false,
                        true,
                        false
                        )
                }
            };

            UserLib.Video.RunLocked(() =>
            {
                // buttons last so they appear to be on top (with their own box)
                UserLib.Forms.DrawBox(new UserLib.BoxAttributes(76, 2, new KVideo.TextAttribute(Color16.White, Color16.Blue), 0, x: 2, y: 19));
                // Draws only the row picked by `activeButton`, and its Rects are what the hover
                // and click checks below use.
                UserLib.Forms.DrawButtons(19, buttons[activeButton], 8, 4);
            });
            // Hover callbacks are registered again on each pass, against the Rects of the buttons
            // just drawn.
            UserLib.Input.RegisterHoverCallback(VThread, dirDisp, vthread => UserLib.Forms.DrawStatus("Select directory to display"), vthread => ResetStatus(false), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(VThread, buttons[activeButton][0].Rect, vthread =>
            {
                // The first button's hover text depends on which row is active: View on row 0,
                // Rename on row 1. The second button follows the same pattern.
                if (activeButton == 0) GetViewStatus(selectedFile, true); else GetRenameStatus(selectedFile, true);
            }, vthread => ResetStatus(false), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(VThread, buttons[activeButton][1].Rect, vthread =>
            {
                if (activeButton == 0) GetSellStatus(selectedFile, true); else GetDeleteStatus(selectedFile, true);
            }, vthread => ResetStatus(false), VThread.RelayType.Parent);
            // Shows the column the next Sort click will move to, not the current one.
            UserLib.Input.RegisterHoverCallback(VThread, buttons[activeButton][2].Rect, vthread => UpdateSortStatus(files, sortCol), vthread => ResetStatus(false), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(VThread, buttons[activeButton][3].Rect, vthread => UserLib.Forms.DrawStatus("More options"), vthread => ResetStatus(false), VThread.RelayType.Parent);
            ResetStatus(true);

            bool handled = false;
            // Each pass handles exactly one event; the `handled` flag stops later branches from
            // also acting on it.
            KInput.InputEvent input = UserLib.Input.GetInputEvent(-1, null);

            // A click inside the directory name field opens the directory picker.
            if (!handled && UserLib.CheckRect(input, new KInput.KeyPressed(true, KeyCode.None, "\0"), dirDisp, 0))
            {
                var result = default(UserLib.SelectResult);
                // `result` is read right after this call, so the dialog is run to completion
                // through StartMethod before control returns.
                VProcess.StartMethod((vthread) => result = UserLib.Forms.ShowSelectDialog(directorySelectAttrs, directoryButtons, true));
                if (result.Confirmed)
                {
                    // The file selection is reset to the first row only when the directory
                    // actually changed; confirming the same directory keeps the current row.
                    if (directorySelectAttrs.SelectRow != result.SelectAttributes.SelectRow)
                    {
                        attrs = attrs.Copy(null, null, selectRow: 0);
                    }
                    directorySelectAttrs = result.SelectAttributes;
                }
                handled = true;
            }
            if (!handled)
            {
                // The table's own navigation runs first. Confirming a row opens the file only when
                // it is viewable.
                handled = UserLib.Forms.ProcessSelect(input, attrs, out var selectResult);
                attrs = selectResult.SelectAttributes;
                if (selectResult.Confirmed && GetViewStatus(selectedFile, false))
                {
                    ViewFile(selectedFile);
                }
            }
            if (!handled)
            {
                // Index of the button clicked on the active row; the branches below interpret it
                // according to `activeButton`.
                int resultIndex = UserLib.CheckButtons(input, buttons[activeButton], 0);

                if (activeButton == 0 && resultIndex == 0)
                {
                    ViewFile(selectedFile);
                }
                if (activeButton == 1 && resultIndex == 0)
                {
                    RenameFile(selectedFile);
                }
                if (activeButton == 0 && resultIndex == 1)
                {
                    // Sell goes through DeleteFile with `sell` set; the only difference is where
                    // the licenses end up.
                    DeleteFile(selectedFile, true);
                }
                if (activeButton == 1 && resultIndex == 1)
                {
                    DeleteFile(selectedFile, false);
                }
                if (resultIndex == 2)
                {
                    // Cycles through the five visible columns, so 4 wraps back to 0.
                    sortCol = (sortCol + 1) % 5;
                }
                if (resultIndex == 3)
                {
                    // Toggles between the two button rows.
                    activeButton = (activeButton + 1) % 2;
                }
            }
        }
    }

    /// <summary>
    /// Fetches the contents first, then swaps shortcut 0 for "Exit View" (F1) while the viewer
    /// runs, and puts the saved entry back afterwards. The file is marked as viewed only after the
    /// viewer returns.
    /// </summary>
    void ViewFile(VFS.File file)
    {
        var contents = ((IViewableUserFile)file.Value).GetContents(VProcess, VProcess.Computer.CharacterID);
        // Copied out by position before removal, so the same entry can be reinserted at index 0
        // later.
        var tempQuit = UserLib.Input.ShortcutKeys.ToList()[0];
        UserLib.Input.ShortcutKeys.Remove(0);
        UserLib.Input.InsertShortcut(0, new Tuple<string, KInput.InputEvent>(
            "Exit View",
            new KInput.InputEvent(new KInput.KeyPressed(false, KeyCode.F1, "\0", new KInput.KeyModifierState(false, false, false)))));
        UserLib.Forms.DrawStatus($"Viewing file \"{UserFile.GetDisplayName(file)}\"");
        VProcess.StartMethod(vthread => UserLib.Forms.ShowTextViewer(contents.Data, contents.Text));
        UserLib.Input.ShortcutKeys.Remove(0);
        UserLib.Input.InsertShortcut(0, tempQuit);
        ResetStatus(false);
        // AddUnique keeps each path in FilesViewed once, however often it is viewed.
        VProcess.Computer.Character.FilesViewed.AddUnique(file.Path);
    }

    void DeleteFile(VFS.File file, bool sell)
    {
        // Stays 1 for unlicensed files, which are handled as a single unit.
        int licenses = 1;
        if (file.Licensed)
        {
            while (true)
            {
                try
                {
                    // The filter allows digits only. An empty entry fails TryParse, leaves 0 and
                    // is rejected as invalid. A null result means the dialog was cancelled and the
                    // method returns.
                    string licensesString = UserLib.Forms.ShowInputDialog(Styles.InputBoxAttributes, $"Number of licenses (1-{file.Licenses})", filter: "^[0-9]*$");
                    if (licensesString == null) return;
                    
                    int.TryParse(licensesString, out licenses);

                    // Accepts only 1 to file.Licenses. With 3 licenses, an entry of "5" or "0"
                    // shows the error and prompts again.
                    if (licenses < 1 || licenses > file.Licenses)
                    {
                        UserLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes,
                            "Invalid license count!", UserLib.ButtonAttribute.GenList(new List<string> { "OK" }));
                        continue;
                    }
                }
                finally
                {
                    // Runs on every exit from the try, including the return on cancel and the
                    // continue on an invalid count, so the dialog's overlay layer is always
                    // removed.
                    UserLib.Video.DelLayer("overlay");
                }
                break;
            }
        }
        var fileString = "\"" + UserFile.GetDisplayName(file) + "\"";
        // Chooses among three prompts: a sell message, a licensed delete that states the count,
        // and a plain delete.
        var confirmString = sell ? $"Move {licenses} licenses of {fileString} to File Downloads?" :
            file.Licensed ? $"Delete {licenses} licenses of {fileString}?" :
            "Delete " + fileString + "?";
        var buttons = UserLib.ButtonAttribute.GenList(new List<string> { "OK", "Cancel" });
        // Button 0 is "OK"; any other choice does nothing.
        if(UserLib.Forms.ShowQuestionDialog(
            Styles.ConfirmBoxAttributes.Copy(60, null, centerX: true),
            confirmString,
            buttons) == 0)
        {
            if(sell)
            {
                // Looks the Files module up by its recipe GUID and hands it the file together with
                // the chosen license count.
                var filesModule = (BBS.Files)VProcess.Computer.BBS.Value.Modules[BBS.Files.RECIPE_GUID].Value;
                filesModule.MoveFile(file, licenses);
            }
            else
            {
                // Removes `licenses` units of the file at this path.
                VProcess.Computer.VFS.DeleteNode(file.Path, licenses);
            }
        }
    }

    void RenameFile(VFS.File file)
    {
        var name = file.Name;
        while (true)
        {
            try
            {
                // The filter blocks "/", so the new name cannot leave the parent directory. A null
                // result means the dialog was cancelled and nothing is renamed.
                name = UserLib.Forms.ShowInputDialog(Styles.InputBoxAttributes, "File name", initial: name, filter: "^[^/]*$");
                if (name == null) return;
                if (name == "")
                {
                    UserLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes,
                        "Invalid file name!", UserLib.ButtonAttribute.GenList(new List<string> { "OK" }));
                    continue;
                }
                // If the user typed the file type's extension, it is stripped. For extension
                // "txt", "notes.txt" becomes "notes".
                string ext = "." + UserFile.GetProperties(file).Item2;
                if (name.EndsWith(ext))
                {
                    name = name.Substring(0, name.Length - ext.Length);
                }
            }
            finally
            {
                // Removes the dialog overlay on every exit from the try, including cancel and
                // retry.
                UserLib.Video.DelLayer("overlay");
            }
            break;
        }
        // Moves the node to the new name within the same parent directory.
        VProcess.Computer.VFS.MoveNode(file.Path, VFS.GetPathParent(file.Path) + "/" + name, 1);
    }

    /// <summary>
    /// The four status helpers share one pattern. Each finds the first failing reason, optionally
    /// draws it on the status line and returns true when there is none. Button enablement calls
    /// them with `update` false, and hover calls them with `update` true.
    /// </summary>
    bool GetViewStatus(VFS.File file, bool update = true)
    {
        string error = null;
        if (file == null)
            error = "No file selected";
        else if (!FileViewable(file))
            error = "Unsupported file type";

        string notice = error == null ? "View file contents" : "Unable to view: " + error;
        if (update)
            UserLib.Forms.DrawStatus(notice);
        return error == null;
    }
    bool GetSellStatus(VFS.File file, bool update = true)
    {
        // The checks run in order: no file, then no Files module installed, then an unlicensed
        // file. Only the first failure is reported.
        bool downloadsInstalled = VProcess.Computer.BBS.Value.Modules.ContainsKey(BBS.Files.RECIPE_GUID);

        string error = null;
        if (file == null)
            error = "No file selected";
        else if (!downloadsInstalled)
            error = "File downloads not installed";
        else if (!file.Licensed)
            error = "File unlicensed";

        string notice = error == null ? "Sell file licenses" : "Unable to sell: " + error;
        if (update)
            UserLib.Forms.DrawStatus(notice);
        return error == null;
    }
    bool GetRenameStatus(VFS.File file, bool update = true)
    {
        string error = null;
        if (file == null)
            error = "No file selected";
        else if (!UserFile.GetProperties(file).Item4)
            error = "Protected file";

        string notice = error == null ? "Rename file" : "Unable to rename: " + error;
        if (update)
            UserLib.Forms.DrawStatus(notice);
        return error == null;
    }
    bool GetDeleteStatus(VFS.File file, bool update = true)
    {
        string error = null;
        if (file == null)
            error = "No file selected";
        else if (!UserFile.GetProperties(file).Item5)
            error = "Protected file";

        string notice = error == null ? "Delete file" : "Unable to delete: " + error;
        if (update)
            UserLib.Forms.DrawStatus(notice);
        return error == null;
    }
    void UpdateSortStatus(List<List<string>> files, int sortCol)
    {
        // Reads the header row at index 0. With `sortCol` 4, this names column 0, "Name".
        var notice = "Sort files by " + files[0][(sortCol + 1) % 5];
        UserLib.Forms.DrawStatus(notice);
    }

    bool FileViewable(VFS.File file)
    {
        // Only files of the Viewable type can be opened in the text viewer or show a Viewed state.
        return UserFile.GetProperties(file).Item3 == UserFile.FileType.Viewable;
    }

    void callbackExit(VThread vthread)
    {
        // Sets the thread state to Terminate; the handling that follows is in Run's catch.
        VThread.State = VThread.ThreadState.Terminate;
    }
}
