/*
 * Runs an in-game event calendar: it draws a framed text screen, lists the character's events
 * filtered as upcoming or past, and shows the selected event's description in a scrollable
 * "calendar-desc" stack. Main loops with no exit of its own. Each pass rebuilds the event table,
 * redraws, then waits for one input event. A click on the Show field opens a category dialog whose
 * confirmed choice changes the filter; other input goes to the event list. Run catches
 * ThreadTerminated, marks the thread Clean and clears queued input events.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;


using static UserLib;


public class Calendar : Program
{
	public Calendar(VThread thread) : base(thread)
	{
	}

	public override void Run()
	{
		try
		{
			Main();
		}
		catch (VProcess.ThreadTerminated)
		{
		    // Clearing input here leaves no queued events from this program behind after it ends.
		    VThread.State = VThread.ThreadState.Clean;
            UserLib.Input.ClearInputEvents();
		}

    }

	public void Main()
	{
		BBS bbs = VProcess.Computer.BBS.Value;

        // ****** register common callbacks here ****
        UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.X, callbackExit, VThread.RelayType.None);
        UserLib.Input.RegisterKeyboardCallback(VThread, false, false, KeyCode.F2, (VThread vthread) =>
        {
            OpenHelp(new Guid("69a9d279-9c42-4bb6-ad1d-75556246b438"));
        }, VThread.RelayType.None);


        //** setup shortcut keys **
        UserLib.Input.ShortcutKeys.Clear();
        UserLib.Input.ShortcutKeys.Enqueue(Tuple.Create("Exit Events", new KInput.InputEvent(new KInput.KeyPressed(false, KeyCode.X, "x", new KInput.KeyModifierState(false, false, true)))));
        UserLib.Input.ShortcutKeys.Enqueue(Tuple.Create("View Help", new KInput.InputEvent(new KInput.KeyPressed(true, KeyCode.F2, "\0"))));

        // This list is handed to selectAttrs once, then cleared and refilled in place on every
        // loop pass rather than replaced.
        List<List<string>> events = new List<List<string>>();

        // Row order is the filter code: SelectRow 0 keeps upcoming events and 1 keeps past ones,
        // as tested in the loop below.
        List<List<string>> categories = new List<List<string>>
        {
            new List<string> { "Upcoming Events" },
            new List<string> { "Past Events" }
        };

        // Define Scrollable Region for event Description
        UserLib.Client.Video.AddStack("calendar-desc", 46, 25, false);

        // Draw program frame
        UserLib.Forms.DrawPrgTemplate("Event Calendar",Color16.Gray,Color16.Blue,Color16.LtGray,true,true);

		// Draw seperator lines
		UserLib.Forms.DrawLineVert(29, 6, 21, ANSI.LineType.Single, new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), ANSI.LineType.Double, ANSI.LineType.Double);         // separator line
		UserLib.Forms.DrawLineHoriz(1,  8, 29, ANSI.LineType.Single,  new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), ANSI.LineType.Double, ANSI.LineType.Single);	

        // Show text
        UserLib.Video.Print("<<P:3:7>><<A:ltcyan:blue>>Show: <<A:white:black>>" + new string(' ', 18) + "<<A:gray:black>>" + '\x1f');

        DefaultStatus = "Event Calendar";

        // Show select window
        List<TableColAttribute> eventCols = new List<TableColAttribute>
        {
            new TableColAttribute(6, new KVideo.TextAttribute(Color16.White, Color16.Blue)),
            new TableColAttribute(20, new KVideo.TextAttribute(Color16.White, Color16.Blue)),
            new TableColAttribute(0, new KVideo.TextAttribute(Color16.White, Color16.Blue))
        };

        List<TableColAttribute> eventHeaderCols = new List<TableColAttribute>
        {
            new TableColAttribute(6, new KVideo.TextAttribute(Color16.LtYellow, Color16.Blue)),
            new TableColAttribute(20, new KVideo.TextAttribute(Color16.LtYellow, Color16.Blue)),
            new TableColAttribute(0, new KVideo.TextAttribute(Color16.White, Color16.Blue))
        };

        var selectAttrs = new UserLib.SelectAttributes(new BoxAttributes(27, 12, new KVideo.TextAttribute(Color16.White, Color16.Blue), 0, null, null, false, null, 3, 9), events, Color16.Cyan, eventCols, eventHeaderCols);

        List<TableColAttribute> categoryCols = new List<TableColAttribute>
        {
            new TableColAttribute(15, new KVideo.TextAttribute(Color16.White, Color16.Cyan)),
            new TableColAttribute(0, new KVideo.TextAttribute(Color16.White, Color16.Cyan))
        };

        List<UserLib.ButtonAttribute> categoryButtons = UserLib.ButtonAttribute.GenList(new List<string>() { "OK", "Cancel" });
        var categorySelectAttrs = new UserLib.SelectAttributes(Styles.SmSelectBoxAttributes.Copy(title: "Select Events"), categories, Color16.Blue, categoryCols, null, 1);

        while (true)
        {
            events.Clear();

            // Row 0 is a header, so select row n corresponds to events[n + 1] when the active
            // event is looked up; its third column is blank.
            events.Add(new List<string> { "Days", "Title", "" });

            // Sorting by distance from now puts the nearest events first under either filter. For
            // example, events in 2h, in 5d, 1h ago and 3d ago order as 1h ago, 2h, 3d ago, 5d.
            List<Event> eventSort = new List<Event>(VProcess.Computer.Character.Events.OrderBy(x => Math.Abs((Clock.Game.Time - x.Time).TotalMilliseconds)));

            for (int i = 0; i < eventSort.Count; i++)
            {
                var ev = eventSort[i];

                // Upcoming keeps events at or after the current time and past keeps those strictly
                // before, so an event exactly at now counts as upcoming.
                if (categorySelectAttrs.SelectRow == 0 && ev.Time < Clock.Game.Time)
                    continue;

                if(categorySelectAttrs.SelectRow == 1 && ev.Time >= Clock.Game.Time)
                    continue;

                // Compares calendar dates, not elapsed time: an event at 23:00 yesterday seen at
                // 01:00 today shows 1. The absolute value makes past and future counts both
                // positive.
                int days = Math.Abs((Clock.Game.Time.Date - ev.Time.Date).Days);
                // The third column holds the index into eventSort, not into events, because
                // skipped events make the two indexings diverge; it is parsed back to find the
                // selected event.
                events.Add(new List<string> { days.ToString(), ev.Title, i.ToString() });
            }


            // UI Header
            Rect rectCalendar = new Rect(9, 7, 19, 1);
            // Fills the 18-column Show field with spaces before writing the current category name,
            // so a shorter name leaves nothing of a longer one.
            UserLib.Video.Print($"<<P:{rectCalendar.X}:{rectCalendar.Y}>><<A:white:black>>" +
                new string(' ', 18) +
                "<<R:-18:0>><<T:" + (rectCalendar.Cols - 1) + ">>" + categories[categorySelectAttrs.SelectRow][0]);

            UserLib.Forms.DrawSelect(selectAttrs);

            // Get event description
            Event activeEvent = selectAttrs.Empty ? null : eventSort[int.Parse(events[selectAttrs.SelectRow + 1][2])];

            // Redrawn on every pass so the description follows the selection; when the list is
            // empty, activeEvent is null and only the viewport is drawn.
            DrawDescription(events, activeEvent, new Rect(31, 7, 46, 10));

            // Register hover call back for select list
            UserLib.Input.RegisterHoverCallback(VThread, rectCalendar,
                (VThread vthread) =>
                {
                    UserLib.Forms.DrawStatus("Select events to display");
                },
                (VThread vthread) => ResetStatus(false),
                VThread.RelayType.Parent);

            ResetStatus(true);

            // Marks the input event as handled so it reaches at most one of the handlers below.
            bool skip = false;

            // Program wait for events
            var inputEvent = UserLib.Input.GetInputEvent();

            //**** Event processing ****
            if (!skip)
                if (UserLib.CheckRect(inputEvent, new KInput.KeyPressed(true, KeyCode.None, "\0"), rectCalendar, 0))
                {
                    UserLib.SelectResult categorySelectResult = new UserLib.SelectResult();

                    // The result is read as soon as StartMethod returns. A cancelled dialog leaves
                    // the previous filter in place.
                    VProcess.StartMethod((VThread vthread) =>
                    {
                        categorySelectResult = UserLib.Forms.ShowSelectDialog(categorySelectAttrs, categoryButtons);
                    });

                    if (categorySelectResult.Confirmed)
                    {
                        // The new SelectRow takes effect on the next pass, when the list is
                        // rebuilt with the other filter.
                        categorySelectAttrs = categorySelectResult.SelectAttributes;
                    }

                    skip = true;
                }


            if (!skip)
            {
                UserLib.SelectResult selectResult;
                // The returned attributes replace selectAttrs, carrying any changed selection into
                // the next draw and description lookup.
                skip = UserLib.Forms.ProcessSelect(inputEvent, selectAttrs, out selectResult);
                selectAttrs = selectResult.SelectAttributes;
            }
        }
    }

    void DrawDescription(List<List<string>> events, Event activeEvent, Rect descRect)
	{
		VFS vfs = VProcess.Computer.VFS;
        // Runs before the null check, so the stack gets the same attribute and position codes even
        // when no event is selected.
        UserLib.Video.Print("<<S:white:blue:1>><<P:0:0>>", stackName: "calendar-desc");

        if (activeEvent == null)
        {
            UserLib.Forms.DrawViewport(new UserLib.Viewport("calendar-desc", descRect), 0, 0);
            return;
        }

        // Shows only the time of day; the day offset appears in the list's Days column.
        string time = activeEvent.Time.ToShortTimeString();
        UserLib.Video.Print(activeEvent.Description + "\n\nTime: " + time + "\n", stackName: "calendar-desc");

        var viewportDesc = new UserLib.Viewport("calendar-desc", descRect);

        UserLib.Forms.DrawViewport(viewportDesc, 0, 0);
    }


    void callbackExit(VThread vthread)
    {
        // Only sets the thread state. Main's loop has no exit of its own, so leaving it depends on
        // the ThreadTerminated handling in Run.
        VThread.State = VThread.ThreadState.Terminate;
    }
}
