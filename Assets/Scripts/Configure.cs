/*
 * Runs a full-screen BBS configuration program with a section picker and a panel for the chosen
 * section. Sections are the sorted keys of the BBS's ConfigureCallbacks, and each callback's Init,
 * Select, Draw and Process calls share one values dictionary. Main initialises every section, then
 * loops: it draws the frame, the picker field and the active section's Draw, then reads one input
 * event. A hit on the picker field opens a select dialog. Any other event goes to the active
 * section's Process. Ctrl-X ends the program by setting the thread's state.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using static BBS;
using static UserLib;
using KeyModifierState = KInput.KeyModifierState;
using KeyPressed = KInput.KeyPressed;
using TextAttribute = KVideo.TextAttribute;

public class Configure : Program {
	public Configure(VThread thread): base(thread) {}

	public override void Run() {
		try {
			Main();
		} catch (VProcess.ThreadTerminated) {
			VThread.State = VThread.ThreadState.Clean;
			// clear remaining input events, or else they can bubble up to the desktop environment
			UserLib.Input.ClearInputEvents();
		}
	}   

	public void Main() {
		Rect categoryField;
		List<List<string>> categories;
		SelectAttributes categorySelectAttrs;
		var bbs = VProcess.Computer.BBS.Value;
		var values = new SConcurrentDictionary<string, object>();
		
		// set up fields
		categories = new List<List<string>>(bbs.ConfigureCallbacks.Keys.OrderBy(x => x).Select(x => new List<string>{x}));
		
		// Two columns for the picker table: a 14-wide left-aligned name column and a second column
		// of width 0.
		var categoryColAttrs = new List<TableColAttribute>{new TableColAttribute(14, new KVideo.TextAttribute(Color16.White, Color16.Cyan, KVideo.TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left),
			new TableColAttribute(0, new KVideo.TextAttribute(Color16.White, Color16.Cyan, KVideo.TextAttribute.TextVisibility.Solid), TableColAttribute.TextAlignment.Left)};
		var categoryButtons = ButtonAttribute.GenList(new List<string>{"OK", "Cancel"});
		// The dialog starts with the row whose name is "Options" selected. SelectRow then indexes
		// categories everywhere the active section is looked up.
		categorySelectAttrs = new SelectAttributes(Styles.SmSelectBoxAttributes.Copy(title: "Select Section"), categories, Color16.Blue, categoryColAttrs, null, 1, 0, categories.FindIndex(x => x[0] == "Options"));
		categoryField = new Rect(9, 7, 14, 1);
		
		// initialize callbacks
		foreach (var category in categories)
			bbs.ConfigureCallbacks[category[0]].Value.Init(this, values);
		// The hotkey is registered once, before the loop, and stays active for the whole run.
		UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.X, CallbackExit, relay: VThread.RelayType.None);
		
		// clear shortcuts
		UserLib.Input.ShortcutKeys.Clear();
		// add shortcuts
		UserLib.Input.ShortcutKeys.Enqueue(Tuple.Create("Exit Configure", new KInput.InputEvent(new KeyPressed(false, KeyCode.X, "x", new KeyModifierState(false, false, true)))));
		// These entries describe keys for display, while the actual handling of X is the callback
		// registered above.
		UserLib.Input.ShortcutKeys.Enqueue(Tuple.Create("View Help", new KInput.InputEvent(new KeyPressed(true, KeyCode.F1, "\0"))));
		
		// start
		ResetSelect(categoryField);
		
		// show category
		bbs.ConfigureCallbacks[categories[categorySelectAttrs.SelectRow][0]].Value.Select(this, values);
		
		// Main has no exit; leaving it depends on the thread being terminated, which Run catches.
		while (true) {
			UserLib.Video.RunLocked(() => {
				// draws
				UserLib.Forms.DrawPrgTemplate("Configure BBS", Color16.Gray, Color16.Blue, Color16.LtGray, true, true);
				UserLib.Forms.DrawLineHoriz(1, 8, 78, ANSI.LineType.Single, new TextAttribute(Color16.LtGray, Color16.Blue, TextAttribute.TextVisibility.Solid),
					ANSI.LineType.Double, ANSI.LineType.Double);
				
				UserLib.Video.Print($"<<P:3:7>><<A:ltcyan:blue>>Show: <<A:white:black>>{new string('\0', 13)}<<A:gray:black>>\u001F");
				// The field is cleared with 13 cells, matching categoryField.Cols-1 (14-1), before
				// the current section name is written at the field's position.
				UserLib.Video.Print($"<<P:{categoryField.X}:{categoryField.Y}>><<A:white:black>>{new string('\0', 13)}<<R:-13:0>><<T:{categoryField.Cols-1}>>" +
					categories[categorySelectAttrs.SelectRow][0]);
				UserLib.Forms.DrawBox(new BoxAttributes(76, 12, new TextAttribute(Color16.White, Color16.Blue, TextAttribute.TextVisibility.Solid), 0, x: 2, y: 9));
				
				// category's fields
				bbs.ConfigureCallbacks[categories[categorySelectAttrs.SelectRow][0]].Value.Draw(this, values);
			});
			
			// reset status
			ResetStatus();
			
			// Reset on each pass so a picker hit consumes the event and the section's Process does
			// not also receive it.
			bool breakLoop = false;
			var input = UserLib.Input.GetInputEvent();
			
			if (!breakLoop && UserLib.CheckRect(input, new KeyPressed(true, KeyCode.None, "\0"), categoryField)) {
				SelectResult categorySelectResult = default(SelectResult);
				
				// categorySelectResult is assigned inside the started method and read only after
				// StartMethod returns.
				VProcess.StartMethod(vthread => {
					// view categories
					categorySelectResult = UserLib.Forms.ShowSelectDialog(categorySelectAttrs, categoryButtons, true);
				});
				
				if (categorySelectResult.Confirmed) {
					ResetSelect(categoryField);
					
					// set category if changed
					categorySelectAttrs = categorySelectResult.SelectAttributes;
					
					// redraw category fields to clear old ones
					bbs.ConfigureCallbacks[categories[categorySelectAttrs.SelectRow][0]].Value.Draw(this, values);
					
					// rebind and redraw category's fields
					bbs.ConfigureCallbacks[categories[categorySelectAttrs.SelectRow][0]].Value.Select(this, values);
				}
				
				// Set whether or not the choice was confirmed, so a cancelled dialog also skips
				// Process for this event.
				breakLoop = true;
			}
			
			// category's field handling
			if (!breakLoop) {
				bbs.ConfigureCallbacks[categories[categorySelectAttrs.SelectRow][0]].Value.Process(this, values, input);
			}
		}
	}
	
	/// <summary>
	/// Clears the thread's hover callbacks and registers one for the picker field. It runs before a
	/// section's Select, so the section can register its own hover callbacks afterward.
	/// </summary>
	private void ResetSelect(Rect categoryField) {
        DefaultStatus = "Configure BBS";
        UserLib.Input.UnregisterHoverCallback(VThread, null);
        UserLib.Input.RegisterHoverCallback(VThread, categoryField,
            vthread => {UserLib.Forms.DrawStatus("Select section to configure");},
            vthread => ResetStatus(false),
            VThread.RelayType.Parent
        );
		ResetStatus();
	}
	
	// ctrl-x option to exit program
	private void CallbackExit(VThread vthread) {
		// Setting Terminate is how the otherwise endless loop in Main is ended.
		VThread.State = VThread.ThreadState.Terminate;
	}
}
