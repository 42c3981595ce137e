/*
 * Shows a progress dialog and builds table tag scripts. ShowProgressDialog draws on a temporary
 * overlay layer, waits up to options.Interval for button input, calls options.Callback, and
 * redraws the bar until the dialog is cancelled or Percent reaches 1.0. GetTableStr turns rows of
 * cells into a script of colour, position and length tags, measuring cells with GetFormatStrLen.
 * PrintTable returns that script and prints it when asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static KVideo;
using static KInput;

public partial class UserLib : IShared {
	// Post-Init additions to IInternal
	public bool ShowProgressDialog(ProgressOptions options) {
		KVideo video = VProcess.Video;
		
		// Configure
		string prevActiveStackName = video.ActiveStackName;
		// The finally block deletes the added layer and restores the previous active stack on
		// every exit, including the early false returns and exceptions from the callback.
		try {
			video.ActiveStackName = "overlay";
			video.AddLayer();
			// Leaves two columns on each side inside the box; for Cols 40 the bar is 36 characters
			// wide, starting at X+2.
			int barWidth = options.BoxAttributes.Cols - 4;
			
			// Box
			video.ClearText(new KVideo.TextAttribute(Color16.White, Color16.Black, KVideo.TextAttribute.TextVisibility.Transparent));
			Forms.DrawBox(options.BoxAttributes);
			
			while(true) {
				// Progress Meter
				List<UserLib.ButtonAttribute> buttons = (options.ButtonText != null)
					? UserLib.ButtonAttribute.GenList(new List<string>() { options.ButtonText })
					: null;
				if(buttons != null) {
					Forms.DrawButtons(options.BoxAttributes.Y + 4, buttons, 8);
				}
				
				// Wait
				DateTime startTime = DateTime.Now;
				while(true) {
					TimeSpan diffTime = DateTime.Now - startTime;
					int checkTimeout = options.Interval - (int)diffTime.TotalMilliseconds;
					if(checkTimeout <= 0) { break; }	// Update
					if(buttons != null) {
						try {
							InputEvent inputEvent = Internal.GetInputEvent(checkTimeout);
							// A result of 0 ends the dialog with false; any other result loops and
							// waits out the rest of the interval.
							int id = CheckButtons(inputEvent, buttons);
							if(id == 0) { return false; }	// Cancel
						} catch(TimeoutException) {
							break;
						}
					}
					
				}
				
				// Callback
				options.Callback(options);
				// Rounding is used only for drawing: 0.996 draws a full bar, but the loop ends
				// only when the unrounded Percent reaches 1.0.
				double percent = Math.Round(options.Percent, 2);
				
				// Check if cancel flag was set
				if(options.Canceled) {
					return false;
				}
				
				// Update Progress Meter
				video.RunLocked(() => {
					// Clear Bar
					video.SetCursorPos(options.BoxAttributes.X + 2, options.BoxAttributes.Y + 2);
					Internal.PrintString(new string('\0', barWidth),
						new TextAttribute(
							Color16.White,
							Color16.Black,
							TextAttribute.TextVisibility.Solid));
					
					// Set Bar
					video.SetCursorPos(options.BoxAttributes.X + 2, options.BoxAttributes.Y + 2);
					// Fill width is truncated; with barWidth 36 and percent 0.5 it is 18 cells,
					// and values above 1.0 are capped at 36.
					Internal.PrintString(new string('\0', (int)Math.Min(barWidth, percent * barWidth)),
						new TextAttribute(
							Color16.White,
							Color16.Green,
							TextAttribute.TextVisibility.Solid));
					
					// Print Text
					int textCol = options.BoxAttributes.X + options.BoxAttributes.Cols / 2 - options.Text.Length / 2;
					// The text is centred on the box: with X 10, Cols 40 and an 8-character text,
					// it starts at 10 + 20 - 4 = 26, on the bar's row.
					video.SetCursorPos(textCol, options.BoxAttributes.Y + 2);
					Internal.PrintString(options.Text);
				});
				
				// Stop at 100%
				if(options.Percent >= 1.0) {
					break;
				}
			}
		} finally {
			// Finish
			video.DelLayer();
			video.ActiveStackName = prevActiveStackName;
		}
		return true;
	}

	// Normal additions to IInternal
	/// <summary>Returns $Sprintf script for a table.</summary>
	public static string GetTableStr(List<List<string>> table, Rect rect, List<TableColAttribute> colAttrs, List<TableColAttribute> headerAttrs = null, int headerGap = 0) {
		string script = "";
		
		// Estimated Width
		List<int> colWidths = Enumerable.Range(0, colAttrs.Count)
			.Select(x => (colAttrs[x].Cols == TableColAttribute.COL_WIDTH_AUTO && table.Count > 0)
				? table.Max(y => y[x].Length)
				: colAttrs[x].Cols)
			.ToList();
		
		// Expand fill columns to the remaining rect width
		Enumerable.Range(0, colWidths.Count).ToList()
			.ForEach(x => colWidths[x] = (colWidths[x] == TableColAttribute.COL_WIDTH_REMAINING)
				? (int)rect.Cols - colWidths.Where(y => y > 0).Sum()
				: colWidths[x]);
		
		// Rows are capped at rect.Rows minus headerGap; with Rows 10 and a gap of 1, at most 9
		// rows including the header are emitted.
		for(int row = 0; (row < Math.Min(table.Count, (rect.Rows.Value - headerGap))); row++) {
			int offset = 0;
			for(int col = 0; (col < Math.Min(table[row].Count, colAttrs.Count)); col++) {
				TableColAttribute colAttr = (row == 0 && headerAttrs != null) ? headerAttrs[col] : colAttrs[col];
				
				// Determine Shift
				int shift = 0;
				int yFormat = (row > 0 && headerAttrs != null) ? headerGap : 0;
				int formatWidth = (row == 0 && headerAttrs != null) ? headerAttrs[col].Cols : colWidths[col];
				// Width counts only visible characters, capped at the cell's format width; the
				// header row uses headerAttrs widths, while body rows use colWidths.
				int len = Math.Min(GetFormatStrLen(table[row][col]), formatWidth);
				
				// Align Center
				if(colAttr.Alignment == TableColAttribute.TextAlignment.Center) {
					shift = (formatWidth - len) / 2;
				}
				// Align Right
				if(colAttr.Alignment == TableColAttribute.TextAlignment.Right) {
					shift = formatWidth - len;
				}
				
				// Color
				script += $"<<A:{Color16.ColorToIdx(colAttr.Attr.Value.Fore)}:{Color16.ColorToIdx(colAttr.Attr.Value.Back)}>>";
				
				// Column Fill
				script += $"<<P:{rect.X.Value+offset}:{rect.Y.Value+row+yFormat}>><<T:{colWidths[col]}>>{new string(' ', colWidths[col])}";
				
				// Align
				script += $"<<P:{rect.X.Value+offset+shift}:{rect.Y.Value+row+yFormat}>>";
				
				// Print String
				script += $"<<T:{len}>>{table[row][col]}";
				
				offset += colWidths[col];
			}
		}
		// Enable wrapping
		script += "<<T:-1>>"; // -1 enables wrap
		return script;
	}
	
	static int GetFormatStrLen(string str) {
		int tagsLength = 0;
		// A non-greedy match strips each <<...>> tag: "<<A:1:2>>Hi" has length 11 and tags of
		// length 9, giving a visible length of 2.
		MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(str, @"\<\<.*?\>\>");
		foreach(System.Text.RegularExpressions.Match match in matches)
		{
			tagsLength += match.Length;
		}
		return str.Length - tagsLength;
	}
		
	// Normal additions to IInternal
	string IInternal.PrintTable(List<List<string>> table, Rect rect, List<TableColAttribute> colAttrs, List<TableColAttribute> headerAttrs, int headerGap, bool immediate, string stackName, int? layerIdx) {
		string script = GetTableStr(table, rect, colAttrs, headerAttrs, headerGap);
		// The script is returned even when it is not printed, so callers can print it later.
		if(immediate) {
			Internal.Print(script, true, false, stackName, layerIdx);
		}
		return script;
	}
}
