/*
 * Drives the message board's reading and writing screens. ShowConversation shows a conversation
 * one message at a time, sorted by timestamp, and builds a menu from whichever navigation choices
 * apply. Its Reply choice hands off to WriteMessage, which runs an edit/confirm loop and posts the
 * draft. Both screens use GetDialogueProbs to learn which dialogues can still be written.
 * GetDialogueProbs looks through every conversation for the most recent time each dialogue was
 * sent. PostThread walks a dialogue chain to post a whole thread at once, and ProcessActions runs
 * a message's dialogue actions when it is read over a real modem connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

public partial class BBS {

    public partial class Messages : Module {
        /***********************************************************
         * Subfunctions
         ***********************************************************/
        // Main interface shown when a user wants to read their messages
        private void ShowConversation(VThread vthread,
            SConcurrentBag<Message> conversation) {
            var userLib = vthread.VProcess.UserLib;
            var currentUserID = userLib.Server.BBS.GetCurrentUserID();
            // Reading starts in ReadNoScroll with the recipient hidden; the loop replaces this
            // object through Copy rather than building a new one each time.
            var editOptions = new MessageEditOptions() {
                EditMode = MessageEditOptions.Mode.ReadNoScroll,
                ShowRecipient = false,
                SubjectLabel = "Topic:"
            };

            // This decides whether the game should use the client machine or server machine to display
            // this function; on a modem connection the server machine is used
            Func<Message, MessageEditOptions, Dictionary<string, object>, (Message, int, int)> func =
                userLib.Client.BBS.MessageEdit;
            if(userLib.Server.BBS.IsModemConnection()) {
                func = userLib.Server.BBS.MessageEdit;
            }

            // Position in the timestamp-sorted list. Prev is only offered when this is above 0 and
            // Next only when it is below Count - 1, so those two choices keep it in range.
            int curIndex = 0;
            while (true) {
                // Get the message separately in case it changed
                var messages = conversation.OrderBy(x => x.Timestamp).ToList();
                // The only navigation destination here is the "X" exit, with an empty Guid and no
                // descriptor pattern.
                var navigation = new List<Destination>() {
                    new Destination(Guid.Empty, null, "X")
                };

                // Copy options and update each time it loops in case
                // the subject changed
                editOptions = editOptions.Copy(subjectOverride: messages[0].Subject);
                // Do the reading

                var message = messages[curIndex];
                // Only the third tuple item, the final scroll offset, is kept, so the next pass
                // redraws at the same scroll position. The descriptor identifies the screen as
                // "read:" plus the message ID.
                editOptions.ScrollY = func(message, editOptions,
                    new Dictionary<string, object> { 
                        {"descriptor", $"read:{message.ID}"}
                    }).Item3;
                // A Scroll choice switches to ReadScroll for just one render; this drops back to
                // ReadNoScroll so the next pass is static again.
                editOptions = editOptions.Copy(editMode: MessageEditOptions.Mode.ReadNoScroll);

                // Set message to read
                MessagesSeen.TryAdd(currentUserID, 
                    new SConcurrentBag<Message>());
                // Do not reprocess read messages
                if(!MessagesSeen[currentUserID].Contains(message)) {
                    // Called with sendAction false, and only the first time this user sees this
                    // message. The TryAdd above makes sure the per-user bag exists before the
                    // Contains check.
                    ProcessActions(vthread, message, false);
                    MessagesSeen[currentUserID].AddUnique(message);
                }

                // Setup prompt
                var options = new List<char> { 'X' };
                // The menu text and the options list are built side by side. DisplayPrompt returns
                // an index into options, so each menu item must be added in the same order as its
                // key.
                var continueStr = "\n\n<<J:C>>";

                // Reply
                if(!ReadOnly) {
                    continueStr += BBS.Value.GetMenuItemStr("R", "Reply") + "     ";
                    options.Add('R');
                }

                // Scroll if necessary
                if(userLib.Client.Video.GetDims("message-edit").Rows > 17) {
                    continueStr += BBS.Value.GetMenuItemStr("S", "Scroll") + "     ";
                    options.Add('S');
                }
                // Prev
                if(curIndex > 0) {
                    continueStr += BBS.Value.GetMenuItemStr("P", "Prev") + "     ";
                    options.Add('P');
                }
                // Next
                if(curIndex < messages.Count - 1) {
                    continueStr += BBS.Value.GetMenuItemStr("N", "Next") + "     ";
                    options.Add('N');
                }

                // Exit
                continueStr += BBS.Value.GetMenuItemStr("X", "Exit") + "\n\n";
                userLib.Client.Video.Print(continueStr, true, true);

                // Since this is still in read-scroll mode, use client screen
                int option = BBS.Value.DisplayPrompt(vthread, options,
                    "Select Option", false, true, ": ",
                    new Dictionary<string, object> { 
                        {"navigation", navigation }
                    });
                switch(options[option]) {
                    // Exit
                    case 'X':
                        return;
                    // Prev
                    case 'P':
                        curIndex--;
                        editOptions.ScrollY = 0;
                        break;
                    // Next
                    case 'N':
                        curIndex++;
                        editOptions.ScrollY = 0;
                        break;
                    // Reply
                    case 'R':
                        // WriteMessage returns true only when a reply was posted. The index then
                        // jumps to the last entry, which is the newest once the next pass
                        // re-sorts. For example, with 3 messages a reply makes Count 4, so
                        // curIndex becomes 3.
                        if(WriteMessage(vthread, conversation, message)) {
                            curIndex = conversation.Count - 1;
                            editOptions.ScrollY = 0;
                        }
                        break;
                    // Scroll
                    case 'S':
                        editOptions = editOptions.Copy(editMode: MessageEditOptions.Mode.ReadScroll);
                        break;
                    // Any other choice redraws from the top.
                    default:
                        editOptions.ScrollY = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// With no replySource, the recipient is Guid.Empty and the parent is "StartMessages". With
        /// a replySource, the recipient is its sender and the parent is its first dialogue's ID, or
        /// null when it has no dialogues.
        /// </summary>
        private bool WriteMessage(VThread vthread,
            SConcurrentBag<Message> conversation = null,
            Message replySource = null) {
            var userLib = vthread.VProcess.UserLib;
            var recipient = replySource?.Sender ?? Guid.Empty;
            var parent = replySource == null ? "StartMessages" :
                replySource.Dialogues.Count > 0 ? replySource.Dialogues[0].ID : null;

            // Check for a valid message to reply with
            if(UGame.State.Mode == UGame.GameModeType.Normal) {
                // In Normal game mode, writing is refused with a "Nothing to write" notification
                // when no dialogue has a probability above zero for this sender, recipient and
                // parent.
                if(GetDialogueProbs(userLib.Server.BBS.GetCurrentUserID(), recipient, parent)
                        .Where((x) => x.Item2 > 0).Count() == 0) {
                    UGame.Instance.Notifications.Enqueue(("Nothing to write", "beep2"));
                    return false;
                }
            }

            var message = new Message(vthread.VProcess.Computer.ID, userLib.Server.BBS.GetCurrentUserID());
            var usesTags = Character.Characters[userLib.Client.Owner.CharacterID].UsesTagKeyboard(message.Recipient);

            var editOptions = new MessageEditOptions(MessageEditOptions.Mode.Write, false, subjectOverride: replySource?.Subject);

            // The probabilities are computed once, before the loop, and passed on every render. A
            // null parent gives the descriptor "reply:" with nothing after it.
            var dialogueProbs = GetDialogueProbs(message.Sender, message.Recipient, parent);

            var dialogueDescriptor = parent == "StartMessages" ? "write" : "reply:" + parent;

            while (true) {
                // Render writing screen
                var result = userLib.Server.BBS.IsModemConnection() ?
                    userLib.Server.BBS.MessageEdit(message, editOptions, new Dictionary<string, object> { { "dialogue",  dialogueProbs }, { "descriptor", dialogueDescriptor} }) :
                    userLib.Client.BBS.MessageEdit(message, editOptions, new Dictionary<string, object> { { "dialogue",  dialogueProbs }, { "descriptor", dialogueDescriptor } });
                // The edited message and its scroll offset carry into the next pass, so switching
                // modes keeps the draft.
                message = result.Item1;
                editOptions.ScrollY = result.Item3;

                // Can't cancel using keyboard in tag mode
                if(usesTags && message.Body.String == "") {
                    userLib.Client.Video.Print($"\n\n<<J:C>>Message cancelled\n\n", true, true);
                    userLib.Server.BBS.DisplayContinue();
                    return false;
                }

                // Print prompt thing
                var continueStr = "<<J:C>>";
                // State for display
                var options = new List<char> { 'C' };

                // Cancel is always present. Post is added only for a non-empty body, and Edit only
                // when tags are not in use, so the index returned by DisplayPrompt maps onto this
                // exact list.
                if(message.Body.String != "") { // Can't post an empty message
                    continueStr += BBS.Value.GetMenuItemStr("P", "Post") + "     ";
                    options.Add('P');
                }
                continueStr += BBS.Value.GetMenuItemStr("C", "Cancel") + "     ";
                if(!usesTags) { // Don't allow editing if input was via tags
                    continueStr += BBS.Value.GetMenuItemStr("E", "Edit") + "     ";
                    options.Add('E');
                }
                userLib.Client.Video.Print($"\n\n{continueStr}\n\n", true, true);

                // Best to use client screen for below since BBS.Value/Server screen may be framebuffer with PostFX
                var navigation = new List<Destination>() {
                    new Destination(ID, "(read|reply):.*", "R"),
                    new Destination(ID, "write", "W"),
                    new Destination(Guid.Empty, null, "X")
                };
                var behaviors = new List<Behavior>() {
                    new Behavior("1", new List<string>{"S"})
                };
                int option = BBS.Value.DisplayPrompt(vthread, options,
                    "Select Option", false, true, ": ",
                    new Dictionary<string, object> { 
                        {"navigation", navigation },
                        {"behavior", behaviors }
                    });
                switch(options[option]) {
                    case 'P':
                        // Marks the draft as replied after posting. Returning true tells
                        // ShowConversation to move to the newest message.
                        PostMessage(vthread, conversation, message);
                        message.Replied = true;
                        userLib.Client.Video.Print($"\n\n<<J:C>>Message posted!\n\n", true, true);
                        userLib.Server.BBS.DisplayContinue();
                        return true;
                    case 'C': // Show a cancel confirmation before cancelling
                        if(ConfirmPrompt(vthread, $"\n\n<<J:C>>Are you sure you want to cancel this message?")) {
                            userLib.Client.Video.Print($"\n\n<<J:C>>Message cancelled\n\n", true, true);
                            userLib.Server.BBS.DisplayContinue();
                            return false;
                        }
                        else { // Back to reading mode
                            // If the cancel is declined, the draft is shown read-only before the
                            // prompt comes back; Edit switches to Write again.
                            editOptions = editOptions.Copy(editMode: MessageEditOptions.Mode.ReadNoScroll);
                        }
                        break;
                    case 'E':
                        editOptions = editOptions.Copy(editMode: MessageEditOptions.Mode.Write);
                        break;
                }
            }
        }

        /// <summary>
        /// Maps each dialogue ID found in the messages' Dialogue tags to that dialogue and the time
        /// since it was sent. The smallest age wins, so if a dialogue appears in messages 5h and 2h
        /// old, 2h is kept.
        /// </summary>
        private Dictionary<string, (Dialogue, TimeSpan)> GetMessageDialogues(
                IEnumerable<Message> messages) {
            var sentDialogues = new Dictionary<string, (Dialogue, TimeSpan)>();

            foreach(var message in messages) {
                foreach(var dialogue in message.Body.Tags
                        .Where((x) => x.IsTypeOf("Dialogue"))
                        .Select((x) => Dialogue.Dialogues[x.GetAttribute<string>("id")])) {
                    var tDelta = Clock.Game.Time - message.Timestamp;
                    if(!sentDialogues.ContainsKey(dialogue.ID) || tDelta < sentDialogues[dialogue.ID].Item2) {
                        sentDialogues[dialogue.ID] = (dialogue, tDelta);
                    }
                }
            }

            return sentDialogues;
        }

        private List<(Dialogue, float)> GetDialogueProbs(Guid sender, Guid recipient, string parent) {
            // All conversations are flattened, so dialogue history is shared across every
            // conversation, not just the current one.
            var messages = Conversations.SelectMany((conversation) => conversation).ToList();
            var sentDialogues = GetMessageDialogues(messages);

            // The callback gives Dialogue.GetDialogueProbs the time since a dialogue was last
            // sent, or null if it never was.
            return Dialogue.GetDialogueProbs(sender, recipient, BBS.Value.Computer.ID, parent, (_, _, dialogue) =>
                sentDialogues.ContainsKey(dialogue.ID) ? sentDialogues[dialogue.ID].Item2 : (TimeSpan?)null);
        }

        // Posts every message of a dialogue chain, starting at the given dialogue
        public void PostThread(string dialogueID, DateTime firstTimestamp) {
            // The first post has no parent; each later post takes the previous dialogue's ID as
            // its parent.
            string parentID = null;
            while(true) {
                var dialogue = Dialogue.Dialogues[dialogueID];
                // The sender is the first key of the dialogue's FullText.
                var sender = dialogue.FullText.Keys.ToList()[0];
                UGame.Log($"DEBUG1: Adding message with timestamp {firstTimestamp}",
                    UGame.LogLevel.Debug);
                PostMessage(sender, dialogue.ID, parentID, firstTimestamp);
                if(dialogue.ChildIDs.IsEmpty) {
                    return;
                }
                // Only the first child is followed, so the chain posts one linear path and stops
                // at a dialogue with no children.
                dialogueID = dialogue.ChildIDs.First();
                parentID = dialogue.ID;

                // Add random time delta to timestamp
                firstTimestamp = firstTimestamp
                    .AddHours(RNG.Random.Next(0, 6))
                    .AddMinutes(RNG.Random.Next(0, 50));
            }
        }

        private void ProcessActions(VThread vthread, Message message, bool sendAction) {
            var userLib = vthread.VProcess.UserLib;

            // Don't send actions when reading messages on the client PC
            // for fake BBS since there's no server to process them
            if(!userLib.Server.BBS.IsModemConnection() ||
                    !userLib.Server.BBS.IsCurrentUserAuthentic()) {
                return;
            }

            foreach(var tag in message.Body.Tags) {
                if(tag.IsTypeOf("Dialogue")) {
                    var dialogue = Dialogue.Dialogues[tag.GetAttribute<string>("id")];
                    // Each Dialogue tag's actions run with the message sender, the reader's
                    // character ID and the BBS computer ID.
                    dialogue.ExecuteActions(message.Sender, userLib.Client.Owner.CharacterID,
                        BBS.Value.Computer.ID, sendAction);
                }
            }
        }
    }

}
