/*
 * Draws text-mode interface pieces onto the process's KVideo surface, which every method reaches
 * through VProcess.Video: sorted and paged string tables, interpolated lines, bordered boxes with
 * titles and shadows, buttons, input fields, scrollbars, copied viewports and select lists. The
 * table helpers return new row lists, and the drawing methods write characters and attributes to a
 * stack and layer, defaulting to the current one. Border and title glyphs come from the shared
 * _borders and _titles tables, indexed by border type. DrawSelect chains the rest: it prints a
 * table into a temporary stack, highlights the selection, draws a box, and DrawScroll then calls
 * DrawViewport to copy that stack into place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public partial class UserLib : IAudio, IBBS, IForms, IInput, IInternal, IModem, INetwork, IOwner,
    IClientAudio, IClientBBS, IServerBBS, IClientForms, IClientInput, IClientModem, IClientNetwork, IServerNetwork,
    IClientOwner, IServerShared, IClientText, IClientUtils, IServerUtils, IClientVideo, IClientUserLib, IServerUserLib,
    IShared, IText, IUtils, IVideo
{
    /// <summary>
    /// Returns a new table whose rows are copies, sorted by col and then by col2, with both keys in
    /// the same direction; LINQ ordering is stable, so rows that tie on both keys keep their input
    /// order.
    /// </summary>
    List<List<string>> IInternal.SortTable(List<List<string>> table, int col, bool header, bool asc, int? indicator, bool numeric, int? col2, bool numeric2)
    {
        List<List<string>> newTable = new List<List<string>>();
        // One of these two suffixes is appended to the sorted column's header cell, picked by asc.
        string sortChar = asc ? " \x1E" : " \x1F";

        // With no col2, the secondary key repeats the primary one, so it never breaks a tie.
        if (col2 == null) col2 = col;
        // Keeps only the digits and parses them, so "1,200" gives 1200, "-5" gives 5 and "v2.10"
        // gives 210; text with no digits, or more digits than a long can hold, gives 0.
        Func<string, long> Num = s => long.TryParse(new string(s.Where(char.IsDigit).ToArray()), out var n) ? n : 0;

        if (header)
        {
            // The header row is copied so that appending the indicator leaves the caller's table
            // unchanged.
            newTable.Add(new List<string>(table[0]));

            if (indicator != null) {
                // An indicator of 0 marks col and any other value marks col2; for example
                // indicator 1, col 0, col2 2 appends the suffix to header cell 2.
                newTable[0][indicator == 0 ? col : (int)col2] += sortChar;
            }
        }

        IEnumerable<List<string>> result = null;
        int i = header ? 1 : 0;

        // Each of the four branches pairs a comparer with a key; text keys compare ordinally and
        // ignore case, so "Apple" and "apple" tie and fall through to col2.
        if (asc)
        {
            if (!numeric && !numeric2)
            {
                result = table.Skip(i)
                .OrderBy(x => x[col], StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x[(int)col2], StringComparer.OrdinalIgnoreCase);
            }
            if (!numeric && numeric2)
            {
                result = table.Skip(i)
                .OrderBy(x => x[col], StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => Num(x[(int)col2]));
            }
            if (numeric && !numeric2)
            {
                result = table.Skip(i)
                .OrderBy(x => Num(x[col]))
                .ThenBy(x => x[(int)col2], StringComparer.OrdinalIgnoreCase);
            }
            if (numeric && numeric2)
            {
                result = table.Skip(i)
                .OrderBy(x => Num(x[col]))
                .ThenBy(x => Num(x[(int)col2]));
            }
        }
        else
        {
            if (!numeric && !numeric2)
            {
                result = table.Skip(i)
                .OrderByDescending(x => x[col], StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(x => x[(int)col2], StringComparer.OrdinalIgnoreCase);
            }
            if (!numeric && numeric2)
            {
                result = table.Skip(i)
                .OrderByDescending(x => x[col], StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(x => Num(x[(int)col2]));
            }
            if (numeric && !numeric2)
            {
                result = table.Skip(i)
                .OrderByDescending(x => Num(x[col]))
                .ThenByDescending(x => x[(int)col2], StringComparer.OrdinalIgnoreCase);
            }
            if (numeric && numeric2)
            {
                result = table.Skip(i)
                .OrderByDescending(x => Num(x[col]))
                .ThenByDescending(x => Num(x[(int)col2]));
            }
        }

        // The ordered query is lazy and runs only here, where each row is copied into the result.
        foreach (var item in result)
        {
            newTable.Add(new List<string>(item));
        }

        return newTable;
    }

    /// <summary>
    /// Returns the header, when there is one, followed by page number page, with ten data rows per
    /// page; the header is added as the same list instance, not a copy.
    /// </summary>
    List<List<string>> IInternal.PageTable(List<List<string>> table, int page, bool header)
    {
        List<List<string>> newTable = new List<List<string>>();
        if (header)
        {
            newTable.Add(table[0]);
        }

        int i = header ? 1 : 0;

        // For example, 25 rows with a header and page 2 start at index 21 and take min(10,
        // 25-20-1) = 4 rows; a page past the end gives a negative count, and GetRange then throws
        // ArgumentOutOfRangeException.
        newTable.AddRange(table.GetRange(page * 10 + i, Math.Min(10, table.Count - page * 10 - i)));

        return newTable;
    }

    char IInternal.GetBorderChar(int border, BorderDirection direction)
    {
        return _borders[border, (int)direction];
    }

    /// <summary>
    /// Samples 101 evenly spaced points from t=0 to t=1 and prints one character at each,
    /// truncating to whole cells, so cells are printed more than once and lines longer than 100
    /// cells skip cells.
    /// </summary>
    void IInternal.DrawLine(int x1, int y1, int x2, int y2, char chr, KVideo.TextAttribute attr, char? startChr, char? endChr)
    {
        KVideo video = VProcess.Video;

        if (startChr == null) startChr = chr;
        if (endChr == null) endChr = chr;

        float steps = 0;
        while (true)
        {
            // Stopping only after steps reaches 100 makes the last sample land exactly on (x2,
            // y2).
            if (steps > 100) break;

            // For example, from (0,0) to (3,0), x is 0 for steps 0-33, 1 for 34-66, 2 for 67-99
            // and 3 only at step 100.
            int x = x1 + (int)((x2 - x1) * (steps / 100.0F));
            int y = y1 + (int)((y2 - y1) * (steps / 100.0F));

            char realChr = chr;
            if (x == x1 && y == y1) realChr = (char)startChr;
            // When the start and end are the same cell, this check runs second, so endChr wins.
            if (x == x2 && y == y2) realChr = (char)endChr;

            video.SetCursorPos(x, y);
            Internal.PrintChar(realChr, attr);

            steps++;
        }
    }

    void IInternal.DrawLineHoriz(int x1, int y, int x2, ANSI.LineType lineType, KVideo.TextAttribute attr, ANSI.LineType? startType, ANSI.LineType? endType)
    {
        // The body glyph joins lineType on both sides, and each end becomes a LeftT or RightT
        // junction only when a joining type is given.
        char buildChr = ANSI.GetLineChar(ANSI.LineShape.Horiz, lineType, lineType);

        char? startChr;
        startChr = startType == null ? buildChr : ANSI.GetLineChar(ANSI.LineShape.LeftT, lineType, (ANSI.LineType)startType);
        char? endChr;
        endChr = endType == null ? buildChr : ANSI.GetLineChar(ANSI.LineShape.RightT, lineType, (ANSI.LineType)endType);

        Internal.DrawLine(x1, y, x2, y, buildChr, attr, startChr, endChr);
    }

    void IInternal.DrawLineVert(int x, int y1, int y2, ANSI.LineType lineType, KVideo.TextAttribute attr, ANSI.LineType? startType, ANSI.LineType? endType)
    {
        char buildChr = ANSI.GetLineChar(ANSI.LineShape.Vert, lineType, lineType);

        char? startChr;
        // The vertical T shapes take the joining type first and the line type second, the reverse
        // of the horizontal ends.
        startChr = startType == null ? buildChr : ANSI.GetLineChar(ANSI.LineShape.TopT, (ANSI.LineType)startType, lineType);
        char? endChr;
        endChr = endType == null ? buildChr : ANSI.GetLineChar(ANSI.LineShape.BottomT, (ANSI.LineType)endType, lineType);

        Internal.DrawLine(x, y1, x, y2, buildChr, attr, startChr, endChr);
    }

    /// <summary>
    /// Paints the box in a fixed order, with later steps overwriting earlier cells: background, top
    /// and bottom edges, side edges, corners, title, then a shadow outside the box.
    /// </summary>
    void IInternal.DrawBox(BoxAttributes boxAttributes, bool allowRealistic, string stackName, int? layerIdx)
    {
        KVideo vVideo = VProcess.Video;
        KVideo.Dimensions stackDims = vVideo.GetDims(stackName);

        //background
        for (int o = boxAttributes.Y; o < boxAttributes.Y + boxAttributes.Rows; o++)
        {
            for (int i = boxAttributes.X; i < boxAttributes.X + boxAttributes.Cols; i++)
            {
                vVideo.SetCursorPos(i, o, stackName, layerIdx);
                Internal.PrintString(boxAttributes.BackChar.ToString(), boxAttributes.Attr, true, false, 0, allowRealistic, stackName, layerIdx);
            }
        }

        // A BorderType of 0 draws no border at all.
        if (boxAttributes.BorderType > 0)
        {
            //top and bottom border
            for (int i = boxAttributes.X; i < boxAttributes.X + boxAttributes.Cols; i++)
            {
                vVideo.SetChar(i, boxAttributes.Y, _borders[boxAttributes.BorderType, (int)BorderDirection.Horiz], boxAttributes.BorderAttr, stackName, layerIdx);
                vVideo.SetChar(i, boxAttributes.Y + boxAttributes.Rows - 1, _borders[boxAttributes.BorderType, (int)BorderDirection.Horiz], boxAttributes.BorderAttr, stackName, layerIdx);
            }

            // With a single row, the top and bottom edges share one row and the side glyphs are
            // skipped, so the row stays horizontal.
            if (boxAttributes.Rows > 1)
            {
                //L and R border
                for (int o = boxAttributes.Y; o < boxAttributes.Y + boxAttributes.Rows; o++)
                {
                    vVideo.SetChar(boxAttributes.X, o, _borders[boxAttributes.BorderType, (int)BorderDirection.Vert], boxAttributes.BorderAttr, stackName, layerIdx);
                    vVideo.SetChar(boxAttributes.X + boxAttributes.Cols - 1, o, _borders[boxAttributes.BorderType, (int)BorderDirection.Vert], boxAttributes.BorderAttr, stackName, layerIdx);
                }
            }

            // Corners are drawn only when the box is at least 2x2, after the edges, so they
            // replace the edge glyphs at the four ends.
            if (boxAttributes.Cols > 1 && boxAttributes.Rows > 1)
            { //corners
                vVideo.SetChar(boxAttributes.X, boxAttributes.Y, _borders[boxAttributes.BorderType, (int)BorderDirection.TL], boxAttributes.BorderAttr, stackName, layerIdx);
                vVideo.SetChar(boxAttributes.X + boxAttributes.Cols - 1, boxAttributes.Y, _borders[boxAttributes.BorderType, (int)BorderDirection.TR], boxAttributes.BorderAttr, stackName, layerIdx);
                vVideo.SetChar(boxAttributes.X, boxAttributes.Y + boxAttributes.Rows - 1, _borders[boxAttributes.BorderType, (int)BorderDirection.BL], boxAttributes.BorderAttr, stackName, layerIdx);
                vVideo.SetChar(boxAttributes.X + boxAttributes.Cols - 1, boxAttributes.Y + boxAttributes.Rows - 1, _borders[boxAttributes.BorderType, (int)BorderDirection.BR], boxAttributes.BorderAttr, stackName, layerIdx);
            }
        }

        if (boxAttributes.Title != null)
        {
            // Centers the title: for X=10, Cols=30 and a five-letter title, start is 10+15-2=23,
            // the letters fill 23-27, '\0' goes at 22 and 28, and the cap glyphs go at 21 and 29.
            int start = boxAttributes.X + boxAttributes.Cols / 2 - boxAttributes.Title.Length / 2;
            vVideo.SetChar(start - 2, boxAttributes.Y, _titles[boxAttributes.BorderType, 0], null, stackName, layerIdx);
            vVideo.SetChar(start - 1, boxAttributes.Y, '\0', null, stackName, layerIdx);
            vVideo.SetChar(start + boxAttributes.Title.Length, boxAttributes.Y, '\0', null, stackName, layerIdx);
            vVideo.SetChar(start + boxAttributes.Title.Length + 1, boxAttributes.Y, _titles[boxAttributes.BorderType, 1], null, stackName, layerIdx);

            for (int i = 0; i < boxAttributes.Title.Length; i++)
            {
                vVideo.SetChar(i + start, boxAttributes.Y, boxAttributes.Title[i], boxAttributes.TitleAttr, stackName, layerIdx);
            }
        }

        if (boxAttributes.Shadow)
        {
            // The bottom shadow runs from X+1 to X+Cols+1 on the row just below the box, clipped
            // to the stack's width; for X=5 and Cols=10 that is columns 6-16.
            for (int i = boxAttributes.X + 1; i < Math.Min(stackDims.Cols, boxAttributes.X + boxAttributes.Cols + 2); i++)
            {
                if (boxAttributes.Y + boxAttributes.Rows < stackDims.Rows)
                {
                    KVideo.TextAttribute shadow = new KVideo.TextAttribute(Color16.Black, Color16.Black, KVideo.TextAttribute.TextVisibility.Shadow);
                    vVideo.SetChar(i, boxAttributes.Y + boxAttributes.Rows, null, shadow, stackName, layerIdx);
                }
            }
            // The right shadow is two columns wide, just right of the box, from Y+1 to Y+Rows,
            // with each column skipped when it falls outside the stack.
            for (int o = boxAttributes.Y + 1; o < Math.Min(stackDims.Rows, boxAttributes.Y + boxAttributes.Rows + 1); o++)
            {
                if (boxAttributes.X + boxAttributes.Cols < stackDims.Cols)
                {
                    KVideo.TextAttribute shadow = new KVideo.TextAttribute(Color16.Black, Color16.Black, KVideo.TextAttribute.TextVisibility.Shadow);
                    vVideo.SetChar(boxAttributes.X + boxAttributes.Cols, o, null, shadow, stackName, layerIdx);
                }
                if (boxAttributes.X + boxAttributes.Cols + 1 < stackDims.Cols)
                {
                    KVideo.TextAttribute shadow = new KVideo.TextAttribute(Color16.Black, Color16.Black, KVideo.TextAttribute.TextVisibility.Shadow);
                    vVideo.SetChar(boxAttributes.X + boxAttributes.Cols + 1, o, null, shadow, stackName, layerIdx);
                }
            }
        }
    }

    /// <summary>
    /// Sets only attributes along the bottom row, from x+1 to the right edge, and along the right
    /// column; the bottom-right cell is set twice.
    /// </summary>
    void IInternal.DrawEmboss(int x, int y, int cols, int rows, KVideo.TextAttribute attr)
    {
        KVideo vVideo = VProcess.Video;

        for (int i = 1; i < cols; i++)
        {
            vVideo.SetCursorPos(x + i, y + rows - 1);
            vVideo.SetChar(null, attr);
        }
        for (int i = 0; i < rows; i++)
        {
            vVideo.SetCursorPos(x + cols - 1, y + i);
            vVideo.SetChar(null, attr);
        }
    }

    /// <summary>
    /// X, Y and Cols must be set, since .Value throws on a null; DrawButtons sets them through
    /// Finalize.
    /// </summary>
    void IInternal.DrawButton(ButtonAttribute buttonAttr, Color? backColor)
    {
        KVideo vVideo = VProcess.Video;

        vVideo.RunLocked(() =>
        {
            var attr = new KVideo.TextAttribute(buttonAttr.Disabled ? Color16.Gray : Color16.Black, Color16.Green);
            vVideo.SetCursorPos(buttonAttr.X.Value, buttonAttr.Y.Value);
            Internal.PrintString(new string(' ', buttonAttr.Cols.Value), attr, true);
            // Centers the text: Cols 10 with "OK" starts at X+4; the KeyPos character is then
            // recolored only on enabled buttons.
            vVideo.SetCursorPos(buttonAttr.X.Value + (buttonAttr.Cols.Value - buttonAttr.Text.Length) / 2, buttonAttr.Y.Value);
            Internal.PrintString(buttonAttr.Text, attr, true);
            if (!buttonAttr.Disabled) vVideo.SetChar(buttonAttr.X.Value + (buttonAttr.Cols.Value - buttonAttr.Text.Length) / 2 + buttonAttr.KeyPos, buttonAttr.Y.Value, null, new KVideo.TextAttribute(Color16.LtYellow, Color16.Green));
        });

        vVideo.SetCursorPos(buttonAttr.X.Value + buttonAttr.Cols.Value, buttonAttr.Y.Value, null, null);
        // Each shadow cell takes the background of the cell it replaces, read just before it is
        // printed, so the shadow blends with whatever lies underneath.
        Internal.PrintChar('\xDC', new KVideo.TextAttribute(Color16.Black, vVideo.GetAttribute(buttonAttr.X.Value + buttonAttr.Cols.Value, buttonAttr.Y.Value).Back, KVideo.TextAttribute.TextVisibility.Solid), true);

        // The lower shadow starts one column right, so together with the cell above it the button
        // looks offset down and to the right.
        vVideo.SetCursorPos(buttonAttr.X.Value + 1, buttonAttr.Y.Value + 1);
        for (int i = 0; i < buttonAttr.Cols.Value; i++)
        {
            Internal.PrintChar('\xDF', new KVideo.TextAttribute(Color16.Black, vVideo.GetAttribute(buttonAttr.X.Value + 1 + i, buttonAttr.Y.Value + 1).Back, KVideo.TextAttribute.TextVisibility.Solid), true);
        }
    }

    void IInternal.DrawButtons(int y, List<ButtonAttribute> buttons, int margin, int gap, int width, bool adjust)
    {
        KVideo vVideo = VProcess.Video;

        // A width of 0 means the widest button text.
        if (width == 0)
        {
            foreach (var button in buttons)
            {
                if (button.Text.Length > width)
                {
                    width = button.Text.Length;
                }
            }
        }

        // For "Yes", "No" and "Cancel" with margin 2 and gap 2, the width becomes 6, the total 30,
        // and on 80 columns x is 40-15=25, placing the buttons at 26, 36 and 46.
        int totalWidth = (width + margin + gap) * buttons.Count;
        // An even number of buttons widens the total by 2, moving the whole row one column left.
        if (buttons.Count % 2 == 0) totalWidth += 2;
        int x = vVideo.GetDims().Cols / 2 - totalWidth / 2;
        for (int i = 0; i < buttons.Count; i++)
        {
            // With adjust set, a text whose length differs in parity from width gets one extra
            // column so it centers exactly; "Yes" gets 7+2=9 and "No" gets 6+2=8.
            int butWidth = buttons[i].Text.Length % 2 == width % 2 || !adjust ? width : width + 1;
            // Finalize's return value is written back into the list, so the caller's list holds
            // the positioned buttons afterwards.
            buttons[i] = buttons[i].Finalize(x + gap / 2 + i * (width + margin + gap), y, butWidth + margin);

            Internal.DrawButton(buttons[i]);
        }
    }

    void IInternal.DrawInputField(int x, int y, Rect fieldRect, KVideo.TextAttribute attr, string title, string initial)
    {
        KVideo vVideo = VProcess.Video;

        vVideo.SetCursorPos(x, y);
        Internal.PrintString(title, null, true);

        vVideo.SetCursorPos(fieldRect.X.Value, fieldRect.Y.Value);
        // Clears the whole field width before printing initial over its start; initial is not cut
        // to the field width here.
        Internal.PrintString(new string('\0', fieldRect.Cols.Value), attr, true);

        vVideo.SetCursorPos(fieldRect.X.Value, fieldRect.Y.Value);
        Internal.PrintString(initial, attr, true);
    }

    void IInternal.DrawScroll(Viewport viewport, int scrollRows, int scrollY, string dstName, int? dstIdx)
    {
        KVideo vVideo = VProcess.Video;

        // The scrollbar sits one column past the view's right edge, with the up arrow on the first
        // row and the down arrow on row scrollRows-1.
        vVideo.SetCursorPos((int)viewport.View.X + (int)viewport.View.Cols + 1, (int)viewport.View.Y, dstName, dstIdx);
        Internal.PrintChar('\x18', new KVideo.TextAttribute(Color16.White, Color16.Black, KVideo.TextAttribute.TextVisibility.Solid), true, false, dstName, dstIdx); // arrow up

        vVideo.SetCursorPos((int)viewport.View.X + (int)viewport.View.Cols + 1, (int)viewport.View.Y + scrollRows - 1, dstName, dstIdx);
        Internal.PrintChar('\x19', new KVideo.TextAttribute(Color16.White, Color16.Black, KVideo.TextAttribute.TextVisibility.Solid), true, false, dstName, dstIdx); // arrow down

        for (int i = 1; i < scrollRows - 1; i++)
        {
            vVideo.SetCursorPos((int)viewport.View.X + (int)viewport.View.Cols + 1, (int)viewport.View.Y + i, dstName, dstIdx);
            // Each track cell keeps the background of the cell it replaces.
            Internal.PrintChar('\xB1', new KVideo.TextAttribute(Color16.Black, vVideo.GetAttribute((int)viewport.View.X + (int)viewport.View.Cols + 1, (int)viewport.View.Y + i).Back, KVideo.TextAttribute.TextVisibility.Solid), true, false, dstName, dstIdx);
        }

        // Copies the viewport with no horizontal scroll, after the scrollbar is drawn.
        Internal.DrawViewport(viewport, 0, scrollY, false, dstName, dstIdx);
    }

    /// <summary>
    /// Flattens the source stack's layers into one row-major buffer and copies a window of it,
    /// offset by the scroll values, into the destination.
    /// </summary>
    void IInternal.DrawViewport(Viewport viewport, int scrollX, int scrollY, bool text, string dstName, int? dstIdx)
    {
        KVideo vVideo = VProcess.Video;
        string srcName = viewport.StackName;

        var srcDims = vVideo.GetDims(srcName);

        // The source cursor is read before copying so it can be placed at the same spot inside the
        // window, shifted by the scroll.
        int cursPosX = vVideo.GetCursorPos(srcName).Col;
        int cursPosY = vVideo.GetCursorPos(srcName).Row;

        vVideo.FlattenLayers(new List<string>() { srcName }, out char[] buffer, out KVideo.TextAttribute[] attrs, out _);

        vVideo.RunLocked(() =>
        {
            // The loops are clipped only to the source size, so scrollY plus the view rows must
            // stay within the source, or idx runs past the buffer.
            for (int j = 0; j < Math.Min((int)viewport.View.Rows, srcDims.Rows); j++)
            {
                for (int i = 0; i < Math.Min((int)viewport.View.Cols, srcDims.Cols); i++)
                {
                    // For example, with 40 source columns, scrollY 3, j 1, i 2 and scrollX 0, idx
                    // is 4*40+2 = 162.
                    int idx = ((scrollY + j) * srcDims.Cols + i + scrollX);
                    // In text mode, newline cells are copied as '\0'.
                    char chr = text && buffer[idx] == '\n' ? '\0' : buffer[idx];
                    vVideo.SetCursorPos((int)viewport.View.X + i, (int)viewport.View.Y + j, dstName, dstIdx);
                    vVideo.SetChar(chr, attrs[idx], dstName, dstIdx);
                }
            }
        });

        // move our cursor
        if (vVideo.GetCursorEnabled(srcName))
        {
            vVideo.SetCursorPos((int)viewport.View.X + cursPosX - scrollX, (int)viewport.View.Y + cursPosY - scrollY, dstName, dstIdx);
            vVideo.SetCursorEnabled(true, dstName, dstIdx);
        }
        else
        {
            vVideo.SetCursorEnabled(false, dstName, dstIdx);
        }
    }

    /// <summary>
    /// Renders a select list: table rows are printed into a temporary stack, the selection is
    /// marked on a second layer, and the result is copied into a box with a scrollbar.
    /// </summary>
    void IInternal.DrawSelect(SelectAttributes selectAttributes)
    {
        KVideo vVideo = VProcess.Video;

        var boxAttributes = selectAttributes.BoxAttributes;
        var table = selectAttributes.Table;
        var colAttrs = selectAttributes.ColAttrs;
        var headerAttrs = selectAttributes.HeaderAttrs;
        var tableWidth = selectAttributes.TableWidth;
        var tableHeight = selectAttributes.TableHeight;

        // The tick count makes the temporary stack's name differ between calls that do not share a
        // tick.
        string scrollLayer = string.Format("select{0}", System.DateTime.Now.Ticks);

        vVideo.AddStack(scrollLayer, tableWidth, tableHeight, false);
        vVideo.AddLayer(scrollLayer, false);
        vVideo.ClearText(boxAttributes.Attr, scrollLayer, 0);

        vVideo.RunLocked(() =>
        {
            int firstRow = 0;

            if (headerAttrs != null)
            {
                firstRow = 1;

                // The header row is printed straight onto the current stack at the box position,
                // not into the scrolled stack, so it stays in place while the rows scroll.
                Internal.PrintTable(table.GetRange(0, 1), new Rect(boxAttributes.X, boxAttributes.Y, tableWidth, 1), headerAttrs, null);
            }

            // Prints tableHeight rows from firstRow into layer 0, so the table must hold at least
            // firstRow + tableHeight rows.
            if (!selectAttributes.Empty) Internal.PrintTable(table.GetRange(firstRow, tableHeight), new Rect(0, 0, tableWidth, tableHeight), colAttrs, null, 0, true, scrollLayer, 0);

            // Layer 1 is cleared to transparent so that only the highlight drawn next shows on it.
            vVideo.ClearText(new KVideo.TextAttribute(Color16.Black, Color16.Black, KVideo.TextAttribute.TextVisibility.Transparent), scrollLayer, 1);

            if (!selectAttributes.Empty) // highlight our selection
            {
                int hStart = 0;
                int hLength = tableWidth;
                if (selectAttributes.ColMode)
                {
                    // In column mode the highlight starts after the widths of the earlier columns;
                    // widths 8, 12 and 10 with SelectCol 2 give a start of 20 and a length of 10.
                    for (int i = 1; i <= selectAttributes.SelectCol; i++)
                    {
                        hStart += colAttrs[i - 1].Cols;
                    }
                    hLength = colAttrs[selectAttributes.SelectCol].Cols;
                }
                vVideo.SetCursorPos(hStart, selectAttributes.SelectRow, scrollLayer, 1);
                // The highlight goes on layer 1 only, so the table text on layer 0 is left
                // unchanged.
                Internal.PrintString(new string('\0', hLength), new KVideo.TextAttribute(boxAttributes.Attr.Fore, selectAttributes.HighlightColor, KVideo.TextAttribute.TextVisibility.Background), true, false, 0, false, scrollLayer, 1);
            }

            // Border type 0 fills only the box background, at ScrollY and ScrollHeight rows tall,
            // before the rows are copied on top of it.
            Internal.DrawBox(new BoxAttributes(boxAttributes.Cols, selectAttributes.ScrollHeight, boxAttributes.Attr, 0, x: boxAttributes.X, y: selectAttributes.ScrollY), false);
            // ScrollRow is the vertical offset into the table stack, and the scrollbar lands one
            // column past tableWidth.
            Internal.DrawScroll(new Viewport(scrollLayer, new Rect(boxAttributes.X, selectAttributes.ScrollY, tableWidth, selectAttributes.ScrollHeight)), selectAttributes.ScrollHeight, selectAttributes.ScrollRow);
        });
        // The temporary stack is removed once copied, so the list remains only as the copied
        // cells.
        vVideo.DelStack(scrollLayer);
    }
}
