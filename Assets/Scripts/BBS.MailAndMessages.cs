/*
 * Runs the BBS mail and message-board screens: writing, reading, replying to and deleting mail,
 * and browsing threaded conversations. WriteMessage alternates an editor pass with a
 * Send/Cancel/Edit prompt until the user sends or cancels. ShowMessage marks a message read,
 * offers reply, delete and scroll, and hands replies to WriteMessage. Dialogue choices come from
 * the Dialogue tags on messages already sent between the same pair, and dialogue actions fire only
 * over an authenticated modem connection. Messages keeps conversations as bags of messages plus a
 * per-character record of seen messages, and Menu rebuilds a sorted, filtered and paged table of
 * them on every loop pass.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

public partial class BBS : BBS.IConfigurable
{
	public partial class Mail : Module
	{
		// boolean return indicates whether or not the message was actually sent
		private bool WriteMessage(VThread vthread, Message message, string dialogueParent)
		{

			UserLib userLib = vthread.VProcess.UserLib;

			// Computed once before the loop; with a tag keyboard the Edit option is never offered
			// and an emptied body counts as a cancel.
			bool hasTagKeyboard = Character.Characters[userLib.Client.Owner.CharacterID].UsesTagKeyboard(message.Recipient);
			// Snapshot of the starting body; Send is offered only after the body differs from it,
			// so an untouched reply with only the quoted text can only be cancelled or edited.
			string initialMessageBodyString = message.Body.String;

			BBS.MessageEditOptions editMessageOptions = new BBS.MessageEditOptions(
											global::BBS.MessageEditOptions.Mode.Write);

			// Computed once and passed to every editor pass under the "dialogue" key, so edits do
			// not change the offered dialogue choices.
			var dialogueProbs = GetDialogueProbs(message.Sender, message.Recipient, dialogueParent);

			// A parent of "StartMail" gives "write"; any other value gives "reply:" plus the
			// parent, e.g. "d1" gives "reply:d1" and a null parent gives "reply:".
			string descriptor = dialogueParent == "StartMail" ? "write" : $"reply:{dialogueParent}";

			while (true)
			{
				// A modem connection edits through the server's BBS, otherwise through the
				// client's; either way the returned scroll position is stored so the next pass
				// reopens at the same spot.
				if (userLib.Server.BBS.IsModemConnection())
				{
					int? scrollY;
					(message, _, scrollY) = userLib.Server.BBS.MessageEdit(message, editMessageOptions, new Dictionary<string, object>{{"dialogue", dialogueProbs}, {"descriptor", descriptor}});
					editMessageOptions.ScrollY = scrollY;
				}
				else
				{
					int? scrollY;
					(message, _, scrollY) = userLib.Client.BBS.MessageEdit(message, editMessageOptions, new Dictionary<string, object>{{"dialogue", dialogueProbs}, {"descriptor", descriptor}});
					editMessageOptions.ScrollY = scrollY;
				}

				// If the resulting message is empty, the message is automatically cancelled
				//		(this situation occurs when the user tries to edit a message that has been cancelled)
				if (hasTagKeyboard && message.Body.String == "")
				{
					userLib.Client.Video.Print("\n\n<<J:C>>Message cancelled\n\n", true, true);
					userLib.Server.BBS.DisplayContinue();
					return false;
				}

				string promptStr = "<<J:C>>";
				// 'C' is always present; the list order C, S, E differs from the printed order,
				// which is harmless because DisplayPrompt returns an index into this list.
				List<char> options = new List<char>{'C'};
				if (initialMessageBodyString != message.Body.String)
				{
					promptStr += BBS.Value.GetMenuItemStr("S", "Send");
					promptStr += "     ";
					options.Add('S');
				}
				promptStr += BBS.Value.GetMenuItemStr("C", "Cancel");
				promptStr += "     ";
				if (!hasTagKeyboard)
				{
					promptStr += BBS.Value.GetMenuItemStr("E", "Edit");
					promptStr += "     ";
					options.Add('E');
				}

				userLib.Client.Video.Print("\n\n" + promptStr + "\n\n", true, true);
				List<BBS.Destination> navigation = new List<BBS.Destination> { new BBS.Destination(ID, "(read|reply):.*", "R")
																			, new BBS.Destination(ID, "write", "W")
																			, new BBS.Destination(Guid.Empty, null, "X")};
				List<BBS.Behavior> behavior = new List<BBS.Behavior>
				{
					new BBS.Behavior("1", new List<string> { "S" })
				};
				int optionIndex = BBS.Value.DisplayPrompt( vthread
													, options
													, "Select Option"
													, false
													, true
													, ": "
													, new Dictionary<string, object>{{"navigation", navigation}, {"behavior", behavior}});
				// Only Send and a confirmed Cancel leave the loop; the other cases switch the
				// editor mode and go round again.
				switch (options[optionIndex])
				{
					case 'S':
						SendMessage(vthread, message);
						userLib.Client.Video.Print("\n\n<<J:C>>Message sent!\n\n", true, true);
						userLib.Server.BBS.DisplayContinue();
						return true;
					// Declining the confirmation switches the next pass to ReadNoScroll, so the
					// message is shown again with the prompt instead of reopening for writing; 'E'
					// switches back to Write.
					case 'C':
						if (ConfirmPrompt(vthread, "\n\n<<J:C>>Are you sure you want to cancel this message?"))
						{
							userLib.Client.Video.Print("\n\n<<J:C>>Message cancelled\n\n", true, true);
							userLib.Server.BBS.DisplayContinue();
							return false;
						}
						else
							editMessageOptions = editMessageOptions.Copy(editMode: global::BBS.MessageEditOptions.Mode.ReadNoScroll);
						break;
					case 'E':
						editMessageOptions = editMessageOptions.Copy(editMode: global::BBS.MessageEditOptions.Mode.Write);
						break;
				}
			}
		}

		/// <summary>
		/// Shows one message and handles one menu choice; the loop only repeats for Scroll and for
		/// a Reply that has nothing to write.
		/// </summary>
		private void ShowMessage(VThread vthread, Message message)
		{
			UserLib userLib = vthread.VProcess.UserLib;
			List<char> options = new List<char> {'R', 'X'};

			BBS.MessageEditOptions editMessageOptions = new BBS.MessageEditOptions(global::BBS.MessageEditOptions.Mode.ReadNoScroll);

			// Defaults to the client's editor and is replaced by the server's on a modem
			// connection, the same split WriteMessage makes on each pass.
			Func<Message, BBS.MessageEditOptions, Dictionary<string, object>, (Message, int, int)> callEditMessage = userLib.Client.BBS.MessageEdit;
			List<BBS.Destination> navigation = new List<BBS.Destination>
			{
				new BBS.Destination(ID, $@"reply:{message.ID}", "R")
				, new BBS.Destination(Guid.Empty, null, "X")
			};
			// -1 means the menu must be printed and prompted again; the Reply case sets it
			// directly to re-prompt without reprinting.
			int optionIndex = -1;

			if (userLib.Server.BBS.IsModemConnection())
				callEditMessage = userLib.Server.BBS.MessageEdit;
			
			// Mark message as read
			if (!message.Read)
				ProcessActions(vthread, message, false);
			// ProcessActions above runs only while Read is still false, and only the recipient
			// sets Read, so a recipient triggers the receive actions once while other viewers
			// trigger the check on every view.
			if (message.Recipient == userLib.Server.BBS.GetCurrentUserID())
				message.Read = true;
			callEditMessage(message, editMessageOptions, new Dictionary<string, object>{{"descriptor", $"read:{message.ID}"}});

			// Initial prompt
			string promptStr = "\n\n<<J:C>>" + BBS.Value.GetMenuItemStr("R", "Reply");
			if (message.Recipient == userLib.Server.BBS.GetCurrentUserID() && message.Deletable)
			{
				promptStr += "     " + BBS.Value.GetMenuItemStr("D", "Delete");
				options.Add('D');
			}
			// Scroll is offered only when the message-edit area is taller than 16 rows.
			if (userLib.Client.Video.GetDims("message-edit").Rows > 16)
			{
				promptStr += "     " + BBS.Value.GetMenuItemStr("S", "Scroll");
				options.Add('S');
			}
			promptStr += "     " + BBS.Value.GetMenuItemStr("X", "Exit");
			promptStr += "\n\n";
			while (true)
			{
				if (optionIndex == -1)
				{
					userLib.Client.Video.Print(promptStr, true, true);

					optionIndex = BBS.Value.DisplayPrompt( vthread
													, options
													, "Select Option"
													, false
													, true
													, ": "
													, new Dictionary<string, object>{{"navigation", navigation}});
				}

				// The break after this switch exits the while, so Reply, Delete and Exit each end
				// the method after one pass.
				switch (options[optionIndex])
				{
					case 'S':
						callEditMessage( message
										, editMessageOptions.Copy(editMode: global::BBS.MessageEditOptions.Mode.ReadScroll)
										, new Dictionary<string, object>{{"descriptor", $"read:{message.ID}"}});
						optionIndex = -1;
						continue;
					case 'R':
						// Messages that are not awaiting a reply get a notification beep and a
						// silent re-prompt; the returned index is used on the next pass without
						// reprinting the menu.
						if (!message.Awaiting)
						{
							UGame.Instance.Notifications.Enqueue(("Nothing to write", "beep2"));
							optionIndex = BBS.Value.DisplayPrompt(vthread, options, "", false, false, "", null);
							continue;
						}
						// The reply quotes the original below a line of 80 '=' characters and the
						// sender's name, and is addressed back to the original sender.
						var replyMessage = new Message(vthread.VProcess.Computer.ID
													, userLib.Server.BBS.GetCurrentUserID()
													, message.Sender
													, "Re: " + message.Subject
													, null)
						{
							Body = new UserFile.Text
							{
								String =	"\n\n" +
											new String('=', 80) +
											userLib.Server.BBS.GetUserName(message.Sender) +
											" wrote...\n\n" +
											message.Body.String
							}
						};

						// The first dialogue ID becomes the parent for the dialogue choices;
						// Replied is set only when WriteMessage reports the reply was sent.
						if (WriteMessage(vthread, replyMessage, message.Dialogues.Count > 0 ? message.Dialogues[0].ID : null))
							message.Replied = true;

						break;
					case 'D':
						if (ConfirmPrompt(vthread, "\n\n<<J:C>>Are you sure you want to delete this message?\n\n"))
						{
							// Removes from the current user's own bag, matching the check that
							// only the recipient gets the Delete option.
							Messages[userLib.Server.BBS.GetCurrentUserID()].Remove(message);
							userLib.Client.Video.Print("<<J:C>>Message deleted!\n\n", true, true);
						}
						else						
							userLib.Client.Video.Print("<<J:C>>Message not deleted!\n\n", true, true);
						userLib.Server.BBS.DisplayContinue();
						break;
				}
				break;
			}
		}

		/// <summary>
		/// The empty bag returned for an unknown character is not stored in Messages.
		/// </summary>
		private SConcurrentBag<Message> GetMessages(Guid character)
		{
			return Messages.GetValueOrDefault(character, new SConcurrentBag<Message>());
		}

		/// <summary>
		/// For each dialogue tagged on any of the messages, keeps the shortest time since sending,
		/// i.e. the newest use; dialogue "a" on messages 3h and 1h old ends as (a, 1h).
		/// </summary>
		private Dictionary<string, (Dialogue, TimeSpan)> GetMessageDialogues(IEnumerable<Message> messages)
		{
			Dictionary<string, (Dialogue, TimeSpan)> sentDialogues = new Dictionary<string, (Dialogue, TimeSpan)>();

			foreach (var message in messages)
			{
				var dialogues = message.Body.Tags
					.Where(x => x.IsTypeOf("Dialogue")).Select(x => Dialogue.Dialogues[x.GetAttribute<string>("id")]);

				TimeSpan timeElapsed;
				foreach (var dialogue in dialogues)
				{
					timeElapsed = Clock.Game.Time - message.Timestamp;

					if (!sentDialogues.ContainsKey(dialogue.ID) || timeElapsed < sentDialogues[dialogue.ID].Item2)
					{
						sentDialogues[dialogue.ID] = (dialogue, timeElapsed);
					}
				}
			}

			return sentDialogues;
		}

		/// <summary>
		/// Considers only messages in the sender's bag that went from sender to recipient.
		/// </summary>
		private List<(Dialogue, float)> GetDialogueProbs(Guid sender, Guid recipient, string parent)
		{
			List<Message> sentMessages = GetMessages(sender).Where(x => x.Sender == sender && x.Recipient == recipient).ToList();

			var sentDialogues = GetMessageDialogues(sentMessages);
			// getTimeElapsed tells the dialogue probability calculator how to get the timeElapsed of a message for the given dialogue from a specific sender and recipient
			// 		if timeElapsed is null, the message is treated as non-existant
			Func<Guid, Guid, Dialogue, TimeSpan?> getTimeElapsed = (Guid _sender, Guid _recipient, Dialogue dialogue) => sentDialogues.ContainsKey(dialogue.ID) ? sentDialogues[dialogue.ID].Item2 : (TimeSpan?)null;
			return Dialogue.GetDialogueProbs(sender, recipient, BBS.Value.Computer.ID, parent, getTimeElapsed);
		}

		/// <summary>
		/// Returns without action unless the connection is a modem and the current user is
		/// authentic; otherwise runs every Dialogue tag's actions, with sendAction telling sending
		/// from reading.
		/// </summary>
		private void ProcessActions(VThread vthread, Message message, bool sendAction)
		{
			UserLib userLib = vthread.VProcess.UserLib;
			if (!userLib.Server.BBS.IsModemConnection() || !userLib.Server.BBS.IsCurrentUserAuthentic())
				return;

			foreach (var tag in message.Body.Tags)
			{
				if (tag.IsTypeOf("Dialogue"))
				{
					var dialogue = Dialogue.Dialogues[tag.GetAttribute<string>("id")];
					dialogue.ExecuteActions(message.Sender, message.Recipient, BBS.Value.Computer.ID, sendAction);
				}
			}
		}

		/// <summary>
		/// Read messages are drawn gray and then reset to white on black; unread ones are returned
		/// unchanged.
		/// </summary>
		private string ReadStr(VThread vthread, string str, Message message)
		{
			if (!message.Read)
				return str;

			return "<<A:gray:black>>" + str + "<<A:white:black>>";
		}
	}

	[JsonObject(MemberSerialization.OptIn)]
	public partial class Messages : Module
	{
		public const string RECIPE_GUID = "5c74e047-ee76-4aac-984b-79a10f9e9822";

		[JsonProperty]
		public bool ReadOnly { get; set; }

		/// <summary>
		/// Each inner bag is one conversation thread; message order comes from Timestamp, not from
		/// the bag.
		/// </summary>
		[JsonProperty]
		public SConcurrentBag<SConcurrentBag<Message>> Conversations { get; private set; }

		/// <summary>
		/// Per character, the messages they have seen; the Menu filters compare whole conversations
		/// against it.
		/// </summary>
		[JsonProperty]
		public SConcurrentDictionary<Guid, SConcurrentBag<Message>> MessagesSeen { get; private set; }

		public Messages(VFS.FileHandle<BBS> bbs, Guid id) : base(bbs, id, true, null)
		{
			InitProperties();
		}

		/// <summary>
		/// InitProperties runs here too, so a deserialized object starts with empty collections
		/// before Json.NET fills the marked properties.
		/// </summary>
		[JsonConstructor]
		private Messages() : base()
		{
			InitProperties();
		}

		private void InitProperties()
		{
			ReadOnly = false;
			Conversations = new SConcurrentBag<SConcurrentBag<Message>>();
			MessagesSeen = new SConcurrentDictionary<Guid, SConcurrentBag<Message>>();
		}

		public override void Main(VThread vthread)
		{
			var userLib = vthread.VProcess.UserLib;
			Menu(vthread);
		}

		/// <summary>
		/// A null conversation starts a new thread holding just this message; actions then run with
		/// sendAction true.
		/// </summary>
		public void PostMessage(VThread vthread, SConcurrentBag<Message> conversation, Message message)
		{
			var userLib = vthread.VProcess.UserLib;

			if (conversation == null)
				Conversations.Add(new SConcurrentBag<Message> { message });
			else
				conversation.Add(message);

			ProcessActions(vthread, message, true);
		}

		/// <summary>
		/// Builds a message from a dialogue with an empty recipient; a given conversationID joins
		/// the first thread containing a message whose first dialogue has that ID, and First throws
		/// when none does.
		/// </summary>
		public void PostMessage(Guid senderID, string dialogueID, string conversationID=null, DateTime? timestamp=null)
		{
			SConcurrentBag<Message> conversation;
			if (conversationID == null)
			{
				conversation = new SConcurrentBag<Message>();
				Conversations.Add(conversation);
			}
			else
				conversation = Conversations.Where(conversation => conversation.Count(message => message.Dialogues[0].ID == conversationID) > 0).First();

			var dialogue = Dialogue.Dialogues[dialogueID];
			var message = new Message(BBS.Value.Computer.ID
									, senderID
									, Guid.Empty
									, dialogue.Subject
									, new UserFile.Text
									{
										String = dialogue.GetFullTextFinal(senderID, Guid.Empty, BBS.Value.Computer.ID),
										Tags = new List<Tag>
										{
											new Tag("Dialogue", new Dictionary<string, object>
												{
													{ "id", dialogueID }
												})
										}
									})
			{
				// Defaults to the current game time, so a caller can backdate a post to age it in
				// the list.
				Timestamp = timestamp.HasValue ? timestamp.Value : Clock.Game.Time
			};
			conversation.Add(message);
		}

		/// <summary>
		/// Regenerates the subject and body of every stored message from its first dialogue; First
		/// throws for a message with no dialogue.
		/// </summary>
		public void RefreshMessages()
		{
			foreach (var message in Conversations.SelectMany(x => x))
			{
				var dialogue = Dialogue.Dialogues[message.Dialogues.First().ID];
				message.Subject = dialogue.Subject;
				message.Body.String = dialogue.GetFullTextFinal(message.Sender, Guid.Empty, BBS.Value.Computer.ID);
			}
		}

		private void Menu(VThread vthread)
		{
			var userLib = vthread.VProcess.UserLib;
			var fs = vthread.VProcess.Computer.VFS;

			Character character = Character.Characters[userLib.BBS.GetCurrentUserID()];

			List<string> tableLabels = new List<string> { "All Conversations", "Unread Conversations", "Read Conversations" };
			var tableColsHighlight = UserLib.TableColAttribute.GenList
				( new List<int>{4, 42, 18, 7, 5, 0, 0}
				, new KVideo.TextAttribute(Color16.LtYellow
												, Color16.Black
												, KVideo.TextAttribute.TextVisibility.Solid)
												, UserLib.TableColAttribute.TextAlignment.Left);
			var tableColsNoHighlight = UserLib.TableColAttribute.GenList(new List<int>{4, 42, 18, 7, 5, 0, 0}, Styles.WhiteBlackTextAttributes, UserLib.TableColAttribute.TextAlignment.Left);

			List<List<string>> table = new List<List<string>>();
			// Starting sort column 4 holds the raw age in milliseconds.
			int page = 0, currentLabel = 0, colSortIndex = 4;

			while (true)
			{
				bool hasDialogues = GetDialogueProbs(character.ID, Guid.Empty, "StartMessages").Where(x => x.Item2 > 0).Count() > 0;
				// Snapshot of this pass; column 6 stores indexes into this list, so a digit
				// selection resolves against the same snapshot.
				var orderedConversations = Conversations.ToList();

				List<char> options = new List<char> { 'X', 'S', 'F' };

				table.Clear();
				table.Add(new List<string>{"", "Topic", "Author", "Msgs", "Age", "", ""});
				for (int i = 0; i < orderedConversations.Count; i++)
				{
					var messages = orderedConversations[i].OrderBy(x => x.Timestamp).ToList();

					// filter toggle
					if (currentLabel > 0 && ((currentLabel == 1) == (messages.Where(x => MessagesSeen.GetValueOrDefault(character.ID, new SConcurrentBag<Message>()).Contains(x)).Count() == messages.Count)))
					{
						continue;
					}

					var subject = messages[0].Subject;
					var author = Character.Characters[messages[0].Sender].Username;

					// Column 4 holds milliseconds for sorting, column 5 the readable age and
					// column 6 the index into orderedConversations.
					long age = (long)(Clock.Game.Time - messages.Last().Timestamp).TotalMilliseconds;

					var ageStr = Clock.GetAgeStr(Clock.Game.Time - messages.Last().Timestamp);
					table.Add(new List<string> {"", subject, author, $"{messages.Count}", $"{age}", ageStr ?? "", $"{i}"});
				}
				// The header row is subtracted: 21 data rows give (22-2)/10 = 2, so pages 0 to 2;
				// 10 rows give 0, one page.
				var pageCount = Math.Max(0, (table.Count - 2) / 10);
				page = Math.Min(page, pageCount);

				// The flag passed after 0 is true only when sorting by the millisecond age column.
				table = userLib.Forms.SortTable(table, colSortIndex, true, true, 0, colSortIndex == 4, null, false);
				table = userLib.Forms.PageTable(table, page, true);

				// Numbers the visible rows 0 to 9, each digit becoming a selectable key, and swaps
				// in the readable age only after sorting.
				for (int i = 0; i < Math.Min(10, table.Count - 1); i++)
				{
					table[i + 1][0] = BBS.Value.GetMenuItemStr(i.ToString(), "");
					table[i + 1][4] = table[i + 1][5];  // replace index for age with actual age

					options.Add(i.ToString()[0]);
				}

				ShowTitle(vthread, null);

				if (table.Count < 2)
				{
					userLib.Client.Video.Print("<<J:C>><<A:ltyellow:black>>No Conversations", true, true);
						
				}
				else
				{
					userLib.Client.Forms.DrawLineHoriz(5, 3, 76, ANSI.LineType.Single, new KVideo.TextAttribute(Color16.Yellow, Color16.Black, KVideo.TextAttribute.TextVisibility.Solid));
					userLib.Client.Forms.PrintTable(table, new Rect(1, 2, 78, 12), tableColsNoHighlight, tableColsHighlight);
				}

				var promptStr = "\n\n <<A:ltcyan:black>>Viewing:<<A:white:black>> " + tableLabels[currentLabel];

				promptStr += $"<<J:R>><<A:ltcyan:black>>Page:<<A:white:black>> {page + 1} \n<<J:C>>";
				if (!ReadOnly)
				{
					promptStr += BBS.Value.GetMenuItemStr("C", "Create Topic");
					promptStr += "     ";
					options.Add('C');
				}

				promptStr += BBS.Value.GetMenuItemStr("S", "Sort");
				promptStr += "     ";
				promptStr += BBS.Value.GetMenuItemStr("F", "Filter");
				promptStr += "     ";
				if (page > 0)
				{
					promptStr += BBS.Value.GetMenuItemStr("P", "Prev");
					promptStr += "     ";
					options.Add('P');
				}
				if (page < pageCount)
				{
					promptStr += BBS.Value.GetMenuItemStr("N", "Next");
					promptStr += "     ";
					options.Add('N');
				}
				promptStr += BBS.Value.GetMenuItemStr("X", "Exit");
				promptStr += "\n\n";
				userLib.Client.Video.Print(promptStr, true, true);

				int optionIndex = BBS.Value.DisplayPrompt(vthread, options, "File Command", false, true, ": ", null);
				switch (options[optionIndex])
				{
					case 'X':
						return;
					case 'C':
						WriteMessage(vthread, null, null);
						break;
					case 'S':
						// Advances the sort column modulo the column-attribute count minus two;
						// Math.Max turns a wrap to 0 into 1, so the number column is never the
						// sort key.
						colSortIndex = Math.Max(1, (colSortIndex + 1) % (tableColsNoHighlight.Count - 2));
						break;
					case 'F':
						currentLabel = (currentLabel+1)%tableLabels.Count;
						break;
					case 'P':
						page--;
						break;
					case 'N':
						page++;
						break;
					default:
						// The digit plus one skips the header row of the paged table, and that
						// row's last column gives the conversation's index in this pass's
						// snapshot.
						int orderedConversationIndex = int.Parse(table[int.Parse(options[optionIndex].ToString())+1].Last());
						ShowConversation(vthread, orderedConversations[orderedConversationIndex]);
						break;
				}
			}
		}
	}
}
