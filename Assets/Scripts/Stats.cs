/*
 * Shows BBS statistics for a chosen time range until the user exits. Main registers the exit and
 * help keys, draws the frame and a range dropdown, then loops. Each pass gathers statistics from
 * the BBS and from every module, lays them out two per row in a four-column table and waits for
 * one input event. Input inside the dropdown rectangle opens a select dialog, and a confirmed
 * choice replaces the selection that the next pass reads. Run catches the ThreadTerminated
 * exception, marks the thread clean and discards pending input.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using static UserLib;
using TextAttribute = KVideo.TextAttribute;

public class Stats : Program
{
    public Stats(VThread thread) : base(thread)
    {
    }

    /// <summary>
    /// Main's loop has no break, so the normal way out is the ThreadTerminated exception handled
    /// here.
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
        var bbs = VProcess.Computer.BBS.Value;

        // Callback for exit
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.X, callbackExit, VThread.RelayType.None);

        // Callback for "F2"
        UserLib.Input.RegisterKeyboardCallback(VThread, false, false, KeyCode.F2, vthread => OpenHelp(Guid.Parse("8053d88e-89dc-47b3-9be2-a1a27f7a9e91")), VThread.RelayType.None);

        // Display shortcuts
        UserLib.Input.ShortcutKeys.Clear();
        ((ConcurrentQueue<Tuple<string, KInput.InputEvent>>)UserLib.Input.ShortcutKeys).Enqueue(new Tuple<string, KInput.InputEvent>("Exit Stats", 
                new KInput.InputEvent(new KInput.KeyPressed(false, KeyCode.X, "x", new KInput.KeyModifierState (false, false, true)))));
        ((ConcurrentQueue<Tuple<string, KInput.InputEvent>>)UserLib.Input.ShortcutKeys).Enqueue(new Tuple<string, KInput.InputEvent>("View Help",
                new KInput.InputEvent(new KInput.KeyPressed(true, KeyCode.F2, "\0"))));

        // Each row pairs a display label with a day count kept as a string; the count is parsed
        // with Int32.Parse before each statistics query.
        var categoryTuples = new List<List<string>>()
        {
            new List<string>() {"All Time", "-1" },
            new List<string>() {"Today", "0" },
            new List<string>() {"Last 7 Days", "7" },
            new List<string>() {"Last 31 Days", "31" }
        };

        // Draw template
        UserLib.Forms.DrawPrgTemplate("BBS Statistics", Color16.Gray, Color16.Blue, Color16.LtGray, true, true);

        // Draw header lines to the top line of the template
        UserLib.Forms.DrawLineHoriz(1, 8, 78, ANSI.LineType.Single, new TextAttribute(Color16.LtGray, Color16.Blue, TextAttribute.TextVisibility.Solid), ANSI.LineType.Double, ANSI.LineType.Double);

        // Draw vertical line beside the range label
        UserLib.Forms.DrawLineVert(26, 6, 8, ANSI.LineType.Single, new TextAttribute(Color16.LtGray, Color16.Blue, TextAttribute.TextVisibility.Solid), ANSI.LineType.Double, ANSI.LineType.Single);

        // Draws the "Show:" label and a blank 15-cell field; the loop fills that field with the
        // current range name.
        UserLib.Video.Print("<<P:3:7>><<A:ltcyan:blue>>Show: <<A:white:black>>" + new String('\0', 15) + "<<A:gray:black>>\u001F");

        DefaultStatus = "BBS Statistics";

        // Set up column attributes for Categories panel
        var dateCols = new List<TableColAttribute>()
        {
            new TableColAttribute(14, new TextAttribute(Color16.White, Color16.Cyan, TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
            new TableColAttribute(0, new TextAttribute(Color16.White, Color16.Cyan, TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
        };

        // Generate dialog buttons
        var categoryButtons = ButtonAttribute.GenList(new List<string>() { "OK", "Cancel" });

        // Set up table select attributes
        var categorySelectAttrs = new SelectAttributes(Styles.SmSelectBoxAttributes.Copy(title: "Select Range"), table: categoryTuples,
                highlightColor: Color16.Blue, colAttrs: dateCols);

        // Main menu
        while (true)
        {
            // Draw Date Range Dropdowns box
            var dateDropdownRect = new Rect(9, 7, 16, 1);
            // Blanks the 15 cells at (9,7), moves back 15 columns and writes the selected row's
            // label, passing Cols - 1 (15) as the T width.
            UserLib.Video.Print(String.Format("<<P:{0}:{1}>><<A:white:black>>{2}<<R:-15:0>><<T:{3}>>{4}", dateDropdownRect.X, dateDropdownRect.Y, new String('\0', 15), dateDropdownRect.Cols - 1, categoryTuples[categorySelectAttrs.SelectRow][0]));

            // Generate table data for stats
            int range = Int32.Parse(categoryTuples[categorySelectAttrs.SelectRow][1]);
            // The range value comes from the selected row, so "Last 7 Days" passes 7 here and to
            // each module.
            var allStats = bbs.GetStatistics(range);
            // Union drops entries equal to ones already gathered, so a statistic reported twice
            // appears once; with 3 BBS entries and 2 new module entries the list holds 5.
            bbs.Modules.ToList().ForEach(x => allStats = allStats.Union(x.Value.GetStatistics(range)).ToList());

            var tableData = new List<List<string>>();
            // Entries fill rows in pairs: i = 0 starts a row in columns 0 and 1, and i = 1 fills
            // columns 2 and 3. With 5 entries the last row keeps empty strings on its right. An
            // empty list adds no rows, so Last() is never called.
            for (int i = 0; i < allStats.Count; i++)
            {
                if (i % 2 == 0)
                {
                    tableData.Add(new List<string>() { "", "", "", "" });
                }

                tableData.Last()[(i % 2) * 2] = allStats[i].Item1 + ": ";
                tableData.Last()[(i % 2) * 2 + 1] = allStats[i].Item2;
            }

            // Set up column attributes for stats panel
            var statCols = TableColAttribute.GenList(new List<int>() { TableColAttribute.COL_WIDTH_AUTO, TableColAttribute.COL_WIDTH_REMAINING, TableColAttribute.COL_WIDTH_AUTO, 8 }, attr: new TextAttribute(Color16.LtYellow, Color16.Blue, TextAttribute.TextVisibility.Solid));

            // Highlight labels
            statCols[1] = statCols[1].Copy(attr: new TextAttribute(Color16.White, Color16.Blue, TextAttribute.TextVisibility.Solid));
            // Columns 1 and 3 hold the values and become white on blue, while columns 0 and 2,
            // holding the "name: " text, keep light yellow.
            statCols[3] = statCols[3].Copy(attr: new TextAttribute(Color16.White, Color16.Blue, TextAttribute.TextVisibility.Solid));

            // Draw table
            UserLib.Forms.PrintTable(tableData, new Rect(3, 9, 74, 10), statCols, null, 0, true, null, null);

            // Set up hover callback for the dropdown
            UserLib.Input.RegisterHoverCallback(VThread, dateDropdownRect, vthread => UserLib.Forms.DrawStatus("Select range of time to display"), vthread => ResetStatus(false), VThread.RelayType.Parent);

            // Update status bar
            ResetStatus(true);

            // Get next input event
            if (CheckRect(UserLib.Input.GetInputEvent(), new KInput.KeyPressed(true, KeyCode.None, "\0"), dateDropdownRect, 0))
            {
                // Dates Select dialog
                SelectResult categorySelectResult = new SelectResult();
                // The lambda stores the dialog result in the local, which the next check reads.
                VProcess.StartMethod(vthread => categorySelectResult = UserLib.Forms.ShowSelectDialog(categorySelectAttrs, categoryButtons, true));
                

                // On cancel the old attributes are kept, so the next pass redraws the same range.
                if (categorySelectResult.Confirmed)
                {
                    // The returned attributes carry the new SelectRow, which sets the label and
                    // the range for the next pass.
                    categorySelectAttrs = categorySelectResult.SelectAttributes;
                }
            }
        }
    }

    // Callback to exit program
    private void callbackExit(VThread vthread)
    {
        // Main's loop has no exit of its own, so this state change is how the program leaves.
        VThread.State = VThread.ThreadState.Terminate;
    }
}
