/*
 * A full-screen user manager runs on a VThread and loops until its X-key callback marks the thread
 * for termination. Main registers the exit and F2 help shortcuts and draws the frame once. Each
 * pass then rebuilds a filtered, sorted table from bbs.Users, redraws the counters, table and
 * View/Lock/Sort buttons, and waits for one input event. The event goes in turn to the search
 * field, the category box, the table and the buttons, and the first handler that claims it stops
 * the rest. Run ends the program when a ThreadTerminated exception escapes Main.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using static ANSI;
using static KInput;
using static KVideo;
using UnityEngine;
using static UserLib;

public class UserManager : Program {
	public UserManager(VThread thread) : base(thread){ }

	/// <summary>
	/// Main's loop has no normal exit, so ThreadTerminated is the only way out; the thread is
	/// marked Clean and pending input events are discarded.
	/// </summary>
	public override void Run(){
		try {
			Main();
		} catch(VProcess.ThreadTerminated){
			VThread.State = VThread.ThreadState.Clean;
			UserLib.Input.ClearInputEvents();
		}
	}

	public void Main(){
		var bbs = VProcess.Computer.BBS.Value;

		UserLib.Input.RegisterKeyboardCallback(VThread, false, true, KeyCode.X, callbackExit, VThread.RelayType.None);
		UserLib.Input.RegisterKeyboardCallback(VThread, false, false, KeyCode.F2, vthread => {
			OpenHelp(Guid.Parse("6d8bdcf5-5bce-4619-b8a1-3f98879425d6"));
		}, VThread.RelayType.None);
		// The list is cleared first so the footer shows only this program's two shortcuts.
		UserLib.Input.ShortcutKeys.Clear();
		UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, InputEvent>("Exit Manager", new InputEvent(new KeyPressed(false, KeyCode.X, "x", new KeyModifierState(false, false, true)))));
		UserLib.Input.ShortcutKeys.Enqueue(new Tuple<string, InputEvent>("View Help", new InputEvent(new KeyPressed(true, KeyCode.F2, "\0"))));

		var users = new List<List<string>>();

		// The row index of the chosen entry is the filter code tested in the loop: 0 no filter, 1
		// sysops only, 2 locked only, 3 unlocked only.
		var categoryOptions = new List<List<string>>() {
			new List<string>() { "All Users" },
			new List<string>() { "Sysops" },
			new List<string>() { "Locked" },
			new List<string>() { "Unlocked" },
		};

		// query and sortCol persist across passes; sortCol cycles 0–3 over the Name, First, Last
		// and Calls columns.
		var query = "";
		var sortCol = 0;

		UserLib.Forms.DrawPrgTemplate("User Manager", Color16.Gray, Color16.Blue, Color16.LtGray, true, true);
		UserLib.Forms.DrawLineHoriz(1, 17, 78, LineType.Single, new TextAttribute(Color16.LtGray, Color16.Blue), LineType.Double, LineType.Double);
		UserLib.Forms.DrawLineHoriz(1, 8, 78, LineType.Single, new TextAttribute(Color16.LtGray, Color16.Blue), LineType.Double, LineType.Double);
		UserLib.Forms.DrawLineVert(26, 6, 8, LineType.Single, new TextAttribute(Color16.LtGray, Color16.Blue), LineType.Double, LineType.Single);
		UserLib.Forms.DrawLineVert(61, 6, 8, LineType.Single, new TextAttribute(Color16.LtGray, Color16.Blue), LineType.Double, LineType.Single);
		UserLib.Video.Print($"<<P:3:7>><<A:ltcyan:blue>>Show: <<A:white:black>>{new string(' ', 15)}<<A:gray:black>>\u001F" +
		                    $"<<P:28:7>><<A:ltcyan:blue>>Search: <<A:white:black>>{new string(' ', 24)}" +
		                    $"<<P:63:7>><<A:ltcyan:blue>>Users: 0/0");

		DefaultStatus = "User Manager";

		// The seventh column holds the CharacterID, which is parsed back to find the selected
		// user.
		var userTableHeader = TableColAttribute.GenList(new List<int>() { 24, 10, 10, 10, 10, 8, 0 }, new TextAttribute(Color16.White, Color16.Blue));
		var userTableEmpty = TableColAttribute.GenList(new List<int>() { 24, 10, 10, 10, 10, 8, 0 }, new TextAttribute(Color16.LtYellow, Color16.Blue));
		var activeTableSelect = new BoxAttributes(76, 8, new TextAttribute(Color16.White, Color16.Blue), 0, default, default, false, null, 3, 9);
		var userSelectAttrs = new SelectAttributes(activeTableSelect, users, Color16.Cyan, userTableHeader, userTableEmpty);
		var categoryTableHeader = new List<TableColAttribute> { new TableColAttribute(10, new TextAttribute(Color16.White, Color16.Cyan)) };
		var categoryButtons = ButtonAttribute.GenList(new List<string>() { "OK", "Cancel" });
		var categorySelectAttrs = new SelectAttributes(Styles.SmSelectBoxAttributes.Copy(title: "Select Directory"), categoryOptions, Color16.Blue, categoryTableHeader, null, 1);

		while(true){
			users.Clear();
			// The header sits at index 0, so data row n is users[n + 1], and the user count is
			// users.Count - 1.
			users.Add(new List<string>() { "Name", "First", "Last", "Calls", "Sysop", "Locked", "" });
			foreach(var user in bbs.Users.Values){
				// string.Contains is case-sensitive, and an empty query matches every user.
				if(!user.Character.Username.Contains(query))
					continue;
				if(categorySelectAttrs.SelectRow == 1 && !user.Character.IsSysop())
					continue;
				if(categorySelectAttrs.SelectRow == 2 && !user.Locked)
					continue;
				if(categorySelectAttrs.SelectRow == 3 && user.Locked)
					continue;
				users.Add(new List<string>() {
					user.Character.Username,
					user.FirstCall.ToString(),
					user.LastCall.ToString(),
					user.Calls.ToString(),
					(user.Character.IsSysop() ? "Y" : "N"),
					(user.Locked ? "Y" : "N"),
					user.CharacterID.ToString()
				});
			}

			users = UserLib.Forms.SortTable(users, sortCol, true, true, 0, sortCol > 0);

			// This keeps the selection inside the rebuilt table. With 5 users (Count 6) and the
			// last one selected (SelectRow 4), locking it under the "Unlocked" filter leaves Count
			// 5, and 4 > 3 moves the selection to 3.
			userSelectAttrs = userSelectAttrs.Copy(table: users, selectRow: (userSelectAttrs.SelectRow > users.Count - 2 ? userSelectAttrs.SelectRow - 1 : userSelectAttrs.SelectRow));
			// With no rows, activeUser is null, and the two status methods then return false,
			// which disables View and Lock.
			var activeUser = userSelectAttrs.Empty ? null : bbs.Users[Guid.Parse(users[userSelectAttrs.SelectRow + 1][6])];

			var categoryRect = new Rect(9, 7, 16, 1);
			UserLib.Video.Print($"<<P:{categoryRect.X}:{categoryRect.Y}>><<A:white:black>>{new string(' ', 15)}<<R:-15:0>><<T:{categoryRect.Cols - 1}>>{categoryOptions[categorySelectAttrs.SelectRow][0]}");

			var queryRect = new Rect(36, 7, 24, 1);
			UserLib.Video.Print($"<<P:{queryRect.X}:{queryRect.Y}>><<A:white:black>>{new string(' ', 24)}<<R:-24:0>><<T:{queryRect.Cols}>>{query}");

			UserLib.Video.Print($"<<P:70:7>><<A:white:blue>>{new string(' ', 8)}<<R:-8:0>>{users.Count - 1}/{bbs.MaxUsers}");

			UserLib.Forms.DrawSelect(userSelectAttrs);
			// The last constructor argument is the inverse of each button's status, so View and
			// Lock are disabled only when no user is selected.
			List<ButtonAttribute> buttons = new List<ButtonAttribute> {
				new ButtonAttribute("View", 0, true, false, !GetViewStatus(activeUser, false)),
				new ButtonAttribute("Lock", 0, false, false, !GetLockStatus(activeUser, false)),
				new ButtonAttribute("Sort", 0, false, false, false)
			};
			UserLib.Video.RunLocked(() => { UserLib.Forms.DrawButtons(19, buttons, 8, 6, 0, true); });

			// The callbacks are registered again on every pass, so they capture this pass's
			// activeUser and sortCol.
			UserLib.Input.RegisterHoverCallback(VThread, categoryRect, vthread => UserLib.Forms.DrawStatus("Select type of user to display"), vthread => ResetStatus(), VThread.RelayType.Parent);
			UserLib.Input.RegisterHoverCallback(VThread, buttons[0].Rect, vthread => GetViewStatus(activeUser, true), vthread => ResetStatus(), VThread.RelayType.Parent);
			UserLib.Input.RegisterHoverCallback(VThread, buttons[1].Rect, vthread => GetLockStatus(activeUser, true), vthread => ResetStatus(), VThread.RelayType.Parent);
			UserLib.Input.RegisterHoverCallback(VThread, buttons[2].Rect, vthread => UpdateSortStatus(users, sortCol), vthread => ResetStatus(), VThread.RelayType.Parent);
			ResetStatus(true);
			
			var isProcessed = false;
			var input = UserLib.Input.GetInputEvent();

			if(!isProcessed){
				// Any change to the search text resets scroll and selection to the top, since the
				// filtered rows shift.
				isProcessed = UserLib.Forms.ProcessInputField(input, queryRect, query, out var queryResult);
				if(isProcessed && query != queryResult.Text)
					userSelectAttrs = userSelectAttrs.Copy(scrollRow: 0, selectRow: 0);

				if(queryResult.Type == global::UserLib.InputResult.ResultType.Enter)
					query = queryResult.Text;
				// A Mouse result keeps the typed text and passes the click on to the handlers
				// below, so a click outside the field still takes effect.
				if(queryResult.Type == global::UserLib.InputResult.ResultType.Mouse){
					query = queryResult.Text;
					input = queryResult.MouseEvent.Value;
					isProcessed = false;
				}
			}
		
			if(!isProcessed){
				if(CheckRect(input, new KeyPressed(true, KeyCode.None, "\0"), categoryRect)){

					var categorySelectResult = new SelectResult();
					// The lambda writes the dialog result into categorySelectResult, which is read
					// as soon as StartMethod returns.
					VProcess.StartMethod(vthread => categorySelectResult = UserLib.Forms.ShowSelectDialog(categorySelectAttrs, categoryButtons));
					if(categorySelectResult.Confirmed){
						// Choosing a different category resets the selection to the top.
						if(categorySelectAttrs.SelectRow != categorySelectResult.SelectAttributes.SelectRow)
							userSelectAttrs = userSelectAttrs.Copy(scrollRow: 0, selectRow: 0);
						categorySelectAttrs = categorySelectResult.SelectAttributes;
					}

					isProcessed = true;
				}
			}

			if(!isProcessed){
				// The table's returned attributes are adopted even when the event is not claimed.
				isProcessed = UserLib.Forms.ProcessSelect(input, userSelectAttrs, out var result);
				userSelectAttrs = result.SelectAttributes;
			}

			if(!isProcessed){
				int bsel = CheckButtons(input, buttons);
				if(bsel == 0)
					VProcess.StartMethod(vthread => ViewUser(activeUser));
				if(bsel == 1)
					LockUser(activeUser);
				// Example: sortCol 3 (Calls) wraps to 0 (Name).
				if(bsel == 2)
					sortCol = (sortCol + 1) % 4;
			}
		}
	}

	/// <summary>
	/// The details are drawn on a new layer, which DelLayer removes when Okay is pressed, leaving
	/// the manager screen underneath.
	/// </summary>
	private void ViewUser(BBS.User user){
		UserLib.Video.AddLayer(null, true);
		UserLib.Video.ClearText(new TextAttribute(Color16.Black, Color16.Black, TextAttribute.TextVisibility.Transparent));
		UserLib.Forms.DrawPrgTemplate("Viewing User", Color16.Gray, Color16.Blue, Color16.LtGray, true, true);
		UserLib.Forms.DrawLineHoriz(1, 18, 78, LineType.Single, new TextAttribute(Color16.LtGray, Color16.Blue), LineType.Double, LineType.Double);
		UserLib.Forms.DrawStatus("Viewing User");

		// Label columns 0 and 2 stay yellow, and value columns 1 and 3 are white.
		var header = TableColAttribute.GenList(new List<int> { 8, 50, 8, 8 }, new TextAttribute(Color16.LtYellow, Color16.Blue));
		header[1] = header[1].Copy(attr: new TextAttribute(Color16.White, Color16.Blue));
		header[3] = header[3].Copy(attr: new TextAttribute(Color16.White, Color16.Blue));

		var display = new List<List<string>>();
		display.Add(new List<string>() { "User:", user.Character.Username, "", "" });
		display.Add(Enumerable.Repeat("", 4).ToList());
		display.Add(new List<string>() { "Name:", user.Character.FirstName + " " + user.Character.LastName, "Locked:", (user.Locked ? "Yes" : "No") });
		display.Add(new List<string>() { "Gender:", user.Character.Gender ?? "", "Age:", $"{user.Character.Age}" });
		// The BBS name is shown only for sysops, read through the character's own computer.
		display.Add(new List<string>() { "BBS:", user.Character.IsSysop() ? user.Character.Computer.BBS.Value.BBSName : "None", "Sysop:", (user.Character.IsSysop() ? "Yes" : "No") });

		UserLib.Forms.PrintTable(display, new Rect(3, 7, 74, 10), header);

		List<ButtonAttribute> buttons = new List<ButtonAttribute> {
			new ButtonAttribute("Okay", 0, true, false)
		};
		UserLib.Video.RunLocked(() => { UserLib.Forms.DrawButtons(19, buttons, 8, 6, 0, true); });

		while(true){
			InputEvent inputEvt = UserLib.Input.GetInputEvent();
			int selectBtn = CheckButtons(inputEvt, buttons);
			if(selectBtn == 0)
				break;
		}
		UserLib.Video.DelLayer();
	}

	private void LockUser(BBS.User user){
		var resultButtons = ButtonAttribute.GenList(new List<string>() { "OK", "Cancel" });
		var message = user.Locked ? "Unlock user?" : "Lock user?";
		// Button 0 is OK; Cancel or any other result leaves the lock state unchanged.
		var result = UserLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, message, resultButtons);
		if(result == 0)
			user.Locked = !user.Locked;
	}

	/// <summary>
	/// This serves both as the enable check when drawing buttons (update false) and as the hover
	/// status text (update true).
	/// </summary>
	private bool GetViewStatus(BBS.User user, bool update){
		var error = default(string);
		if(user == null)
			error = "No user selected";

		var message = (error == null) ? ("View user") : ("Unable to view: " + error);
		if(update)
			UserLib.Forms.DrawStatus(message);

		return error == null;
	}

	/// <summary>
	/// Like GetViewStatus, this returns whether a user is selected and draws the message only when
	/// update is true.
	/// </summary>
	private bool GetLockStatus(BBS.User user, bool update){
		var error = default(string);
		if(user == null)
			error = "No user selected";

		var message = (error != null) ? ("Unable to lock: " + error) : (user.Locked ? "Lock user out of BBS" : "Allow user to access BBS");
		if(update)
			UserLib.Forms.DrawStatus(message);

		return error == null;
	}

	private void UpdateSortStatus(List<List<string>> users, int sortCol){
		// This shows the column the next Sort press will pick, read from the header row: with
		// sortCol 3, (3+1)%4 = 0 gives "Name".
		var status = $"Sort users by {users[0][(sortCol+1) % 4]}";
		UserLib.Forms.DrawStatus(status);
	}

	private void callbackExit(VThread vthread){
		// Setting Terminate is what eventually ends Main through ThreadTerminated, which Run
		// catches.
		VThread.State = VThread.ThreadState.Terminate;
	}
}
