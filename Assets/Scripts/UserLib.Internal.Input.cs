/*
 * Implements UserLib's internal dialog, text-buffer, file-transfer and input helpers on top of the
 * video, VFS, clock and input services reached through VProcess. The file picker and text viewer
 * switch to the "overlay" stack and push a layer. They then loop on input events and restore the
 * previous stack in a finally block. StringToLayer and LayerToString convert between a string and
 * a stack's character grid, and StringToLayer maps a string index to a cursor position and back.
 * ReceiveFile and SendFile may show a progress dialog timed on the game clock, then copy the file
 * value through ICloneable. GetInputEvent retries after input IRQ cancellation, and GetInput
 * builds a line of text from keystrokes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

public partial class UserLib : IAudio, IBBS, IForms, IInput, IInternal, IModem, INetwork, IOwner, IClientAudio, IClientBBS, IServerBBS, IClientForms, IClientInput, IClientModem, IClientNetwork, IServerNetwork, IClientOwner, IServerShared, IClientText, IClientUtils, IServerUtils, IClientVideo, IClientUserLib, IServerUserLib, IShared, IText, IUtils, IVideo
{
    /// <summary>
    /// Browses VFS directories until a file is chosen or Cancel is pressed, which returns null. In
    /// save mode the name comes from the typed text, otherwise from the selected row, and the
    /// result is always the shown path plus "/" plus that name.
    /// </summary>
    string IInternal.ShowFileDialog(BoxAttributes boxAttributes, string path, string activeButton, bool save = false, bool allowTraversal = true, bool showLicenses = false)
    {
        KVideo video = VProcess.Video;
        VFS vfs = VProcess.Computer.VFS;

        // The active button is at index 0 and Cancel is last, and these positions are what the
        // ButtonIdx checks further down rely on.
        List<string> buttonNames = new List<string> { activeButton, "Cancel" };
        if (allowTraversal)
        {
            // Inserting at index 1 puts Parent between the two, so Cancel stays at buttons.Count -
            // 1 and Parent is at index 1.
            buttonNames.Insert(1, "Parent");
        }
        List<ButtonAttribute> buttons = ButtonAttribute.GenList(buttonNames);

        // Both column lists share the same widths and differ only in foreground colour;
        // showLicenses narrows the first column from 34 to 26 and gives the fourth column a width
        // of 8.
        List<TableColAttribute> entryCols = TableColAttribute.GenList(
            new List<int> { 34, 20,  10, 0 },
            new KVideo.TextAttribute(Color16.Black, Color16.Gray, KVideo.TextAttribute.TextVisibility.Solid),
            TableColAttribute.TextAlignment.Left
        );
        List<TableColAttribute> cols = TableColAttribute.GenList(
            new List<int> { 34, 20,  10, 0 },
            new KVideo.TextAttribute(Color16.LtYellow, Color16.Gray, KVideo.TextAttribute.TextVisibility.Solid),
            TableColAttribute.TextAlignment.Left
        );

        SelectResult result = new SelectResult();
        if (showLicenses)
        {
            entryCols = TableColAttribute.GenList(
                new List<int> { 26, 20, 10, 8 },
                new KVideo.TextAttribute(Color16.Black, Color16.Gray, KVideo.TextAttribute.TextVisibility.Solid),
                TableColAttribute.TextAlignment.Left
            );
            cols = TableColAttribute.GenList(
                new List<int> { 26, 20, 10, 8 },
                new KVideo.TextAttribute(Color16.LtYellow, Color16.Gray, KVideo.TextAttribute.TextVisibility.Solid),
                TableColAttribute.TextAlignment.Left
            );
        }

        string filename = null;
        string activeStackName = video.ActiveStackName;
        // The tick-count suffix gives each dialog call its own stack name.
        string stackName = $"filetop{DateTime.Now.Ticks}";
        try
        {
            video.ActiveStackName = "overlay";
            video.AddLayer();
            // The extra stack is two columns narrower than the box and two rows tall, and it holds
            // the "Viewing:" path header.
            video.AddStack(stackName, boxAttributes.Cols - 2, 2, false);

            while (true)
            {
                // The cast requires path to name a directory. An empty path is the root, which is
                // shown as "/".
                List<List<string>> entries = ((VFS.Directory)vfs.GetNode(path)).GetChildListing();
                string pathDisplay = path == "" ? "/" : path;
                video.ClearText(boxAttributes.Attr, stackName);
                video.SetCursorPos(0, 0, stackName);
                Internal.PrintString("\n Viewing: ", new KVideo.TextAttribute(Color16.Black, boxAttributes.Attr.Back, KVideo.TextAttribute.TextVisibility.Solid), true, false, 0, false, stackName);
                Internal.PrintString(pathDisplay, null, true, false, 0, false, stackName);

                SelectAttributes selectAttrs;
                if (save)
                {
                    selectAttrs = new SelectAttributes(boxAttributes, entries, Color16.Blue, cols, entryCols, 1, 0, 0, 0, false);
                    result = Internal.ShowSelectDialog(selectAttrs, buttons, false, "Name:", 0, stackName);
                    // For example, path "/Images" with typed text "cat" gives "/Images/cat", and
                    // the root path "" with the same text gives "/cat".
                    filename = $"{path}/{result.Text}";
                }
                else
                {
                    selectAttrs = new SelectAttributes(boxAttributes, entries, Color16.Blue, cols, entryCols, 1, 0, 0, 0, false);
                    result = Internal.ShowSelectDialog(selectAttrs, buttons, false, null, -1, stackName);
                    // SelectRow is shifted by one to index entries, so SelectRow 2 reads
                    // entries[3][0] and SelectRow -1 reads entries[0]. An index at or past
                    // entries.Count yields null.
                    filename = result.SelectAttributes.SelectRow + 1 >= 0 && result.SelectAttributes.SelectRow + 1 < entries.Count ? $"{path}/{entries[result.SelectAttributes.SelectRow + 1][0]}" : null;
                }

                if (result.ButtonIdx == buttons.Count - 1)
                {
                    return null;
                }
                else if (allowTraversal && result.ButtonIdx == 1)
                {
                    // Parent replaces path with its parent and the loop redraws the listing there.
                    path = VFS.GetPathParent(path);
                }
                else
                {
                    // Any other button checks the built filename. A directory becomes the new path
                    // and the loop continues, while a file or a path that does not exist ends the
                    // loop.
                    bool fileValid = vfs.ValidPath(filename);
                    VFS.Node file = fileValid ? vfs.GetNode(filename) : null;
                    if (fileValid && file.GetType() == typeof(VFS.Directory))
                    {
                        path = filename;
                    }
                    else
                    {
                        // The overwrite prompt appears only when saving over an existing file
                        // whose Licensed flag is false. Any node here that is not a directory is
                        // cast to VFS.File.
                        if (save && fileValid && !((VFS.File)file).Licensed)
                        {
                            List<ButtonAttribute> confirmButtons = ButtonAttribute.GenList(new List<string> { "OK", "Cancel" });
                            int confirmChoice = Internal.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "File already exists, overwrite?", confirmButtons, true);

                            // Choice 1 is Cancel, which keeps the dialog open on the same
                            // directory; OK falls through to break and returns the existing name.
                            if (confirmChoice == 1)
                            {
                                continue;
                            }
                        }

                        break;
                    }
                }
            }
        }
        finally
        {
            // This runs on every exit, whether by return, break or exception, and puts back the
            // layer and active stack that were in place before the dialog opened.
            video.DelLayer();
            video.ActiveStackName = activeStackName;
        }

        return filename;
    }

    /// <summary>
    /// Prints body into a fixed "help" stack 76 columns by 18 rows. Its Expand end mode lets longer
    /// text grow the buffer, and the stack is then shown in an info dialog with one OK button and
    /// the given title.
    /// </summary>
    void IInternal.ShowHelpDialog(string body, string title)
    {
        KVideo video = VProcess.Video;

        video.AddStack("help", 76, 18, false);
        video.SetEndMode(KVideo.BufferEndMode.Expand, "help");
        video.ClearText(new KVideo.TextAttribute(Color16.Black, Color16.Gray, KVideo.TextAttribute.TextVisibility.Solid), "help", 0);
        video.SetCursorPos(0, 0, "help", 0);
        Internal.Print(body, true, false, "help", 0);

        List<ButtonAttribute> nextButtons = ButtonAttribute.GenList(new List<string> { "OK" });
        Internal.ShowInfoDialog(Styles.HelpBoxAttributes.Copy(title: title), "help", nextButtons, true);
    }

    /// <summary>
    /// Shows contents full screen until F1 is pressed. With text true it draws a blue bordered box
    /// and wrapped text that can scroll. Otherwise the text is printed raw on black over the whole
    /// area with no scrolling.
    /// </summary>
    void IInternal.ShowTextViewer(string contents, bool text)
    {
        KVideo video = VProcess.Video;

        string oldActiveStack = video.ActiveStackName;
        int oldActiveLayer = video.ActiveLayerIdx;
        string stackName = $"viewer{DateTime.Now.Ticks}";

        // The height is one row less than the "base" stack, and the width is the full width of
        // "base".
        int rows = video.GetDims("base").Rows - 1;
        int cols = video.GetDims("base").Cols;
        try
        {
            video.ActiveStackName = "overlay";
            video.AddLayer();
            video.ClearText(new KVideo.TextAttribute(Color16.White, Color16.Black, KVideo.TextAttribute.TextVisibility.Transparent));

            if (text)
            {
                Internal.DrawBox(new BoxAttributes(cols, rows, new KVideo.TextAttribute(Color16.White, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), 1));

                // The text stack is four columns narrower than the screen and starts one row tall;
                // Expand lets it grow as contents is printed.
                video.AddStack(stackName, cols - 4, 1, false);
                video.SetEndMode(KVideo.BufferEndMode.Expand, stackName);

                // contents is prefixed with Print markup tags naming stackName and a white-on-blue
                // style.
                Internal.Print($"<<N:{stackName}>><<S:white:blue:1>>{contents}", true, false);
            }
            else
            {
                video.AddStack(stackName, cols, rows, false);

                Internal.Print($"<<N:{stackName}>><<S:white:black:1>>{contents}", true, false);
            }

            // The viewport is inset by 2 columns and 1 row on each side of the screen area.
            Viewport viewport = new Viewport(stackName, new Rect(2, 1, cols - 4, rows - 2));
            int scrollPos = 0;
            while (true)
            {
                if (text)
                {
                    // The view is redrawn at the current scrollPos on every pass before the next
                    // input event is awaited.
                    Internal.DrawScroll(viewport, (int)viewport.View.Rows, scrollPos);
                }
                else
                {
                    Internal.DrawViewport(new Viewport(stackName, new Rect(0, 0, cols, rows)), 0, 0, false);
                }

                KInput.InputEvent inputEvent = Internal.GetInputEvent();

                // F1 always exits. In text mode every other event goes to ProcessScroll, whose
                // second result becomes the new scroll position, and in raw mode those events are
                // ignored.
                if (inputEvent.Keyboard.HasValue && inputEvent.Keyboard.Value.Code == UnityEngine.KeyCode.F1)
                {
                    break;
                }
                else if (text)
                {
                    (_, scrollPos) = Internal.ProcessScroll(inputEvent, viewport, scrollPos);
                }
            }
        }
        finally
        {
            // Cleanup deletes this call's stack and the overlay layer, then restores both the
            // previous active stack and the previous layer index.
            video.DelStack(stackName);

            video.DelLayer("overlay");
            video.ActiveStackName = oldActiveStack;
            video.ActiveLayerIdx = oldActiveLayer;
        }
    }

    /// <summary>
    /// Rewrites the layer with str, wrapping at spaces when wrap is set, and keeps the caret
    /// consistent across the rewrite. When strPos is given, the cursor ends at the screen cell of
    /// that character index and strPos is returned. Otherwise the old cursor cell is mapped to a
    /// character index, which is returned. The attribute of cell (0,0) is used for all text.
    /// </summary>
    int IInternal.StringToLayer(string str, bool wrap, int? strPos, string stackName, int? layerIdx)
    {
        KVideo video = VProcess.Video;

        KVideo.Coordinates layerPos = video.GetCursorPos(stackName, layerIdx);
        int newStrPos = strPos ?? 0;
        KVideo.Coordinates newLayerPos = layerPos;
        KVideo.TextAttribute attr = video.GetAttribute(0, 0, stackName, layerIdx);
        int chrIdx = 0;
        string[] lines = str.Split('\n');

        // Pulls the remembered cursor cell back when it lies past the text. It moves if it is on
        // the current row and right of the cursor (shifted by colMod), or, on the final call, if
        // it is on a later row. For example, an old cursor at (10,0) on a line that ends at column
        // 4 snaps to (4,0).
        Action<bool, int> confineLayerPos = (final, colMod) =>
        {
            KVideo.Coordinates cursorPos = video.GetCursorPos(stackName, layerIdx);
            cursorPos.Col += colMod;
            if ((layerPos.Col > cursorPos.Col && layerPos.Row == cursorPos.Row) || (final && layerPos.Row > cursorPos.Row))
            {
                layerPos = cursorPos;
                newLayerPos = cursorPos;
            }
        };

        // Runs before each character is printed, so the cursor is where that character will go.
        // With strPos it records the cell when chrIdx equals strPos. Without it, the cell shifted
        // by colMod is compared with layerPos and, on a match, chrIdx + colMod is taken as the
        // string index.
        Action<int> updatePos = colMod =>
        {
            KVideo.Coordinates cursorPos = video.GetCursorPos(stackName, layerIdx);
            if (strPos.HasValue)
            {
                if (chrIdx == strPos)
                {
                    newLayerPos = cursorPos;
                }
            }
            else
            {
                cursorPos.Col += colMod;
                if (cursorPos == layerPos)
                {
                    newStrPos = chrIdx + colMod;
                }
            }
        };

        video.RunLocked(() =>
        {
            video.ClearText(attr, stackName, layerIdx);
            // After the clear, printing restarts from the first cell of the stack.
            video.SetLinearCursorPos(0, stackName, layerIdx);

            for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
            {
                string[] words = lines[lineIdx].Split(' ');
                for (int wordIdx = 0; wordIdx < words.Length; wordIdx++)
                {
                    // Adds back the separator that Split removed. For example, "ab cd\nef" yields
                    // the words "ab ", "cd\n" and "ef".
                    string word = words[wordIdx] + (wordIdx < words.Length - 1 ? " " : lineIdx < lines.Length - 1 ? "\n" : "");

                    // A word wraps when the cursor column plus its length plus one passes the
                    // stack width. For example, at width 20 with the cursor at column 15, "hello "
                    // needs 15+6+1=22 and moves to a new line. A word wider than the whole stack
                    // is printed unbroken instead.
                    if (wrap
                        && video.GetCursorPos(stackName, layerIdx).Col + word.Length + 1 > video.GetDims(stackName).Cols
                        && !(word.Length > video.GetDims(stackName).Cols))
                    {
                        // colMod -1 refers to the trailing space of the previous word, so a caret
                        // at the end of a wrapped line maps to that space's index.
                        confineLayerPos(false, -1);
                        updatePos(-1);
                        // The newline is written into the cell at the cursor as well as printed.
                        video.SetChar('\n', null, stackName, layerIdx);
                        Internal.PrintChar('\n', attr, true, false, stackName, layerIdx);
                    }

                    foreach (char chr in word)
                    {
                        if (chr == '\n')
                        {
                            // At a hard newline, a remembered cell right of the line end on this
                            // row snaps to where the newline is printed.
                            confineLayerPos(false, 0);
                        }
                        updatePos(0);
                        if (chr == '\n')
                        {
                            video.SetChar('\n', null, stackName, layerIdx);
                        }
                        Internal.PrintChar(chr, attr, true, false, stackName, layerIdx);
                        // chrIdx counts only characters of str, including spaces and newlines but
                        // not inserted wrap breaks, so it remains an index into str.
                        chrIdx++;
                    }
                }
            }

            // The last calls handle the position just past the end of str and any remembered cell
            // below the text, and then place the cursor.
            confineLayerPos(true, 0);
            updatePos(0);
            video.SetCursorPos(newLayerPos.Col, newLayerPos.Row, stackName, layerIdx);
        }, null);

        return newStrPos;
    }

    /// <summary>
    /// Reads cells row by row, ending a row at its first '\0' and ending the scan at a row whose
    /// first cell is '\0'. No separator is added between rows, so line breaks appear only where
    /// cells hold newline characters.
    /// </summary>
    string IInternal.LayerToString(string stackName, int? layerIdx)
    {
        KVideo video = VProcess.Video;

        string str = "";
        KVideo.Dimensions dims = video.GetDims(stackName);
        for (int row = 0; row < dims.Rows; row++)
        {
            if (video.GetChar(0, row, stackName, layerIdx) == '\0')
            {
                break;
            }

            for (int col = 0; col < dims.Cols; col++)
            {
                char chr = video.GetChar(col, row, stackName, layerIdx);
                if (chr == '\0')
                {
                    break;
                }
                str += chr.ToString();
            }
        }

        return str;
    }

    string IInternal.UserImageToString(Guid image)
    {
        KVideo video = VProcess.Video;

        // A cloned copy of the image layer is loaded into an 80 by 24 "user-image" stack, and that
        // stack is then converted to a format string.
        video.AddStack("user-image", 80, 24, false);
        video.SetLayer((KVideo.Layer)UserFile.UserFiles[image].GetValue<UserFile.Image>().Layer.Clone(), "user-image", null);
        return Internal.LayerToFormatString(new Rect(0, 0, 1, 1), null, "user-image", null);
    }

    void IInternal.Sleep(int amount)
    {
        // Blocks on the game clock with a new wait handle for the given amount.
        Clock.Game.Wait(VProcess.CreateWaitHandle(null), amount);
    }

    /// <summary>
    /// Stores a copy of the file in the directory that UserFile.GetProperties gives for the value's
    /// type, and returns false when that type has no directory. It also returns false when the
    /// progress dialog is cancelled, in which case nothing is added.
    /// </summary>
    bool IInternal.ReceiveFile(VFS.File file, TimeSpan time, bool progress)
    {
        VFS vfs = VProcess.Computer.VFS;

        string dirPath = UserFile.GetProperties(file.Value.GetType()).Item1;
        if (dirPath == null)
        {
            return false;
        }

        // Passing a zero TimeSpan, the default, makes the transfer time come from Size multiplied
        // by Licenses.
        if (time == default(TimeSpan))
        {
            time = Modem.GetTransferTime(file.Size * file.Licenses);
        }

        if (progress)
        {
            DateTime startTime = Clock.Game.Time;
            Action<ProgressOptions> updateProgress = options =>
            {
                TimeSpan elapsed = Clock.Game.Time - startTime;
                // The percent is the fraction of the transfer time that has passed on the game
                // clock. For example, 1.5 s of 6 s gives 0.25 and the text "25%".
                options.Percent = elapsed.TotalMilliseconds / time.TotalMilliseconds;
                options.Text = $"{Math.Round(options.Percent * 100d)}%";
            };

            if (!Internal.ShowProgressDialog(new ProgressOptions(Styles.ProgressBoxAttributes.Copy(title: "Downloading"), updateProgress, 0d, "", "Cancel", 50)))
            {
                return false;
            }
        }

        VFS.Directory dir = (VFS.Directory)vfs.GetNode(dirPath);
        // Only the last path component of file.Name is used as the new name, and RawLicenses is
        // carried over.
        dir.AddFile(VFS.GetPathChild(file.Name), ((ICloneable)file.Value).Clone(), file.Size, true, file.RawLicenses);
        return true;
    }

    /// <summary>
    /// With a null path the user picks a file starting at "/Images" with licences shown, and
    /// cancelling returns null. The result is a new detached VFS.File holding a cloned value, and
    /// the source node is left in place.
    /// </summary>
    VFS.File IInternal.SendFile(string path, TimeSpan time, bool progress)
    {
        VFS vfs = VProcess.Computer.VFS;

        if (path == null)
        {
            path = Internal.ShowFileDialog(Styles.LgSelectBoxAttributes.Copy(title: "Select File for Upload"), "/Images", "OK", false, true, true);
            if (path == null)
            {
                return null;
            }
        }

        VFS.File file = (VFS.File)vfs.GetNode(path);

        if (time == default(TimeSpan))
        {
            // As in ReceiveFile, a zero time is replaced by the transfer time for Size multiplied
            // by Licenses.
            time = Modem.GetTransferTime(file.Size * file.Licenses);
        }

        if (progress)
        {
            DateTime startTime = Clock.Game.Time;
            Action<ProgressOptions> updateProgress = options =>
            {
                TimeSpan elapsed = Clock.Game.Time - startTime;
                options.Percent = elapsed.TotalMilliseconds / time.TotalMilliseconds;
                options.Text = $"{Math.Round(options.Percent * 100d)}%";
            };

            if (!Internal.ShowProgressDialog(new ProgressOptions(Styles.ProgressBoxAttributes.Copy(title: "Uploading"), updateProgress, 0d, "", "Cancel", 50)))
            {
                return null;
            }
        }

        return new VFS.File(VFS.GetPathChild(path), ((ICloneable)file.Value).Clone(), (VFS.Node)null, 0, -1, false);
    }

    bool IInternal.HasFile(VFS.File file)
    {
        VFS vfs = VProcess.Computer.VFS;

        // Builds the lookup path from the type's directory and file.Name, and treats a NodeMissing
        // from GetNode as the file being absent.
        string dirPath = UserFile.GetProperties(file.Value.GetType()).Item1;
        if (dirPath == null)
        {
            return false;
        }

        try
        {
            vfs.GetNode($"{dirPath}/{file.Name}");
        }
        catch (VFS.NodeMissing)
        {
            return false;
        }

        return true;
    }

    void IInternal.RegisterDebugCallback(string command, int args, Action<string[]> callback)
    {
        // The callback is bound to the thread that is active at registration.
        UDebugCommand.RegisterCallback(VProcess.GetActiveThread(), command, args, callback, false);
    }

    void IInternal.ClearDebugCallbacks()
    {
        UDebugCommand.ClearCallbacks();
    }

    /// <summary>
    /// Returns this as IInternal so the explicit interface members can call one another.
    /// </summary>
    private IInternal Internal { get { return this; } }

    /// <summary>
    /// For keyboard events it compares the key code when the key is special and the character
    /// otherwise. For mouse events it needs the given button pressed and the point inside the
    /// half-open rectangle; for example, X 5 with Cols 3 accepts X values 5 to 7.
    /// </summary>
    public static bool CheckRect(KInput.InputEvent inputEvent, KInput.KeyPressed key, Rect area, int mouseButton = 0)
    {
        return inputEvent.Keyboard.HasValue
            ? inputEvent.Keyboard.Value.Special
                ? inputEvent.Keyboard.Value.Code == key.Code
                : inputEvent.Keyboard.Value.Chr == key.Chr
            : inputEvent.Mouse.HasValue
                ? inputEvent.Mouse.Value.Buttons[mouseButton]
                    && inputEvent.Mouse.Value.X >= area.X.Value
                    && inputEvent.Mouse.Value.X < area.X.Value + area.Cols.Value
                    && inputEvent.Mouse.Value.Y >= area.Y.Value
                    && inputEvent.Mouse.Value.Y < area.Y.Value + area.Rows.Value
                : false;
    }

    public static int CheckButtons(KInput.InputEvent inputEvent, List<ButtonAttribute> buttons, int mouseButton = 0)
    {
        // Returns the matching button index, or -1 when the event has neither keyboard nor mouse
        // data.
        return inputEvent.Keyboard.HasValue
            ? CheckButtonsKeyboard(inputEvent.Keyboard.Value, buttons)
            : inputEvent.Mouse.HasValue
                ? CheckButtonsMouse(inputEvent.Mouse.Value, buttons, mouseButton)
                : -1;
    }

    /// <summary>
    /// Scans enabled buttons in list order, so the earliest match wins. A button matches on its
    /// hotkey character at KeyPos compared case-insensitively, on "\n" if its Enter flag is set, or
    /// on F1 if its Escape flag is set.
    /// </summary>
    public static int CheckButtonsKeyboard(KInput.KeyPressed key, List<ButtonAttribute> buttons)
    {
        for (int buttonIdx = 0; buttonIdx < buttons.Count; buttonIdx++)
        {
            if (buttons[buttonIdx].Disabled)
            {
                continue;
            }

            if (buttons[buttonIdx].Text[buttons[buttonIdx].KeyPos].ToString().ToLower() == key.Chr.ToString().ToLower())
            {
                return buttonIdx;
            }

            if (buttons[buttonIdx].Enter && key.Chr == "\n")
            {
                return buttonIdx;
            }

            if (buttons[buttonIdx].Escape && key.Code == UnityEngine.KeyCode.F1)
            {
                return buttonIdx;
            }
        }

        return -1;
    }

    public static int CheckButtonsMouse(KInput.MouseState mouseState, List<ButtonAttribute> buttons, int mouseButton = 0)
    {
        for (int buttonIdx = 0; buttonIdx < buttons.Count; buttonIdx++)
        {
            if (buttons[buttonIdx].Disabled)
            {
                continue;
            }

            // A click hits a button only on the button's own row, with X in the half-open span
            // from X to X + Cols.
            if (mouseState.Buttons[mouseButton]
                && mouseState.Y == buttons[buttonIdx].Y
                && mouseState.X >= buttons[buttonIdx].X
                && mouseState.X < buttons[buttonIdx].X + buttons[buttonIdx].Cols)
            {
                return buttonIdx;
            }
        }

        return -1;
    }

    /// <summary>
    /// Cancellation of the input IRQ token is never passed to the caller. The IRQ is reset, the
    /// thread yields and the wait starts again.
    /// </summary>
    KInput.InputEvent IInternal.GetInputEvent(int timeout, string filter)
    {
        while (true)
        {
            try
            {
                return VProcess.Input.GetInputEvent(VProcess.IRQHandles["input"].Token, timeout, filter);
            }
            catch (OperationCanceledException)
            {
                VProcess.ResetIRQ("input");
                VProcess.YieldThread(false);
            }
        }
    }

    /// <summary>
    /// Line editor that returns the text on '\0' or '\n'. An empty echo hides input, a non-null
    /// echo masks it, and max and the regex filter limit what may be added. The event types chosen
    /// by events end input by throwing InputException with the current text.
    /// </summary>
    string IInternal.GetInput(string echo, string initial, int? max, InputEventType events, KVideo.TextAttribute? attr, string filter, bool simulated)
    {
        KVideo video = VProcess.Video;

        string str = initial;
        var expr = filter == null ? null : new Regex(filter);

        if (initial != null && echo != "")
        {
            // The initial text is shown masked with the first echo character when echo is set. For
            // example, echo "*" with initial "abc" prints "***".
            Internal.PrintString(echo == null ? str : new string(echo[0], str.Length), attr);
        }

        video.SetCursorEnabled(true);
        try
        {
            while (true)
            {
                KInput.InputEvent inputEvent = Internal.GetInputEvent();

                // In simulated mode, events that were not simulated are skipped.
                if (simulated && !inputEvent.Simulated)
                {
                    continue;
                }
                // Full ends on any mouse event or special key, Mouse on any pressed mouse button
                // or F1, and Tags on any tagged event or F1.
                if (events == InputEventType.Full && (inputEvent.Mouse.HasValue || (inputEvent.Keyboard.HasValue && inputEvent.Keyboard.Value.Special)))
                {
                    throw new InputException(str, inputEvent);
                }
                else if (events == InputEventType.Mouse && ((inputEvent.Mouse.HasValue && inputEvent.Mouse.Value.Buttons.Any(x => x)) || (inputEvent.Keyboard.HasValue && inputEvent.Keyboard.Value.Code == UnityEngine.KeyCode.F1)))
                {
                    throw new InputException(str, inputEvent);
                }
                else if (events == InputEventType.Tags && (inputEvent.Tag != null || (inputEvent.Keyboard.HasValue && inputEvent.Keyboard.Value.Code == UnityEngine.KeyCode.F1)))
                {
                    throw new InputException(str, inputEvent);
                }

                // Mouse and other special-key events that reach this point are ignored.
                if (!inputEvent.Keyboard.HasValue || inputEvent.Keyboard.Value.Special)
                {
                    continue;
                }
                KInput.KeyPressed key = inputEvent.Keyboard.Value;

                // Chr may hold several characters, and each is handled in order; a newline returns
                // at once and drops any characters after it.
                foreach (char chr in key.Chr)
                {
                    string printChr = echo == null ? chr.ToString() : echo;

                    if (chr == '\0' || chr == '\n')
                    {
                        return str;
                    }
                    else if (chr == '\b')
                    {
                        // Backspace on empty or null text does nothing; otherwise it erases the
                        // echoed character and shortens the text by one.
                        if (str?.Length > 0)
                        {
                            if (echo != "")
                            {
                                Internal.PrintString('\b'.ToString(), attr);
                            }

                            str = str.Substring(0, str.Length - 1);
                        }
                    }
                    else
                    {
                        if (max.HasValue && str?.Length >= max)
                        {
                            continue;
                        }

                        // The filter is tested against the whole candidate text. For example, with
                        // "^[0-9]*$" and text "12", the key 'a' makes "12a", which fails and is
                        // dropped.
                        if (expr != null && !expr.IsMatch(str + chr.ToString()))
                        {
                            continue;
                        }

                        if (echo != "")
                        {
                            Internal.PrintString(printChr, attr);
                        }

                        str += chr.ToString();
                    }
                }
            }
        }
        finally
        {
            // The cursor is turned off on every exit, including an InputException.
            video.SetCursorEnabled(false);
        }
    }
}
