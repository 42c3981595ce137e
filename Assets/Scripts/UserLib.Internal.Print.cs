/*
 * Converts screen layers, images and ANSI art into the program's "<<cmd:args>>" format strings, or
 * a layer into ANSI escape text, and prints format strings onto a video layer. Print splits a
 * string into commands and text runs. It keeps colors, centering, indent, truncation budget and
 * flags across segments, and passes each text run to PrintString. PrintString word-wraps the run
 * and calls PrintChar for every character, and PrintChar moves the layer's linear cursor. The rest
 * of the class registers and runs interop contexts and their tasks on VProcess. It also forwards
 * modem, network, owner and audio calls to the process's components or to SendAction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Security.Cryptography;
using UnityEngine;

public partial class UserLib : IAudio, IBBS, IForms, IInput, IInternal, IModem, INetwork, IOwner, IClientAudio, IClientBBS, IServerBBS, IClientForms, IClientInput, IClientModem, IClientNetwork, IServerNetwork, IClientOwner, IServerShared, IClientText, IClientUtils, IServerUtils, IClientVideo, IClientUserLib, IServerUserLib, IShared, IText, IUtils, IVideo
{
    /// <inheritdoc cref="IInternal.LayerToFormatString(Rect, List{Tag}, string, int?)" />
    string IInternal.LayerToFormatString(Rect defaultCursor, List<Tag> tags, string stackName, int? layerIdx)
    {
        // Walks every cell from the top-left to the end of the draw area and builds one string
        // from them. Each row starts with an absolute <<P:0:row>>, and each cell adds an
        // <<A:fore:back>> command followed by its character. A final <<P>> puts the cursor back.
        // Text tags are overlaid on the output only and are never written to the video.
        KVideo video = VProcess.Video;
        string output = "";

        // Draw background
        KVideo.Dimensions dimensions = video.GetDims(stackName);
        // Fallback draw area used when no End tag is present; the output loop reads only its X
        // (stop column on the last row) and Y (last row).
        Rect area = new Rect(dimensions.Cols, dimensions.Rows, 1, 1);
        // Overlay of characters keyed by (column, row); a later Text tag covering the same cell
        // replaces the earlier tag's character.
        Dictionary<Tuple<int, int>, char> text = new Dictionary<Tuple<int, int>, char>();
        if (tags != null)
        {
            foreach (Tag tag in tags)
            {
                if (tag.IsTypeOf("Text"))
                {
                    // A Text tag must carry 'text' and 'rect' attributes, and its rect must have
                    // X, Y and Cols set, since .Value is read on each.
                    string addedText = (string)tag.Attributes["text"];
                    Rect rect = (Rect)tag.Attributes["rect"];
                    string alignment = tag.GetAttribute<string>("align");

                    // Get real length of text, add to dictionary
                    int actualLength = Math.Min(addedText.Length, rect.Cols.Value);
                    // Text is cut to the rect's width and placed inside it by alignment. With Cols
                    // 10 and 'abcd', center gives offset (10-4)/2 = 3, right gives 10-4 = 6, and
                    // any other or missing value gives 0. Only the rect's first row is used.
                    int xStart = rect.X.Value;
                    int xOffset;
                    switch (alignment)
                    {
                        case "center":
                            xOffset = (rect.Cols.Value - actualLength) / 2;
                            break;
                        case "right":
                            xOffset = rect.Cols.Value - actualLength;
                            break;
                        default:
                            xOffset = 0;
                            break;
                    }
                    int x = xStart + xOffset;
                    for (int i = 0; i < actualLength; i++)
                        text[new Tuple<int, int>(x + i, rect.Y.Value)] = addedText[i];
                }

                // Update draw area
                if (tag.IsTypeOf("End"))
                {
                    // The last End tag wins. Its rect both limits how much of the layer is emitted
                    // and becomes the cursor position restored at the end.
                    area = (Rect)tag.Attributes["rect"];

                    // Adjust default cursor position
                    defaultCursor = area;
                }
            }
        }

        // Output to replicant
        for (int y = 0; y <= area.Y && y < dimensions.Rows; y++)
        {
            output += $"<<P:0:{y}>>"; // save characters from moving to next line
            // Rows before area.Y are emitted at full screen width, and row area.Y stops before
            // column area.X. With 80 columns and an End rect at X 10, Y 2, rows 0 and 1 give 80
            // cells each and row 2 gives cells 0 to 9. The screen height caps the row loop
            // regardless of the area.
            for (int x = 0; x < (y < area.Y ? dimensions.Cols : area.X); x++)
            {
                // Starts from the character the layer holds and lets an overlaid Text character
                // replace it; the cell's colors always come from the layer.
                char chr = video.GetChar(x, y, stackName, layerIdx);
                Tuple<int, int> pos = new Tuple<int, int>(x, y);
                if (text.ContainsKey(pos))
                    chr = text[pos];

                // An attribute command is written before every character, even when it matches the
                // previous cell, so each cell's colors stand on their own.
                KVideo.TextAttribute attr;
                attr = video.GetAttribute(x, y, stackName, layerIdx);
                output += $"<<A:{Color16.ColorToIdx(attr.Fore)}:{Color16.ColorToIdx(attr.Back)}>>"; // set fore and back color
                output += chr.ToString();
            }
        }

        // Reset cursor position
        output += $"<<P:{defaultCursor.X}:{defaultCursor.Y}>>";

        return output;
    }

    /// <inheritdoc cref="IInternal.LayerToANS(List{Tag}, string, int?)" />
    string IInternal.LayerToANS(List<Tag> tags, string stackName, int? layerIdx)
    {
        // Uses the same traversal as LayerToFormatString but emits ANSI escape text: a cursor move
        // to the start of each row, then two color sequences per cell. Text tags are copied at
        // full length from their rect's X, with no alignment or cutting to width. No cursor
        // restore is appended.
        KVideo video = VProcess.Video;
        // Control Sequence Introducer, prefixed to every sequence written below.
        string code = "\x1b[";
        string output = "";

        // Draw background
        KVideo.Dimensions dimensions = video.GetDims(stackName);
        Rect area = new Rect(dimensions.Cols, dimensions.Rows, 1, 1);
        Dictionary<Tuple<int, int>, char> text = new Dictionary<Tuple<int, int>, char>();
        if (tags != null)
        {
            foreach (Tag tag in tags)
            {
                if (tag.IsTypeOf("Text"))
                {
                    string addedText = (string)tag.Attributes["text"];
                    Rect rect = (Rect)tag.Attributes["rect"];
                    for (int i = 0; i < addedText.Length; i++)
                        text[new Tuple<int, int>(rect.X.Value + i, rect.Y.Value)] = addedText[i];
                }

                // Update draw area
                if (tag.IsTypeOf("End"))
                    area = (Rect)tag.Attributes["rect"];
            }
        }

        // Output to replicant
        for (int y = 0; y <= area.Y && y < dimensions.Rows; y++)
        {
            // The H sequence takes 1-based row and column, so layer row y becomes y + 1 and column
            // 1.
            output += $"{code}{y + 1};1H";
            for (int x = 0; x < (y < area.Y ? dimensions.Cols : area.X); x++)
            {
                char chr = video.GetChar(x, y, stackName, layerIdx);
                Tuple<int, int> pos = new Tuple<int, int>(x, y);
                if (text.ContainsKey(pos))
                    chr = text[pos];

                KVideo.TextAttribute attr;
                attr = video.GetAttribute(x, y, stackName, layerIdx);

                // Background goes out as '0;r;g;bt' and foreground as '1;r;g;bt', each channel
                // scaled from 0..1 to 0..255 and truncated, so 0.5 becomes 127. ANSToFormatString
                // reads this same four-number 't' form back and maps it to the nearest of the 16
                // colors.
                output += $"{code}0;{(int)(attr.Back.R * 255d)};{(int)(attr.Back.G * 255d)};{(int)(attr.Back.B * 255d)}t";
                output += $"{code}1;{(int)(attr.Fore.R * 255d)};{(int)(attr.Fore.G * 255d)};{(int)(attr.Fore.B * 255d)}t";

                output += chr.ToString();
            }
        }

        return output;
    }

    /// <inheritdoc cref="IInternal.ImgToFormatString(Color[], int, int)" />
    string IInternal.ImgToFormatString(Color[] pixels, int width, int height)
    {
        // Approximates an image with shade characters in 16 colors: each cell takes the fore/back
        // pair and blend step whose mixed color lies nearest the pixel. shadeChars[q] is printed
        // for blend step q, so its order must match quarterOffsets.
        char[] shadeChars = {'Û', '²', '±', '°'};
        // 16 fore x 16 back x 4 steps = 1024 blends, stored at index f * 64 + b * 4 + q.
        Color[] quarterColors = new Color[16 * 16 * 4];
        float[] quarterOffsets = {0.00f, 0.25f, 0.50f, 0.75f};

        // Get color interpolations for fore and back colors
        for (int f = 0; f < 16; f++)
        {
            for (int b = 0; b < 16; b++)
            {
                for (int q = 0; q < 4; q++)
                {
                    // Step q moves quarterOffsets[q] of the way from the fore color toward the
                    // back color, so q = 0 is pure fore and q = 3 is three quarters toward back;
                    // alpha is fixed at 1.
                    float r = Color16.IdxToColor(f).R + (Color16.IdxToColor(b).R - Color16.IdxToColor(f).R) * quarterOffsets[q];
                    float g = Color16.IdxToColor(f).G + (Color16.IdxToColor(b).G - Color16.IdxToColor(f).G) * quarterOffsets[q];
                    float _b = Color16.IdxToColor(f).B + (Color16.IdxToColor(b).B - Color16.IdxToColor(f).B) * quarterOffsets[q];
                    quarterColors[f * 16 * 4 + b * 4 + q] = new Color(r, g, _b, 1.00f);
                }
            }
        }

        // Generate printable characters
        string output = "";
        // Only the top-left 80 x 24 cells are produced; larger images are cropped, not scaled, and
        // each pixel maps to exactly one cell.
        for (int y = 0; y < Math.Min(height, 24); y++)
        {
            for (int x = 0; x < Math.Min(width, 80); x++)
            {
                // Rows are read from the end of the array, so the last stored pixel row becomes
                // output row 0; the index requires width * height entries.
                Color pixel = pixels[(height - 1 - y) * width + x];
                // The search starts at distance 1.0, so a pixel at least that far from every blend
                // keeps index 0, which is fore 0, back 0, step 0.
                double bestDistance = 1.00;
                int bestIdx = 0;

                // Linear search by Euclidean RGB distance. On ties the lowest index is kept,
                // because only a strictly smaller distance replaces it.
                for (int i = 0; i < 1024; i++)
                {
                    Color quarterColor = quarterColors[i];
                    double distance = Math.Sqrt(
                        Math.Pow(quarterColor.r - pixel.r, 2) +
                        Math.Pow(quarterColor.g - pixel.g, 2) +
                        Math.Pow(quarterColor.b - pixel.b, 2)
                    );
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestIdx = i;
                    }
                }

                // Reverses the palette index: 300 gives fore 300 / 64 = 4, back (300 % 64) / 4 =
                // 11 and step 300 % 4 = 0.
                int fore = bestIdx / (16 * 4);
                int back = (bestIdx % (16 * 4)) / 4;
                char chr = shadeChars[bestIdx % 4];
                // Each cell carries its own absolute position and attribute, so the output does
                // not depend on where the cursor was before printing.
                output += $"<<P:{x}:{y}>><<A:{fore}:{back}>>{chr}";
            }
        }

        return output;
    }

    /// <inheritdoc cref="IInternal.ANSToFormatString(byte[])" />
    string IInternal.ANSToFormatString(byte[] data)
    {
        // Scan all ANS commands and replace
        string raw = Encoding.GetEncoding("latin1").GetString(data);
        // Latin-1 decoding maps each byte to one char. Each match is one escape sequence plus the
        // text that follows it, running until the next ESC [, a \x1aSAUCE marker, or the end of
        // input. Group 1 holds everything after the ESC [.
        MatchCollection matches = Regex.Matches(raw, @"\x1b\[(.*?)(?=(\x1b\[)|(\x1aSAUCE)|$)", RegexOptions.Singleline);
        // Output starts at the top-left with fore 7 on back 0, not bright. These three values
        // carry across sequences like a terminal's state.
        string output = "<<P:0:0>>";
        int fore = 7;
        int back = 0;
        bool bright = false;
        // The trailing text of each sequence has CR LF pairs reduced to LF before it is appended.
        // PrintChar moves to a new row for both \r and \n, so an unreduced pair would skip a row.
        foreach (Match instruction in matches)
        {
            // Fallback for sequences none of the forms below handle: parameter and final bytes are
            // dropped and only the trailing text is kept. If even this pattern fails, the text is
            // empty. Each handled form below overwrites text with its own trailing group.
            string text = Regex.Match(instruction.Groups[1].ToString(), @"^[0-9;?]*[@-~](.*)$", RegexOptions.Singleline).Groups[1].ToString();
            Match match;

            // Advanced coloring
            match = Regex.Match(instruction.Groups[1].ToString(), @"^([0-9]+);([0-9]+);([0-9]+);([0-9]+)t(.*)$", RegexOptions.Singleline);
            // Matches the four-number 't' form written by LayerToANS. The first number picks the
            // target (0 background, 1 foreground), and the other three are 0..255 channels.
            if (match.Success)
            {
                // Set color if at least one extended color
                double closestDistance = 1.00;
                // Nearest of the 16 base colors, falling back to index 0 when none is closer than
                // 1.0. A target other than 0 or 1 changes nothing but still emits the current
                // attribute.
                int closestIdx = 0;
                float rCode = float.Parse(match.Groups[2].ToString()) / 255;
                float gCode = float.Parse(match.Groups[3].ToString()) / 255;
                float bCode = float.Parse(match.Groups[4].ToString()) / 255;
                for (int i = 0; i < 16; i++)
                {
                    Color16 color = Color16.IdxToColor(i);
                    double distance = Math.Sqrt(Math.Pow((color.R - rCode), 2) + Math.Pow((color.G - gCode), 2) + Math.Pow((color.B - bCode), 2));
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestIdx = i;
                    }
                }
                if (match.Groups[1].ToString() == "0")
                    back = closestIdx;
                if (match.Groups[1].ToString() == "1")
                    fore = closestIdx;
                output += $"<<A:{fore}:{back}>>";

                text = match.Groups[5].ToString();
            }

            // Normal coloring
            match = Regex.Match(instruction.Groups[1].ToString(), @"^([0-9;]*?)m(.*)$", RegexOptions.Singleline);
            if (match.Success)
            {
                // SGR codes apply left to right, and an empty parameter counts as 0, so 'ESC[m'
                // resets. '0;1;34' resets, sets bright (fore 7 becomes 15), then 34 gives 4 + 8 =
                // 12. Bright after a color also lifts it: '31;1' ends at fore 9. Codes other than
                // 0, 1, 30-37 and 40-47 are ignored, and backgrounds never get the bright offset.
                string[] codes = match.Groups[1].ToString().Split(';');
                foreach (string value in codes)
                {
                    int code = value.Length == 0 ? 0 : int.Parse(value);
                    if (code == 0) // Reset coloring
                    {
                        fore = 7;
                        back = 0;
                        bright = false;
                    }
                    if (code == 1) // Bright
                    {
                        bright = true;
                        fore = fore < 8 ? fore + 8 : fore;
                    }
                    if (code >= 30 && code < 38)
                        fore = code - 30 + (bright ? 8 : 0);
                    if (code >= 40 && code < 48)
                        back = code - 40;
                }
                output += $"<<A:{fore}:{back}>>";

                text = match.Groups[2].ToString();
            }

            // Cursor forward by column
            match = Regex.Match(instruction.Groups[1].ToString(), @"^([0-9]*)C(.*)$", RegexOptions.Singleline);
            if (match.Success)
            {
                // An omitted count means one column; the move becomes a relative <<R:cols:0>> that
                // leaves the row unchanged.
                int cols = match.Groups[1].Length == 0 ? 1 : int.Parse(match.Groups[1].ToString());
                output += $"<<R:{cols}:0>>";
                text = match.Groups[2].ToString();
            }

            // Cursor reposition
            match = Regex.Match(instruction.Groups[1].ToString(), @"^([0-9]+);([0-9]+)H(.*)$", RegexOptions.Singleline);
            if (match.Success)
            {
                // ANSI positions are 1-based row;col, while P takes 0-based col:row, so '5;10H'
                // becomes <<P:9:4>>. Only the two-number form is handled; a bare 'H' falls through
                // to the fallback and moves nothing.
                int row = int.Parse(match.Groups[1].ToString()) - 1;
                int col = int.Parse(match.Groups[2].ToString()) - 1;
                output += $"<<P:{col}:{row}>>";
                text = match.Groups[3].ToString();
            }

            // Add buffered text
            output += text.Replace("\r\n", "\n");
        }
        return output;
    }

    /// <inheritdoc cref="IInternal.PrintChar(char, KVideo.TextAttribute?, bool, bool, string, int?)" />
    void IInternal.PrintChar(char chr, KVideo.TextAttribute? attr, bool textMode, bool allowRealistic, string stackName, int? layerIdx)
    {
        // Writes one character at the layer's linear cursor position and advances by one. In text
        // mode, backspace, \n and \r move the cursor instead of being drawn.
        KVideo video = VProcess.Video;
        // With realistic printing, a pause happens when the position is a multiple of the Modem
        // hardware value plus 2. A value of 3 pauses at positions 0, 5, 10 and so on, so larger
        // values pause less often. The caller's flag and the user preference must both be on.
        int cursorPos = video.GetLinearCursorPos(stackName, layerIdx);

        // Sleep for real-time printing
        if (allowRealistic && UPreferences.RealisticPrint && cursorPos % (VProcess.Computer.Hardware["Modem"] + 2) == 0)
            Utils.Sleep(1);

        // Handle backspaces, line feeds, and carriage returns
        if (textMode)
        {
            // Backspace steps back one cell and blanks it with '\0' and a null attribute; at
            // position 0 it does nothing. In both cases nothing else is written or advanced.
            if (chr == 0x08)
            {
                if (cursorPos > 0)
                {
                    video.SetLinearCursorPos(cursorPos - 1, stackName, layerIdx);
                    video.SetChar('\0', null, stackName, layerIdx);
                }
                return;
            }
            if (chr == '\n' || chr == '\r')
            {
                // Jumps to the start of the next row: with 80 columns, position 85 gives ((85 +
                // 80) / 80) * 80 = 160. Position 80, already at a row start, still moves to 160,
                // so \r and \n each add a row.
                video.SetLinearCursorPos(((cursorPos + video.GetDims(stackName).Cols) / video.GetDims(stackName).Cols) * video.GetDims(stackName).Cols, stackName, layerIdx);
                return;
            }
        }

        // Echo character to specified layer
        video.SetChar(chr, attr, stackName, layerIdx);
        // Outside text mode, control characters reach this point and are drawn like any other
        // glyph.
        video.SetLinearCursorPos(cursorPos + 1, stackName, layerIdx);
    }

    /// <summary>
    /// Prints text that holds no commands. It splits the text on '\n' into lines, optionally
    /// centers each line and word-wraps in text mode, then sends every character through PrintChar.
    /// 'left' is the column each line returns to after an explicit line break.
    /// </summary>
    void IInternal.PrintString(string str, KVideo.TextAttribute? attr, bool textMode, bool center, int left, bool allowRealistic, string stackName, int? layerIdx)
    {
        KVideo video = VProcess.Video;
        string[] lines = str.Split('\n');
        for (int l = 0; l < lines.Count(); l++)
        {
            string line = lines[l];

            // Center
            if (center && line.Length > 0)
            {
                // Centering moves only the column, using integer halves: with 80 columns and an
                // 11-character line, col = 40 - 5 = 35. Empty lines are not moved.
                int col = (video.GetDims(stackName).Cols / 2) - (line.Length / 2);
                video.SetCursorPos(new KVideo.Coordinates(col, video.GetCursorPos(stackName, layerIdx).Row), stackName, layerIdx);
            }

            // Echo words
            string[] words = line.Split(' ');
            for (int w = 0; w < words.Length; w++)
            {
                // Handle newlines for word wrapping
                int col = video.GetCursorPos(stackName, layerIdx).Col;
                // Every word except the last gets back the space that Split removed. That space
                // counts toward the fit test and is printed at the end of its word's row.
                string word = words[w] + (w == words.Length - 1 ? "" : " ");
                // A word that would run past the right edge moves to a new row first, but only if
                // it fits in the width right of the indent. A longer word prints in place and
                // flows across rows. The wrap newline comes from PrintChar and lands at column 0,
                // not at 'left'.
                if (textMode && (col + word.Length > video.GetDims(stackName).Cols) && word.Length <= video.GetDims(stackName).Cols - left)
                    Internal.PrintChar('\n', attr, textMode, allowRealistic, stackName, layerIdx);

                // Echo word and delay in proportion to baud
                foreach (char chr in word)
                    Internal.PrintChar(chr, attr, textMode, allowRealistic, stackName, layerIdx);
            }

            // Add newline and carriage return, don't do it after the last line!
            if (l < lines.Count() - 1)
            {
                // Between lines, the newline goes to the next row's start and the cursor then
                // moves to the indent column. The last line gets no newline, so a following print
                // continues on the same row.
                Internal.PrintChar('\n', attr, textMode, allowRealistic, stackName, layerIdx);
                video.SetCursorPos(new KVideo.Coordinates(left, video.GetCursorPos(stackName, layerIdx).Row), stackName, layerIdx);
            }
        }
    }

    /// <inheritdoc cref="IInternal.Print(string, bool, bool, string, int?)" />
    void IInternal.Print(string str, bool textMode, bool allowRealistic, string stackName, int? layerIdx)
    {
        // Regex.Split with a capturing group keeps each <<...>> command as its own element between
        // text runs, so the loop meets commands and text in order. Commands change state that
        // lasts only for the rest of this call: attribute, centering, indent, truncation budget,
        // flags, and even the target stack and layer.
        KVideo video = VProcess.Video;
        string[] split = Regex.Split(str, "(<<.*?>>)");
        // Stays null until an 'a' command runs; text printed before that reaches PrintChar with no
        // attribute.
        KVideo.TextAttribute? selectedAttr = null;
        bool center = false;
        int left = 0;
        // Remaining character budget for text. Each text run prints at most this many characters,
        // then subtracts its full length.
        int stringLength = str.Length;
        // Command names stored here are skipped when they appear, so '<<d:a:1>>' makes later 'a'
        // commands no-ops until '<<d:a:0>>'.
        HashSet<string> flags = new HashSet<string>();
        for (int i = 0; i < split.Length; i++)
        {
            string cmd = split[i];
            // Read before each segment, so 'a', 'r', 'm', 'j' and 'l' act on where the cursor
            // stands when the command is reached.
            KVideo.Coordinates cursorPos = video.GetCursorPos(stackName, layerIdx);

            // Parse client commands in <<a:b:c:d:e>> form
            if (cmd.StartsWith("<<") && cmd.EndsWith(">>"))
            {
                // Fields are positional, so each command must supply every field its case reads.
                string[] param = cmd.Trim('<', '>').Split(':');
                if (flags.Contains(param[0].ToLower()))
                    continue;

                // Process command
                switch (param[0].ToLower())
                {
                    case "a": // Set attributes
                        // '-1' keeps the color already at the cursor cell. A number is taken as a
                        // 16-color index, and anything that is not a number as a color name. The
                        // resulting attribute is always Solid.
                        Color16 fore = video.GetAttribute(cursorPos.Col, cursorPos.Row, stackName, layerIdx).Fore;
                        if (param[1] != "-1")
                        {
                            try { fore = Color16.IdxToColor(int.Parse(param[1])); }
                            catch (FormatException) { fore = Color16.NameToColor(param[1]); }
                        }
                        Color16 back = video.GetAttribute(cursorPos.Col, cursorPos.Row, stackName, layerIdx).Back;
                        if (param[2] != "-1")
                        {
                            try { back = Color16.IdxToColor(int.Parse(param[2])); }
                            catch (FormatException) { back = Color16.NameToColor(param[2]); }
                        }
                        KVideo.TextAttribute.TextVisibility viz = KVideo.TextAttribute.TextVisibility.Solid;
                        selectedAttr = new KVideo.TextAttribute(fore, back, viz);
                        break;
                    case "p": // Move to position
                        // Coordinates are 0-based column then row; '<<P:-1:3>>' moves to row 3 in
                        // the current column.
                        int x = int.Parse(param[1]);
                        int y = int.Parse(param[2]);
                        if (x == -1) x = cursorPos.Col; // allow inheritance
                        if (y == -1) y = cursorPos.Row; // allow inheritance
                        video.SetCursorPos(x, y, stackName, layerIdx);
                        break;
                    case "r": // Move to position relative
                        int xDiff = int.Parse(param[1]);
                        int yDiff = int.Parse(param[2]);
                        // Offsets are added to the cursor as read for this segment; '<<R:4:0>>'
                        // moves four columns right.
                        x = cursorPos.Col + xDiff;
                        y = cursorPos.Row + yDiff;
                        video.SetCursorPos(x, y, stackName, layerIdx);
                        break;
                    case "c": // Center text
                        // Any value other than '1' turns centering off; the setting applies to
                        // every line of later text runs.
                        center = param[1] == "1";
                        break;
                    case "j": // Justify text
                        // First, determine length of potential line
                        int length = 0;
                        // Measures the text that follows, up to the next 'j' command or the first
                        // line break. Other commands are skipped and add no length.
                        for (int j = i + 1; j < split.Length; j++)
                        {
                            string untilText = split[j];
                            if (untilText.StartsWith("<<") && untilText.EndsWith(">>"))
                            {
                                string[] untilParam = untilText.Trim('<', '>').Split(':');
                                if (untilParam[0].ToLower() == "j")
                                    break; // J can only be terminated by another J
                            }
                            else
                            {
                                // The later of the two indexes is used, so for 'ab\r\ncd' the
                                // length added is 3, the position of \n.
                                if (Math.Max(untilText.IndexOf("\n"), untilText.IndexOf("\r")) > -1)
                                {
                                    length += Math.Max(untilText.IndexOf("\n"), untilText.IndexOf("\r"));
                                    break; // also can be terminated by \n or \r
                                }
                                else
                                    length += untilText.Length;
                            }
                        }

                        // Get distance from left and right edge
                        x = 0;
                        // 'C' centers the measured length, 'R' ends it at the right edge, and any
                        // other value goes to column 0. With 80 columns and 20 characters, 'C'
                        // gives 40 - 10 = 30 and 'R' gives 60. Only the column changes.
                        if (param[1] == "C")
                            x = video.GetDims(stackName).Cols / 2 - length / 2; // half of dist from left + half of dist to right
                        if (param[1] == "R")
                            x = video.GetDims(stackName).Cols - length; // dist from right edge

                        // Move cursor
                        video.SetCursorPos(x, cursorPos.Row, stackName, layerIdx);
                        break;
                    case "l": // Set line highlight
                        // Paints the whole cursor row with '\0' characters in the given colors. A
                        // fourth field of '1' makes the attribute Solid, otherwise it is
                        // Transparent. Colors follow the index-or-name rule of 'a' but have no
                        // '-1' form.
                        Color16 hFore = Color16.Black;
                        try { hFore = Color16.IdxToColor(int.Parse(param[1])); }
                        catch (FormatException) { hFore = Color16.NameToColor(param[1]); }
                        Color16 hBack = Color16.Black;
                        try { hBack = Color16.IdxToColor(int.Parse(param[2])); }
                        catch (FormatException) { hBack = Color16.NameToColor(param[2]); }
                        KVideo.TextAttribute.TextVisibility hViz = KVideo.TextAttribute.TextVisibility.Transparent;
                        if (param[3] == "1") hViz = KVideo.TextAttribute.TextVisibility.Solid;
                        KVideo.TextAttribute hAttr = new KVideo.TextAttribute(hFore, hBack, hViz);
                        for (x = 0; x < video.GetDims(stackName).Cols; x++)
                            video.SetChar(x, cursorPos.Row, '\0', hAttr, stackName, layerIdx);
                        break;
                    case "s": // Clear screen with highlight
                        // Uses the same color and visibility parsing as 'l', applied to the whole
                        // layer through ClearText instead of one row.
                        hFore = Color16.Black;
                        try { hFore = Color16.IdxToColor(int.Parse(param[1])); }
                        catch (FormatException) { hFore = Color16.NameToColor(param[1]); }
                        hBack = Color16.Black;
                        try { hBack = Color16.IdxToColor(int.Parse(param[2])); }
                        catch (FormatException) { hBack = Color16.NameToColor(param[2]); }
                        hViz = param[3] == "1" ? KVideo.TextAttribute.TextVisibility.Solid : KVideo.TextAttribute.TextVisibility.Transparent;
                        hAttr = new KVideo.TextAttribute(hFore, hBack, hViz);
                        video.ClearText(hAttr, stackName, layerIdx);
                        break;
                    case "n": // Set acting layer
                        // Switching stack or layer affects every later command and text run in
                        // this call, including the cursor read at the top of each segment.
                        stackName = param[1];
                        break;
                    case "i": // Set active layer
                        layerIdx = int.Parse(param[1]);
                        break;
                    case "e": // Toggle cursor
                        video.SetCursorEnabled(param[1] == "1", stackName, layerIdx);
                        break;
                    case "k": // Toggle lock
                        // The lock is entered or left per stack, not per layer. Nothing here pairs
                        // the two calls, so a string that enters must also exit.
                        if (param[1] == "1")
                            video.EnterLock(stackName);
                        else
                            video.ExitLock(stackName);
                        break;
                    case "m": // Set left indent
                        int indent = int.Parse(param[1]);
                        // -1 sets the indent to the cursor's current column.
                        left = (indent == -1) ? cursorPos.Col : indent;
                        break;
                    case "t": // Terminate print string after value
                        int trunc = int.Parse(param[1]);
                        // '<<t:5>>Hello world' prints 'Hello'. The budget becomes 5 - 11 = -6, and
                        // later runs print nothing because the length is clamped at 0. '-1'
                        // restores the budget to the whole input's length.
                        stringLength = (trunc == -1) ? str.Length : trunc;
                        break;
                    case "d": // Flag
                        // Flag names are stored in lower case to match the lowered command names
                        // checked above.
                        if (param[2] == "1")
                            flags.Add(param[1].ToLower());
                        else
                            flags.Remove(param[1].ToLower());
                        break;
                }
            }

            // Parse client text
            else
            {
                // Text runs print with the state gathered so far; the budget loses the run's full
                // length even when the run was cut.
                Internal.PrintString(cmd.Substring(0, Math.Min(cmd.Length, Math.Max(stringLength, 0))), selectedAttr, textMode, center, left, allowRealistic, stackName, layerIdx);
                stringLength -= cmd.Length;
            }
        }
    }

    /// <inheritdoc cref="IInternal.StartInterop(Interop.InteropType, Guid, string, bool)" />
    void IInternal.StartInterop(Interop.InteropType type, Guid moduleID, string scriptName, bool client)
    {
        // Register interop context
        if (type == Interop.InteropType.Network)
            VProcess.Network.Interop = new Interop(type, VProcess, moduleID, null);
        else
            VProcess.Interop = new Interop(type, VProcess, moduleID, scriptName);

        // Handle client processing
        if (client)
        {
            // With client set, ClientProcess runs the context at once on this thread, and the
            // context is removed afterwards even if it throws. Without client, the context stays
            // registered on VProcess for later calls such as RegisterInteropTask. A network
            // context lives on VProcess.Network and is created without a script name.
            if (type == Interop.InteropType.Network)
            {
                try
                {
                    VProcess.Network.Interop.ClientProcess();
                }
                finally
                {
                    VProcess.Network.Interop = null; // clear interop context
                }
            }
            else
            {
                try
                {
                    VProcess.Interop.ClientProcess();
                }
                finally
                {
                    // ExecuteFinal runs before the context is dropped, whether ClientProcess
                    // finished or threw; the network branch has no such step.
                    VProcess.Interop.ExecuteFinal();
                    VProcess.Interop = null; // clear interop context
                }
            }
        }
    }

    /// <inheritdoc cref="IInternal.RegisterInteropTask(string, bool, Guid)" />
    Guid IInternal.RegisterInteropTask(string actionJSON, bool final, Guid task)
    {
        // Tasks are kept on the general VProcess.Interop, not the network one, so this needs a
        // context set by StartInterop with a non-network type.
        Interop interop = VProcess.Interop;
        if (interop == null)
            throw new ArgumentException("Task registration must be performed with active Interop");

        // Set the task, creating a new one if Guid.Empty is provided
        if (task == Guid.Empty)
        {
            // Guid.Empty asks for a new task. 'final' is applied only here, so passing an existing
            // ID leaves its Final flag unchanged.
            task = Guid.NewGuid();
            interop.Tasks.Add(task, new Interop.Task(null, false));
            interop.Tasks[task].Final = final;
        }
        // Rejects IDs this context never created; a newly created ID always passes.
        if (!interop.Tasks.ContainsKey(task))
            throw new ArgumentException("Task ID not found in Interop");

        // Add an action to the task if provided
        if (actionJSON != null)
            interop.Tasks[task].RegisterAction(actionJSON, false);

        // The same ID comes back whether it was created here or passed in, so callers can add more
        // actions by calling again with it. A null actionJSON only creates or checks the task.
        return task;
    }

    void IInternal.CancelInteropTask(Guid task)
    {
        // Cancel and reset both look the task up by ID on the current interop context and throw
        // ArgumentException for an unknown ID. The state change itself is done by the task.
        if (!VProcess.Interop.Tasks.ContainsKey(task))
            throw new ArgumentException("Task ID not found in Interop");

        VProcess.Interop.Tasks[task].Cancel();
    }

    void IInternal.ResetInteropTask(Guid task)
    {
        if (!VProcess.Interop.Tasks.ContainsKey(task))
            throw new ArgumentException("Task ID not found in Interop");

        VProcess.Interop.Tasks[task].Reset();
    }

    /// <inheritdoc cref="IClientUserLib.Modem" />
    public IModem Modem => AccessUserLib<IModem>(this);

    // Backwards compat
    int IModem.Speed => VProcess.Modem.Speed;
    /// <summary>
    /// These members read VProcess.Modem on every access; nothing is cached on this object.
    /// </summary>
    int IModem.ConnectedSpeed => VProcess.Modem.ConnectedSpeed;
    int IModem.Session => VProcess.Modem.Session;
    BlockingCollection<Tuple<Task, int>> IModem.ActionQueue => VProcess.Modem.ActionQueue;

    /// <inheritdoc cref="IModem.Connect(string, out KModem)" />
    KModem.ConnectResult IModem.Connect(string number, out KModem bbsModem) => VProcess.Modem.Connect(number, out bbsModem);
    /// <inheritdoc cref="IModem.Hangup()" />
    void IModem.Hangup() => VProcess.Modem.Hangup();
    /// <inheritdoc cref="IModem.SendRemoteCancel()" />
    void IModem.SendRemoteCancel() => VProcess.Modem.SendRemoteCancel();
    /// <inheritdoc cref="IModem.WaitConnectEvent(KModem.ConnectState)" />
    void IModem.WaitConnectEvent(KModem.ConnectState state) => VProcess.Modem.WaitConnectEvent(state);
    /// <inheritdoc cref="IModem.SetConnectEvent(KModem.ConnectState)" />
    void IModem.SetConnectEvent(KModem.ConnectState state) => VProcess.Modem.SetConnectEvent(state);
    void IModem.ResetConnectEvents() => VProcess.Modem.ResetConnectEvents();
    /// <inheritdoc cref="IModem.GetAction(System.Threading.CancellationToken)" />
    Tuple<Task, int> IModem.GetAction(System.Threading.CancellationToken cancellationToken) => VProcess.Modem.GetAction(cancellationToken);
    /// <inheritdoc cref="IModem.IsConnected()" />
    bool IModem.IsConnected() => VProcess.Modem.IsConnected();
    /// <inheritdoc cref="IModem.GetTransferTime(int)" />
    TimeSpan IModem.GetTransferTime(int size) => VProcess.Modem.GetTransferTime(size);

    /// <inheritdoc cref="IServerUserLib.Network" />
    public INetwork Network => AccessUserLib<INetwork>(this);

    // Backwards compat
    KNetwork.ClientType INetwork.Type => VProcess.Network.Type;
    /// <summary>
    /// Network members likewise forward to VProcess.Network at call time.
    /// </summary>
    KNetwork.ClientType INetwork.RemoteType => VProcess.Network.RemoteType;

    /// <inheritdoc cref="INetwork.ClientConnect(string)" />
    bool INetwork.ClientConnect(string hostname) => VProcess.Network.ClientConnect(hostname);
    /// <inheritdoc cref="INetwork.DataConnect(string)" />
    bool INetwork.DataConnect(string hostname) => VProcess.Network.DataConnect(hostname);
    /// <inheritdoc cref="INetwork.Disconnect()" />
    void INetwork.Disconnect() => VProcess.Network.Disconnect();
    /// <inheritdoc cref="INetwork.GetRemoteAddress()" />
    string INetwork.GetRemoteAddress() => VProcess.Network.GetRemoteAddress();
    public double Ping() => 0;

    /// <summary>
    /// The IOwner members below read or write VProcess.Owner directly, including the two settable
    /// properties.
    /// </summary>
    public IOwner Owner => AccessUserLib<IOwner>(this);

    // Backwards compat
    Guid IOwner.PhotoID { get => VProcess.Owner.PhotoID; set => VProcess.Owner.PhotoID = value; }
    Guid IOwner.ComputerID => VProcess.Owner.ComputerID;
    Guid IOwner.CharacterID => VProcess.Owner.CharacterID;
    Guid IOwner.RoomID => VProcess.Owner.RoomID;
    bool IOwner.EnableAutoLogin { get => VProcess.Owner.EnableAutoLogin; set => VProcess.Owner.EnableAutoLogin = value; }
    int IOwner.DiskFree => VProcess.Owner.DiskFree;
    Character.SleepType IOwner.Sleeping => VProcess.Owner.Sleeping;

    /// <inheritdoc cref="IOwner.ProcessTag(Tag)" />
    void IOwner.ProcessTag(Tag tag) => VProcess.Owner.ProcessTag(tag);
    /// <inheritdoc cref="IOwner.GetExperience(string)" />
    int IOwner.GetExperience(string name) => VProcess.Owner.GetExperience(name);
    /// <inheritdoc cref="IOwner.SetExperience(string, int, bool)" />
    bool IOwner.SetExperience(string name, int amount, bool relative) => VProcess.Owner.SetExperience(name, amount, relative);
    /// <inheritdoc cref="IOwner.IsFlagSet(string, int)" />
    bool IOwner.IsFlagSet(string flag, int age) => VProcess.Owner.IsFlagSet(flag, age);
    /// <inheritdoc cref="IOwner.SetFlag(string)" />
    void IOwner.SetFlag(string flag) => VProcess.Owner.SetFlag(flag);
    /// <inheritdoc cref="IOwner.ViewingTerminal()" />
    public bool ViewingTerminal() => VProcess.Owner.ViewingTerminal();

    // Media commands
    IClientAudio IClientUserLib.Audio => AccessUserLib<IClientAudio>(this);

    KAudio.Sequence IClientAudio.AddVoice(KAudio.Voice voice, int plays)
    {
        // Both lookups ask for the client-side user library, once as IAudio and once as
        // IClientAudio. SendAction then receives both interfaces' versions of the same call, with
        // the arguments and the client target type. The other audio methods follow the same
        // pattern.
        IAudio audio = GetUserLib(KNetwork.ClientType.Client);
        IClientAudio clientAudio = GetUserLib(KNetwork.ClientType.Client);
        return SendAction<KAudio.Voice, int, KAudio.Sequence>(KNetwork.ClientType.Client, audio.AddVoice, clientAudio.AddVoice, voice, plays);
    }

    KAudio.Sequence IClientAudio.AddVoices(List<KAudio.Voice> voices, int plays)
    {
        IAudio audio = GetUserLib(KNetwork.ClientType.Client);
        IClientAudio clientAudio = GetUserLib(KNetwork.ClientType.Client);
        return SendAction<List<KAudio.Voice>, int, KAudio.Sequence>(KNetwork.ClientType.Client, audio.AddVoices, clientAudio.AddVoices, voices, plays);
    }

    void IClientAudio.StopSequence(KAudio.Sequence sequence)
    {
        IAudio audio = GetUserLib(KNetwork.ClientType.Client);
        IClientAudio clientAudio = GetUserLib(KNetwork.ClientType.Client);
        SendAction<KAudio.Sequence>(KNetwork.ClientType.Client, audio.StopSequence, clientAudio.StopSequence, sequence);
    }

    void IClientAudio.StopAll()
    {
        IAudio audio = GetUserLib(KNetwork.ClientType.Client);
        IClientAudio clientAudio = GetUserLib(KNetwork.ClientType.Client);
        SendAction(KNetwork.ClientType.Client, audio.StopAll, clientAudio.StopAll);
    }

    void IClientAudio.PlayDTMF(string tone, int duration)
    {
        IAudio audio = GetUserLib(KNetwork.ClientType.Client);
        IClientAudio clientAudio = GetUserLib(KNetwork.ClientType.Client);
        SendAction<string, int>(KNetwork.ClientType.Client, audio.PlayDTMF, clientAudio.PlayDTMF, tone, duration);
    }

    /// <summary>
    /// The client and server BBS views both come from this instance through AccessUserLib, each
    /// typed to its own interface.
    /// </summary>
    IClientBBS IClientUserLib.BBS => AccessUserLib<IClientBBS>(this);
    IServerBBS IServerUserLib.BBS => AccessUserLib<IServerBBS>(this);
}
