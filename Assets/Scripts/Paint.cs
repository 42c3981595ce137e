/*
 * Implements a text-mode painting program that runs on a VThread. Main registers keyboard and
 * debug callbacks and builds the screen stacks. It then loops over input events, switching tools
 * on letter keys and sending mouse presses on the canvas to the current tool's action. The canvas
 * is layer 0 of the "base" stack, while the "overlay" stack holds field frames, the selection box
 * and the mouse cursor on layers 1 to 3; dialogs push a temporary overlay layer and remove it in a
 * finally block. Before each tool action the canvas is copied to the "paint-undo" stack so one
 * undo can restore it.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System;
using System.Text.RegularExpressions;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using static KInput;
using static KVideo;
using static UserFile;
using static VFS;
using File = System.IO.File;

public class Paint : Program
{
    /// <summary>
    /// Three hotkey presets of ten characters each. SelectPreset copies one into _hotkeyChars and
    /// the constructor starts with preset 0, so each preset must hold at least ten characters for
    /// the digit keys to index it.
    /// </summary>
    private static readonly string[] _presets =
    {
        "°±²ÛÝÞÜßùþ",
        "Ú¿ÀÙÄ³Ã´ÂÁ",
        "É»È¼ÍºÌ¹ËÊ"
    };

    #region Main

    /// <summary>
    /// Sets the starting state: each tool is mapped to its handler and name, and the brush is 1 by
    /// 1. Draw is the current tool, using 'Û' in light red on black. Erase and replace colors start
    /// white on black, and the field template is a Username tag. Box border type is 1 with a '\0'
    /// fill, the clipboard is empty, and the hotkeys come from preset 0.
    /// </summary>
    public Paint(VThread thread) : base(thread)
    {
        // Every ToolType member gets an entry here. Main, UpdateStatus and ShowToolDialog index
        // this dictionary with _curTool, so a tool without an entry would throw
        // KeyNotFoundException.
        _tools = new Dictionary<ToolType, ToolDefinition>();

        _tools[ToolType.Draw] = new ToolDefinition(DrawTool, "Draw");
        _tools[ToolType.Box] = new ToolDefinition(BoxTool, "Box");
        _tools[ToolType.Text] = new ToolDefinition(TextTool, "Text");
        _tools[ToolType.Field] = new ToolDefinition(FieldTool, "Field");
        _tools[ToolType.Selection] = new ToolDefinition(SelectionTool, "Selection");
        _tools[ToolType.Copy] = new ToolDefinition(CopyTool, "Copy");
        _tools[ToolType.Replace] = new ToolDefinition(ReplaceTool, "Replace");

        // Brush size in cells. GetCursorRect centers a rectangle of this size on the mouse, and
        // the tool dialog keeps both values between 1 and 20.
        _cursorCols = _cursorRows = 1;
        _eraseAttr = new TextAttribute(Color16.White, Color16.Black);
        _replaceAttr = new TextAttribute(Color16.White, Color16.Black);

        _curTool = ToolType.Draw;
        _primaryAttr = new TextAttribute(Color16.LtRed, Color16.Black);
        _drawChar = 'Û';

        // Template for new fields: FieldTool clones it for each placed field and SelectField
        // replaces it.
        _curField = new Tag(TagType.TagTypes["Username"]);
        _fields = new List<Tag>();

        _boxChar = '\0';
        _boxBorder = 1;

        // A null clipboard means nothing has been captured yet. CopyTool returns early without a
        // selection, and a selection only exists after SelectionTool has filled the clipboard
        // through CopySelection.
        _clipboardChars = null;
        _clipboardAttrs = null;

        // ToCharArray gives a separate array, so SelectChar can edit single hotkeys without
        // touching the preset strings.
        _hotkeyChars = _presets[0].ToCharArray();
    }

    /// <summary>
    /// ThreadTerminated is the way out of Main. After it, the thread is marked Clean and pending
    /// input events are discarded.
    /// </summary>
    public override void Run()
    {
        try {
            Main();
        }
        catch (VProcess.ThreadTerminated)
        {
            VThread.State = VThread.ThreadState.Clean;
            UserLib.Input.ClearInputEvents();
        }
    }

    /// <summary>
    /// Sets up shortcuts and the screen, then loops forever. The loop has no break, so only an
    /// exception such as ThreadTerminated leaves it and reaches Run.
    /// </summary>
    public void Main()
    {
        // Add keyboard shortcuts
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.C, CallbackClear, VThread.RelayType.None); // Clear
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.T, CallbackToolDialog, VThread.RelayType.None); // Select Tool
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.U, CallbackBrushDialog, VThread.RelayType.None); // Select Brush
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.F, CallbackForeDialog, VThread.RelayType.None); // Select Fore Color
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.B, CallbackBackDialog, VThread.RelayType.None); // Select Back Color
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.E, CallbackEraseDialog, VThread.RelayType.None); // Select Erase Color
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.S, CallbackSave, VThread.RelayType.None); // Save file
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.R, CallbackLoad, VThread.RelayType.None); // Load file
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.Z, CallbackUndo, VThread.RelayType.None); // Undo
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.X, CallbackQuit, VThread.RelayType.None); // Quit
        // Unlike the shortcuts above, F2 is registered with the third flag false. This matches the
        // F2 entry in ShortcutKeys below, which is built without a modifier state.
        UserLib.Input.RegisterKeyboardCallback(VThread, false, false, KeyCode.F2, (VThread vthread) => OpenHelp(new Guid("c123181a-5417-4415-a33f-b4ae3c2df743")), VThread.RelayType.None); // Open help

        // The queue is cleared first so it holds only the five label and key pairs enqueued here.
        // Their key events mirror the callbacks registered above for S, R, Z, X and F2.
        UserLib.Input.ShortcutKeys.Clear();
        UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, InputEvent>(
            "Save File", 
            new InputEvent(
                new KeyPressed(false, KeyCode.S, "s", new KeyModifierState(false, false, true)))));
        UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, InputEvent>(
            "Load File",
            new InputEvent(
                new KeyPressed(false, KeyCode.R, "r", new KeyModifierState(false, false, true)))));
        UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, InputEvent>(
            "Undo",
            new InputEvent(
                new KeyPressed(false, KeyCode.Z, "z", new KeyModifierState(false, false, true)))));
        UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, InputEvent>(
            "Exit Paint",
            new InputEvent(
                new KeyPressed(false, KeyCode.X, "x", new KeyModifierState(false, false, true)))));
        UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, InputEvent>(
            "View Help",
            new InputEvent(
                new KeyPressed(true, KeyCode.F2, "\0"))));

        // Register debug callbacks
        UserLib.Utils.RegisterDebugCallback("import", 1, CallbackImport);
        // The number after each name is the argument count of that debug command: import, export
        // and deserialize read args[0], and serialize reads none.
        UserLib.Utils.RegisterDebugCallback("export", 1, CallbackExport);
        UserLib.Utils.RegisterDebugCallback("serialize", 0, CallbackSerialize);
        UserLib.Utils.RegisterDebugCallback("deserialize", 1, CallbackDeserialize);

        // Setup the screen
        SetupScreen();

        // Start running
        var curMouse = UserLib.Input.MouseCurrent;
        // curMouse is refreshed only when GetInputEvent times out, so the canvas row check below
        // uses the position recorded on the last idle poll. lastMouse lets the idle branch skip
        // cursor redraws while the mouse stays on one cell.
        var lastMouse = curMouse;
        while(true)
        {  
            try {
                // When no event arrives within the timeout, a TimeoutException sends control to
                // the catch block, which tracks the mouse instead.
                var inputEvent = UserLib.Input.GetInputEvent(10);

                // Check for shortcut keys
                var prevTool = _curTool;
                // Plain letter keys pick tools: d, b, t, f, s, c and r select Draw, Box, Text,
                // Field, Selection, Copy and Replace. prevTool records the tool before these
                // checks so a change can be detected.
                if (inputEvent.Keyboard?.Chr == "d")
                    _curTool = ToolType.Draw;
                if (inputEvent.Keyboard?.Chr == "b")
                    _curTool = ToolType.Box;
                if (inputEvent.Keyboard?.Chr == "t")
                    _curTool = ToolType.Text;
                if (inputEvent.Keyboard?.Chr == "f")
                    _curTool = ToolType.Field;
                if (inputEvent.Keyboard?.Chr == "s")
                    _curTool = ToolType.Selection;
                if (inputEvent.Keyboard?.Chr == "c")
                    _curTool = ToolType.Copy;
                if (inputEvent.Keyboard?.Chr == "r")
                    _curTool = ToolType.Replace;

                // Brush characters
                for (var charIdx = 0; charIdx < 10; charIdx++) 
                {
                    // Keys 1 to 9 pick hotkey slots 0 to 8 and key 0 picks slot 9, matching the
                    // labels drawn in ShowHotkeysDialog. For key 3, charIdx is 3 and (3 + 9) % 10
                    // = 2.
                    if (inputEvent.Keyboard?.Chr == ((char)('0' + charIdx)).ToString())
                    {
                        _drawChar = _hotkeyChars[(charIdx + 9) % 10];
                        UpdateStatus();
                    }
                }

                // The status line shows the tool name, so it is rebuilt only when the tool
                // changed.
                if (prevTool != _curTool)
                    UpdateStatus();

                // Field frames are shown only with the Field tool, and the selection frame only
                // with Selection or Copy. Both overlays are redrawn or cleared on every pass, so
                // switching tools hides the other overlay at once.
                ShowFields(_curTool == ToolType.Field);
                ShowSelection(_curTool == ToolType.Selection || _curTool == ToolType.Copy);

                // Dialog options: Left, Right
                if (UserLib.CheckRect(inputEvent, default(KeyPressed), new Rect(49 - _tools[_curTool].Name.Length, 24, _tools[_curTool].Name.Length + 2, 1)))
                    VProcess.StartMethod(CallbackToolDialog);
                // These are the status line hot spots on row 24. The tool name area ends at column
                // 50 and widens with the name length plus two cells. The brush sample and the F, B
                // and E swatches each take three columns, starting at 52, 56, 60 and 64. A click
                // starts the matching dialog through VProcess.StartMethod instead of running it
                // inside this loop.
                if (UserLib.CheckRect(inputEvent, default(KeyPressed), new Rect(52, 24, 3, 1)))
                    VProcess.StartMethod(CallbackBrushDialog);
                if (UserLib.CheckRect(inputEvent, default(KeyPressed), new Rect(56, 24, 3, 1)))
                    VProcess.StartMethod(CallbackForeDialog);
                if (UserLib.CheckRect(inputEvent, default(KeyPressed), new Rect(60, 24, 3, 1)))
                    VProcess.StartMethod(CallbackBackDialog);
                if (UserLib.CheckRect(inputEvent, default(KeyPressed), new Rect(64, 24, 3, 1)))
                    VProcess.StartMethod(CallbackEraseDialog);

                // Execute the tool action
                if (curMouse.Y < 24)
                    for (var button = 0; button < 2; button++)
                        if (inputEvent.Mouse?.Buttons[button] == true)
                        {
                            // The base layer is copied into the paint-undo stack before every tool
                            // action, so CallbackUndo restores the canvas as it was before the
                            // last action. Only one level is kept.
                            UserLib.Video.CopyLayer("paint-undo", 0, "base");

                            // The button index, 0 or 1, lets each tool tell a left press from a
                            // right one, and the break means left wins when both are down. Actions
                            // run only when the last known mouse row is above 24, leaving the
                            // status row to the hot spots above.
                            _tools[_curTool].ToolAction(button);
                            break;
                        }
            }
            catch (TimeoutException)
            {
                // The idle branch follows the mouse and redraws the cursor overlay only when the
                // mouse has moved to a new cell.
                curMouse = UserLib.Input.MouseCurrent;

                // If the mouse is not moving, return to top of loop
                if (curMouse.X == lastMouse.X && curMouse.Y == lastMouse.Y)
                    continue;

                ShowMouse(true);
                lastMouse = curMouse;
            }
        }
    }

    #endregion

    #region Paint Tools

    /// <summary>
    /// Paints with the left button or erases with the right until the button that started the
    /// stroke is released. Each step draws a brush-wide line between successive mouse samples, so
    /// fast movement leaves no gaps.
    /// </summary>
    private void DrawTool(int startButton)
    {
        bool erase = startButton == 1;

        // Start to follow the mouse
        var lastMouse = UserLib.Input.MouseCurrent;
        while(true)
        {
            var curMouse = UserLib.Input.MouseCurrent;
            // With erase false the loop stops once button 0 is up; with erase true it stops once
            // button 1 is up, whatever button 0 does.
            if (!(erase || curMouse.Buttons[0]) || (erase && !curMouse.Buttons[1]))
                break;

            DrawMouseLine(lastMouse.PixelX, lastMouse.PixelY,
                curMouse.PixelX, curMouse.PixelY, erase);
            ShowMouse(true);
            lastMouse = curMouse;
        }
    }

    /// <summary>
    /// Draws a box by dragging with the left button. A transparent layer is pushed, and on every
    /// mouse move the box from the press cell to the current cell is redrawn on it. On release the
    /// layer is flattened into the canvas. The box uses the primary colors, border type _boxBorder
    /// and fill character _boxChar.
    /// </summary>
    private void BoxTool(int startButton)
    {
        // Record initial mouse position
        var startMouse = UserLib.Input.MouseCurrent;
        var lastMouse = startMouse;
        ShowMouse(false);

        UserLib.Video.AddLayer(null, true);
        UserLib.Video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent));

        // Update the box
        while(true)
        {
            var curMouse = UserLib.Input.MouseCurrent;
            if (!curMouse.Buttons[0])
                break;

            // Redrawing only on a cell change keeps this polling loop from clearing and repainting
            // the preview on every pass.
            if (curMouse.X == lastMouse.X && curMouse.Y == lastMouse.Y)
                continue;

            // Both corners are inclusive: a press at (10, 5) dragged to (4, 8) gives left 4, top
            // 5, 7 columns and 4 rows.
            var boxLeft = Math.Min(startMouse.X, curMouse.X);
            var boxTop = Math.Min(startMouse.Y, curMouse.Y);
            var boxCols = Math.Abs(curMouse.X - startMouse.X) + 1;
            var boxRows = Math.Abs(curMouse.Y - startMouse.Y) + 1;

            var boxAttributes = new UserLib.BoxAttributes(
                cols: boxCols, 
                rows: boxRows,
                attr: _primaryAttr,
                borderType: _boxBorder,
                borderAttr: _primaryAttr,
                x: boxLeft,
                y: boxTop,
                backChar: _boxChar);

            // The clear and the draw run together under the video lock, so the preview is replaced
            // in one step.
            UserLib.Video.RunLocked(() => {
                UserLib.Video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent));
                UserLib.Forms.DrawBox(boxAttributes);
            });

            lastMouse = curMouse;
        }

        // Flattening merges the preview layer into the one below, making the last drawn box part
        // of the canvas.
        UserLib.Video.DelLayer(flatten: true);
    }

    /// <summary>
    /// Lets the user type text at the clicked cell on a temporary transparent layer. The text is
    /// kept by flattening that layer, or dropped when input ends with F1.
    /// </summary>
    private void TextTool(int startButton)
    {
        // Start the text cursor at the current mouse location
        var startMouse = UserLib.Input.MouseCurrent;

        UserLib.Video.AddLayer(null, true);
        UserLib.Video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent));

        var initValue = "";
        ShowMouse(false);
        while(true)
        {
            try {
                UserLib.Video.SetCursorPos(startMouse.X, startMouse.Y);
                // The cursor is placed back at the start cell before each attempt, and initValue
                // restores what was typed before an interruption.
                UserLib.Input.GetInput(null, initValue, null, UserLib.InputEventType.Mouse, _primaryAttr);
            }
            // On F1 discard the text, otherwise keep the typed value and continue
            catch (UserLib.InputException ex) 
            {
                // The exception carries the event that stopped input. F1 deletes the layer without
                // flattening and returns. Any other event restarts input using the exception
                // message as the text so far, so typed text is not lost.
                if (ex.InputEvent.Keyboard != null && ex.InputEvent.Keyboard?.Code == KeyCode.F1)
                {
                    UserLib.Video.DelLayer(null, null, false);
                    return;   
                }

                initValue = ex.Message;
                continue;
            }

            // A normal return from GetInput ends input and keeps the text.
            break;
        }

        UserLib.Video.DelLayer(flatten: true);
    }

    /// <summary>
    /// Places named field rectangles over the canvas. The left button places a field, and dragging
    /// sizes it; the right button removes fields under the clicked cell. Fields live only in
    /// _fields and are drawn on overlay layer 1, not into the canvas.
    /// </summary>
    private void FieldTool(int startButton)
    {
        // Start the cursor at the current mouse location
        var startMouse = UserLib.Input.MouseCurrent;
        var lastMouse = startMouse;
        var fieldRect = new Rect(startMouse.X, startMouse.Y, 1, 1);

        var erase = startButton == 1;

        // Choose which fields to remove
        foreach(var f in new List<Tag>(_fields)) 
        {
            // Username, Password and End fields may appear only once, so placing one of these
            // types first removes any existing field of the same type. The loop walks a copy of
            // the list so removing entries does not disturb the enumeration.
            var largeTypes = new List<string>{ "Username", "Password", "End" };
            if (erase == false && _curField.TagType.ID == f.TagType.ID && largeTypes.Contains(f.TagType.ID)) 
                _fields.Remove(f);
        }
        
        ShowMouse(false);
        ShowFields(true);

        if (erase == false) 
        {
            // The template is cloned so each placed field has its own attributes. A 1 by 1 rect is
            // stored at once, so a click without dragging still leaves a one-cell field.
            var tag = (Tag)_curField.Clone();
            tag.Attributes["rect"] = fieldRect;
            _fields.Add(tag);

            while(true)
            {
                var curMouse = UserLib.Input.MouseCurrent;
                if (!curMouse.Buttons[0 ])
                    break;

                if (curMouse.X == lastMouse.X && curMouse.Y == lastMouse.Y)
                    continue;

                var boxLeft = erase ? curMouse.X : Math.Min(startMouse.X, curMouse.X);
                var boxTop = erase ? curMouse.Y : Math.Min(startMouse.Y, curMouse.Y);
                var boxCols = erase ? 1 : Math.Abs(curMouse.X - startMouse.X) + 1;
                var boxRows = erase ? 1 : Math.Abs(curMouse.Y - startMouse.Y) + 1;

                var boxAttributes = new UserLib.BoxAttributes(
                    cols: boxCols, 
                    rows: boxRows,
                    attr: new TextAttribute(Color16.White, Color16.Blue),
                    borderType: 0,
                    x: boxLeft,
                    y: boxTop);

                // The box attributes only compute the rectangle. The stored rect is what
                // DrawFields paints when ShowFields redraws the overlay, using the same
                // inclusive-corner arithmetic as BoxTool.
                tag.Attributes["rect"] = boxAttributes.Rect;
                ShowFields(true);
                lastMouse = curMouse;
            }
        }
        else 
        {
            // Removes each field whose rect overlaps the single clicked cell, again iterating a
            // copy of the list.
            foreach (var f in new List<Tag>(_fields))
            {
                if (fieldRect.Overlaps((Rect)f.Attributes["rect"]))
                    _fields.Remove(f);
            }
            ShowFields(true);
        }
    }

    /// <summary>
    /// A left drag sets _selectionRect and then copies the covered base cells to the clipboard. A
    /// right click inside the current selection fills it with '\0' in the erase colors.
    /// </summary>
    private void SelectionTool(int startButton)
    {
        // Record initial mouse position
        var startMouse = UserLib.Input.MouseCurrent;
        var lastMouse = startMouse;
        var dims = UserLib.Video.GetDims();

        if (startButton == 0)
        {
            ShowMouse(false);
            while(true)
            {
                var curMouse = UserLib.Input.MouseCurrent;
                if (!curMouse.Buttons[0])
                    break;

                if (curMouse.X == lastMouse.X && curMouse.Y == lastMouse.Y)
                    continue;

                var boxLeft = Math.Min(startMouse.X, curMouse.X);
                var boxTop = Math.Min(startMouse.Y, curMouse.Y);
                var boxCols = Math.Abs(curMouse.X - startMouse.X) + 1;
                var boxRows = Math.Abs(curMouse.Y - startMouse.Y) + 1;

                // The rectangle uses inclusive corners like BoxTool and is shown as an inverted
                // frame after each mouse move.
                _selectionRect = new Rect(boxLeft, boxTop, boxCols, boxRows);
                ShowSelection(true);

                lastMouse = curMouse;
            }

            // The clipboard is captured once, on release, so its size is Rows * Cols of the final
            // rectangle, which CopyTool relies on when indexing.
            CopySelection();
        }
        else
        {
            // A null X means no selection exists yet, and right clicks outside the selection do
            // nothing.
            if (_selectionRect.X == null || !_selectionRect.Overlaps(new Rect(startMouse.X, startMouse.Y, 1, 1)))
                return;

            for (var row = 0; row < _selectionRect.Rows; row++) 
                for (var col = 0; col < _selectionRect.Cols; col++) 
                {
                    // Cells beyond the screen dimensions are skipped, because a dragged selection
                    // can reach past any edge.
                    if (_selectionRect.X + col < 0 || _selectionRect.Y + row < 0 ||
                        _selectionRect.X + col >= dims.Cols || _selectionRect.Y + row >= dims.Rows)
                        continue;

                    UserLib.Video.SetCursorPos((int)(_selectionRect.X + col), (int)(_selectionRect.Y + row));
                    UserLib.Video.SetChar(chr: '\0', attr: _eraseAttr);
                }
        }
    }

    /// <summary>
    /// Drags the clipboard contents around the canvas: a left press copies and a right press moves.
    /// The block is drawn on a new layer, _selectionRect follows each mouse step, and the block is
    /// redrawn there. On release the layer is flattened into the canvas.
    /// </summary>
    private void CopyTool(int startButton)
    {
        var startMouse = UserLib.Input.MouseCurrent;
        var lastMouse = startMouse;
        var dims = UserLib.Video.GetDims();

        if (startButton == 0 || startButton == 1)
        {
            ShowMouse(false);
            // Only presses inside the current selection start a drag.
            if (_selectionRect.X == null || !_selectionRect.Overlaps(new Rect(startMouse.X, startMouse.Y, 1, 1)))
                return;

            // Copy the selection to a new layer
            UserLib.Video.AddLayer(null, false);
            // Layer 1 is cleared to transparent first, so only the copied cells cover the canvas.
            UserLib.Video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent), null, 1);
            for (var row = 0; row < _selectionRect.Rows; row++)
                for (var col = 0; col < _selectionRect.Cols; col++)
                {
                    // The clipboard is row-major with the selection width as stride. In a 5 column
                    // selection, row 2, column 3 is index 2 * 5 + 3 = 13.
                    var clipIdx = row * _selectionRect.Cols.Value + col;
                    var attr = _clipboardAttrs[clipIdx];
                    // A cell holding char 0 on the erase background counts as empty and is drawn
                    // transparent, so blank parts of the copy do not cover what lies underneath.
                    if (_clipboardChars[clipIdx] == 0 && attr.Back == _eraseAttr.Back)
                        attr = new TextAttribute(attr.Fore, attr.Back, TextAttribute.TextVisibility.Transparent);

                    if (_selectionRect.X + col < 0 || _selectionRect.Y + row < 0 ||
                        _selectionRect.X + col >= dims.Cols || _selectionRect.Y + row >= dims.Rows)
                        continue;

                    UserLib.Video.SetCursorPos((int)(_selectionRect.X + col), (int)(_selectionRect.Y + row), layerIdx: 1);
                    UserLib.Video.SetChar(_clipboardChars[clipIdx], attr, layerIdx: 1);

                    // If this is a move and not a copy, remove the selection
                    if (startButton == 1 && attr.Visibility != TextAttribute.TextVisibility.Transparent)
                    {
                        UserLib.Video.SetCursorPos((int)(_selectionRect.X + col), (int)(_selectionRect.Y + row));
                        UserLib.Video.SetChar(chr: '\0', attr: _eraseAttr);
                    }
                }

            UserLib.Video.ActiveLayerIdx = -1;
          
            // Start following the mouse
            while(true) 
            {
                var curMouse = UserLib.Input.MouseCurrent;
                if (!curMouse.Buttons[0] && !curMouse.Buttons[1])
                    break;

                if (curMouse.X == lastMouse.X && curMouse.Y == lastMouse.Y)
                    continue;

                // The block follows relative mouse movement, so the grab point stays fixed inside
                // it. Moving from (10, 4) to (12, 3) shifts the selection by +2 columns and -1
                // row.
                var deltaX = curMouse.X - lastMouse.X;
                var deltaY = curMouse.Y - lastMouse.Y;
                _selectionRect = new Rect(_selectionRect.X + deltaX,
                    _selectionRect.Y + deltaY, _selectionRect.Cols, _selectionRect.Rows);

                // Each step clears the drag layer and redraws the whole block at its new position
                // under the lock, then redraws the selection frame to match.
                UserLib.Video.RunLocked(() => {
                    UserLib.Video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent));
                    for (var row = 0; row < _selectionRect.Rows; row++)
                        for (var col = 0; col < _selectionRect.Cols; col++)
                        {
                            var clipIdx = row * _selectionRect.Cols.Value + col;
                            var attr = _clipboardAttrs[clipIdx];
                            if (_clipboardChars[clipIdx] == 0 && attr.Back == _eraseAttr.Back)
                                attr = new TextAttribute(attr.Fore, attr.Back, TextAttribute.TextVisibility.Transparent);

                            if (_selectionRect.X + col < 0 || _selectionRect.Y + row < 0 ||
                                _selectionRect.X + col >= dims.Cols || _selectionRect.Y + row >= dims.Rows)
                                continue;

                            UserLib.Video.SetCursorPos((int)(_selectionRect.X + col), (int)(_selectionRect.Y + row));
                            UserLib.Video.SetChar(_clipboardChars[clipIdx], attr);
                        }

                    ShowSelection(true);
                });

                lastMouse = curMouse;
            }
            // After flattening, _selectionRect stays at the drop position, so the selection frame
            // follows the pasted block.
            UserLib.Video.DelLayer(flatten: true);
        }
    }

    /// <summary>
    /// Works like DrawTool but with DrawMouseLine in replace mode. The left button recolors cells
    /// whose colors match _replaceAttr. The right button applies the primary attribute over the
    /// brush rectangle along the mouse path.
    /// </summary>
    private void ReplaceTool(int startButton)
    {
        bool erase = startButton == 1;

        // Start to follow the mouse
        var lastMouse = UserLib.Input.MouseCurrent;
        while(true)
        {
            var curMouse = UserLib.Input.MouseCurrent;
            if (!(erase || curMouse.Buttons[0]) || (erase && !curMouse.Buttons[1]))
                break;

            DrawMouseLine(lastMouse.PixelX, lastMouse.PixelY,
                curMouse.PixelX, curMouse.PixelY, erase, replace: true);
            ShowMouse(true);
            lastMouse = curMouse;
        }
    }

    #endregion

    #region Paint Functions

    /// <summary>
    /// Resets base layer 0 to white on black. No undo snapshot is taken here, so an undo after a
    /// clear restores the canvas saved before the last tool action.
    /// </summary>
    private void ClearCanvas()
    {
        UserLib.Video.ClearText(new TextAttribute(Color16.White, Color16.Black), "base", 0);
    }

    // Add the field frame to the overlay layer
    private void ShowFields(bool show)
    {
        // Field frames live on overlay layer 1. Showing redraws all of them under the overlay
        // lock, and hiding clears that layer to transparent.
        if (show) 
        {
            UserLib.Video.RunLocked(DrawFields, "overlay");
        }
        else 
            UserLib.Video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent), "overlay", 1);
    }

    /// <summary>
    /// Returns the part of _selectionRect that fits the base stack, kept off its last row, for
    /// drawing the frame; the stored selection keeps its full size. With 80 base columns, X = -2
    /// and Cols = 5 give x = 0 and cols = min(5, 82) - 2 = 3.
    /// </summary>
    private Rect ClipSelection()
    {
        if (_selectionRect.X == null) return _selectionRect;

        var x = Math.Max(_selectionRect.X.Value, 0);
        var y = Math.Max(_selectionRect.Y.Value, 0);
        var cols = Math.Min(_selectionRect.Cols.Value,
            UserLib.Video.GetDims("base").Cols - _selectionRect.X.Value);
        // Rows are limited to one less than the space below Y, so the frame never reaches the
        // bottom row of the stack.
        var rows = Math.Min(_selectionRect.Rows.Value,
            UserLib.Video.GetDims("base").Rows - _selectionRect.Y.Value - 1);

        // Negative origins shrink the size by the amount cut off at the left or top edge.
        if (_selectionRect.X.Value < 0)
            cols += _selectionRect.X.Value;
        if (_selectionRect.Y.Value < 0)
            rows += _selectionRect.Y.Value;

        return new Rect(x, y, cols, rows);
    }

    // Show a selection around the selection region 
    private void ShowSelection(bool show)
    {
        // The frame is an inverted box on overlay layer 2, cleared and redrawn under the overlay
        // lock. With no selection the layer is only cleared.
        if (show)
        {
            var invertAttr = new TextAttribute(Color16.Black, Color16.Black, KVideo.TextAttribute.TextVisibility.Invert);
            UserLib.Video.RunLocked(() => {
                UserLib.Video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent), "overlay", 2);

                if (_selectionRect.X != null) 
                {
                    var clipped = ClipSelection();
                    var boxAttr = new UserLib.BoxAttributes(clipped.Cols.Value, clipped.Rows.Value, attr: invertAttr,
                        borderType: 0, x: clipped.X.Value, y: clipped.Y.Value);

                    UserLib.Forms.DrawBox(boxAttr, stackName: "overlay", layerIdx: 2);
                }
            }, "overlay");
        }
        else
            UserLib.Video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent), "overlay", 2);
    }

    // Make the mouse cursor visible
    private void ShowMouse(bool show)
    {
        // The cursor highlight lives on overlay layer 3. Draw and Replace show the whole brush
        // rectangle so the user sees what will be painted, and other tools show one cell. Nothing
        // is redrawn while the mouse is on the status row.
        if (show)
        {
            var curMouse = UserLib.Input.MouseCurrent;
            if (curMouse.Y > 23)
                return;

            var cursorRect = _curTool == ToolType.Draw || _curTool == ToolType.Replace ? GetCursorRect() :
                new Rect(curMouse.X, curMouse.Y, 1, 1);

            UserLib.Video.RunLocked(() =>  {
                UserLib.Video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent), "overlay", 3);
                for(var row = 0; row < cursorRect.Rows; row++)
                    for(var col = 0; col < cursorRect.Cols; col++)
                    {
                        UserLib.Video.SetCursorPos(cursorRect.X.Value + col, cursorRect.Y.Value + row,
                            stackName: "overlay", layerIdx: 3);
                        UserLib.Video.SetChar(attr: new TextAttribute(Color16.LtRed, Color16.Yellow),
                            stackName: "overlay", layerIdx: 3);
                    }
                }, "overlay"
            );
        }
        else
        {
            UserLib.Video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent), "overlay", 3);
        }   
    }

    // Follow a line along mouse movement
    private void DrawMouseLine(int startPixelX, int startPixelY, int endPixelX, int endPixelY,
        bool erase = false, bool replace = false)
    {
        // Samples 1000 evenly spaced points on the pixel line from start to end and turns each
        // into a brush rectangle. A rectangle is painted only when it differs from the previous
        // one, so a run of equal rects paints once. i stops at 999, so the last sample lies 0.999
        // of the way along; the end point starts the next segment while the stroke continues.
        var cursorRect = GetCursorRect(0, 0);
        var lastRect = cursorRect;
        for(var i = 0; i < 1000; i++) 
        {
            // Example: start x 100, end x 140 and i 500 give 100 + 40 * 0.5 = 120.
            int curPixelX = (int)(startPixelX + (endPixelX-(float)startPixelX) * (i / 1000.0f));
            int curPixelY = (int)(startPixelY + (endPixelY-(float)startPixelY) * (i / 1000.0f));
            cursorRect = GetCursorRect(curPixelX, curPixelY);
            if (cursorRect.Equals(lastRect))
                continue;

            for(var row = 0; row < cursorRect.Rows; row++)
                for(var col = 0; col < cursorRect.Cols; col++)
                    DrawChar((int)cursorRect.X + col, (int)cursorRect.Y + row, erase, replace);

            lastRect = cursorRect;
        }
    }

    // Draw a single character in the selected color
    private void DrawChar(int col, int row, bool erase = false, bool replace = false) {
        UserLib.Video.SetCursorPos(col, row);

        // No erase and no replace
        if (erase == false && replace == false)
        {
            UserLib.Video.SetChar(
                chr: _drawChar,
                attr: _primaryAttr
            );
        }

        // Yes erase and no replace
        if (erase && replace == false)
        {
            UserLib.Video.SetChar(
                chr: '\0',
                attr: _eraseAttr
            );
        }

        // No erase and yes replace
        if (erase == false && replace)
        {
            // Each color is swapped on its own. With _replaceAttr white on black and the primary
            // colors light red on blue, a cell in white on cyan becomes light red on cyan.
            var existingAttr = UserLib.Video.GetAttribute(col, row);
            existingAttr.Fore = existingAttr.Fore == _replaceAttr.Fore ? _primaryAttr.Fore : existingAttr.Fore;
            existingAttr.Back = existingAttr.Back == _replaceAttr.Back ? _primaryAttr.Back : existingAttr.Back;
            UserLib.Video.SetChar(
                attr: existingAttr
            );
        }

        // Yes erase and yes replace
        if (erase && replace)
        {
            UserLib.Video.SetChar(
                attr: _primaryAttr
            );
        }
    }

    // Figure out what rectangle the mouse covers
    private Rect GetCursorRect(int? pixelX = null, int? pixelY = null)
    {
        var mouseState = UserLib.Input.MouseCurrent;
        pixelX = pixelX ?? mouseState.PixelX;
        pixelY = pixelY ?? mouseState.PixelY;
        int curCol = MouseState.PixelToCol(pixelX.Value), curRow = MouseState.PixelToRow(pixelY.Value);
        int startX = curCol - _cursorCols / 2, startY = curRow - _cursorRows / 2;
        int curWidth = _cursorCols, curHeight = _cursorRows;

        // Clip
        var clippedX = Math.Max(0, Math.Min(VProcess.Video.GetDims("base").Cols - 1, startX));
        // The row clamp uses Rows - 2 and the height limit uses Rows - 1, so the rectangle never
        // reaches the bottom row.
        var clippedY = Math.Max(0, Math.Min(VProcess.Video.GetDims("base").Rows - 2, startY));
        curWidth -= clippedX - startX;
        curHeight -= clippedY - startY;

        // The width is also cut at the right edge: with 80 columns, a 5 column brush starting at
        // column 78 keeps 2 columns.
        curWidth = Math.Min(curWidth, VProcess.Video.GetDims("base").Cols - clippedX);
        curHeight = Math.Min(curHeight, VProcess.Video.GetDims("base").Rows - 1 - clippedY);

        return new Rect(clippedX, clippedY, curWidth, curHeight);
    }

    // Transfer the selection to the clipboard
    private void CopySelection()
    {
        // Copies chars and attributes from base layer 0 under _selectionRect into two new
        // row-major arrays of Rows * Cols entries, replacing the previous clipboard.
        if (_selectionRect.X == null) return;

        _clipboardChars = new Char[_selectionRect.Rows.Value * _selectionRect.Cols.Value];
        _clipboardAttrs = new TextAttribute[_selectionRect.Rows.Value * _selectionRect.Cols.Value];
        for (var row = 0; row < _selectionRect.Rows; row++)
            for (var col = 0; col < _selectionRect.Cols; col++) 
            {
                _clipboardChars[row * _selectionRect.Cols.Value + col] = 
                    UserLib.Video.GetChar(_selectionRect.X.Value + col, _selectionRect.Y.Value + row, "base", 0);
                _clipboardAttrs[row * _selectionRect.Cols.Value + col] =
                    UserLib.Video.GetAttribute(_selectionRect.X.Value + col, _selectionRect.Y.Value + row, "base", 0);
            }
    }

    #endregion

    #region Screen Setup

    /// <summary>
    /// Overlay layers 1, 2 and 3 hold the field frames, the selection frame and the mouse
    /// highlight. They are added before the Show calls below that clear them to transparent.
    /// </summary>
    private void SetupScreen()
    {
        // Add the overlay layer above the base layer
        UserLib.Video.AddLayer("overlay");
        UserLib.Video.AddLayer("overlay");
        UserLib.Video.AddLayer("overlay");

        ShowFields(false);
        ShowSelection(false);
        ShowMouse(false);

        // The undo stack is sized to the screen so whole layers can be copied between it and base.
        // Base layer 0 is made active because the tools draw on the active layer.
        UserLib.Video.AddStack("paint-undo", UserLib.Video.GetDims().Cols, UserLib.Video.GetDims().Rows);
        UserLib.Video.ActiveStackName = "base";
        UserLib.Video.ActiveLayerIdx = 0;

        ClearCanvas();
        // This first snapshot makes an undo before any stroke restore the blank canvas.
        UserLib.Video.CopyLayer("paint-undo", 0, "base");

        UpdateStatus();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Rebuilds DefaultStatus from the current tool, brush and colors using inline
    /// &lt;&lt;...&gt;&gt; markup. The brush sample is three copies of _drawChar in the primary
    /// colors, and F, B and E are swatches in their colors. Call it after anything that changes
    /// these values.
    /// </summary>
    private void UpdateStatus()
    {
        var foreIdx = Color16.ColorToIdx(_primaryAttr.Fore);
        // Each swatch letter uses index 15 when the swatch color index is 0 and index 0 otherwise,
        // so the letter never matches its background.
        var foreTxt = foreIdx == 0 ? 15 : 0;
        var backIdx = Color16.ColorToIdx(_primaryAttr.Back);
        var backTxt = backIdx == 0 ? 15 : 0;
        var eraseIdx = Color16.ColorToIdx(_eraseAttr.Back);
        var eraseTxt = eraseIdx == 0 ? 15 : 0;
        var toolName = _tools[_curTool].Name;

        var showChar = $"<<A:{foreIdx}:{backIdx}>>{new String(_drawChar, 3)}<<A:black:-1>>";
        var foreStatus = $"<<A:{foreTxt}:{foreIdx}>> F <<A:black:-1>>";
        var backStatus = $"<<A:{backTxt}:{backIdx}>> B <<A:black:-1>>";
        var eraseStatus = $"<<A:{eraseTxt}:{eraseIdx}>> E <<A:black:-1>>";

        DefaultStatus = $"<<J:L>>" +
            $"<<P:12:-1>>Text Paint" +
            $"<<J:R>><<R:-11:0>>\x07 [{toolName}] {showChar} {foreStatus} {backStatus} {eraseStatus} \x07"; 
    }
   
    // Show a dialog to select a tool
    private void ShowToolDialog(VThread vthread)
    {
        // Shows a settings dialog on a new layer of the overlay stack. Each pass hit-tests the
        // fields shown for the current tool and opens sub-dialogs, then an inner finally redraws
        // every value. The outer finally removes the layer and restores the previous active stack,
        // even when the thread is terminated.
        var video = VProcess.Video;
        ShowMouse(false);
        
        // Set to the overlay stack
        var prevStack = video.ActiveStackName;
        video.ActiveStackName = "overlay";

        // Draw dialog box
        video.AddLayer(null, true);
        video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent));

        var dialogBoxAttr = Styles.LgSelectBoxAttributes.Copy(cols: 50, title: "Tool Options", centerX: true);
        var dialogButtons = UserLib.ButtonAttribute.GenList(new  List<string>{"Close"});

        // Draw base dialog box
        var dialogBorder = new Rect(dialogBoxAttr.X, dialogBoxAttr.Y, dialogBoxAttr.Cols, dialogBoxAttr.Rows);
        var toolLabel = new Rect(dialogBorder.X + 17, dialogBorder.Y + 2, dialogBorder.Cols - 20, 1);
        var foreColors = new Rect(dialogBorder.X + 17, dialogBorder.Y + 4, 9, 1);
        var backColors = new Rect(dialogBorder.X + 28, dialogBorder.Y + 4, 9, 1);
        var eraseColors = new Rect(dialogBorder.X + 17, dialogBorder.Y + 6, 9, 1);
        var brushChar = new Rect(dialogBorder.X + 17, dialogBorder.Y + 8, 9, 1);
        // brushChar, boxChar, replaceFore and fieldLabel share row Y + 8, and borderChar shares Y
        // + 10 with the size fields. Each is hit-tested and drawn only for its own tool, so they
        // never compete.
        var boxChar = new Rect(dialogBorder.X + 17, dialogBorder.Y + 8, 9, 1);
        var borderChar = new Rect(dialogBorder.X + 17, dialogBorder.Y + 10, 9, 1);
        var replaceFore = new Rect(dialogBorder.X + 17, dialogBorder.Y + 8, 9, 1);
        var replaceBack = new Rect(dialogBorder.X + 28, dialogBorder.Y + 8, 9, 1);
        var fieldLabel = new Rect(dialogBorder.X + 17, dialogBorder.Y + 8, dialogBorder.Cols - 20, 1);
        var brushWidth = new Rect(dialogBorder.X + 18, dialogBorder.Y + 10, 3, 1);
        var brushHeight = new Rect(dialogBorder.X + 26, dialogBorder.Y + 10, 3, 1);
        var brushHotkeys = new Rect(dialogBorder.X + 17, dialogBorder.Y + 12, 10, 1);

        try
        {
            // The first pass uses an empty event, so nothing is hit and the finally block only
            // draws the initial values.
            var inputEvent = new InputEvent();
            ToolType? prevTool = null;
            while(true)
            {
                // The box and buttons are redrawn only when the tool changes, which wipes the
                // fields of the previous tool, since each tool shows different rows.
                if (_curTool != prevTool) 
                {
                    UserLib.Forms.DrawBox(dialogBoxAttr);
                    UserLib.Forms.DrawButtons(dialogBoxAttr.Y + dialogBoxAttr.Rows - 3, dialogButtons, 8, 6, 0);
                    prevTool = _curTool;
                }

                try {
                    // Tool Selection
                    if (UserLib.CheckRect(inputEvent, default(KeyPressed), toolLabel))
                        SelectTool(vthread);

                    // Tool color selection
                    if (UserLib.CheckRect(inputEvent, default(KeyPressed), foreColors))
                        ShowPaletteDialog(true, ref _primaryAttr, "Foreground Color");
                    if (UserLib.CheckRect(inputEvent, default(KeyPressed), backColors))
                        ShowPaletteDialog(false, ref _primaryAttr, "Background Color");
                    if (UserLib.CheckRect(inputEvent, default(KeyPressed), eraseColors))
                        ShowPaletteDialog(false, ref _eraseAttr, "Erase Color");

                    if (_curTool == ToolType.Draw || _curTool == ToolType.Replace) 
                    {
                        // Cursor size selection
                        for (var idx = 0; idx < 2; idx++) 
                        {
                            string setStr = idx == 0 ? _cursorCols.ToString() : _cursorRows.ToString();
                            var setRect = idx == 0 ? brushWidth : brushHeight;
                            // Clicking a size field edits it in place, and Enter commits the text.
                            // A click elsewhere also commits it and replaces inputEvent with that
                            // click, so the checks later in this pass still see it.
                            if (UserLib.Forms.ProcessInputField(inputEvent, setRect, setStr, out var setResult)) 
                            {
                                if (setResult.Type == UserLib.InputResult.ResultType.Enter)
                                    setStr = setResult.Text;
                                if (setResult.Type == UserLib.InputResult.ResultType.Mouse) 
                                {
                                    setStr = setResult.Text;
                                    inputEvent = setResult.MouseEvent.Value;
                                }

                                // Sizes are clamped to 1 to 20, and text that does not parse sets
                                // 1; for example "35" gives 20 and "x" gives 1.
                                if (idx == 0)
                                {
                                    try {
                                        _cursorCols = Math.Max(1, Math.Min(20, int.Parse(setStr)));
                                    }
                                    catch {
                                        _cursorCols = 1;
                                    }
                                }
                                if (idx == 1) 
                                {
                                    try {
                                        _cursorRows = Math.Max(1, Math.Min(20, int.Parse(setStr)));
                                    }
                                    catch {
                                        _cursorRows = 1;
                                    }
                                }
                            }
                        }

                        // The one-cell hot spots just left of and just right of each three-cell
                        // size field step the size down or up, staying within 1 to 20.
                        if (UserLib.CheckRect(inputEvent, default(KeyPressed), new Rect(brushWidth.X - 1, brushWidth.Y, 1, 1)))
                            _cursorCols = Math.Max(_cursorCols - 1, 1);

                        if (UserLib.CheckRect(inputEvent, default(KeyPressed), new Rect(brushWidth.X + 3, brushWidth.Y, 1, 1)))
                            _cursorCols = Math.Min(_cursorCols + 1, 20);

                        if (UserLib.CheckRect(inputEvent, default(KeyPressed), new Rect(brushHeight.X - 1, brushHeight.Y, 1, 1)))
                            _cursorRows = Math.Max(_cursorRows - 1, 1);

                        if (UserLib.CheckRect(inputEvent, default(KeyPressed), new Rect(brushHeight.X + 3, brushHeight.Y, 1, 1)))
                            _cursorRows = Math.Min(_cursorRows + 1, 20);
                    }

                    if (_curTool == ToolType.Draw) 
                    {
                        // Draw character selection
                        if (UserLib.CheckRect(inputEvent, default(KeyPressed), brushChar))
                            SelectChar(ref _drawChar, "Draw");
                        if (UserLib.CheckRect(inputEvent, default(KeyPressed), brushHotkeys))
                            ShowHotkeysDialog();
                    }

                    if (_curTool == ToolType.Box) 
                    {
                        // Box character selection
                        if (UserLib.CheckRect(inputEvent, default(KeyPressed), boxChar))
                            SelectChar(ref _boxChar, "Box");
                        if (UserLib.CheckRect(inputEvent, default(KeyPressed), borderChar))
                            ShowBorderDialog(ref _boxBorder);
                    }

                    if (_curTool == ToolType.Field)
                    {
                        // Field type selection
                        if (UserLib.CheckRect(inputEvent, default(KeyPressed), fieldLabel))
                            SelectField(vthread);
                    }

                    if (_curTool == ToolType.Replace)
                    {
                        // Replacement colors
                        if (UserLib.CheckRect(inputEvent, default(KeyPressed), replaceFore))
                            ShowPaletteDialog(true, ref _replaceAttr, "Foreground Replace Color");
                        if (UserLib.CheckRect(inputEvent, default(KeyPressed), replaceBack))
                            ShowPaletteDialog(false, ref _replaceAttr, "Background Replace Color");
                    }

                    // Close returns at once; the inner finally still redraws the fields, then the
                    // outer finally removes the dialog layer.
                    int buttonIdx = UserLib.CheckButtons(inputEvent, dialogButtons);
                    if (buttonIdx == 0)
                        return;
                }
                finally 
                {
                    // These draws run after every pass, including the one that returns, so values
                    // changed by sub-dialogs show immediately.
                    UserLib.Forms.DrawInputField(dialogBoxAttr.X + 3, dialogBoxAttr.Y + 2, toolLabel, 
                        new TextAttribute(Color16.White, Color16.Black), "Active Tool:", _tools[_curTool].Name);
                    // Prints a marker in the last cell of the tool field.
                    UserLib.Video.Print($"<<P:{toolLabel.X + toolLabel.Cols - 1}:{toolLabel.Y}>><<A:gray:black>>\u001F");

                    UserLib.Forms.DrawInputField(dialogBoxAttr.X + 3, dialogBoxAttr.Y + 4, foreColors,
                        _primaryAttr, "Tool Colors:", new string('Û', 9));
                    UserLib.Forms.DrawInputField(dialogBoxAttr.X + 28, dialogBoxAttr.Y + 4, backColors, 
                        _primaryAttr, "", new String('\0', 9));
                    UserLib.Forms.DrawInputField(dialogBoxAttr.X + 3, dialogBoxAttr.Y + 6, eraseColors, 
                        _eraseAttr, "Erase Color:", new String('\0', 9));

                    if (_curTool == ToolType.Draw) 
                    {
                        UserLib.Forms.DrawInputField(dialogBoxAttr.X + 3, dialogBoxAttr.Y + 8, brushChar, 
                            new TextAttribute(Color16.White, Color16.Black), "Brush Char:", new String(_drawChar, 9));
                        UserLib.Forms.DrawInputField(dialogBoxAttr.X + 3, dialogBoxAttr.Y + 10, brushWidth, 
                            new TextAttribute(Color16.White, Color16.Black), "Brush Size:", _cursorCols.ToString());
                        UserLib.Video.Print(
                            $"<<P:{brushWidth.X - 1}:{brushWidth.Y}>>\x11" +
                            $"<<P:{brushWidth.X + 3}:{brushWidth.Y}>>\x10");
                        UserLib.Forms.DrawInputField(dialogBoxAttr.X + 23, dialogBoxAttr.Y + 10, brushHeight, 
                            new TextAttribute(Color16.White, Color16.Black), "X ", _cursorRows.ToString());
                        UserLib.Video.Print($"<<P:{brushHeight.X - 1}:{brushHeight.Y}>>\x11" +
                            $"<<P:{brushHeight.X + 3}:{brushHeight.Y}>>\x10");
                        UserLib.Forms.DrawInputField(dialogBoxAttr.X + 3, dialogBoxAttr.Y + 12, brushHotkeys,
                            new TextAttribute(Color16.White, Color16.Black), "Hotkeys:", new String(_hotkeyChars));
                    }

                    if (_curTool == ToolType.Box) 
                    {
                        UserLib.Forms.DrawInputField(dialogBoxAttr.X + 3, dialogBoxAttr.Y + 8, boxChar, 
                            new TextAttribute(Color16.White, Color16.Black), "Background:", new String(_boxChar, 9));
                        UserLib.Forms.DrawInputField(dialogBoxAttr.X + 3, dialogBoxAttr.Y + 10, borderChar, 
                            new TextAttribute(Color16.White, Color16.Black), "Border:", getBorderSample(_boxBorder));
                    }

                    if (_curTool == ToolType.Field) 
                    {
                        UserLib.Forms.DrawInputField(dialogBoxAttr.X + 3, dialogBoxAttr.Y + 8, fieldLabel,
                            new TextAttribute(Color16.White, Color16.Black), "Field:", _curField.TagType.Name);
                    }

                    if (_curTool == ToolType.Replace)
                    {
                        UserLib.Forms.DrawInputField(dialogBoxAttr.X + 3, dialogBoxAttr.Y + 8, replaceFore, _replaceAttr, 
                            "Replace:", new String('Û', 9));
                        UserLib.Forms.DrawInputField(dialogBoxAttr.X + 28, dialogBoxAttr.Y + 8, replaceBack, 
                            _replaceAttr, "", new String('\0', 9));
                        UserLib.Forms.DrawInputField(dialogBoxAttr.X + 3, dialogBoxAttr.Y + 10, brushWidth, 
                            new TextAttribute(Color16.White, Color16.Black), "Brush Size:", _cursorCols.ToString());
                        UserLib.Video.Print(
                            $"<<P:{brushWidth.X - 1}:{brushWidth.Y}>>\x11" +
                            $"<<P:{brushWidth.X + 3}:{brushWidth.Y}>>\x10");
                        UserLib.Forms.DrawInputField(dialogBoxAttr.X + 23, dialogBoxAttr.Y + 10, brushHeight, 
                            new TextAttribute(Color16.White, Color16.Black), "X ", _cursorRows.ToString());
                        UserLib.Video.Print($"<<P:{brushHeight.X - 1}:{brushHeight.Y}>>\x11" +
                            $"<<P:{brushHeight.X + 3}:{brushHeight.Y}>>\x10");
                    }
                }

                // Check for input
                inputEvent = UserLib.Input.GetInputEvent();
            }
        }
        finally 
        {
            video.DelLayer(null, null, false);
            video.ActiveStackName = prevStack;
        }
    }

    /// <summary>
    /// Lets the user pick a foreground or background color for attr. The choice is held in curAttr
    /// and written back through the ref only on OK or a double-click, while Cancel returns with
    /// attr unchanged. The other color and the visibility are taken from the incoming attr.
    /// </summary>
    private void ShowPaletteDialog(bool fore, ref TextAttribute attr, string title)
    {
        var video = VProcess.Video;

        // Set to the overlay stack
        var prevStack = video.ActiveStackName;
        video.ActiveStackName = "overlay";

        // Draw dialog box
        video.AddLayer(null, true);
        video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent));
        var dialogBoxAttr = Styles.PaletteBoxAttributes.Copy(title: $"Color Selection: {title}");
        UserLib.Forms.DrawBox(dialogBoxAttr);
        var dialogButtons = UserLib.ButtonAttribute.GenList(new List<String>{"OK", "Cancel"});
        UserLib.Forms.DrawButtons(dialogBoxAttr.Y + dialogBoxAttr.Rows - 3, dialogButtons, 8, 6, 0);

        try 
        {
            var inputEvent = new InputEvent();
            var curAttr = attr;
            while(true)
            {
                // Button selection
                var buttonIdx = UserLib.CheckButtons(inputEvent, dialogButtons);
                // Any button ends the dialog: index 0 is OK and commits, and any other index
                // discards.
                if (buttonIdx > -1) 
                {
                    if (buttonIdx == 0)
                        attr = curAttr;
                    return;
                }

                // Draw the color blocks and check for selection
                for(var colorIdx = 0; colorIdx < 32; colorIdx++) 
                {
                    var boxX = dialogBoxAttr.X + 4 + (colorIdx % 8) * 8;
                    var boxY = dialogBoxAttr.Y + 3 + (colorIdx % 16 / 8) * 5;
                    var curColor = fore ? curAttr.Fore : curAttr.Back;
                    var colorBoxAttr = new UserLib.BoxAttributes(cols: 6, rows: 3, 
                        attr: new TextAttribute(Color16.White, Color16.IdxToColor(colorIdx % 16)),
                        borderType: 0, x: boxX, y: boxY);
                    var selectAttr = new UserLib.BoxAttributes(cols: 8, rows: 5, 
                        attr: new TextAttribute(Styles.PaletteBoxAttributes.Attr.Back, Styles.PaletteBoxAttributes.Attr.Back),
                        borderType: 2, x: boxX - 1, y: boxY - 1);
                    
                    // Check display color for selection
                    if (colorIdx < 16 && UserLib.CheckRect(inputEvent, default(KeyPressed), colorBoxAttr.Rect)) 
                    {
                        if (fore)
                            curAttr = new TextAttribute(Color16.IdxToColor(colorIdx % 16), attr.Back, attr.Visibility);
                        else 
                            curAttr = new TextAttribute(attr.Fore, Color16.IdxToColor(colorIdx % 16), attr.Visibility);

                        // Double-click is same as OK button
                        if (inputEvent.Mouse.Value.DoubleClick)
                        {
                            attr = curAttr;
                            return;
                        }
                    }

                    if (colorIdx > 15)
                        UserLib.Video.RunLocked(() => {
                            // The frame around the chosen color gets a black foreground to mark
                            // it, while the others use the dialog background for both colors.
                            if (Color16.IdxToColor(colorIdx % 16) == curColor) 
                                selectAttr = selectAttr.Copy(attr: 
                                    new TextAttribute(Color16.Black, Styles.PaletteBoxAttributes.Attr.Back));
                            
                            UserLib.Forms.DrawBox(selectAttr);
                            UserLib.Forms.DrawBox(colorBoxAttr);
                        });
                }

                inputEvent = UserLib.Input.GetInputEvent();
            }
        }
        finally 
        {
            video.DelLayer(null, null, false);
            video.ActiveStackName = prevStack;
        }
    }

    /// <summary>
    /// Lets the user pick one of the border types 0 to 3 for the ref border. OK or a double-click
    /// commits, and Cancel leaves it unchanged.
    /// </summary>
    private void ShowBorderDialog(ref int border)
    {
        var video = VProcess.Video;

        // Set to the overlay stack
        var prevStack = video.ActiveStackName;
        video.ActiveStackName = "overlay";

        // Draw dialog box
        video.AddLayer(null, true);
        video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent));
        var dialogBoxAttr = Styles.PaletteBoxAttributes.Copy(title: "Border Selection");
        UserLib.Forms.DrawBox(dialogBoxAttr);
        var dialogButtons = UserLib.ButtonAttribute.GenList(new List<String>{"OK", "Cancel"});
        UserLib.Forms.DrawButtons(dialogBoxAttr.Y + dialogBoxAttr.Rows - 3, dialogButtons, 8, 6, 0);

        try 
        {
            var inputEvent = new InputEvent();
            var setIdx = border;
            while(true)
            {
                // Button selection
                var buttonIdx = UserLib.CheckButtons(inputEvent, dialogButtons);
                if (buttonIdx == 0)
                {
                    border = setIdx;
                    return;
                }
                if (buttonIdx == 1)
                    return;

                // Draw the border blocks and check for selection
                for(var borderIdx = 0; borderIdx < 12; borderIdx++) 
                {
                    // Passes 0 to 3 hit-test, 4 to 7 draw all four samples, and 8 to 11 redraw
                    // only the chosen one. Frames are 17 wide at a 16 column step, so neighbors
                    // share a column, and drawing the chosen frame last keeps its marked edge on
                    // top. For sample 1 the frame spans X + 18 to X + 34, and sample 2's frame
                    // starts at X + 34.
                    if (borderIdx > 7 && borderIdx % 4 != setIdx) continue;
                    var boxX = dialogBoxAttr.X + 4 + (borderIdx % 4) * 16;
                    var boxY = dialogBoxAttr.Y + 3;
                    var selectAttr = new UserLib.BoxAttributes(cols: 17, rows: 8, 
                        attr: new TextAttribute(Styles.PaletteBoxAttributes.Attr.Back, Styles.PaletteBoxAttributes.Attr.Back),
                        borderType: 2, x: boxX - 2, y: boxY - 1);
                    var borderBoxAttr = new UserLib.BoxAttributes(cols: 13, rows: 6, 
                        attr: new TextAttribute(Color16.LtCyan, Color16.Blue),
                        borderType: borderIdx % 4, x: boxX, y: boxY);
                    
                    // Check display border for selection
                    if (borderIdx < 4 && UserLib.CheckRect(inputEvent, default(KeyPressed), borderBoxAttr.Rect)) 
                    {
                        setIdx = borderIdx % 4;

                        // Double-click is same as OK button
                        if (inputEvent.Mouse.Value.DoubleClick)
                        {
                            border = setIdx;
                            return;
                        }
                    }

                    if (borderIdx > 3)
                        UserLib.Video.RunLocked(() => {
                            if (setIdx == borderIdx % 4)
                                selectAttr = selectAttr.Copy(attr: 
                                    new TextAttribute(Color16.Black, Styles.PaletteBoxAttributes.Attr.Back));
                            UserLib.Forms.DrawBox(selectAttr);
                            UserLib.Forms.DrawBox(borderBoxAttr);
                        });
                }

                inputEvent = UserLib.Input.GetInputEvent();
            }
        }
        finally 
        {
            video.DelLayer(null, null, false);
            video.ActiveStackName = prevStack;
        }
    }

    // Show the brush hotkey dialog
    private void ShowHotkeysDialog()
    {
        // Shows the ten hotkey brushes in two rows of five, each labeled with the digit key that
        // picks it in Main. Clicking one opens SelectChar on that array slot. Load Preset starts
        // SelectPreset through VProcess.StartMethod, which may replace the whole array.
        var video = VProcess.Video;

        // Set to the overlay stack
        var prevStack = video.ActiveStackName;
        video.ActiveStackName = "overlay";

        // Draw dialog box
        video.AddLayer(null, true);
        video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent));
        var dialogBoxAttr = Styles.PaletteBoxAttributes.Copy(cols: 51, title: "Brush Hotkeys", centerX: true);
        UserLib.Forms.DrawBox(dialogBoxAttr);
        var dialogButtons = UserLib.ButtonAttribute.GenList(new List<String>{"Load Preset", "Close"});
        UserLib.Forms.DrawButtons(dialogBoxAttr.Y + dialogBoxAttr.Rows - 3, dialogButtons, 8, 6, 0);

        try 
        {
            var inputEvent = new InputEvent();
            while(true)
            {
                // Button selection
                var buttonIdx = UserLib.CheckButtons(inputEvent, dialogButtons);
                if (buttonIdx == 0)
                    VProcess.StartMethod(SelectPreset);
                if (buttonIdx == 1)
                    return;

                // Draw the brushes and check for selection
                for(var hotkeyIdx = 0; hotkeyIdx < 10; hotkeyIdx++) 
                {
                    var boxX = dialogBoxAttr.X + 4 + (hotkeyIdx % 5) * 9;
                    // Slot 6 sits at column 1 of row 1, at X + 13 and Y + 8, and is labeled 7, the
                    // key Main maps back to slot 6.
                    var boxY = dialogBoxAttr.Y + 3 + (hotkeyIdx / 5) * 5;
                    var shortcutBoxAttr = new UserLib.BoxAttributes(cols: 7, rows: 3, 
                        attr: new TextAttribute(Color16.White, Color16.Black),
                        borderType: 0, x: boxX, y: boxY, backChar: _hotkeyChars[hotkeyIdx]);
                    
                    // Modify the selected hotkey
                    if (UserLib.CheckRect(inputEvent, default(KeyPressed), shortcutBoxAttr.Rect)) 
                    {
                        SelectChar(ref _hotkeyChars[hotkeyIdx], 
                            $"Hotkey {(hotkeyIdx + 1) % 10}");
                        // The box is rebuilt with the new character so this pass draws the updated
                        // brush.
                        shortcutBoxAttr = shortcutBoxAttr.Copy(backChar: _hotkeyChars[hotkeyIdx]);
                    }

                    UserLib.Video.RunLocked(() => {
                        UserLib.Forms.DrawBox(shortcutBoxAttr);
                        // The digit is printed on the row below the 3-row box, in the middle of
                        // its 7 columns.
                        UserLib.Video.Print(
                            $"<<P:{boxX + 3}:{boxY + 3}>>{(hotkeyIdx + 1) % 10}");
                    });
                }

                inputEvent = UserLib.Input.GetInputEvent();
            }
        }
        finally 
        {
            video.DelLayer(null, null, false);
            video.ActiveStackName = prevStack;
        }
    }

    // Select a tool from the tool list
    private void SelectTool(VThread vthread) 
    {
        // Lists tool names in the order of the _tools keys and preselects the current tool. On OK
        // the chosen row is mapped back through the same list, so row index and tool stay in step.
        var list = new List<int>{ 36 };
        var tableCols = UserLib.TableColAttribute.GenList(list, attr: new TextAttribute(Color16.White, Color16.Cyan));
        var listButtons = UserLib.ButtonAttribute.GenList(new List<String>{"OK", "Cancel"});

        var rows = new List<List<string>>();
        var toolList = new List<ToolType>(_tools.Keys);
        foreach (var t in toolList)
            rows.Add(new List<string>{_tools[t].Name});

        var selectAttributes = new UserLib.SelectAttributes(
            Styles.SmSelectBoxAttributes.Copy(title: "Select Tool"), 
            rows, Color16.Blue, tableCols, selectRow: toolList.IndexOf(_curTool));

        var result = vthread.VProcess.UserLib.Forms.ShowSelectDialog(selectAttributes, listButtons);
        if (result.Confirmed) 
        {
            _curTool = toolList[result.SelectAttributes.SelectRow];
        }
    }

    // Select a character from the character set:
    private void SelectChar(ref char activeChar, string title) 
    {
        // Shows character codes 0 to 255 as a 16 by 16 grid under an empty header row and returns
        // the choice through ref. Codes are row * 16 + column, so code 65 is row 4, column 1.
        // Cancel leaves activeChar unchanged.
        var list = new List<int>{ 48 };
        var majTableCols = UserLib.TableColAttribute.GenList(list, new TextAttribute(Color16.Black, Color16.Gray),
            UserLib.TableColAttribute.TextAlignment.Center);
        var minTableCols = UserLib.TableColAttribute.GenList(
            new List<int>{ 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3},
            attr: new TextAttribute(Color16.LtYellow, Color16.Gray));
        var listButtons = UserLib.ButtonAttribute.GenList(new List<String>{"OK", "Cancel"});

        var rows = new List<List<string>>();
        rows.Add(new List<string>{""});
        
        for (var row = 0; row < 16; row++)
        {
            rows.Add(new List<string>());
            for(var col = 0; col < 16; col++)
            {
                var curChar = (char)(row * 16 + col);
                rows[row + 1].Add($" {curChar} ");
            }
        }

        var activeRow = activeChar / 16;
        var activeCol = activeChar % 16;
        var selectAttributes = new UserLib.SelectAttributes(
            Styles.CharacterBoxAttributes.Copy(title: "Character Selection: " + title), 
            rows, Color16.Blue, minTableCols, majTableCols, headerMargin: 1, selectRow: activeRow, selectCol: activeCol,
            colMode: true);

        var result = VProcess.UserLib.Forms.ShowSelectDialog(selectAttributes, listButtons);
        if (result.Confirmed) 
        {
            activeChar = (char)(result.SelectAttributes.SelectRow * 16 + result.SelectAttributes.SelectCol);
        }
    } 

    // Select a field from the existing fields
    private void SelectField(VThread vthread) 
    {
        // Lists the child tag types of Screen as rows of name, ID and id attribute, and preselects
        // the row whose ID the current template is a type of; activeRow is 1 when none match. On
        // OK a new template is built from the chosen ID and id value.
        var list = new List<int>{ 30, 0, 0 };
        var tableCols = UserLib.TableColAttribute.GenList(list, attr: new TextAttribute(Color16.White, Color16.Cyan));
        var listButtons = UserLib.ButtonAttribute.GenList(new List<String>{"OK", "Cancel"});

        var rows = new List<List<string>>();
        int activeRow = 1;
        foreach (var name in TagType.GetType("Screen").Children) 
        {
            var tag = new Tag(name);
            var row = new List<String>{tag.TagType.Name, tag.TagType.ID, tag.GetAttribute<String>("id") ?? ""};
            rows.Add(row);
            if (_curField.IsTypeOf(row[1]))
                activeRow = rows.Count - 1;
        }

        var selectAttributes = new UserLib.SelectAttributes(
            Styles.SmSelectBoxAttributes.Copy(title: "Select Field"), 
            rows, Color16.Blue, tableCols, selectRow: activeRow);

        var result = vthread.VProcess.UserLib.Forms.ShowSelectDialog(selectAttributes, listButtons);
        if (result.Confirmed) 
        {
            _curField = new Tag(rows[result.SelectAttributes.SelectRow][1],
                new Dictionary<string, object>{ 
                    {"id", rows[result.SelectAttributes.SelectRow][2] }
                }
            );
        }
    }

     // Select one of the presets
    private void SelectPreset(VThread vthread) 
    {
        // Builds one row per preset, labeled with its index and characters. OK replaces all ten
        // hotkeys with a copy of the chosen preset.
        var list = new List<int>{ 36 };
        var tableCols = UserLib.TableColAttribute.GenList(list, attr: new TextAttribute(Color16.White, Color16.Cyan));
        var listButtons = UserLib.ButtonAttribute.GenList(new List<String>{"OK", "Cancel"});
        var rows = Enumerable.Range(0, _presets.Length).Select(x => new List<string>{$"Preset {x}: {_presets[x]}"}).ToList();

        var selectAttributes = new UserLib.SelectAttributes(
            Styles.SmSelectBoxAttributes.Copy(title: "Select Preset"), 
            rows, Color16.Blue, tableCols);

        var result = vthread.VProcess.UserLib.Forms.ShowSelectDialog(selectAttributes, listButtons);
        if (result.Confirmed)
            _hotkeyChars = _presets[result.SelectAttributes.SelectRow].ToCharArray();
    }

    /// <summary>
    /// Clears overlay layer 1 and draws each field as a white-on-blue box at its rect. The tag type
    /// name goes in the top-left cell, cut to the box width. Every entry in _fields must carry a
    /// Rect under "rect".
    /// </summary>
    private void DrawFields()
    {
        UserLib.Video.ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent), "overlay", 1);
        foreach(var f in _fields)
        {
            var fieldRect = (Rect)f.Attributes["rect"];
            var boxAttr = new UserLib.BoxAttributes(fieldRect.Cols.Value, fieldRect.Rows.Value, 
                new TextAttribute(Color16.White, Color16.Blue), 0, x: fieldRect.X, y: fieldRect.Y);
            UserLib.Forms.DrawBox(boxAttr, stackName: "overlay", layerIdx: 1);

            UserLib.Video.SetCursorPos(fieldRect.X.Value, fieldRect.Y.Value, stackName: "overlay", layerIdx: 1);
            UserLib.Video.PrintString(TruncateTag(f, fieldRect.Cols.Value), attr: boxAttr.Attr, stackName: "overlay", layerIdx: 1);
        }
    }

    /// <summary>
    /// Builds a nine-character preview of a border type for the tool dialog: top-left corner, two
    /// horizontals and top-right, a space, then the same for the bottom edge.
    /// </summary>
    private string getBorderSample(int border)
    {
        string text = UserLib.Forms.GetBorderChar(border, UserLib.BorderDirection.TL).ToString();
        text += UserLib.Forms.GetBorderChar(border, UserLib.BorderDirection.Horiz).ToString();
        text += UserLib.Forms.GetBorderChar(border, UserLib.BorderDirection.Horiz).ToString();
        text += UserLib.Forms.GetBorderChar(border, UserLib.BorderDirection.TR).ToString();
        text += " ";
        text += UserLib.Forms.GetBorderChar(border, UserLib.BorderDirection.BL).ToString();
        text += UserLib.Forms.GetBorderChar(border, UserLib.BorderDirection.Horiz).ToString();
        text += UserLib.Forms.GetBorderChar(border, UserLib.BorderDirection.Horiz).ToString();
        text += UserLib.Forms.GetBorderChar(border, UserLib.BorderDirection.BR).ToString();
        return text;
    }

    #endregion

    #region Callbacks

    /// <summary>
    /// Each dialog callback rebuilds the status line afterwards, because its dialog can change the
    /// tool, brush or colors shown there.
    /// </summary>
    private void CallbackToolDialog(VThread vthread)
    {
        ShowToolDialog(vthread);
        UpdateStatus();
    }

    private void CallbackBrushDialog(VThread vthread)
    {
        SelectChar(ref _drawChar, "Draw");
        UpdateStatus();
    }

    private void CallbackForeDialog(VThread vthread)
    {
        ShowPaletteDialog(true, ref _primaryAttr, "Foreground Color");
        UpdateStatus();
    }

    private void CallbackBackDialog(VThread vthread)
    {
        ShowPaletteDialog(false, ref _primaryAttr, "Background Color");
        UpdateStatus();
    }

    private void CallbackEraseDialog(VThread vthread)
    {
        ShowPaletteDialog(false, ref _eraseAttr, "Erase Color");
        UpdateStatus();
    }

    /// <summary>
    /// Returns the tag type name cut to cols characters; an 8 character name in a 5 column field
    /// becomes its first 5.
    /// </summary>
    private string TruncateTag(Tag tag, int cols)
    {
        var outputText = tag.TagType.Name;
        if (cols <= outputText.Length)
            outputText = outputText.Substring(0, cols);

        return outputText;
    }

    # region Shortcut Key Callbacks

    /// <summary>
    /// Hides the cursor highlight before the question dialog. Result 0 is the OK button, the only
    /// answer that clears.
    /// </summary>
    private void CallbackClear(VThread vthread)
    {
        var listButtons = UserLib.ButtonAttribute.GenList(new List<String>{"OK", "Cancel"});

        ShowMouse(false);
        var result = vthread.VProcess.UserLib.Forms.ShowQuestionDialog(
            Styles.ConfirmBoxAttributes, "Clear Canvas?", listButtons);

        if (result == 0)
            ClearCanvas();
    }

    /// <summary>
    /// Stores a clone of base layer 0 and a copy of the field list as an Image file in the parent
    /// directory of the chosen path. A null path skips saving, and the parent node must be a
    /// VFS.Directory for the cast to succeed.
    /// </summary>
    private void CallbackSave(VThread vthread)
    {
        ShowMouse(false);
        var path = UserLib.Forms.ShowFileDialog(Styles.LgSelectBoxAttributes.Copy(title: "Save File"),
            "/Images", "OK", true, false, false);

        if (path != null)
        {
            var image = new Image() 
            {
                Layer = (Layer)UserLib.Video.GetLayer("base", 0).Clone(),
                Tags = new List<Tag>(_fields)
            };

            ((VFS.Directory)_vfs.GetNode(VFS.GetPathParent(path))).AddFile(VFS.GetPathChild(path), image);
        }
    }

    /// <summary>
    /// Installs a clone of the stored layer as base layer 0 and a new list of its tags as _fields,
    /// so the canvas and field list are not the objects held by the file. A null path leaves
    /// everything as it was.
    /// </summary>
    private void CallbackLoad(VThread vthread)
    {
        ShowMouse(false);
        var path = UserLib.Forms.ShowFileDialog(Styles.LgSelectBoxAttributes.Copy(title: "Load File"),
            "/Images", "OK", false, true, false);

        if (path != null)
        {
            var image = ((VFS.Directory)_vfs.GetNode(VFS.GetPathParent(path))).GetFile(VFS.GetPathChild(path)).GetValue<Image>();
            UserLib.Video.SetLayer((Layer)image.Layer.Clone(), "base", 0);
            _fields = new List<Tag>(image.Tags);
        }
    }

    /// <summary>
    /// Restores base layer 0 from the snapshot Main takes before each tool action, so repeated
    /// undos restore the same snapshot.
    /// </summary>
    private void CallbackUndo(VThread vthread)
    {
        UserLib.Video.CopyLayer("base", 0, "paint-undo");
    }

    /// <summary>
    /// Exit only happens through this state change, since the main loop has no other way out. A
    /// Cancel leaves the state as it was.
    /// </summary>
    private void CallbackQuit(VThread vthread)
    {
        var listButtons = UserLib.ButtonAttribute.GenList(new List<String>{"OK", "Cancel"});
        ShowMouse(false);
        var result = vthread.VProcess.UserLib.Forms.ShowQuestionDialog(
            Styles.ConfirmBoxAttributes, "Do you really want to Exit?", listButtons);

        if (result == 0)
            VThread.State = VThread.ThreadState.Terminate;
    }

    #endregion

    #region Debug Callbacks

    /// <summary>
    /// Debug command that prints a host file onto the canvas. PNG and JPEG files are decoded with a
    /// Unity Texture2D and converted from pixels, and .ans files from their raw bytes. The
    /// extension check is case-insensitive, and other types are logged and ignored. Conversion and
    /// printing run through VProcess.StartMethod, and a null result is logged as an error.
    /// </summary>
    private void CallbackImport(string[] args)
    {
        Func<string> convert = null;

        var isImage = Regex.Match(args[0].ToLower(), @"((\.png)|(\.jpg)|(\.jpeg))$").Success;
        if (isImage) 
        {
            // The 1 by 1 size is only a start, because LoadImage resizes the texture to the
            // decoded image.
            var newTexture = new Texture2D(1, 1);
            var fileData = File.ReadAllBytes(args[0]);
            newTexture.LoadImage(fileData);

            var pixels = newTexture.GetPixels();
            var width = newTexture.width;
            var height = newTexture.height;
            convert = () => UserLib.Video.ImgToFormatString(pixels, width, height);
        }

        var isANS = Regex.Match(args[0].ToLower(), @"((\.ans))$").Success;
        if (isANS)
        {
            var data = File.ReadAllBytes(args[0]);
            convert = () => UserLib.Video.ANSToFormatString(data);
        }

        if (convert == null) 
        {
            UGame.Log($"Unsupported file type: {args[0]}", UGame.LogLevel.Debug);
            return;
        }

        VProcess.StartMethod((vthread) => {
            var mediaString = convert();
            if (mediaString == null)
            {
                UGame.Log($"Error importing {args[0]}", UGame.LogLevel.Debug);
                return;
            }

            UserLib.Video.Print(mediaString, true, false, "base", 0);
            UGame.Log($"Successfully imported {args[0]}", UGame.LogLevel.Debug);
        });
    }

    /// <summary>
    /// Debug command that writes base layer 0 and the fields to a host path as ANS text. The text
    /// is encoded as latin1, so each char below 256 becomes one byte. Only the .ans extension is
    /// accepted.
    /// </summary>
    private void CallbackExport(string[] args)
    {
        Func<string> convert = null;

        var isANS = Regex.Match(args[0].ToLower(), @"((\.ans))$").Success;
        if (isANS)
        {
            convert = () => UserLib.Video.LayerToANS(_fields, "base", 0);
        }

        if (convert == null) 
        {
            UGame.Log($"Unsupported file type: {args[0]}", UGame.LogLevel.Debug);
            return;
        }

        VProcess.StartMethod((vthread) => {
            var mediaString = convert();
            if (mediaString == null)
            {
                UGame.Log($"Error exporting {args[0]}", UGame.LogLevel.Debug);
                return;
            }

            File.WriteAllBytes(args[0], System.Text.Encoding.GetEncoding("latin1").GetBytes(mediaString));
            UGame.Log($"Successfully exported {args[0]}", UGame.LogLevel.Debug);
        });
    }

    /// <summary>
    /// Writes the canvas and fields as JSON to a fixed host path, overwriting any earlier dump; the
    /// argument array is not read.
    /// </summary>
    private void CallbackSerialize(string[] args)
    {
        var image = new Image()
        {
            Layer = (Layer)VProcess.Video.GetLayer("base", 0).Clone(),
            Tags = new List<Tag>(_fields)
        };
        File.WriteAllText("/tmp/copy.txt", JsonConvert.SerializeObject(image));
    }

    /// <summary>
    /// Loads an Image from the user file registered under the Guid in args[0], replacing the canvas
    /// and fields. Guid.Parse throws on text that is not a Guid.
    /// </summary>
    private void CallbackDeserialize(string[] args)
    {
        var image = UserFile.UserFiles[Guid.Parse(args[0])].GetValue<Image>();
        VProcess.Video.SetLayer((Layer)image.Layer.Clone(), "base", 0);
        _fields = new List<Tag>(image.Tags);
    }

    #endregion

    #endregion

    #region Tools

    // Available tools
    public enum ToolType {
        /// <summary>
        /// Each member needs an entry in _tools, and Main maps one letter key to each.
        /// </summary>
        Draw,
        Box,
        Text,
        Field,
        Selection,
        Copy,
        Replace
    }

    // Structure to hold all relevant data on the tool
    public struct ToolDefinition
    {
        /// <summary>
        /// Called with 0 for the left or 1 for the right mouse button that started the action.
        /// </summary>
        public Action<int> ToolAction;
        /// <summary>
        /// Shown in the status line, the tool dialog and the tool list.
        /// </summary>
        public string Name;

        public ToolDefinition(Action<int> toolAction, string name)
        {
            ToolAction = toolAction;
            Name = name;
        }
    }

    /// <summary>
    /// Maps each tool to its handler and name; read by Main, UpdateStatus, ShowToolDialog and
    /// SelectTool.
    /// </summary>
    private Dictionary<ToolType, ToolDefinition> _tools;
    /// <summary>
    /// Placed fields, each a Tag with a Rect under "rect". They are saved with the image and drawn
    /// on overlay layer 1.
    /// </summary>
    private List<Tag> _fields;
    private ToolType _curTool;
    /// <summary>
    /// _primaryAttr is used for painting, boxes and text, and _eraseAttr for erased cells.
    /// _replaceAttr holds the colors the Replace tool looks for.
    /// </summary>
    private TextAttribute _primaryAttr, _eraseAttr, _replaceAttr;
    private Char _drawChar;
    /// <summary>
    /// Brush size in cells, kept between 1 and 20 by the tool dialog.
    /// </summary>
    private int _cursorCols, _cursorRows;

    private Char _boxChar;
    /// <summary>
    /// Border type passed to DrawBox, chosen from 0 to 3 in ShowBorderDialog.
    /// </summary>
    private int _boxBorder;

    private Tag _curField;

    /// <summary>
    /// A Rect with null X means no selection. After a drag, X and Y may go negative or past the
    /// screen, which the drawing code clips or skips.
    /// </summary>
    private Rect _selectionRect;
    /// <summary>
    /// Row-major clipboard with Rows * Cols entries; both arrays are written together by
    /// CopySelection.
    /// </summary>
    private Char[] _clipboardChars;
    private TextAttribute[] _clipboardAttrs;

    /// <summary>
    /// Ten hotkey brushes; slot k is picked by digit key (k + 1) % 10.
    /// </summary>
    private Char[] _hotkeyChars;

    #endregion
}
