/*
 * Computes caller statistics, builds colour-coded menu and listing strings, runs blocking prompt
 * and input loops, drives a scrollable message viewer and editor, and answers session and user
 * lookups for the BBS. The statistics methods share one range rule: sysop activity is excluded, -1
 * means all history, 0 means after Clock.Game.TimePrevious (8, 0), and a positive N means the last
 * N days. Each prompt prints its markup first, then calls SendPromptTag, then blocks reading input
 * events. Per-caller lookups find the Session in ActiveSessions by the thread's terminal, so they
 * need a logged-in session on that terminal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using static KInput;
using static KVideo;

// Represents a specific BBS system.
public partial class BBS
{
	// Get the total time callers have spent online
	public TimeSpan GetTotalTime (int range = -1)
	{
		// Sessions are filtered lazily and summed in whole seconds. A session with no Logout is
		// still online and counts up to the current game time, so a login at 10:00 read at 10:30
		// adds 1800 seconds.
		IEnumerable<Session> sessions = SessionHistory.Where (x => x.CharacterID != GetSysopID ());
		if (range == 0)
			sessions = sessions.Where (x => x.Login > Clock.Game.TimePrevious (8, 0));
		if (range > 0)
			sessions = sessions.Where (x => x.Login > Clock.Game.Time.AddDays (-range));
		return new TimeSpan (0, 0, sessions.Sum (x => (int)((x.Logout ?? Clock.Game.Time) - x.Login).TotalSeconds));
	}

	// Get the average amount of time users have spent on the BBS
	public TimeSpan GetAverageTime (int range = -1)
	{
		if (SessionHistory.Count == 0)
			return TimeSpan.Zero;

		// The number of days is measured from the Login of the last entry in SessionHistory, and
		// the sysop's sessions are not excluded here. A span of 2.5 days gives 3 days.
		TimeSpan totalTime = Clock.Game.Time - SessionHistory.Last ().Login;
		int days = (int)totalTime.TotalDays + 1;
		// -1 divides by the whole span in days, 0 divides by one day, and N is capped at that
		// span. For example, range 7 with a 3-day span divides by 3, which keeps the average from
		// being diluted by days before any history exists.
		float daysOfRange = range == -1 ? days : range == 0 ? 1 : Math.Min (range, days);

		totalTime = GetTotalTime (range);
		return new TimeSpan (0, 0, (int)(totalTime.TotalSeconds / daysOfRange));
	}

	// Get the count of callers
	public int GetNewCallers (int range = -1)
	{
		// This counts user records whose FirstCall falls in the range, so each user counts once,
		// at the time of their first call.
		IEnumerable<User> users = Users.Values.Where (x => x.CharacterID != GetSysopID ());
		if (range == 0)
			users = users.Where (x => x.FirstCall > Clock.Game.TimePrevious (8, 0));
		if (range > 0)
			users = users.Where (x => x.FirstCall > Clock.Game.Time.AddDays (-range));
		return users.Count ();
	}

	// Get the count of unique callers
	public int GetUniqueCallers (int range = -1)
	{
		IEnumerable<User> users = Users.Values.Where (x => x.CharacterID != GetSysopID ());
		if (range == 0)
			users = users.Where (x => x.FirstCall > Clock.Game.TimePrevious (8, 0));
		if (range > 0)
			users = users.Where (x => x.FirstCall > Clock.Game.Time.AddDays (-range));
		// Uses the same filter as GetNewCallers, but the result is the number of distinct
		// CharacterID values among the matching users.
		return users.GroupBy (x => x.CharacterID).Count ();
	}

	// Get the total amount of playmoney spent
	public int GetTotalRevenue (int range = -1)
	{
		IEnumerable<Revenue> revenues = RevenueHistory.Where (x => x.CharacterID != GetSysopID ());
		if (range == 0)
			revenues = revenues.Where (x => x.TimeStamp > Clock.Game.TimePrevious (8, 0));
		if (range > 0)
			revenues = revenues.Where (x => x.TimeStamp > Clock.Game.Time.AddDays (-range));
		return revenues.Sum (x => x.Amount);
	}

	// Return a padded version of a BBS name and phone number for a listing screen.
	public string GetListingStr (int cols)
	{
		Computer computer = Computer;
		string str = "";
		// The name is cut to at most cols characters. Spaces are then added so that an appended
		// phone number would end exactly at column cols.
		str += computer.BBS.Value.BBSName.Substring (0, Math.Min (computer.BBS.Value.BBSName.Length, cols));
		str += new string (' ', Math.Max (0, cols - (str.Length + computer.PhoneNumber.Length)));
		// The phone number is added only when the full name leaves more room than its length. With
		// cols 40, a 20-character name and an 8-character number, 12 spaces are added and the
		// result is 40 characters. With a 35-character name, no padding and no number are added.
		if ((cols - computer.BBS.Value.BBSName.Length) > computer.PhoneNumber.Length)
			str += computer.PhoneNumber;
		return str;
	}

	// Get a menu input key marked up with BBS color codes
	public string GetInputKeyStr (string key)
	{
		// After the key, the colour is reset to white on black so that following text is not
		// tinted.
		return "<<A:ltmagenta:black>>" + key + "<<A:white:black>>";
	}

	// Get a menu option marked up with BBS color codes
	public string GetMenuItemStr (string key, string description, int spaces = 1)
	{
		// Produces "[key]" with white brackets and a magenta key, then `spaces` blanks, then the
		// description in white.
		return "<<A:white:black>>" + "[" + "<<A:ltmagenta:black>>" + key + "<<A:white:black>>" + "]" + new string (' ', spaces) + description;
	}

	// Display a list of single-character options DOS-BBS style
	public int DisplayPrompt (VThread vthread, List<char> options, string prompt, bool center = false, bool time = false, string trailer = ": ", Dictionary<string, object> tagAttributes = null)
	{
		UserLib userLib = vthread.VProcess.UserLib;
		string mainColor = "<<A:ltmagenta:black>>";
		string timeColor = "<<A:ltcyan:black>>";

		// A centred prompt uses the <<J:C>> code, and any other prompt starts with <<M:-1>>.
		string text = center ? "<<J:C>>" : "<<M:-1>>";
		text += mainColor + prompt;

		if (time)
		{
			TimeSpan remaining = GetTimeRemaining (vthread);
			text += mainColor + " [";
			// Hours come from TotalHours, not Hours, so a remaining time over a day shows as, for
			// example, 25:03:07 rather than wrapping to 01:03:07.
			text += string.Format ("{0}{1:00}:{2:00}:{3:00}", timeColor, (int)remaining.TotalHours, remaining.Minutes, remaining.Seconds);
			text += mainColor + "]";
		}

		text += mainColor + trailer;
		userLib.Client.Video.Print (text);
		SendPromptTag (vthread, "Selection", tagAttributes);

		// Mouse and tag events are ignored. Only a key whose upper-cased first character is in
		// options ends the loop, so options must hold upper-case letters. Pressing 'n' with
		// options ['Y','N'] returns 1.
		while (true)
		{
			InputEvent inputEvent = userLib.Client.Input.GetInputEvent ();
			if (inputEvent.Keyboard != null)
			{
				char selection = inputEvent.Keyboard.Value.Chr.ToString ().ToUpper ()[0];
				if (options.Contains (selection))
					return options.IndexOf (selection);
			}
		}
	}

	// Get a one-line input from the user
	public InputString DisplayInput (VThread vthread, string echo = null, string initial = "", int? max = null, string filter = null, bool escape = false, string tagType = "Selection", Dictionary<string, object> tagAttributes = null)
	{
		UserLib userLib = vthread.VProcess.UserLib;
		// The result starts with `initial` as its text and is not marked as escaped.
		InputString output = new InputString (initial, null, false);
		// The starting cursor position is saved so that each retry redraws the field in the same
		// place.
		Coordinates coordinates = userLib.Client.Video.GetCursorPos ();
		SendPromptTag (vthread, tagType, tagAttributes);

		while (true)
		{
			try
			{
				userLib.Client.Video.SetCursorPos (coordinates.Col, coordinates.Row);
				// A normal return from GetInput ends the loop with the typed text. An event that
				// interrupts it arrives as an InputException instead.
				output.String = userLib.Client.Input.GetInput (echo, output.String, max, UserLib.InputEventType.Tags, filter: filter);
			}
			catch (UserLib.InputException e)
			{
				// The exception message holds the text typed so far. Storing it means the next
				// pass resumes with that text as the initial value.
				output.String = e.Message;
				// F1 leaves the field only when the caller allowed escaping. The caller then sees
				// Escaped set, together with the partial text.
				if (escape && e.InputEvent.Keyboard != null && e.InputEvent.Keyboard.Value.Code == KeyCode.F1)
				{
					output.Escaped = true;
					break;
				}

				// Tags that arrive during typing are collected and input continues. A Dialogue tag
				// instead ends input immediately.
				if (e.InputEvent.Tag != null)
				{
					output.Tags.Add (e.InputEvent.Tag);
					if (e.InputEvent.Tag.IsTypeOf ("Dialogue"))
						break;
				}
				continue;
			}
			break;
		}

		return output;
	}

	// Show a 'Press any key to continue' prompt
	public void DisplayContinue (VThread vthread, Dictionary<string, object> tagAttributes = null)
	{
		UserLib userLib = vthread.VProcess.UserLib;
		// Presses of modifier keys, Tab and Escape do not dismiss the prompt. Mouse and tag events
		// are ignored by the loop as well.
		List<KeyCode> nonContinueKeys = new List<KeyCode> ()
		{
			KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
			KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand, KeyCode.Tab,
			KeyCode.Escape
		};

		userLib.Client.Video.Print ("<<E:0>><<J:C>><<A:ltmagenta:black>>[<<A:white:black>>þ <<A:ltmagenta:black>>Press any key to continue <<A:white:black>>þ<<A:ltmagenta:black>>]");
		SendPromptTag (vthread, "Continue", tagAttributes);
		while (true)
		{
			InputEvent inputEvent = userLib.Client.Input.GetInputEvent ();
			if (inputEvent.Keyboard != null && !nonContinueKeys.Contains (inputEvent.Keyboard.Value.Code))
				break;
		}
	}

	// Provide message controls and editing
	public ValueTuple<Message, int, int> MessageEdit (VThread vthread, Message message, MessageEditOptions options, Dictionary<string, object> tagAttributes = null)
	{
		UserLib userLib = vthread.VProcess.UserLib;

		// A caller-supplied header wins. Otherwise ReadNoScroll gets an empty header and every
		// other mode gets an F1 Command Menu hint.
		string header = options.Header ?? (options.EditMode == MessageEditOptions.Mode.ReadNoScroll ? "" : GetMenuItemStr ("F1", "Command Menu", 1));
		string subjectLabel = options.SubjectLabel ?? "Subject:";
		// Sets the column where field values start: one past the wider of "From:" (5 characters)
		// and the subject label. "Subject:" has 8 characters, so values start at column 9.
		int subjectLength = Math.Max (5, subjectLabel.Length) + 1;
		// All editing happens on a clone, so the caller's Message changes only through the
		// returned value.
		message = (Message)message.Clone ();

		// Top
		userLib.Client.Video.Print ("<<S:white:black:1>><<P:0:0>><<J:R>>" + header + "<<J:L>><<P:0:0>>");

		// Header
		userLib.Client.Video.Print (
			string.Format (
				"<<A:ltcyan:black:1>>From:<<A:white:black:1>><<P:{0}:-1>>{1}\n",
				subjectLength,
				userLib.Server.BBS.GetUserName (message.Sender)
			)
		);
		// The To line is printed only when ShowRecipient is set. That moves the subject to row 2
		// instead of row 1 and the body down one row.
		userLib.Client.Video.Print (
			options.ShowRecipient ?
				string.Format (
					"<<A:ltcyan:black:1>>To:<<A:white:black:1>><<P:{0}:-1>>{1}\n",
					subjectLength,
					userLib.Server.BBS.GetUserName (message.Recipient)
				) :
				""
		);
		userLib.Client.Video.Print (
			string.Format (
				"<<A:ltcyan:black:1>>{0}<<A:white:black:1>><<P:{1}:-1>>{2}\n", 
				subjectLabel,
				subjectLength,
				options.SubjectOverride ?? message.Subject
			)
		);
		// An 80-column rule separates the header from the body.
		userLib.Client.Video.Print (new string ('Ä', 80));

		// Body
		userLib.Client.Video.AddStack ("message-edit", 80, 1, false);
		// The body is drawn into its own "message-edit" layer, which starts 80 by 1. GetDims reads
		// its current row count on every pass.
		userLib.Client.Video.SetEndMode (BufferEndMode.Expand, "message-edit");
		userLib.Client.Video.SetCursorEnabled (options.EditMode == MessageEditOptions.Mode.Write, "message-edit");
		userLib.Client.Text.StringToLayer (message.Body.String, true, null, "message-edit");

		// Viewport
		Rect rect = new Rect (0, options.ShowRecipient ? 4 : 3, 80, options.ShowRecipient ? 20 : 21);
		UserLib.Viewport viewport = new UserLib.Viewport ("message-edit", rect);
		int offsetX = 0;
		// Scrolling can start at a saved offset, which matches the offsetY this method returns.
		int offsetY = options.ScrollY ?? 0;
		// When the owner uses the tag keyboard for this recipient, the subject cannot be clicked
		// and the body accepts only simulated events.
		bool mouseBodySelection = Character.Characters[userLib.Client.Owner.CharacterID].UsesTagKeyboard (message.Recipient);
		bool subjectClickable = options.EditMode == MessageEditOptions.Mode.Write && !mouseBodySelection;
		bool subjectEdit = options.EditMode == MessageEditOptions.Mode.Write;

		userLib.Client.Forms.DrawViewport (viewport, offsetX, offsetY);
		foreach (Tag tag in message.Body.Tags)
			userLib.Client.Owner.ProcessTag (tag);

		// Send the conversation prompt tag
		Dictionary<string, object> forwardParameters = new Dictionary<string, object> () {
			{ "action", "active" },
			{ "subject", subjectEdit },
			{ "recipient", message.Recipient },
			{ "write", options.EditMode == MessageEditOptions.Mode.Write },
			{ "title", "Select Message" },
			{ "abort", "Cancel Message" }
		};
		// Caller attributes are appended to the defaults. A key that repeats a default makes
		// ToDictionary throw.
		if (tagAttributes != null)
			forwardParameters = forwardParameters.Concat (tagAttributes).ToDictionary (x => x.Key, x => x.Value);
		SendPromptTag (vthread, "Conversation", forwardParameters);

		// Loop before we fall out to show message options
		int cursorIndex = 0;
		while (true)
		{
			// Row count and cursor are read before this pass's input, so arrow movement and clicks
			// use the layout as it was drawn.
			int viewRows = userLib.Client.Video.GetDims ("message-edit").Rows;
			Coordinates cursorPosition = userLib.Client.Video.GetCursorPos ("message-edit");

			// Scroll the buffer
			(_, offsetX, offsetY) = userLib.Client.Forms.ProcessViewport (viewport, offsetX, offsetY);
			userLib.Client.Forms.DrawViewport (viewport, offsetX, offsetY);

			// Get input unless the subject is being edited or scrolling is disabled
			InputEvent inputEvent = subjectEdit || options.EditMode == MessageEditOptions.Mode.ReadNoScroll ? default : userLib.Client.Input.GetInputEvent ();

			// Zone for editing the subject if required
			try
			{
				// Because && binds tighter than ||, subjectEdit alone is enough to start editing.
				// Otherwise a click on the subject row must also be allowed by subjectClickable.
				if (subjectEdit || UserLib.CheckRect (inputEvent, new KeyPressed (true, KeyCode.None, "\0"), new Rect (0, options.ShowRecipient ? 2 : 1, 80, 1), 0) &&
					subjectClickable)
				{
					// Clearing the flag limits automatic subject editing to the first pass.
					subjectEdit = false;
					userLib.Client.Video.SetCursorPos (subjectLength, options.ShowRecipient ? 2 : 1);
					message.Subject = userLib.Client.Input.GetInput (null, message.Subject, MAX_SUBJECT, UserLib.InputEventType.Mouse, null, null, mouseBodySelection);
				}
			}
			catch (UserLib.InputException e)
			{
				// The interrupting event replaces this pass's event, so a click or F1 that ends
				// subject editing is handled below in the same pass.
				inputEvent = e.InputEvent;
				message.Subject = e.Message;
			}

			// ReadNoScroll leaves after one draw, and F1 leaves in any mode. The header hint and
			// rows 20 to 23 are cleared, and the layer is rebuilt without the editing cursor.
			if (options.EditMode == MessageEditOptions.Mode.ReadNoScroll || (inputEvent.Keyboard != null && inputEvent.Keyboard.Value.Code == KeyCode.F1))
			{
				// Header
				userLib.Client.Video.Print ("<<P:0:0>><<J:R>>" + new string (' ', 20));
				userLib.Client.Video.Print ("<<P:0:20>><<L:white:black:1>><<P:0:21>><<L:white:black:1>><<P:0:22>><<L:white:black:1>><<P:0:23>><<L:white:black:1>>"); // Clear

				// Rebuild the message layer
				userLib.Client.Video.DelStack ("message-edit");
				userLib.Client.Video.AddStack ("message-edit", 80, 1, false);
				userLib.Client.Video.SetEndMode (BufferEndMode.Expand, "message-edit");
				userLib.Client.Text.StringToLayer (message.Body.String, true, cursorIndex, "message-edit");
				// The cursor goes three rows below the body's height, capped at row 19. A 5-row
				// body puts it on row 8.
				userLib.Client.Video.SetCursorPos (0, Math.Min (19, userLib.Client.Video.GetDims ("message-edit").Rows + 3));

				break;
			}

			// Scroll logic
			if (options.EditMode == MessageEditOptions.Mode.ReadScroll)
			{
				// In ReadScroll mode only the arrow keys and the mouse wheel change offsetY, one
				// row per event.
				if ((inputEvent.Keyboard != null && inputEvent.Keyboard.Value.Code == KeyCode.DownArrow) || (inputEvent.Mouse != null && inputEvent.Mouse.Value.Scroll < 0))
					offsetY++;
				if ((inputEvent.Keyboard != null && inputEvent.Keyboard.Value.Code == KeyCode.UpArrow) || (inputEvent.Mouse != null && inputEvent.Mouse.Value.Scroll > 0))
					offsetY--;
			}

			// Zone for editing the message if required
			if (options.EditMode != MessageEditOptions.Mode.Write || (mouseBodySelection && !inputEvent.Simulated))
				continue;

			// Editing
			if (inputEvent.Mouse != null && inputEvent.Mouse.Value.Buttons[0] && inputEvent.Mouse.Value.Y >= rect.Y)
			{
				// Converts the clicked screen row into a row of the layer by adding the scroll
				// offset.
				int clickRow = offsetY + inputEvent.Mouse.Value.Y - (int)rect.Y;

				// Place cursor in editing box as buffer may change
				int clickCol = clickRow < viewRows ? (offsetX + inputEvent.Mouse.Value.X) : 79;
				int clickY = clickRow < viewRows ? (offsetY + inputEvent.Mouse.Value.Y - (int)rect.Y) : (viewRows - 1);
				userLib.Client.Video.SetCursorPos (clickCol, clickY, "message-edit");
				cursorIndex = userLib.Client.Text.StringToLayer (message.Body.String, true, null, "message-edit");
			}
			if (inputEvent.Tag != null)
			{
				// Apply clicked tags
				message.Body.Tags.Add (inputEvent.Tag);
			}
			if (inputEvent.Keyboard != null)
			{
				// Move between lines
				if (inputEvent.Keyboard.Value.Code == KeyCode.DownArrow || inputEvent.Keyboard.Value.Code == KeyCode.UpArrow)
				{
					if (inputEvent.Keyboard.Value.Code == KeyCode.DownArrow)
						userLib.Client.Video.SetCursorPos (cursorPosition.Col, cursorPosition.Row + 1, "message-edit");
					if (inputEvent.Keyboard.Value.Code == KeyCode.UpArrow)
						userLib.Client.Video.SetCursorPos (cursorPosition.Col, cursorPosition.Row - 1, "message-edit");
					cursorIndex = userLib.Client.Text.StringToLayer (message.Body.String, true, null, "message-edit");
				}

				// Scroll between letters
				if (inputEvent.Keyboard.Value.Code == KeyCode.LeftArrow || inputEvent.Keyboard.Value.Code == KeyCode.RightArrow)
				{
					// Horizontal moves change the index directly, clamped to the range 0 to the
					// body length, and redraw with it.
					if (inputEvent.Keyboard.Value.Code == KeyCode.LeftArrow)
						cursorIndex = Math.Max (0, cursorIndex - 1);
					if (inputEvent.Keyboard.Value.Code == KeyCode.RightArrow)
						cursorIndex = Math.Min (message.Body.String.Length, cursorIndex + 1);
					userLib.Client.Text.StringToLayer (message.Body.String, true, cursorIndex, "message-edit");
				}

				// Backspace, Delete, and typing
				if (!inputEvent.Keyboard.Value.Special)
				{
					// Backspace removes the character before the index and does nothing at
					// position 0. Delete removes the character at the index and does nothing at
					// the end.
					if (inputEvent.Keyboard.Value.Chr == "\b") // Backspace
					{
						if (cursorIndex > 0)
						{
							cursorIndex--;
							message.Body.String = message.Body.String.Remove (cursorIndex, 1);
						}
					}
					else if (inputEvent.Keyboard.Value.Chr == "\u007F") // Delete
					{
						if (cursorIndex < message.Body.String.Length)
							message.Body.String = message.Body.String.Remove (cursorIndex, 1);
					}
					else
					{
						message.Body.String = message.Body.String.Insert (cursorIndex, inputEvent.Keyboard.Value.Chr);
						// The index advances by the inserted string's length, because Chr may hold
						// more than one character.
						cursorIndex += inputEvent.Keyboard.Value.Chr.Length;
					}
					userLib.Client.Text.StringToLayer (message.Body.String, true, cursorIndex, "message-edit");
				}
			}
		}
		// Returns the edited clone and the final offsets, so the caller can reopen at the same
		// scroll position through ScrollY.
		return (message, offsetX, offsetY);
	}

	// Build the attributes for a prompt tag
	public Dictionary<string, object> BuildTagAttributes (VThread vthread, List<Destination> navigation = null, List<Behavior> behaviors = null, string descriptor = null)
	{
		// Null arguments are kept as entries with null values rather than being left out.
		return new Dictionary<string, object> () {
			{ "navigation", navigation },
			{ "behavior", behaviors },
			{ "descriptor", descriptor }
		};
	}

	// Get the amount of time left
	public TimeSpan GetTimeRemaining (VThread vthread)
	{
		// The elapsed session time is subtracted from the stored allowance without changing it. An
		// allowance of 60 minutes after 75 minutes online returns zero rather than a negative
		// value.
		Session session = ActiveSessions[vthread.VProcess.Terminal];
		TimeSpan elapsed = Clock.Game.Time - session.Login;
		TimeSpan remaining = Users[session.CharacterID].TimeRemaining - elapsed;
		return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
	}

	// Add time to our time remaining
	public void AddTime (VThread vthread, int amount)
	{
		Session session = ActiveSessions[vthread.VProcess.Terminal];
		// The amount is in seconds and changes the stored allowance, so a negative amount reduces
		// it.
		Users[session.CharacterID].TimeRemaining = Users[session.CharacterID].TimeRemaining.Add (new TimeSpan (0, 0, amount));
	}

	// Get our current module ID
	public Guid GetCurrentModuleID (VThread vthread)
	{
		// IsSubclassOf is false for an exact Module instance, so only derived module types return
		// an ID. Any other executable returns Guid.Empty.
		if (!vthread.Executable.GetType ().IsSubclassOf (typeof (Module)))
			return default;
		return ((Module)vthread.Executable).ID;
	}

	// Get our character ID
	public Guid GetCurrentUserID (VThread vthread)
	{
		Session session = ActiveSessions[vthread.VProcess.Terminal];
		return session.CharacterID;
	}

	// Get our username
	public string GetCurrentUserName (VThread vthread)
	{
		Session session = ActiveSessions[vthread.VProcess.Terminal];
		return Users[session.CharacterID].Character.Username;
	}

	// Check whether or not our logged in session is authentic
	public bool IsCurrentUserAuthentic (VThread vthread)
	{
		UserLib userLib = vthread.VProcess.UserLib;
		// True when the session's character is the character that owns the client.
		return GetCurrentUserID (vthread) == userLib.Client.Owner.CharacterID;
	}

	// Check whether or not a user is a player
	public bool IsUserPlayer (Guid character)
	{
		return Character.Characters[character].IsPlayer ();
	}

	// Check whether or not a user is an NPC
	public bool IsUserNPC (Guid character)
	{
		return Character.Characters[character].IsNPC ();
	}

	// Check whether or not a user is a sysop
	public bool IsUserSysop (Guid character)
	{
		return Character.Characters[character].IsSysop ();
	}

	// Get a username
	public string GetUserName (Guid character)
	{
		return Character.Characters[character].Username;
	}

	// Get a GUID string
	public string GuidToString (Guid guid)
	{
		return guid.ToString ();
	}

	// Get a user ID or 'Guid.Empty'
	public Guid GetUserID (string username)
	{
		Guid id;

		try
		{
			// First throws InvalidOperationException when no username matches, which becomes
			// Guid.Empty. If names repeat, the first match in dictionary order wins.
			id = Character.Characters.Values
				.Where (x => x.Username == username)
				.Select (x => x.ID)
				.First ();
		}
		catch (InvalidOperationException)
		{
			id = default;
		}

		return id;
	}

	// Get the sysop ID
	public Guid GetSysopID ()
	{
		// The sysop is the character attached to this BBS's computer, found by _computerID.
		return Computer.Computers[_computerID].Character.ID;
	}

	// Get the sysop username
	public string GetSysopName ()
	{
		return Computer.Computers[_computerID].Character.Username;
	}

	// Convert a string to a GUID
	public Guid StringToGuid (string str)
	{
		// TryParse leaves id as Guid.Empty when the text is not a valid GUID.
		Guid.TryParse (str, out Guid id);
		return id;
	}

	// Check if client connection is modem or SSH based
	public bool IsModemConnection (VThread vthread)
	{
		// Every network type other than Server counts as a modem connection.
		return vthread.VProcess.Network.Type != KNetwork.ClientType.Server;
	}

	// Get the amount of time left for a character
	public TimeSpan GetTimeRemaining (Character character)
	{
		TimeSpan elapsed = new TimeSpan ();
		// Scans terminal keys 0 to 5. If the character is on more than one of them, the last
		// matching session sets the elapsed time.
		for (int i = 0; i < 6; i++)
		{
			if (ActiveSessions.TryGetValue (i, out Session session) && session.CharacterID == character.ID)
				elapsed = Clock.Game.Time - session.Login;
		}

		// The result is clamped at zero in the same way as the per-thread overload.
		TimeSpan remaining = Users[character.ID].TimeRemaining - elapsed;
		return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
	}

	// Check if a module is enabled on any pages
	public bool IsModuleEnabled (Guid moduleID)
	{
		// Returns as soon as any page reports the module enabled.
		foreach (var page in Pages)
			if (page.Value.GetModuleEnabled (moduleID))
				return true;
		return false;
	}

	// Add the BBS startup modules
	public void AddStartModules ()
	{
	}

	// Add the BBS startup pages
	public void AddStartPages ()
	{
		Page login = AddPage ("Login", Page.PageType.Login);
		Page logout = AddPage ("Logout", Page.PageType.Logout);
		Page mainMenu = AddPage ("Main Menu", Page.PageType.Menu);
		// LoginPage is read back from Pages using the string form of the login page's ID.
		LoginPage = Pages[login.ID.ToString ()];

		// Option '0' on the login page leads to the main menu, and 'X' on the main menu leads to
		// logout.
		login.SetOption (mainMenu, '0');
		mainMenu.SetOption (logout, 'X');
	}
}
