/*
 * A text-mode compiler program for the in-game computer. It lists recipes as source code, filtered
 * by a category and a status, and shows each one's description, icon, remaining time and percent
 * done. From the list the user can open a requirements dialog or start a compile. Main runs an
 * endless loop: it rebuilds the rows from the computer's current state, redraws the whole screen,
 * takes one input event and hands it to the first handler that claims it. BuildRecipe stores
 * progress on the recipe in milliseconds of game time, so an interrupted compile resumes where it
 * stopped. A progress of -1 marks a recipe with no compile under way.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

using static VFS;

using static ANSI;

using static UserLib;
using static Styles;

public class Compiler : Program
{
    /// <summary>
    /// Milliseconds of compile progress per animation step; progress divided by this gives a whole
    /// step count.
    /// </summary>
    public const int STEP_LENGTH = 500;
    
    public Compiler(VThread thread) : base(thread) { }

    /// <summary>
    /// Main has no exit of its own. It ends when the thread is terminated, which callbackExit
    /// requests through the Alt+X binding. The catch then marks the thread Clean and drops any
    /// queued input.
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
        // Alt+X exits and F2 opens this program's help page; both are bound once, before the main
        // loop starts.
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.X/*A-x*/, callbackExit, VThread.RelayType.None);
        UserLib.Input.RegisterKeyboardCallback(VThread, false, false, KeyCode.F2, (VThread vthread) => {
            OpenHelp(new Guid("547c1747-dc56-4068-a714-435cd19dd244"));
        }, VThread.RelayType.None);

        // The shortcut list is cleared before it is refilled, so only this program's two shortcuts
        // are shown.
        UserLib.Input.ShortcutKeys.Clear();
        UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, KInput.InputEvent>("Exit Compiler", new KInput.InputEvent(new KInput.KeyPressed(false, KeyCode.X/*A-x*/, "x", new KInput.KeyModifierState(false, false, true)))));
        UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, KInput.InputEvent>("View Help", new KInput.InputEvent(new KInput.KeyPressed(true, KeyCode.F2, "\0"))));

        // These three lists run in parallel. Index 0 is the "All" filter entry, and index k+1
        // belongs to Recipe.StatusType value k, which is why status lookups below add 1. For
        // example, status value 2 maps to index 3, "Already compiled".
        List<string> statusSymbols = new List<string> { "A", "\u000F", "\u0013", "û", "X", "÷" };
        List<string> statusColors = new List<string> { "white", "ltgreen", "ltyellow", "ltcyan", "ltred", "ltmagenta" };
        List<string> statusDescs = new List<string> { "All source code", "Ready to compile", "In progress", "Already compiled", "Missing dependencies", "Not enough disk space" };

        List<List<string>> sourceRows = new List<List<string>>();

        // Populate category list
        HashSet<string> categories = new HashSet<string>();
        // Only buildable recipes give a category, and the list is sorted, so category index 0 is
        // the alphabetically first one and acts as the starting filter.
        foreach (Recipe recipe in Recipe.Recipes.Values.Where(x => x.Buildable))
            categories.Add(recipe.Category);

        var categoryList = new List<string>(categories);
        categoryList.Sort();

        var categoryValues = new List<List<string>>();
        foreach (var category in categoryList)
            categoryValues.Add(new List<string> { category });

        // Populate status list
        var statusValues = new List<List<string>>();
        // Each status dialog row holds a bracketed coloured symbol, its description, and the bare
        // symbol in column 2, which the status box on screen prints.
        for (int s = 0; s < statusSymbols.Count; s++)
            statusValues.Add(new List<string> { "[<<A:" + statusColors[s] + ":cyan>>" + statusSymbols[s] + "<<A:white:cyan>>]", statusDescs[s], statusSymbols[s] });

        // Width of the left list pane; it also sets the x position of the vertical divider.
        const int widthTypes = 30;

        // These off-screen stacks buffer the description and the icon. DrawDescription prints into
        // them and then copies a region onto the screen through a viewport.
        UserLib.Client.Video.AddStack("compiler-desc", 30, 25, false);
        UserLib.Client.Video.AddStack("compiler-icon", 14, 25, false);

        UserLib.Forms.DrawPrgTemplate("Program Compiler", Color16.Gray, Color16.Blue, Color16.LtGray, true, true);
        UserLib.Forms.DrawLineHoriz(1, 17, 78, LineType.Single, new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), LineType.Double, LineType.Double);
        UserLib.Forms.DrawLineVert(widthTypes, 6, 17, LineType.Single, new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), LineType.Double, LineType.Single);
        UserLib.Forms.DrawLineHoriz(1, 8, widthTypes, LineType.Single, new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), LineType.Double, LineType.Single);
        UserLib.Forms.DrawLineHoriz(1, 15, widthTypes, LineType.Single, new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), LineType.Double, LineType.Single);
        UserLib.Forms.DrawLineVert(17, 15, 17, LineType.Single, new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), LineType.Single, LineType.Single);

        // Static labels for the two filter boxes, with 8 and 3 blank cells that the loop fills
        // with the current category and status symbol.
        UserLib.Video.Print("<<P:3:7>><<A:ltcyan:blue>>Type: <<A:white:black>>" + new string('\0', 8) + "<<A:gray:black>>" + '\u001F' + "<<A:ltcyan:blue>> Show: <<A:white:black>>" + new string('\0', 3) + "<<A:gray:black>>" + '\u001F');

        DefaultStatus = "Program Compiler";

        // List preinitialization
        var typeTableCols = new List<TableColAttribute>
        {
            new TableColAttribute(2, new KVideo.TextAttribute(Color16.White, Color16.Blue), TableColAttribute.TextAlignment.Left),
            new TableColAttribute(widthTypes - 2 - 7, new KVideo.TextAttribute(Color16.White, Color16.Blue), TableColAttribute.TextAlignment.Left),
            new TableColAttribute(3, new KVideo.TextAttribute(Color16.White, Color16.Blue), TableColAttribute.TextAlignment.Right),
            new TableColAttribute(0, new KVideo.TextAttribute(Color16.White, Color16.Blue), TableColAttribute.TextAlignment.Left),
        };

        var typeHeaderCols = new List<TableColAttribute>
        {
            new TableColAttribute(2, new KVideo.TextAttribute(Color16.White, Color16.Blue), TableColAttribute.TextAlignment.Left),
            new TableColAttribute(widthTypes - 2 - 7, new KVideo.TextAttribute(Color16.LtYellow, Color16.Blue), TableColAttribute.TextAlignment.Left),
            new TableColAttribute(3, new KVideo.TextAttribute(Color16.LtYellow, Color16.Blue), TableColAttribute.TextAlignment.Right),
            new TableColAttribute(0, new KVideo.TextAttribute(Color16.White, Color16.Blue), TableColAttribute.TextAlignment.Left),
        };
        
        // Column layout: status symbol (2), name (30-2-7 = 21), quantity (3, right aligned), and a
        // width-0 fourth column that carries the recipe ID, which is parsed back to find the
        // active recipe.
        var typeSelectAttrs = new SelectAttributes(new BoxAttributes(widthTypes - 2, 6, new KVideo.TextAttribute(Color16.White, Color16.Blue), 0, null, null, false, null, 3, 9),
            sourceRows, Color16.Cyan, typeTableCols, typeHeaderCols);

        var categoryTableCols = new List<TableColAttribute>
        {
            new TableColAttribute(10, new KVideo.TextAttribute(Color16.White, Color16.Cyan), TableColAttribute.TextAlignment.Left),
        };

        var categoryButtons = ButtonAttribute.GenList(new List<string> { "OK", "Cancel" });
        // SelectRow of this object is the index into categoryValues that filters the list.
        var categorySelectAttrs = new SelectAttributes(SmSelectBoxAttributes.Copy(title: "Select Type"), categoryValues, Color16.Blue, categoryTableCols, null, 1);

        var statusTableCols = new List<TableColAttribute>
        {
            new TableColAttribute(6, new KVideo.TextAttribute(Color16.White, Color16.Cyan), TableColAttribute.TextAlignment.Left),
            new TableColAttribute(24 - 3, new KVideo.TextAttribute(Color16.White, Color16.Cyan), TableColAttribute.TextAlignment.Left),
            new TableColAttribute(0, new KVideo.TextAttribute(Color16.White, Color16.Cyan), TableColAttribute.TextAlignment.Left),
        };

        var statusButtons = ButtonAttribute.GenList(new List<string> { "OK", "Cancel" });
        // SelectRow 0 means all statuses; any other row r filters on StatusType r-1.
        var statusSelectAttrs = new SelectAttributes(SmSelectBoxAttributes.Copy(title: "Select Status"), statusValues, Color16.Blue, statusTableCols, null, 1);


        // Populate all sources list
        while (true)
        {
            // Rows are rebuilt on every pass, so builds, consumed requirements and progress
            // changes show up without any explicit refresh.
            sourceRows.Clear();

            // Row 0 is the header, so list selection r maps to sourceRows[r + 1].
            sourceRows.Add(new List<string> { "", "Name", "Qty", "" });

            var availRecipes = Recipe.GetSourcedRecipes(VProcess.Computer);

            foreach (var recipe in Recipe.Recipes.Values.OrderBy(x => x.Name))
            {          
                // Skip disabled recipes unless we already have the source or it's been compiled
                if (!(availRecipes.Contains(recipe) && recipe.Buildable) && recipe.GetQuantityBuilt(VProcess.Computer) <= 0)
                    continue;
				if (recipe.Category != categoryValues[categorySelectAttrs.SelectRow][0])
					continue;
                // Example: status row 2 ("In progress") keeps only recipes whose status value is
                // 1.
                if (statusSelectAttrs.SelectRow != 0 && recipe.GetStatus(VProcess.Computer) != (Recipe.StatusType)(statusSelectAttrs.SelectRow - 1))
                    continue;

                // Shifted by one past the "All" entry so the recipe's own status picks its symbol
                // and colour.
                var s = (int)recipe.GetStatus(VProcess.Computer) + 1;

                sourceRows.Add(new List<string>
                {
                    "<<A:" + statusColors[s] + ":blue>>" + statusSymbols[s],
                    recipe.Name,
                    recipe.GetQuantityBuilt(VProcess.Computer) + "",
                    recipe.ID + ""
                });
            }

            // Null when the filtered list has no rows. Otherwise the ID is taken from the hidden
            // column of the selected row.
            Recipe activeRecipe = typeSelectAttrs.Empty ? null : Recipe.Recipes[Guid.Parse(sourceRows[typeSelectAttrs.SelectRow + 1][3])];
            // Called with update false, these only decide whether the buttons are enabled. The
            // hover callbacks call them again with update true to show the reason in the status
            // bar.
            var detailsValid = GetDetailsStatus(activeRecipe, false);
            var compileValid = GetCompileStatus(statusDescs, activeRecipe, false);

            var categoryTypeBoxRect = new Rect(9, 7, 9, 1);
            // The box is blanked before the category name is written, so a shorter name leaves
            // nothing of a longer one behind.
            UserLib.Video.Print(string.Format("<<P:{0}:{1}>><<A:white:black>>{2}<<R:-8:0>><<T:{3}>>{4}", categoryTypeBoxRect.X, categoryTypeBoxRect.Y, new string('\0', 8), categoryTypeBoxRect.Cols - 1, categoryValues[categorySelectAttrs.SelectRow][0]));
            
            var statusTypeBoxRect = new Rect(25, 7, 4, 1);
            // The status symbol takes the colour of the selected filter row; row 0 ("All") is
            // white.
            UserLib.Video.Print($"<<P:{statusTypeBoxRect.X}:{statusTypeBoxRect.Y}>><<A:white:black>>{new string('\0', 3)}<<R:-2:0>><<A:{statusColors[statusSelectAttrs.SelectRow]}:black>>{statusValues[statusSelectAttrs.SelectRow][2]}");

            UserLib.Forms.DrawSelect(typeSelectAttrs);
            DrawDescription(activeRecipe, new Rect(widthTypes + 2, 7, 60 - widthTypes, 10));
            DrawStats(activeRecipe, 16, 3);

            // The last argument is the negated validity of each action.
            var buttons = new List<ButtonAttribute>
            {
                new ButtonAttribute("Details", 0, true, false, !detailsValid),
                new ButtonAttribute("Compile", 0, false, false, !compileValid)
            };

            UserLib.Forms.DrawButtons(19, buttons);

            // The hover lambdas capture this pass's activeRecipe, so their status text matches the
            // recipe drawn on screen.
            UserLib.Input.RegisterHoverCallback(VThread, categoryTypeBoxRect, (VThread vthread) => UserLib.Forms.DrawStatus("Select source code type to display"), (VThread vthread) => ResetStatus(), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(VThread, statusTypeBoxRect, (VThread vthread) => UserLib.Forms.DrawStatus("Select source code status to display"), (VThread vthread) => ResetStatus(), VThread.RelayType.Parent);

            UserLib.Input.RegisterHoverCallback(VThread, buttons[0].Rect, (VThread vthread) => GetDetailsStatus(activeRecipe, true), (VThread vthread) => ResetStatus(), VThread.RelayType.Parent);
            UserLib.Input.RegisterHoverCallback(VThread, buttons[1].Rect, (VThread vthread) => GetCompileStatus(statusDescs, activeRecipe, true), (VThread vthread) => ResetStatus(), VThread.RelayType.Parent);

            ResetStatus(true);

            bool processed = false;

            // Only one event is handled per pass; after it the loop redraws everything.
            KInput.InputEvent inputEvent = UserLib.Input.GetInputEvent();

            // The processed flag gives the event to the first handler that claims it, in this
            // order: category box, status box, list, buttons.
            if (!processed)
            {
                // Category Type
                if (CheckRect(inputEvent, new KInput.KeyPressed(true, KeyCode.None, "\0"), categoryTypeBoxRect))
                {
                    var result = new SelectResult();

                    // The dialog runs through StartMethod and writes into result from inside the
                    // lambda; result is read once StartMethod returns.
                    VProcess.StartMethod((VThread vthread) =>
                    {
                        result = UserLib.Forms.ShowSelectDialog(categorySelectAttrs, categoryButtons, true);
                    });

                    if (result.Confirmed)
                    {
                        // A new category changes which rows exist, so the list's scroll and
                        // selection go back to the top rather than pointing at an unrelated row.
                        if (categorySelectAttrs.SelectRow != result.SelectAttributes.SelectRow)
                            typeSelectAttrs = typeSelectAttrs.Copy(scrollRow: 0, selectRow: 0);

                        // The returned attributes are adopted only on confirm, so the filter and
                        // the dialog's next starting row follow the choice, and Cancel changes
                        // nothing.
                        categorySelectAttrs = result.SelectAttributes;
                    }

                    processed = true;
                }
            }

            if (!processed)
            {
                // Status Type
                if (CheckRect(inputEvent, new KInput.KeyPressed(true, KeyCode.None, "\0"), statusTypeBoxRect))
                {
                    var result = new SelectResult();

                    // Works like the category dialog, including the reset of the list position
                    // when the status filter changes.
                    VProcess.StartMethod((VThread vthread) =>
                    {
                        result = UserLib.Forms.ShowSelectDialog(statusSelectAttrs, statusButtons, true);
                    });

                    if (result.Confirmed)
                    {
                        if (statusSelectAttrs.SelectRow != result.SelectAttributes.SelectRow)
                            typeSelectAttrs = typeSelectAttrs.Copy(scrollRow: 0, selectRow: 0);

                        statusSelectAttrs = result.SelectAttributes;
                    }

                    processed = true;
                }
            }

            // Source
            if (!processed)
            {
                var sourceSelectResult = new SelectResult();
                // ProcessSelect reports whether it consumed the event and hands back the updated
                // scroll and selection, which replace the current ones.
                processed = UserLib.Forms.ProcessSelect(inputEvent, typeSelectAttrs, out sourceSelectResult);

                typeSelectAttrs = sourceSelectResult.SelectAttributes;

                // detailsValid and activeRecipe come from the selection as drawn before this
                // event, so confirming opens the recipe that was highlighted.
                if (sourceSelectResult.Confirmed && detailsValid)
                    ShowDetails(activeRecipe);
            }
 
            // Buttons
            if (!processed)
            {
                // The button index decides the action: 0 is Details, 1 is Compile.
                var buttonClicked = CheckButtons(inputEvent, buttons);

                if (buttonClicked == 0)
                    ShowDetails(activeRecipe);

                if (buttonClicked == 1)
                    BuildRecipe(activeRecipe);
            }
        }        
    }
    
    /// <summary>
    /// Both stacks are cleared and their cursors reset on every call. With no recipe, the empty
    /// stacks are still drawn so the previous recipe's text and icon are erased.
    /// </summary>
    private void DrawDescription(Recipe activeRecipe, Rect descRect)
    {
        var files = VProcess.Computer.VFS;

        // The icon sits one column to the right of the description. With descRect at x 32 and 30
        // columns wide, it starts at x 63.
        Rect iconRect = new Rect(descRect.X + descRect.Cols + 1, descRect.Y, 14, descRect.Rows);

        var descViewport = new Viewport("compiler-desc", descRect);
        var iconViewport = new Viewport("compiler-icon", iconRect);

        UserLib.Video.Print("<<S:white:blue:1>><<P:0:0>>", stackName: "compiler-icon");
        UserLib.Video.Print("<<S:white:blue:1>><<P:0:0>>", stackName: "compiler-desc");

        if (activeRecipe == null)
        {
            UserLib.Forms.DrawViewport(descViewport, 0, 0);
            UserLib.Forms.DrawViewport(iconViewport, 0, 0);
        }
        else
        {
            UserLib.Video.Print(activeRecipe.Description + "\n\n", stackName: "compiler-desc");

            var status = activeRecipe.GetStatus(VProcess.Computer);

            // Built recipes get no requirement line. Ready and InProgress count as met; every
            // other status shows as missing.
            if (!(status == Recipe.StatusType.Built))
            {
                var ready = status == Recipe.StatusType.Ready || status == Recipe.StatusType.InProgress;
                UserLib.Video.Print(ready ? "<<A:ltgreen:blue>>All Requirements Met" : "<<A:ltred:blue>>Missing Requirements", stackName: "compiler-desc");
            }

            UserLib.Forms.DrawViewport(descViewport, 0, 0);

            // The icon is the viewable contents of the user file keyed by the recipe ID, if such a
            // file exists; null data prints as empty.
            if (UserFile.UserFiles.ContainsKey(activeRecipe.ID))
            {
                var iconText = UserFile.UserFiles[activeRecipe.ID].GetValue<IViewableUserFile>().GetContents(VProcess).Data;
                UserLib.Video.Print(iconText ?? "", stackName: "compiler-icon");
            }
            
            UserLib.Forms.DrawViewport(iconViewport, 0, 0);
        }
    }    

    /// <summary>
    /// The labels are cleared and redrawn first, so with no recipe only "Time:" and "Done:" remain.
    /// </summary>
    private void DrawStats(Recipe activeRecipe, int row, int col)
    {
        UserLib.Video.Print($"<<P:{col}:{row}>>{new string(' ', 13)}" +
            $"<<P:{col}:{row}>><<A:ltcyan:blue>>Time:");
        UserLib.Video.Print($"<<P:{col + 16}:{row}>>{new string(' ', 10)}" +
            $"<<P:{col + 16}:{row}>><<A:ltcyan:blue>>Done:");

        if (activeRecipe == null)
            return;

        var isBuilt = activeRecipe.GetStatus(VProcess.Computer) == Recipe.StatusType.Built;

        // The adjusted time is in seconds (times 1000 to compare with millisecond progress), and a
        // progress of -1 is clamped to 0. Example: 300 s with 90000 ms done gives (300000 - 90000)
        // / 60000 = 3 minutes, since integer division truncates 3.5.
        var timeLeft = isBuilt ? 0 : Math.Max(0, (activeRecipe.GetAdjustedTime(VProcess.Computer) * 1000 - Math.Max(0, activeRecipe.GetProgress(VProcess.Computer))) / 60000);
        // Example: 90000 / 300000 * 100 = 30%. Progress -1 gives a tiny negative value that the
        // int cast turns into 0.
        var percentDone = isBuilt ? 100 : (int)Math.Min(100, (float)activeRecipe.GetProgress(VProcess.Computer) / (float)(activeRecipe.GetAdjustedTime(VProcess.Computer) * 1000) * 100);

        UserLib.Video.Print($"<<P:{col + 6}:{row}>><<A:white:blue>>{timeLeft} min");
        UserLib.Video.Print($"<<P:{col + 22}:{row}>><<A:white:blue>>{percentDone}%");
    }

    private void ShowDetails(Recipe activeRecipe)
    {
        UserLib.Video.AddStack("compiler-details", 48, 10, false);

        UserLib.Video.Print("<<S:black:cyan:1>><<P:0:0>>Files:\n", stackName: "compiler-details");

        // Requirements in the "Source" category are left out of the file list.
        foreach (var requirement in activeRecipe.GetAvailRequirements(VProcess.Computer)
                .Where(x => Recipe.Recipes[x.Item1].Category != "Source"))
        {

            var recipe = Recipe.Recipes[requirement.Item1];
            // Item2 is the amount needed and Item3 the amount held; absolute values are used, and
            // need is at least 1. An entry is green only when have >= need.
            var have = Math.Abs(requirement.Item3);
            var need = Math.Max(1, Math.Abs(requirement.Item2));
            var color = have >= need ? "<<A:ltgreen:cyan>>" : "<<A:red:cyan>>";

            UserLib.Video.Print($"  {color}{recipe.Name} ({have}/{need})\n", stackName: "compiler-details");
        }

        var sizeColor = VProcess.Computer.DiskFree >= activeRecipe.Size ? "<<A:ltgreen:cyan>>" : "<<A:red:cyan>>";
        // Size and free space are shown in whole kilobytes, with integer division truncating any
        // remainder.
        UserLib.Video.Print($"\nSize: {activeRecipe.Size / 1024}K {sizeColor}" +
            $"({VProcess.Computer.DiskFree / 1024}K remaining)<<A:black:cyan>>", stackName: "compiler-details");
        
        var buttons = ButtonAttribute.GenList(new List<string> { "OK" });

        UserLib.Forms.ShowInfoDialog(Styles.InfoBoxAttributes.Copy(44, 16, title: $"Requirements: {activeRecipe.Name}", centerX: true, centerY: true), "compiler-details", buttons, true);
    }

    private void BuildRecipe(Recipe activeRecipe)
    {
        Character character = VProcess.Computer.Character;

        string topStr = UGame.LookupString("CompilerCode");
        string bottomStr = UGame.LookupString("CompilerBinaryString");

        // Requirements are consumed only when a compile starts from -1. Resuming an interrupted
        // compile keeps the saved progress and does not charge again.
        if (activeRecipe.GetProgress(VProcess.Computer) == -1)
        {
            activeRecipe.SetProgress(VProcess.Computer, 0);
            activeRecipe.ConsumeRequirements(VProcess.Computer);
        }

        // Start time is backdated by the saved progress, so elapsed game time carries on from it.
        // Example: 4000 ms saved puts the start 4 s in the past.
        System.DateTime startTime = Clock.Game.Time.Subtract(new System.TimeSpan(0, 0, 0, 0, activeRecipe.GetProgress(VProcess.Computer)));
        int lastStep = activeRecipe.GetProgress(VProcess.Computer) / STEP_LENGTH;

        var progressOptions = new ProgressOptions(Styles.ProgressBoxAttributes.Copy(title: "Compiling"), (options) =>
        {
            // When the recipe is already complete, the dialog is cancelled instead of advancing.
            if (activeRecipe.GetProgress(VProcess.Computer) >= activeRecipe.GetAdjustedTime(VProcess.Computer) * 1000)
            {
                options.Canceled = true;
            }
            else
            {
                var currentTime = (int)(Clock.Game.Time - startTime).TotalMilliseconds;

                // Progress is elapsed game time capped at the total, and it is saved on every
                // tick, so closing the dialog early keeps what was done.
                int progress = Math.Min(currentTime, activeRecipe.GetAdjustedTime(VProcess.Computer) * 1000);
                int currentStep = progress / STEP_LENGTH;

                int stepDelta = currentStep - lastStep;

                Animate(ref topStr, ref bottomStr);

                activeRecipe.SetProgress(VProcess.Computer, progress);

                options.Percent = (float)progress / (float)(activeRecipe.GetAdjustedTime(VProcess.Computer) * 1000);
                options.Text = $"{Math.Round(options.Percent * 100d)}%";
            }
        }, 0d, "");

        // The compile screen is drawn on a new layer that is removed at the end, leaving the list
        // screen underneath untouched.
        UserLib.Video.AddLayer(null, true);
        UserLib.Video.ClearText(new KVideo.TextAttribute(Color16.Black, Color16.Black, KVideo.TextAttribute.TextVisibility.Transparent));

        UserLib.Forms.DrawPrgTemplate("Program Compiler", Color16.Gray, Color16.Blue, Color16.LtGray, true, true);
        UserLib.Forms.DrawLineHoriz(1, 19, 78, LineType.Single, new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), LineType.Double, LineType.Double);

        UserLib.Forms.DrawStatus("Compiling source code");

        VProcess.StartMethod((VThread vthread) =>
        {
            UserLib.Forms.ShowProgressDialog(progressOptions);
        });

        // Completion is checked after the dialog returns. Only a finished compile builds the
        // recipe, resets progress to -1 and queues a notification.
        if (activeRecipe.GetProgress(VProcess.Computer) >= activeRecipe.GetAdjustedTime(VProcess.Computer) * 1000)
        {
            activeRecipe.Build(VProcess.Computer);
            activeRecipe.SetProgress(VProcess.Computer, -1);

            UGame.Instance.Notifications.Enqueue(("`" + activeRecipe.Name + "` compiled", "beep1"));
        }

        UserLib.Video.DelLayer();
    }

    /// <summary>
    /// Draws one frame of scrolling code text and a scrolling bit line, then rotates both strings
    /// by one step for the next tick. topStr needs at least 12 lines and bottomStr at least 74
    /// characters.
    /// </summary>
    private void Animate(ref string topStr, ref string bottomStr)
    {
        var topList = new List<string>(topStr.Split('\n'));

        UserLib.Video.ActiveStackName = "base";

        string startBottomStr = bottomStr;
        UserLib.Video.RunLocked(delegate
        {
            UserLib.Forms.DrawBox(new BoxAttributes(76, 12, new KVideo.TextAttribute(Color16.White, Color16.Blue), 0, null, null, false, null, 2, 7));

            string printText = "<<P:3:7>><<M:-1>>";

            // Tabs become four spaces and lines are cut to 74 columns to fit inside the 76-wide
            // box.
            foreach (string line in topList.GetRange(0, 12))
            {
                var fixedLine = line.Replace("\t", "    ");
                fixedLine = fixedLine.Length < 74 ? fixedLine : fixedLine.Substring(0, 74);

                string color = "white";
                // Only long, double-tab-indented lines without "//" can be marked as warnings. The
                // second hash test runs on the already-changed line and can override the first.
                // Both tests require a remainder of exactly 0.
                if (line.Length > 10 && line.StartsWith("\t\t") && !line.Contains("//"))
                {
                    if (fixedLine.GetHashCode() % 5 == 0)
                    {
                        color = "ltyellow";
                        // The first 7 of the 8 leading spaces are replaced with a 7-character
                        // warning tag, so the line length stays the same.
                        fixedLine = fixedLine.Remove(0, 7).Insert(0, "Warn à>");
                    }
                    if (fixedLine.GetHashCode() % 9 == 0)
                    {
                        color = "ltred";
                        fixedLine = fixedLine.Remove(0, 7).Insert(0, "Warn á>");
                    }
                }

                printText += "<<A:" + color + ":blue>>" + fixedLine + "\n";
            }

            UserLib.Video.Print(printText);

            UserLib.Forms.DrawBox(new BoxAttributes(76, 1, new KVideo.TextAttribute(Color16.Green, Color16.Blue), 0, null, null, false, null, 2, 20));

            // The bit line is printed as it was before this call, and the label is then written
            // over its start.
            UserLib.Video.Print("<<P:3:20>>" + startBottomStr.Substring(0, 74) + "<<P:3:20>><<A:ltcyan:blue>>Bitstream: ");
        });

        UserLib.Video.ActiveStackName = "overlay";

        // The first line moves to the end. If the text ends with a newline, the trailing empty
        // element keeps that shape: "a\nb\n" becomes "b\na\n".
        topStr = string.Join("\n", topList.GetRange(1, topList.Count - 1)) + topList.First() + '\n';

        // Rotates the bit string right by one character: "abc" becomes "cab".
        bottomStr = string.Concat(bottomStr[bottomStr.Length - 1].ToString(), bottomStr.Substring(0, bottomStr.Length - 1));
    }

    /// <summary>
    /// A recipe's details can be shown only when one is selected and not yet built. The status bar
    /// is drawn only when update is true.
    /// </summary>
    private bool GetDetailsStatus(Recipe activeRecipe, bool update)
    {
        var invalid = false;
        var status = "View compile requirement details";

        if (activeRecipe == null)
        {
            invalid = true;
            status = "Cannot view details: No source code selected";
        }
        else if (activeRecipe.GetStatus(VProcess.Computer) == Recipe.StatusType.Built)
        {
            invalid = true;
            status = "Cannot view details: Already compiled";
        }

        if (update)
            UserLib.Forms.DrawStatus(status);
        
        return !invalid;
    }

    private bool GetCompileStatus(List<string> statusDescs, Recipe activeRecipe, bool update)
    {
        var readyStates = new List<Recipe.StatusType>
        {
            Recipe.StatusType.Ready,
            Recipe.StatusType.InProgress
        };

        // With no recipe, the status is treated as Insufficient, so it is never valid.
        var status = activeRecipe == null ? Recipe.StatusType.Insufficient : activeRecipe.GetStatus(VProcess.Computer);
        var valid = readyStates.Contains(status);

        // Reasons are checked in order: no selection, then the status description, then the BBS
        // mode. Example: a built recipe gives "Cannot compile: Already compiled".
        string reason = null;
        if (activeRecipe == null)
            reason = "No source code selected";
        else if (!valid)
            reason = statusDescs[(int)status + 1];
        else if (VProcess.Computer.BBS.Value.CurrentMode != BBS.Mode.Maintenance)
            reason = "BBS not in maintenance mode";

        string statusText = reason == null ? "Compile selected source code" : $"Cannot compile: {reason}";
        
        if (update)
            UserLib.Forms.DrawStatus(statusText);

        return reason == null;
    }

    /// <summary>
    /// Bound to Alt+X; it sets the thread state to Terminate.
    /// </summary>
    void callbackExit(VThread vthread)
    {
        VThread.State = VThread.ThreadState.Terminate;
    }
}
