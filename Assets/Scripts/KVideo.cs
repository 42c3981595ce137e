/*
 * Emulates an 80x25 text-mode display. Named stacks of layered character grids are edited through
 * cursor and cell methods, merged by FlattenLayers, and turned into pixels by DrawText using a
 * bitmap font. Each stack has its own lock object, and methods take it before touching layers;
 * Monitor re-entrancy lets these methods call one another while it is held. A null stack name
 * selects the active stack, and a null layer index selects that stack's active layer. The
 * constructor allocates the pixel buffer and then runs Reset, which provides the "base" and
 * "overlay" stacks that DrawText merges. Cursor moves past the buffer end are resolved per stack
 * by its BufferEndMode: clamp, scroll, scroll above a status row, or grow.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using UnityEngine;

public class KVideo : Kernel
{
    /// <summary>
    /// Glyph cell size in pixels. DrawChar reads one font byte per pixel row and tests bits 7 down
    /// to 0, so a width above 8 would need a different bit test.
    /// </summary>
    public const int CHAR_WIDTH = 8;
    public const int CHAR_HEIGHT = 16;
    /// <summary>
    /// Font bitmap shared by all instances and loaded once by the static constructor; DrawChar
    /// reads the glyph for a character starting at CHAR_HEIGHT times its code.
    /// </summary>
    private static byte[] _vgaFont;

    /// <summary>
    /// Stacks by name, each an independently sized set of layers with its own lock; Reset keeps
    /// only "base" and "overlay", which DrawText flattens in that order.
    /// </summary>
    private Dictionary<string, Stack> _stacks = new Dictionary<string, Stack>();
    /// <summary>
    /// Name that null stack arguments resolve to; the ActiveStackName setter replaces unknown names
    /// with "base".
    /// </summary>
    private string _activeStackName;

    /// <summary>
    /// Returns the display to its start state: blanks the pixel buffer, drops every stack except
    /// "base" and "overlay", creates either one if missing, trims each to its bottom layer, hides
    /// and homes that layer's cursor and sets Overwrite mode. Text already in a surviving base
    /// layer is kept; only the overlay is wiped.
    /// </summary>
    public void Reset()
    {
        ClearScreen(Color16.Black);

        // Create the stacks
        List<string> stackNames = new List<string> { "base", "overlay" };
        // Iterates over a copy of the keys, because removing entries while enumerating the
        // dictionary itself throws.
        foreach (string stackName in new List<string>(_stacks.Keys))
        {
            if (!stackNames.Contains(stackName))
            {
                _stacks.Remove(stackName);
            }
        }

        foreach (string stackName in stackNames)
        {
            if (!_stacks.ContainsKey(stackName))
            {
                _stacks[stackName] = new Stack(ScreenCols, ScreenRows);
            }
            // DelLayer with -1 removes the current top layer; the count test stops the loop before
            // it would reach index 0, which DelLayer refuses.
            while (_stacks[stackName].Layers.Count > 1)
            {
                DelLayer(stackName, -1);
            }
            SetCursorEnabled(false, stackName, 0);
            SetLinearCursorPos(0, stackName, 0);
            SetEndMode(BufferEndMode.Overwrite, stackName);
        }

        _activeStackName = "base";

        // Transparent cells are skipped by FlattenLayers, so the cleared overlay shows nothing and
        // the base layer stays visible beneath it.
        ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Transparent), "overlay", 0);
    }

    /// <summary>
    /// Runs once, before the type is first used, so every KVideo shares the single font array read
    /// from the "Data/VGAFont" text asset.
    /// </summary>
    static KVideo()
    {
        _vgaFont = Resources.Load<TextAsset>("Data/VGAFont").bytes;
    }

    public KVideo(VProcess context) : base(context)
    {
        // Text area of 640x400 pixels plus a 15-pixel border on every side: (80*8 + 30) * (25*16 +
        // 30) = 670 * 430 = 288,100 colours.
        ScreenBuffer = new Color[(ScreenCols * CHAR_WIDTH + 30) * (ScreenRows * CHAR_HEIGHT + 30)];
        MouseCursor = "ArrowNormal";
        LastDraw = new DateTime();

        // Must come after ScreenBuffer is allocated, because Reset starts with ClearScreen; it
        // also creates the stacks that every other method looks up.
        Reset();
    }

    /// <summary>
    /// Thread hooks required by Kernel; neither start nor stop changes any display state.
    /// </summary>
    public override void OnThreadStart(VThread vthread) { }

    public override void OnThreadStop(VThread vthread) { }

    /// <summary>
    /// Row-major pixel colours written by DrawPixel and ClearScreen, with rows stored flipped
    /// vertically relative to screen y (see DrawPixel).
    /// </summary>
    public Color[] ScreenBuffer { get; private set; }

    /// <summary>
    /// Fixed grid size used for the pixel buffer, for newly created "base" and "overlay" stacks,
    /// and for the number of cells DrawText draws.
    /// </summary>
    public int ScreenCols => 80;

    public int ScreenRows => 25;

    public string MouseCursor { get; set; }

    /// <summary>
    /// Updated only when DrawText finishes a frame; a frame skipped because a lock was busy leaves
    /// it unchanged, and it stays at default(DateTime) until the first draw.
    /// </summary>
    public DateTime LastDraw { get; private set; }

    public string ActiveStackName
    {
        get => _activeStackName;
        // An unknown name selects "base" instead of throwing, a stack DelStack refuses to delete.
        set => _activeStackName = (_stacks.ContainsKey(value)) ? value : "base";
    }

    // -1 will select the top layer
    public int ActiveLayerIdx
    {
        get
        {
            // Reads under the active stack's lock so it agrees with concurrent layer additions and
            // removals.
            Stack stack = _stacks[ActiveStackName];
            lock (stack.Lock)
            {
                return stack.ActiveLayerIdx;
            }
        }
        set
        {
            Stack stack = _stacks[ActiveStackName];
            lock (stack.Lock)
            {
                // -1 means the top layer; any value not below the layer count is replaced by 0.
                // With 3 layers, -1 becomes 2 and 5 becomes 0.
                if (value == -1)
                {
                    value = stack.Layers.Count - 1;
                }
                stack.ActiveLayerIdx = (value < stack.Layers.Count) ? value : 0;
            }
        }
    }

    // Layer functions
    public void AddStack(string name, int cols, int rows, bool activate = true)
    {
        // Replaces any stack already stored under this name, discarding its layers. The new stack
        // starts with one blank layer, cursor hidden at 0, in Overwrite mode.
        _stacks[name] = new Stack(cols, rows);

        if (activate)
        {
            _activeStackName = name;
        }
    }

    public void DelStack(string stackName = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        // DrawText reads these two and Reset rebuilds them, so their removal is refused with an
        // exception.
        if (stackName == "base" || stackName == "overlay")
        {
            throw new ArgumentException("Cannot delete base or overlay stack");
        }

        // Switches away before removing, so null stack arguments do not go on to name a missing
        // stack.
        if (stackName == ActiveStackName)
        {
            ActiveStackName = "base";
        }
        // An unknown name is ignored here, since Dictionary.Remove just returns false.
        _stacks.Remove(stackName);
    }

    public void AddLayer(string stackName = null, bool activate = true)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            // Sized from the stack's current Dimensions, which Expand mode may have grown past the
            // original size; the following ClearText sets every cell to empty solid white-on-black
            // under the same lock.
            stack.Layers.Add(new Layer(_stacks[stackName].Dimensions));
            ClearText(new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Solid), stackName, stack.Layers.Count - 1);

            if (activate)
            {
                // Makes both the stack and its new top layer active; the ActiveLayerIdx setter
                // re-enters the lock already held here.
                ActiveStackName = stackName;
                ActiveLayerIdx = stack.Layers.Count - 1;
            }
        }
    }

    /// <summary>
    /// Removes a layer and returns true, but refuses index 0 and returns false, so DelLayer never
    /// takes a stack below one layer. With flatten, the layer is first merged into the one beneath.
    /// FlattenLayers runs with bottomIdx = idx - 1 and exclusive topIdx = idx + 1, so only those
    /// two layers combine, and the result replaces the lower layer's text and attributes. Example:
    /// removing layer 2 of 3 with flatten merges layers 1 and 2 into layer 1. The lower layer's
    /// cursor fields are left as they were.
    /// </summary>
    public bool DelLayer(string stackName = null, int? layerIdx = null, bool flatten = false)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            if (layerIdx == -1)
            {
                layerIdx = stack.Layers.Count - 1;
            }

            if (layerIdx == 0)
            {
                return false;
            }

            if (flatten && layerIdx > 0)
            {
                // Write the buffers to the bottom layer using FlattenLayers
                FlattenLayers(new List<string> { stackName },
                              out char[] flatBuffer,
                              out TextAttribute[] flatAttrs,
                              out _,
                              layerIdx.Value - 1,
                              layerIdx.Value + 1);

                stack.Layers[layerIdx.Value - 1].TextBuffer = flatBuffer;
                stack.Layers[layerIdx.Value - 1].TextAttrs = flatAttrs;
            }

            stack.Layers.RemoveAt(layerIdx.Value);

            // Keeps the active index inside the list: with 3 layers, active 2, deleting layer 2
            // leaves 2 layers and moves activity to 1.
            if (stack.ActiveLayerIdx >= stack.Layers.Count)
            {
                stack.ActiveLayerIdx = stack.Layers.Count - 1;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the stack's own Layer object, not a copy, so changes made through it after this
    /// returns happen outside the stack lock.
    /// </summary>
    public Layer GetLayer(string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            if (layerIdx == -1)
            {
                layerIdx = stack.Layers.Count - 1;
            }

            return stack.Layers[layerIdx.Value];
        }
    }

    /// <summary>
    /// Swaps in the given Layer object as is; other methods index its arrays with the stack's
    /// column count, so its Dimensions need to match the stack's.
    /// </summary>
    public void SetLayer(Layer layer, string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            if (layerIdx == -1)
            {
                layerIdx = stack.Layers.Count - 1;
            }

            stack.Layers[layerIdx.Value] = layer;
        }
    }

    /// <summary>
    /// Copies text and attributes from a source layer into layer dstIdx of stack dstName over the
    /// rectangle both share, mapping each cell with each stack's own column count. Example: copying
    /// an 80x25 layer into a 40x10 stack fills that stack's whole 40x10 area with the source's
    /// top-left corner. Only the source stack's lock is taken; dstIdx is used exactly as given.
    /// </summary>
    public void CopyLayer(string dstName, int dstIdx, string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];
        Stack dst = _stacks[dstName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            for (int y = 0; y < Math.Min(stack.Dimensions.Rows, dst.Dimensions.Rows); y++)
            {
                for (int x = 0; x < Math.Min(stack.Dimensions.Cols, dst.Dimensions.Cols); x++)
                {
                    int idx = y * stack.Dimensions.Cols + x;
                    int dstPos = y * dst.Dimensions.Cols + x;
                    dst.Layers[dstIdx].TextBuffer[dstPos] = stack.Layers[layerIdx.Value].TextBuffer[idx];
                    dst.Layers[dstIdx].TextAttrs[dstPos] = stack.Layers[layerIdx.Value].TextAttrs[idx];
                }
            }
        }
    }

    /// <summary>
    /// Builds dstName as a copy of srcName's layer text and attributes, replacing any stack of that
    /// name without making it active. AddStack supplies layer 0, and AddLayer appends each further
    /// layer before its arrays are replaced with clones, so the layer counts match. Cursor
    /// positions, cursor flags, the active layer and the end mode are not copied and keep their
    /// defaults.
    /// </summary>
    public void CopyStack(string srcName, string dstName)
    {
        Stack src = _stacks[srcName];

        lock (src.Lock)
        {
            AddStack(dstName, src.Dimensions.Cols, src.Dimensions.Rows, false);
            Stack dst = _stacks[dstName];
            for (int i = 0; i < src.Layers.Count; i++)
            {
                if (i > 0)
                {
                    AddLayer(dstName, false);
                }
                dst.Layers[i].TextBuffer = (char[])src.Layers[i].TextBuffer.Clone();
                dst.Layers[i].TextAttrs = (TextAttribute[])src.Layers[i].TextAttrs.Clone();
            }
        }
    }

    /// <summary>
    /// Runs the action while holding the stack's monitor through EnterLock and releases it in the
    /// finally block even if the action throws. DrawText waits at most 15 ms for that lock, so it
    /// skips frames instead of showing half-finished edits.
    /// </summary>
    public void RunLocked(Action action, string stackName = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        try
        {
            EnterLock(stackName);
            action();
        }
        finally
        {
            ExitLock(stackName);
        }
    }

    /// <summary>
    /// Calls _context.SetIntDisabled(true) before blocking on the monitor; ExitLock undoes both in
    /// reverse order. Each call needs a matching ExitLock from the same thread, since Monitor.Exit
    /// throws for a thread that does not own the lock. Because null is resolved again at exit, pass
    /// an explicit name if the active stack may change in between.
    /// </summary>
    public void EnterLock(string stackName = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }
        _context.SetIntDisabled(true);
        Monitor.Enter(_stacks[stackName].Lock);
    }

    public void ExitLock(string stackName = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }
        Monitor.Exit(_stacks[stackName].Lock);
        _context.SetIntDisabled(false);
    }

    /// <summary>
    /// Dimensions is a struct, so the caller receives a snapshot, and changing it has no effect on
    /// the stack.
    /// </summary>
    public Dimensions GetDims(string stackName = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            return stack.Dimensions;
        }
    }

    /// <summary>
    /// stackName has no default here, but an explicit null still selects the active stack.
    /// </summary>
    public int GetLayerCount(string stackName)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            return stack.Layers.Count;
        }
    }

    public int GetLinearCursorPos(string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            return stack.Layers[layerIdx.Value].CursorPosition;
        }
    }

    /// <summary>
    /// Splits the linear position by the stack's column count: 165 in an 80-column stack gives
    /// column 5, row 2.
    /// </summary>
    public Coordinates GetCursorPos(string stackName = null, int? layerIdx = null)
    {
        Dimensions dims = GetDims(stackName);
        int pos = GetLinearCursorPos(stackName, layerIdx);
        return new Coordinates(pos % dims.Cols, pos / dims.Cols);
    }

    /// <summary>
    /// Moves a layer's cursor. Negative positions go to 0, positions before endPos are stored as
    /// given, and positions at or past endPos are handled by the stack's end mode.
    /// </summary>
    public void SetLinearCursorPos(int pos, string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            // endPos comes from the layer's own buffer length, less one row in StatusScroll so
            // scrolling never disturbs the bottom row: 2000 cells on 80x25, or 1920 in
            // StatusScroll.
            int endPos = stack.Layers[layerIdx.Value].TextBuffer.Length;
            if (stack.EndMode == BufferEndMode.StatusScroll)
            {
                endPos -= stack.Layers[layerIdx.Value].Dimensions.Cols;
            }

            if (pos < 0)
            {
                // Set to the beginning
                stack.Layers[layerIdx.Value].CursorPosition = 0;
            }
            else if (pos >= endPos)
            {
                // Set to the end
                if (stack.EndMode == BufferEndMode.Overwrite)
                {
                    // Overwrite clamps to the last cell, so any position of 2000 or more on 80x25
                    // becomes 1999.
                    stack.Layers[layerIdx.Value].CursorPosition = endPos - 1;
                }
                if (stack.EndMode == BufferEndMode.Scroll || stack.EndMode == BufferEndMode.StatusScroll)
                {
                    // Scroll the buffer until the pos is rendered
                    int rowsToScroll = 1 + (pos - endPos) / stack.Layers[layerIdx.Value].Dimensions.Cols;
                    int numCharsToScroll = rowsToScroll * stack.Layers[layerIdx.Value].Dimensions.Cols;
                    for (int i = 0; i < endPos - numCharsToScroll; i++)
                    {
                        int j = i + numCharsToScroll;
                        stack.Layers[layerIdx.Value].TextBuffer[i] = stack.Layers[layerIdx.Value].TextBuffer[j];
                        stack.Layers[layerIdx.Value].TextAttrs[i] = stack.Layers[layerIdx.Value].TextAttrs[j];
                    }
                    for (int i = Math.Max(0, endPos - numCharsToScroll); i < endPos; i++)
                    {
                        stack.Layers[layerIdx.Value].TextBuffer[i] = '\0';
                        stack.Layers[layerIdx.Value].TextAttrs[i] = stack.Layers[layerIdx.Value].TextAttrs[Math.Max(0, endPos - numCharsToScroll - 1)];
                    }
                    stack.Layers[layerIdx.Value].CursorPosition = pos - numCharsToScroll;
                }
                if (stack.EndMode == BufferEndMode.Expand)
                {
                    // Add the necessary rows
                    int newRows = pos / stack.Dimensions.Cols + 1 - stack.Dimensions.Rows;
                    for (int i = 0; i < stack.Layers.Count; i++)
                    {
                        char[] newBuffer = new char[stack.Dimensions.Rows * stack.Dimensions.Cols + newRows * stack.Dimensions.Cols];
                        TextAttribute[] newAttrs = new TextAttribute[stack.Dimensions.Rows * stack.Dimensions.Cols + newRows * stack.Dimensions.Cols];
                        stack.Layers[i].TextBuffer.CopyTo(newBuffer, 0);
                        stack.Layers[i].TextAttrs.CopyTo(newAttrs, 0);
                        TextAttribute lastAttr = stack.Layers[i].TextAttrs[stack.Layers[i].TextAttrs.Length - 1];
                        for (int j = 0; j < newRows * stack.Dimensions.Cols; j++)
                        {
                            newBuffer[stack.Dimensions.Rows * stack.Dimensions.Cols + j] = '\0';
                            newAttrs[stack.Dimensions.Rows * stack.Dimensions.Cols + j] = lastAttr;
                        }
                        stack.Layers[i].TextBuffer = newBuffer;
                        stack.Layers[i].TextAttrs = newAttrs;
                        stack.Layers[i].Dimensions = new Dimensions(stack.Dimensions.Cols, stack.Dimensions.Rows + newRows);
                    }

                    // Updated only after the loop, because the loop sizes each new buffer from the
                    // old stack Dimensions.
                    stack.Dimensions = new Dimensions(stack.Dimensions.Cols, stack.Dimensions.Rows + newRows);
                    stack.Layers[layerIdx.Value].CursorPosition = pos;
                }
            }
            else
            {
                // Set to the indexed position
                stack.Layers[layerIdx.Value].CursorPosition = pos;
            }
        }
    }

    public void SetCursorPos(Coordinates pos, string stackName = null, int? layerIdx = null)
    {
        // Goes through SetLinearCursorPos so end-mode handling applies; a column past the row
        // width spills into the next row, so (85, 0) on 80 columns is position 85, which is column
        // 5 of row 1.
        SetLinearCursorPos(pos.Row * GetDims(stackName).Cols + pos.Col, stackName, layerIdx);
    }

    public void SetCursorPos(int col, int row, string stackName = null, int? layerIdx = null)
    {
        SetLinearCursorPos(row * GetDims(stackName).Cols + col, stackName, layerIdx);
    }

    public bool GetCursorEnabled(string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            return stack.Layers[layerIdx.Value].CursorEnabled;
        }
    }

    /// <summary>
    /// FlattenLayers uses the cursor of the last enabled layer it visits, unless a Solid cell from
    /// a later layer covers that position.
    /// </summary>
    public void SetCursorEnabled(bool enabled, string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            stack.Layers[layerIdx.Value].CursorEnabled = enabled;
        }
    }

    /// <summary>
    /// One mode for the whole stack, read by SetLinearCursorPos; setting it moves no text by
    /// itself.
    /// </summary>
    public void SetEndMode(
        BufferEndMode endMode,
        string stackName = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            stack.EndMode = endMode;
        }
    }

    /// <summary>
    /// Writes at the layer's cursor without advancing it; a null character or attribute leaves that
    /// part of the cell unchanged, so passing only an attribute recolours a cell.
    /// </summary>
    public void SetChar(char? chr = null, TextAttribute? attr = null, string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            if (chr != null)
            {
                stack.Layers[layerIdx.Value].TextBuffer[stack.Layers[layerIdx.Value].CursorPosition] = (char)chr;
            }

            if (attr != null)
            {
                stack.Layers[layerIdx.Value].TextAttrs[stack.Layers[layerIdx.Value].CursorPosition] = (TextAttribute)attr;
            }
        }
    }

    public void SetChar(int col, int row, char? chr = null, TextAttribute? attr = null, string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            // A col past the row width spills into the next row, and an index outside the buffer
            // throws IndexOutOfRangeException.
            int pos = row * stack.Dimensions.Cols + col;

            if (chr != null)
            {
                stack.Layers[layerIdx.Value].TextBuffer[pos] = (char)chr;
            }

            if (attr != null)
            {
                stack.Layers[layerIdx.Value].TextAttrs[pos] = (TextAttribute)attr;
            }
        }
    }

    /// <summary>
    /// '\0' marks an empty cell, as written by ClearText and by the insert, scroll and expand code.
    /// </summary>
    public char GetChar(int col, int row, string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            int pos = row * stack.Dimensions.Cols + col;

            return stack.Layers[layerIdx.Value].TextBuffer[pos];
        }
    }

    /// <summary>
    /// TextAttribute is a struct, so the caller gets a copy, and changing it leaves the layer
    /// untouched.
    /// </summary>
    public TextAttribute GetAttribute(int col, int row, string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            int pos = row * stack.Dimensions.Cols + col;

            return stack.Layers[layerIdx.Value].TextAttrs[pos];
        }
    }

    public void InsertCol(string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            // Delegates to the linear overload, which re-enters the lock already held here.
            InsertCol(stack.Layers[layerIdx.Value].CursorPosition, stackName, layerIdx);
        }
    }

    public void InsertCol(int col, int row, string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            InsertCol(row * stack.Dimensions.Cols + col, stackName, layerIdx);
        }
    }

    /// <summary>
    /// Opens an empty cell at pos by carrying each character and attribute one cell forward until
    /// the carried character is '\0', so only the run of text up to the first empty cell moves.
    /// Example: A, B, '\0' at 0..2: pos 0 becomes '\0', A moves to 1, B to 2, and the carried '\0'
    /// ends the loop. Row boundaries are ignored, so text wraps into the next row; with no empty
    /// cell the last character falls off the end.
    /// </summary>
    public void InsertCol(int pos, string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            char chTemp = stack.Layers[layerIdx.Value].TextBuffer[pos];
            TextAttribute attrTemp = stack.Layers[layerIdx.Value].TextAttrs[pos];
            // Only the character is cleared; the attribute at pos stays, so the gap keeps the
            // style of the text that moved.
            stack.Layers[layerIdx.Value].TextBuffer[pos] = '\0';
            for (; pos < stack.Dimensions.Rows * stack.Dimensions.Cols - 1; pos++)
            {
                char ch = stack.Layers[layerIdx.Value].TextBuffer[pos + 1];
                TextAttribute attr = stack.Layers[layerIdx.Value].TextAttrs[pos + 1];
                stack.Layers[layerIdx.Value].TextBuffer[pos + 1] = chTemp;
                stack.Layers[layerIdx.Value].TextAttrs[pos + 1] = attrTemp;
                chTemp = ch;
                attrTemp = attr;
                if (chTemp == '\0')
                {
                    break;
                }
            }
        }
    }

    public void InsertRow(string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            // The cursor's row is its linear position divided by the column count.
            InsertRow(stack.Layers[layerIdx.Value].CursorPosition / stack.Dimensions.Cols, stackName, layerIdx);
        }
    }

    /// <summary>
    /// Pushes each column down one row starting at row and clears the character at row, keeping its
    /// attribute. When column 0's carried character is '\0', numRows becomes cRow + 1, which bounds
    /// the loop for every column after it; other columns never stop early by themselves. Without
    /// that early stop, the bottom row's content is pushed off the buffer.
    /// </summary>
    public void InsertRow(int row, string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            int numCols = stack.Dimensions.Cols;
            int numRows = stack.Dimensions.Rows;
            for (int col = 0; col < numCols; col++)
            {
                char chTemp = stack.Layers[layerIdx.Value].TextBuffer[row * numCols + col];
                TextAttribute attrTemp = stack.Layers[layerIdx.Value].TextAttrs[row * numCols + col];
                stack.Layers[layerIdx.Value].TextBuffer[row * numCols + col] = '\0';
                for (int cRow = row; cRow < numRows - 1; cRow++)
                {
                    int pos = cRow * numCols + col;
                    char ch = stack.Layers[layerIdx.Value].TextBuffer[pos + numCols];
                    TextAttribute attr = stack.Layers[layerIdx.Value].TextAttrs[pos + numCols];
                    stack.Layers[layerIdx.Value].TextBuffer[pos + numCols] = chTemp;
                    stack.Layers[layerIdx.Value].TextAttrs[pos + numCols] = attrTemp;
                    chTemp = ch;
                    attrTemp = attr;
                    if (chTemp == '\0' && col == 0)
                    {
                        numRows = cRow + 1;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Merges layers bottomIdx up to but not including topIdx of each listed stack, in list order,
    /// into new arrays; later layers paint over earlier ones. Every stack is read with the first
    /// stack's dimensions, so they need the same size. Each lock is tried with the timeout in
    /// milliseconds, -1 waiting indefinitely, and released before the next stack. On false the
    /// outputs may be null or partly filled and must be ignored. flatCursorPos is null when no
    /// visited layer has its cursor enabled.
    /// </summary>
    public bool FlattenLayers(List<string> stacks, out char[] flatBuffer, out TextAttribute[] flatAttrs, out int? flatCursorPos, int bottomIdx = 0, int? topIdx = null, int timeout = -1)
    {
        flatBuffer = null;
        flatAttrs = null;
        flatCursorPos = null;

        if (!Monitor.TryEnter(_stacks[stacks[0]].Lock, timeout))
        {
            return false;
        }

        Dimensions dims;
        try
        {
            // Only the size is read under this first lock; each stack, the first included, is
            // locked again inside the loop.
            dims = GetDims(stacks[0]);
        }
        finally
        {
            Monitor.Exit(_stacks[stacks[0]].Lock);
        }

        flatBuffer = new char[dims.Rows * dims.Cols];
        flatAttrs = new TextAttribute[dims.Rows * dims.Cols];

        foreach (string stackName in stacks)
        {
            Stack stack = _stacks[stackName];
            if (!Monitor.TryEnter(stack.Lock, timeout))
            {
                return false;
            }

            try
            {
                // A null topIdx means every layer from bottomIdx up to the stack's top.
                for (int i = bottomIdx; i < ((topIdx == null) ? stack.Layers.Count : topIdx.Value); i++)
                {
                    for (int row = 0; row < dims.Rows; row++)
                    {
                        for (int col = 0; col < dims.Cols; col++)
                        {
                            char ch = stack.Layers[i].TextBuffer[row * dims.Cols + col];
                            TextAttribute attr = stack.Layers[i].TextAttrs[row * dims.Cols + col];
                            // The effect modes are turned into Attribute using colours already
                            // merged beneath; after that, Attribute recolours the cell but keeps
                            // the character below, Solid replaces both, and Transparent changes
                            // nothing.
                            if (attr.Visibility == TextAttribute.TextVisibility.Foreground)
                            {
                                attr = new TextAttribute(attr.Fore, flatAttrs[row * dims.Cols + col].Back, TextAttribute.TextVisibility.Attribute);
                            }
                            if (attr.Visibility == TextAttribute.TextVisibility.Background)
                            {
                                attr = new TextAttribute(flatAttrs[row * dims.Cols + col].Fore, attr.Back, TextAttribute.TextVisibility.Attribute);
                            }
                            if (attr.Visibility == TextAttribute.TextVisibility.Shadow)
                            {
                                // Shadow forces a black background and a foreground of Black when
                                // the colour beneath is Black or Gray, otherwise Gray.
                                Color16 fore = flatAttrs[row * dims.Cols + col].Fore;
                                attr = new TextAttribute(
                                    (fore == Color16.Black || fore == Color16.Gray) ? Color16.Black : Color16.Gray,
                                    Color16.Black,
                                    TextAttribute.TextVisibility.Attribute);
                            }
                            if (attr.Visibility == TextAttribute.TextVisibility.Invert)
                            {
                                Color16 fore = flatAttrs[row * dims.Cols + col].Fore;
                                Color16 back = flatAttrs[row * dims.Cols + col].Back;
                                attr = new TextAttribute(
                                    Color16.InvertColor(fore),
                                    Color16.InvertColor(back),
                                    TextAttribute.TextVisibility.Attribute);
                            }
                            if (attr.Visibility == TextAttribute.TextVisibility.Solid)
                            {
                                flatBuffer[row * dims.Cols + col] = ch;
                                // A Solid cell hides the cursor of any earlier layer at this
                                // position; this layer's own cursor is picked up after its cells
                                // are processed.
                                if (flatCursorPos != null && flatCursorPos == row * dims.Cols + col)
                                {
                                    flatCursorPos = null;
                                }
                            }
                            if (attr.Visibility == TextAttribute.TextVisibility.Solid || attr.Visibility == TextAttribute.TextVisibility.Attribute)
                            {
                                flatAttrs[row * dims.Cols + col] = attr;
                            }
                            // Any cell touched by a layer that is not transparent is recorded as
                            // Solid in the result, whichever effect produced it.
                            if (attr.Visibility != TextAttribute.TextVisibility.Transparent)
                            {
                                flatAttrs[row * dims.Cols + col].Visibility = TextAttribute.TextVisibility.Solid;
                            }
                        }
                    }
                    if (stack.Layers[i].CursorEnabled)
                    {
                        // Set after the layer's cells, so a layer's cursor survives unless a later
                        // layer puts a Solid cell over it.
                        flatCursorPos = stack.Layers[i].CursorPosition;
                    }
                }
            }
            finally
            {
                Monitor.Exit(stack.Lock);
            }
        }

        return true;
    }

    // Draws all the layers in the stack a single buffer, and renders that
    public void DrawText()
    {
        // A 15 ms timeout skips the frame instead of waiting while another thread holds a stack
        // lock, for example inside RunLocked; a skipped frame leaves the previous pixels in place.
        if (!FlattenLayers(new List<string> { "base", "overlay" }, out char[] buffer, out TextAttribute[] attrs, out int? cursorPos, timeout: 15))
        {
            return;
        }

        // Clears the border too, since DrawChar only touches the text area.
        ClearScreen(Color16.Black);

        for (int row = 0; row < ScreenRows; row++)
        {
            for (int col = 0; col < ScreenCols; col++)
            {
                // Cells are indexed with ScreenCols as the row width, and only the first
                // ScreenRows rows of the flattened buffer are drawn.
                int pos = row * ScreenCols + col;
                char chr = buffer[pos];
                TextAttribute attribute = attrs[pos];
                DrawChar(col * CHAR_WIDTH, row * CHAR_HEIGHT, chr, attribute);

                if (cursorPos != null && (int)cursorPos == pos)
                {
                    // The cursor cell is drawn again with foreground and background swapped, an
                    // inverse block that keeps the glyph readable.
                    TextAttribute cursorAttribute = new TextAttribute(attribute.Back, attribute.Fore, TextAttribute.TextVisibility.Solid);
                    DrawChar(col * CHAR_WIDTH, row * CHAR_HEIGHT, chr, cursorAttribute);
                }
            }
        }

        LastDraw = DateTime.Now;
    }

    /// <summary>
    /// Paints one 8x16 glyph with its top-left corner at pixel (x, y). The font byte for glyph row
    /// j is at 16 times the character code plus j, and a set bit 7 - k selects the foreground for
    /// pixel column k. Example: 'A', code 65, reads bytes 1040 to 1055. Every pixel of the cell is
    /// written, and the attribute's visibility is not consulted.
    /// </summary>
    public void DrawChar(int x, int y, char chr, TextAttribute attribute)
    {
        int charOffset = KVideo.CHAR_HEIGHT * chr;
        for (int j = 0; j < KVideo.CHAR_HEIGHT; j++)
        {
            for (int k = 0; k < KVideo.CHAR_WIDTH; k++)
            {
                if ((KVideo._vgaFont[charOffset + j] & (1 << 7 - k)) > 0)
                {
                    DrawPixel(x + k, y + j, attribute.Fore);
                }
                else
                {
                    DrawPixel(x + k, y + j, attribute.Back);
                }
            }
        }
    }

    public void DrawPixel(int x, int y, Color16 color)
    {
        // Shifts by the 15-pixel border and flips vertically: y = 0 maps to array row 25*16 + 15 -
        // 1 = 414 and y = 399 to row 15, counted from the start of the array with a row stride of
        // 80*8 + 30 = 670.
        int realX = x + 15; // 15 pixel border
        int realY = ScreenRows * KVideo.CHAR_HEIGHT + 15 - y - 1;
        ScreenBuffer[realY * (ScreenCols * KVideo.CHAR_WIDTH + 30) + realX] = color.Color;
    }

    /// <summary>
    /// Empties every cell of one layer and gives each the same attribute; the cursor position and
    /// flag are left unchanged.
    /// </summary>
    public void ClearText(TextAttribute attr, string stackName = null, int? layerIdx = null)
    {
        if (stackName == null)
        {
            stackName = ActiveStackName;
        }

        Stack stack = _stacks[stackName];

        lock (stack.Lock)
        {
            if (layerIdx == null)
            {
                layerIdx = stack.ActiveLayerIdx;
            }

            for (int i = 0; i < stack.Layers[layerIdx.Value].TextBuffer.Length; i++)
            {
                stack.Layers[layerIdx.Value].TextBuffer[i] = '\0';
                stack.Layers[layerIdx.Value].TextAttrs[i] = attr;
            }
        }
    }

    /// <summary>
    /// Fills the whole pixel buffer, border included, with one colour.
    /// </summary>
    public void ClearScreen(Color16 color)
    {
        for (int y = 0; y < ScreenBuffer.Length; y++)
        {
            ScreenBuffer[y] = color.Color;
        }
    }

    /// <summary>
    /// Grid size in cells. As a value type, each stack and each layer holds its own copy, which is
    /// why Expand in SetLinearCursorPos updates both.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public struct Dimensions
    {
        [JsonProperty]
        public int Cols;

        [JsonProperty]
        public int Rows;

        [JsonConstructor]
        public Dimensions(int cols, int rows)
        {
            Cols = cols;
            Rows = rows;
        }
    }

    /// <summary>
    /// Cell position compared by value: Equals and both operators compare Col and Row, and the hash
    /// is built from the same pair, so equal positions hash alike.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Coordinates
    {
        [JsonProperty]
        public int Col;

        [JsonProperty]
        public int Row;

        [JsonConstructor]
        public Coordinates(int col, int row)
        {
            Col = col;
            Row = row;
        }

        public override bool Equals(object obj)
        {
            return obj is Coordinates pos && Equals(pos);
        }

        public bool Equals(Coordinates pos) => Col == pos.Col && Row == pos.Row;

        public override int GetHashCode() => (Col, Row).GetHashCode();

        public static bool operator ==(Coordinates pos1, Coordinates pos2) => pos1.Equals(pos2);

        public static bool operator !=(Coordinates pos1, Coordinates pos2) => !(pos1 == pos2);
    }

    /// <summary>
    /// Colours of one cell plus a visibility mode that FlattenLayers uses to decide how the cell
    /// combines with the layers below it; the constructor defaults to Solid.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public struct TextAttribute
    {
        /// <summary>
        /// In FlattenLayers, Transparent keeps the lower cell, Attribute replaces its colours only,
        /// Foreground and Background replace one colour, Shadow darkens it, Invert inverts both
        /// lower colours, and Solid replaces character and colours.
        /// </summary>
        public enum TextVisibility
        {
            Transparent = 0,
            Attribute = 1,
            Foreground = 2,
            Background = 3,
            Shadow = 4,
            Solid = 5,
            Invert = 6
        };

        [JsonProperty]
        public Color16 Fore;

        [JsonProperty]
        public Color16 Back;

        [JsonProperty]
        public TextVisibility Visibility;

        [JsonConstructor]
        public TextAttribute(Color16 fore, Color16 back, TextVisibility visibility = TextVisibility.Solid)
        {
            Fore = fore;
            Back = back;
            Visibility = visibility;
        }
    }

    /// <summary>
    /// A set of layers drawn bottom to top, sharing one size and end mode. Layer 0 is created here
    /// and DelLayer refuses to remove it.
    /// </summary>
    public class Stack
    {
        /// <summary>
        /// Monitor object guarding Layers, ActiveLayerIdx, Dimensions and EndMode; KVideo methods
        /// take it, and it is re-entered when they call each other.
        /// </summary>
        public object Lock;
        public List<Layer> Layers;
        public int ActiveLayerIdx;
        public Dimensions Dimensions;
        public BufferEndMode EndMode { get; set; }

        public Stack(int cols, int rows)
        {
            Lock = new object();
            Layers = new List<Layer>();
            ActiveLayerIdx = 0;
            Dimensions = new Dimensions(cols, rows);
            EndMode = BufferEndMode.Overwrite;

            Layers.Add(new Layer(Dimensions));
        }
    }

    /// <summary>
    /// One grid of characters and attributes with a cursor, serialized through its opted-in
    /// members; both arrays are row-major with Dimensions.Cols cells per row.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Layer : ICloneable
    {
        [JsonProperty]
        public Dimensions Dimensions;

        [JsonProperty]
        public char[] TextBuffer { get; set; }

        [JsonProperty]
        public TextAttribute[] TextAttrs { get; set; }

        [JsonProperty]
        public int CursorPosition { get; set; }

        [JsonProperty]
        public bool CursorEnabled { get; set; }

        public Layer(Dimensions dimensions)
        {
            Dimensions = dimensions;
            InitProperties();
        }

        /// <summary>
        /// Used by Json.NET. Dimensions is still 0x0 here, so InitProperties makes empty arrays,
        /// which deserialization replaces with the stored ones when the JSON contains them.
        /// </summary>
        [JsonConstructor]
        private Layer()
        {
            InitProperties();
        }

        /// <summary>
        /// Every cell gets the array default '\0' character and solid white on black, and the
        /// cursor starts hidden at 0.
        /// </summary>
        private void InitProperties()
        {
            TextBuffer = new char[Dimensions.Rows * Dimensions.Cols];
            TextAttrs = new TextAttribute[Dimensions.Rows * Dimensions.Cols];
            CursorPosition = 0;
            CursorEnabled = false;

            for (int i = 0; i < Dimensions.Rows * Dimensions.Cols; i++)
            {
                TextAttrs[i] = new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Solid);
            }
        }

        /// <summary>
        /// Deep copy: the arrays are cloned, so edits to the copy do not reach the original; the
        /// arrays made by the constructor call are discarded.
        /// </summary>
        public object Clone()
        {
            Layer clone = new Layer(Dimensions);
            clone.TextBuffer = (char[])TextBuffer.Clone();
            clone.TextAttrs = (TextAttribute[])TextAttrs.Clone();
            clone.CursorPosition = CursorPosition;
            clone.CursorEnabled = CursorEnabled;
            return clone;
        }
    }

    /// <summary>
    /// Read by SetLinearCursorPos when a position at or beyond the end of the writable buffer is
    /// requested.
    /// </summary>
    public enum BufferEndMode
    {
        Overwrite = 0,      // Overwrite characters at the end of the buffer
        Scroll = 1,         // Scroll the buffer when a character is written past the end
        StatusScroll = 2,   // Scroll the buffer except for the bottom status bar
        Expand = 3          // Expand the buffer dimensions to fit the new character
    }
}
