/*
 * Runs two BBS modules: an anonymous graffiti wall and a mail service. The graffiti Menu loop
 * redraws the newest posts on every pass. It runs each post's dialogue actions once per user,
 * recording them in MessagesSeen, and sends W to WriteMessage, which rate-limits before calling
 * AddPost. Mail keeps one bag of messages per user, and SendMessage puts each message into both
 * the sender's and the recipient's bag. ShowMessages rebuilds a filtered, sorted and paged table
 * on each pass and maps every row back to its message through a hidden index column.
 * TaskProbabilities turns mail state into weighted task strings such as "read:{id}", "reply:{id}"
 * and "write", the same forms the navigation Destination patterns match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;


public partial class BBS : BBS.IConfigurable
{
    /*******************************************************************
    * modules
    */

    public partial class Graffiti : BBS.Module
    {
        /// <summary>
        /// Loops until X is chosen. The box frame is drawn once before the loop, and its interior
        /// is cleared and reprinted on each pass so that new posts show up.
        /// </summary>
        private void Menu(VThread vthread)
        {
            UserLib lib = vthread.VProcess.UserLib;
            Guid currentUserID = lib.Server.BBS.GetCurrentUserID();
            // DisplayPrompt returns an index, so the order of this list decides which character
            // each result maps to.
            List<char> validCommands = new List<char> {
                'W',
                'X'
            };

            ShowScreen(vthread, "Graffiti Wall", Guid.Parse("0eb2eb03-dda6-4e59-b7c8-a2edb117d576"));

            // A 46-wide frame leaves 44 inner columns, which matches the 44 spaces ClearBox writes
            // on each row.
            lib.Client.Forms.DrawBox(new UserLib.BoxAttributes(46, 12, new KVideo.TextAttribute(Color16.Red, Color16.Black, KVideo.TextAttribute.TextVisibility.Solid), 1, null, null, false, "Anonymous Posts"));

            while (true)
            {
                // Takes the newest MAX_MESSAGES posts and then re-sorts them ascending, so the
                // oldest of that group prints first. For example, with 12 posts and a limit of 8,
                // posts 5 to 12 print in chronological order.
                List<Message> messages = Messages
                    .OrderByDescending(x => x.Timestamp)
                    .Take(MAX_MESSAGES)
                    .OrderBy(x => x.Timestamp)
                    .ToList();

                //print messages
                for (int i = 0; i < messages.Count; i++)
                {
                    // Post i goes on screen row 8 + i, centred, with attribute value i + 9, so
                    // each row gets its own attribute.
                    lib.Client.Video.Print($"<<P:0:{i + 8}>><<A:{i + 9}:black>><<J:C>>{messages[i].Body.String}", true);

                    foreach (Tag tag in messages[i].Body.Tags)
                    {
                        if (tag.IsTypeOf("Dialogue"))
                        {
                            // The tag's "id" attribute is the key into Dialogue.Dialogues.
                            Dialogue dialogue = Dialogue.Dialogues[tag.GetAttribute<string>("id")];
                            // The seen key is the (ID, Timestamp) pair. Because of it, the actions
                            // fire once per user per post, even though the loop reprints the same
                            // posts after every command.
                            if (!MessagesSeen.ContainsKey(currentUserID) || !MessagesSeen[currentUserID].Contains((messages[i].ID, messages[i].Timestamp)))
                            {
                                // The actions run before the post is recorded as seen. If they
                                // throw, the post stays unseen and the actions run again on the
                                // next redraw.
                                dialogue.ExecuteActions(Guid.Empty, currentUserID, BBS.Value.Computer.ID, false);

                                //track the fact of having seen these messages
                                MessagesSeen.TryAdd(currentUserID, new SConcurrentBag<(Guid ID, DateTime Timestamp)>());
                                // TryAdd creates the user's bag only on first use. AddUnique keeps
                                // a later pass from adding the same pair again.
                                MessagesSeen[currentUserID].AddUnique((messages[i].ID, messages[i].Timestamp));
                            }
                        }
                    }
                }

                //display menu
                lib.Client.Video.Print($"<<P:0:16>><<J:C>>{ BBS.Value.GetMenuItemStr("W", "Write") } ³ { BBS.Value.GetMenuItemStr("X", "Exit") }<<J:L>>\n\n", true);

                // Each Destination pairs this module's ID and a task pattern with a menu key. This
                // lets "write" tasks resolve to W and an empty target resolve to X.
                List<Destination> navigation = new List<Destination>
                {
                    new Destination(ID, "(read|reply):.*", "R"),
                    new Destination(ID, "write", "W"),
                    new Destination(Guid.Empty, null, "X"),
                };
                int result = BBS.Value.DisplayPrompt(vthread, validCommands, "Graffiti Wall", true, tagAttributes: new Dictionary<string, object> {
                    { "navigation", navigation }
                });

                switch (validCommands[result])
                {
                    case 'W':
                        WriteMessage(vthread);
                        break;

                    case 'X':
                        return;

                    default:
                        break;
                }

                // Runs after W and after any unmatched result. X returns before reaching it, so
                // the box is only cleared when the loop is about to reprint.
                ClearBox(vthread);
            }
        }

        /// <summary>
        /// Opens the post flow only if the rate limit allows it. An empty input or D leaves without
        /// saving, and only S reaches AddPost.
        /// </summary>
        private void WriteMessage(VThread vthread)
        {
            UserLib lib = vthread.VProcess.UserLib;
            Guid currentUserID = lib.Server.BBS.GetCurrentUserID();
            List<char> validCommands = new List<char> {
                'S',
                'D'
            };

            ClearBox(vthread);

            // This is a rolling 24-hour window on game time, not a calendar day. The user is
            // blocked if any of their own posts is younger than one day.
            bool rapidFire = Messages.Where(x => x.Sender == currentUserID &&
                                            (Clock.Game.Time - x.Timestamp).TotalDays < 1).Count() > 0;   //user has already posted today
            // The second check blocks everyone once 7 or more posts from any sender fall inside
            // the window. For example, 6 recent posts still allow a seventh, and after that every
            // request is turned away.
            rapidFire = rapidFire || !(Messages.Where(x => (Clock.Game.Time - x.Timestamp).TotalDays < 1).Count() < 7);   //7+ posts made today

            if (rapidFire)
            {
                // The refusal is shown and the method falls through without posting anything.
                lib.Client.Video.Print($"<<P:0:8>><<J:C>>Someone is nearby, come back later!<<P:19:10>>", true);
                BBS.Value.DisplayContinue(vthread);
            }
            else
            {
                lib.Client.Video.Print($"<<P:0:8>><<J:C>>Write a message below<<P:19:10>>", true);

                // These weighted dialogue choices are passed to the input widget under the
                // "dialogue" attribute.
                List<(Dialogue, float)> probs = GetDialogueProbs(currentUserID);

                // The 42-character limit fits the posted text inside the 44-column cleared area.
                KInput.InputString messageText = BBS.Value.DisplayInput(vthread, null, "", 42, null, true, "Conversation", new Dictionary<string, object> {
                    { "action", "active" },
                    { "recipient", Guid.Empty },
                    { "write", true },
                    { "dialogue", probs },
                    { "title", "Select Post" },
                    { "abort", "Cancel Post" },
                });
                // An empty result means the post was abandoned, so no Save/Discard prompt is
                // shown.
                if (messageText.String == "")
                {
                    return;
                }
                lib.Client.Video.Print($"<<P:0:12>><<J:C>>{ BBS.Value.GetMenuItemStr("S", "Save") } ³ { BBS.Value.GetMenuItemStr("D", "Discard") }<<J:L>>\n\n", true);

                // Only S gets a navigation mapping here, so automated navigation always saves.
                List<Destination> navigation = new List<Destination> {
                    new Destination(Guid.Empty, null, "S"),
                };
                int result = BBS.Value.DisplayPrompt(vthread, validCommands, "Graffiti Wall", true, tagAttributes: new Dictionary<string, object> {
                    { "navigation", navigation }
                });
                // Any result other than D is S, and S falls through to AddPost.
                if (validCommands[result] == 'D')
                {
                    return;
                }

                AddPost(currentUserID, messageText);
            }
        }

        /// <summary>
        /// Blanks ten rows (7 to 16) starting at column 18, each 44 spaces wide, in white on black.
        /// This wipes the posts and the menu line at row 16, but not the frame.
        /// </summary>
        private void ClearBox(VThread vthread)
        {
            UserLib lib = vthread.VProcess.UserLib;
            for (int i = 0; i < 10; i++)
            {
                lib.Client.Video.Print($"<<P:18:{i + 7}>><<A:white:black>>{ new string(' ', 44) }", true);
            }
        }

        /// <summary>
        /// Builds the "StartGraffiti" dialogue weights for a character. The recipient is Guid.Empty
        /// because graffiti has no addressee.
        /// </summary>
        private List<(Dialogue, float)> GetDialogueProbs(Guid character)
        {
            // The callback returns the time since the sender's most recent post containing the
            // given dialogue, or null if there is none.
            Func<Guid, Guid, Dialogue, TimeSpan?> TimeSinceSend = (sender, recipient, dialogue) =>
            {
                foreach (Message item in Messages.Where(x => x.ContainsDialogue(dialogue.ID))  //any message containing dialogue
                                                 .Where(x => x.Sender == sender)   //convo started by sender
                                                 .OrderByDescending(x => x.Timestamp))
                {
                    // The foreach returns on its first item, which is the newest match because of
                    // the descending order.
                    return Clock.Game.Time - item.Timestamp;
                }
                return null;
            };

            // TimeSinceSend is handed to Dialogue.GetDialogueProbs, which can use it to weigh each
            // dialogue against how recently it was posted.
            return Dialogue.GetDialogueProbs(character, Guid.Empty, BBS.Value.Computer.ID, "StartGraffiti", TimeSinceSend);
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public partial class Mail : Module
    {
        /*******************************************************************
        * properties
        */

        [JsonProperty]
        public SConcurrentDictionary<Guid, SConcurrentBag<Message>> Messages { get; private set; }

        /// <summary>
        /// Both constructors call InitProperties, so Messages is never null after construction.
        /// </summary>
        public Mail(VFS.FileHandle<BBS> bbs, Guid id) : base(bbs, id, true)
        {
            InitProperties();
        }

        /// <summary>
        /// Json.NET uses this constructor. The empty dictionary is created first and is then
        /// replaced or filled from the serialized Messages property.
        /// </summary>
        [JsonConstructor]
        private Mail() : base()
        {
            InitProperties();
        }

        private void InitProperties()
        {
            Messages = new SConcurrentDictionary<Guid, SConcurrentBag<Message>>();
        }

        /*******************************************************************
        * launch
        */

        public override void Main(VThread vthread)
        {
            UserLib lib = vthread.VProcess.UserLib;
            // Sets the video end mode before the inbox loop takes over the screen.
            lib.Client.Video.SetEndMode(KVideo.BufferEndMode.StatusScroll);

            ShowMessages(vthread);
        }

        /*******************************************************************
        * NPC
        */

        public override List<(float, string)> TaskProbabilities(NPC npc)
        {
            // The idle entry has weight 0, so it only matters if no other task gets a positive
            // weight.
            List<(float, string)> results = new List<(float, string)>
            {
                //idle
                (0.0f, null)
            };
            // Keeps only messages the NPC received. Its own sent copies in the same folder are
            // ignored.
            List<Message> messages = GetMessages(npc.ID).Where(x => x.Recipient == npc.ID).ToList();

            //read unread messages
            foreach (Message message in messages.Where(x => !x.Read))
            {
                // Each unread message adds one "read" task with a fixed weight of 2.
                results.Add((2, $"read:{message.ID}"));
            }

            //prompt awaiting messages
            foreach (Message message in messages.Where(x => x.Awaiting))
            {
                //see if a dialogue exists to prompt from
                List<Dialogue> dialogues = message.Dialogues;
                // An awaiting message with no attached dialogue cannot prompt a reply, so it adds
                // no task.
                if (dialogues.Count() == 0)
                {
                    continue;
                }

                //choose from any returned dialogue
                foreach (float prob in GetDialogueProbs(npc.ID, message.Sender, dialogues.First().ID).Select(x => x.Item2))
                {
                    // Each probability maps to a weight of 1.5 + 0.5 × prob. For example, a
                    // probability of 0.6 gives a weight of 1.8.
                    results.Add((1.5f + 0.5f * prob, $"reply:{message.ID}"));
                }
            }

            //send messages
            if (npc.ID != BBS.Value.Computer.CharacterID)
            {
                // The computer's own character never gets "write" tasks. Every other NPC gets one
                // per StartMail dialogue probability.
                foreach (var prob in GetDialogueProbs(npc.ID, BBS.Value.Computer.CharacterID, "StartMail").Select(x => x.Item2))
                {
                    results.Add((1.5f + 0.5f * prob, "write"));
                }
            }

            return results;
        }

        /*******************************************************************
        * public methods
        */

        public void SendMessage(VThread vthread, Message message)
        {
            UserLib lib = vthread.VProcess.UserLib;

            //add to sender/recipient mail folders
            List<Guid> recipients = new List<Guid> { message.Sender, message.Recipient };
            // The same message object is added to the sender's folder and then the recipient's.
            foreach (Guid user in recipients)
            {
                // A user's folder is created on the first message they send or receive.
                if (!Messages.ContainsKey(user))
                {
                    Messages[user] = new SConcurrentBag<Message>();
                }
                Messages[user].Add(message);

                // If sender and recipient are the same, the loop stops after one add, so the
                // message is not stored twice in one folder.
                if (message.Sender == message.Recipient)
                {
                    //no reason to add twice
                    break;
                }
            }

            //process actions attached to message
            ProcessActions(vthread, message, true);
        }

        /*******************************************************************
        * statistics
        */

        public override List<(string, string)> GetStatistics(int range = -1)
        {
            // Reports a single statistic: the count from GetNumSent for the same range.
            return new List<(string Name, string Value)>
            {
                //emails sent
                ( 
                    "Emails sent",
                    GetNumSent(range).ToString()
                )
            };
        }

        /// <summary>
        /// Every message is stored in both folders. It is counted once by keeping, in each folder,
        /// only the messages whose sender is that folder's owner.
        /// </summary>
        public int GetNumSent(int range = -1)
        {
            IEnumerable<Message> query = Messages.Select(x => x.Value.Where(y => y.Sender == x.Key))
                                                 .SelectMany(x => x);

            // Range 0 counts messages after the time returned by TimePrevious(8, 0). A positive
            // range counts the last range days. A negative range counts everything.
            if (range == 0)
            {
                //today
                return query.Count(x => x.Timestamp > Clock.Game.TimePrevious(8, 0));
            }
            else if (range > 0)
            {
                //specified range
                return query.Count(x => x.Timestamp > Clock.Game.Time.AddDays(-range));
            }

            //all time
            return query.Count();
        }

        /// <summary>
        /// Counts only received, unread messages. Sent copies in the same folder are excluded by
        /// the recipient check.
        /// </summary>
        public int GetNumUnread(Guid characterID)
        {
            SConcurrentBag<Message> messages = GetMessages(characterID);
            return messages.Where(x => x.Recipient == characterID && !x.Read).Count();
        }

        /*******************************************************************
        * client
        */

        private void ShowMessages(VThread vthread)
        {
            UserLib lib = vthread.VProcess.UserLib;
            // The bucket variable indexes this list. Buckets 1 to 4 add the filters applied in the
            // row loop.
            List<string> bucketStr = new List<string> { "All Mail", "Unread", "Awaiting", "Read", "Sent" };
            // The two zero-width columns are hidden. Column 4 holds the age text and column 5
            // holds the message's index into messagesSorted.
            List<UserLib.TableColAttribute> colsHeading = UserLib.TableColAttribute.GenList(new List<int> { 4, 19, MAX_SUBJECT, 7, 0, 0 }, new KVideo.TextAttribute(Color16.LtYellow, Color16.Black, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Left);
            List<UserLib.TableColAttribute> colsBody = UserLib.TableColAttribute.GenList(new List<int> { 4, 19, MAX_SUBJECT, 7, 0, 0 }, Styles.WhiteBlackTextAttributes, UserLib.TableColAttribute.TextAlignment.Left);
            List<List<string>> messages = new List<List<string>>();
            // Page, filter and sort state live outside the loop, so they survive redraws and
            // returns from other screens.
            int pagenum = 0;
            int bucket = 0;
            int sorting = 1;
            while (true)
            {
                //display prompt
                SConcurrentBag<Message> messagesRaw = GetMessages(lib.Server.BBS.GetCurrentUserID());
                // The snapshot gives each message a fixed index for this pass, and the hidden
                // column 5 stores that index.
                List<Message> messagesSorted = new List<Message>(messagesRaw);
                List<char> validCommands = new List<char> { 'X', 'W', 'S', 'F' };

                messages.Clear();
                messages.Add(new List<string> { "", "From", "Subject", "Age", "", "" });
                for (int i = 0; i < messagesSorted.Count; i++)
                {
                    Message message = messagesSorted[i];
                    // Buckets 1 to 3 filter on read state or awaiting state. Bucket 4 keeps only
                    // sent mail, and every other bucket keeps only received mail.
                    if (bucket == 1 && message.Read)
                    {
                        //unread
                        continue;
                    }
                    if (bucket == 2 && !message.Awaiting)
                    {
                        //awaiting reply
                        continue;
                    }
                    if (bucket == 3 && !message.Read)
                    {
                        //read
                        continue;
                    }
                    if (bucket == 4 && message.Sender != lib.Server.BBS.GetCurrentUserID())
                    {
                        //sent 
                        continue;
                    }
                    if (bucket != 4 && message.Recipient != lib.Server.BBS.GetCurrentUserID())
                    {
                        //received
                        continue;
                    }

                    // The raw age in milliseconds goes into column 3 so that sorting by age is
                    // numeric. The readable age is kept in column 4.
                    long ms = (long)(Clock.Game.Time - message.Timestamp).TotalMilliseconds;
                    string age = ReadStr(vthread, Clock.GetAgeStr(Clock.Game.Time - message.Timestamp), message);
                    string from = ReadStr(vthread, lib.Server.BBS.GetUserName(message.Sender), message);
                    string subject = ReadStr(vthread, message.Subject, message);

                    messages.Add(new List<string> { "", from, subject, $"{ms}", age, $"{i}" });
                }
                // Counts pages from data rows, excluding the header. For example, 20 messages give
                // 21 rows, so (21 − 2) / 10 = 1, meaning pages 0 and 1. The clamp on the next line
                // pulls the page back in range when a filter shrinks the list.
                int maxPages = Math.Max(0, (messages.Count - 2) / 10);
                pagenum = Math.Min(pagenum, maxPages);
                // Sorts on column sorting (1 From, 2 Subject, 3 Age). Age uses different flags
                // because its column 3 is still numeric at this point.
                messages = lib.Forms.SortTable(messages, sorting, true, true, new int?(0), sorting == 3, sorting == 3 ? 1 : 3, sorting != 3);

                //navigation metadata
                List<Destination> navigation = new List<Destination>
                {
                    new Destination(ID, "(read|reply):.*", "F"),
                    new Destination(ID, "write", "W"),
                    new Destination(Guid.Empty, null, "X"),
                };
                // Rows before the current page map to P, rows after it map to N, and rows on it
                // map to digit keys. Inserting at the front puts these specific patterns ahead of
                // the generic F rule.
                for (int i = 0; i < messages.Count - 1; i++)
                {
                    //add to beginning so more specific rules come first
                    if (i < pagenum * 10)
                    {
                        //paginate before
                        navigation.Insert(0, new Destination(ID, $"(read|reply):{messagesSorted[int.Parse(messages[i + 1][5])].ID}", "P"));
                    }
                    else if (i >= (pagenum + 1) * 10)
                    {
                        //paginate after
                        navigation.Insert(0, new Destination(ID, $"(read|reply):{messagesSorted[int.Parse(messages[i + 1][5])].ID}", "N"));
                    }
                    else
                    {
                        // For example, on page 1, sorted row i = 13 gets key "3".
                        navigation.Insert(0, new Destination(ID, $"(read|reply):{messagesSorted[int.Parse(messages[i + 1][5])].ID}", $"{i % 10}"));
                    }
                }

                //display messages
                messages = lib.Forms.PageTable(messages, pagenum, true);
                // Labels up to ten visible rows 0 to 9. Column 3 is then overwritten with the
                // readable age, since sorting is already done.
                for (int i = 0; i < Math.Min(10, messages.Count - 1); i++)
                {
                    messages[i + 1][0] = BBS.Value.GetMenuItemStr(i.ToString(), "");
                    messages[i + 1][3] = messages[i + 1][4];

                    // Adds the row's digit key to the valid commands.
                    validCommands.Add(i.ToString()[0]);
                }

                ShowTitle(vthread, "E-Mail Inbox");
                // A count below 2 means only the header row is left.
                if (messages.Count < 2)
                {
                    lib.Client.Video.Print($"<<J:C>><<A:ltyellow:black>>No Messages");
                }
                else
                {
                    lib.Client.Forms.DrawLineHoriz(5, 3, 76, ANSI.LineType.Single, new KVideo.TextAttribute(Color16.Yellow, Color16.Black, KVideo.TextAttribute.TextVisibility.Solid));
                    lib.Client.Forms.PrintTable(messages, new Rect(1, 2, 78, 12), colsBody, colsHeading, 1);
                }

                string prompt = $"\n\n <<A:ltcyan:black>>Viewing:<<A:white:black>> {bucketStr[bucket]}";
                prompt += $"<<J:R>><<A:ltcyan:black>>Page:<<A:white:black>> {pagenum + 1} \n";
                prompt += $"<<J:C>>{BBS.Value.GetMenuItemStr("X", "Exit")}     {BBS.Value.GetMenuItemStr("W", "Write")}     {BBS.Value.GetMenuItemStr("S", "Sort")}     {BBS.Value.GetMenuItemStr("F", "Filter")}";
                // P and N are accepted only when a previous or next page exists, so pagenum stays
                // between 0 and maxPages.
                if (pagenum > 0)
                {
                    //has prev page
                    prompt += $"     {BBS.Value.GetMenuItemStr("P", "Prev")}";
                    validCommands.Add('P');
                }
                if (pagenum < maxPages)
                {
                    //has next page
                    prompt += $"     {BBS.Value.GetMenuItemStr("N", "Next")}";
                    validCommands.Add('N');
                }
                prompt += "\n\n";
                lib.Client.Video.Print(prompt);

                int result = BBS.Value.DisplayPrompt(vthread, validCommands, "Select Message", false, true, ": ", new Dictionary<string, object> {
                    { "navigation", navigation }
                });

                switch (validCommands[result])
                {
                    case 'X':
                        //exit
                        return;

                    case 'W':
                        //new
                        NewMessage(vthread);
                        break;

                    case 'S':
                        //sorting
                        sorting = Math.Max(1, (sorting + 1) % 4);
                        break;

                    case 'F':
                        //filter
                        bucket = (bucket + 1) % bucketStr.Count;
                        break;

                    case 'P':
                        //prev page
                        pagenum -= 1;
                        break;

                    case 'N':
                        //next page
                        pagenum += 1;
                        break;

                    default:
                        //message selection
                        int readIndex = Int32.Parse(messages[Int32.Parse(validCommands[result].ToString()) + 1][5]);
                        Message message = messagesSorted[readIndex];

                        ShowMessage(vthread, message);
                        break;
                }
            }
        }

        private void NewMessage(VThread vthread)
        {
            UserLib lib = vthread.VProcess.UserLib;
            //recipient selection
            string recipientStr = "";
            // An empty Guid serves as the "no recipient chosen" marker for the loop below.
            Guid recipient = new Guid();
            // In Normal mode the recipient is fixed to the sysop. Writing is refused unless the
            // client owner is the sysop or at least one StartMail dialogue has a positive
            // probability.
            if (UGame.State.Mode == UGame.GameModeType.Normal)
            {
                //normal
                recipient = BBS.Value.GetSysopID();
                if (recipient != lib.Client.Owner.CharacterID &&
                    GetDialogueProbs(lib.Server.BBS.GetCurrentUserID(), recipient, "StartMail").Where(x => x.Item2 > 0).Count() == 0)
                {
                    //not allowed to write sysop
                    UGame.Instance.Notifications.Enqueue(("Nothing to write", "beep2"));
                    return;
                }
            }
            else
            {
                ShowTitle(vthread, "Write New Message");
            }
            // If Normal mode already set a non-empty recipient, the name prompt is skipped.
            while (recipient == new Guid())
            {
                //need recipient reselection
                lib.Client.Video.Print($"<<P:1:2>>Enter recipient: { new string(' ', 16) }<<R:-{16}:0>>", true);

                try
                {
                    // The prompt is prefilled with the previous text, so a failed lookup or an
                    // input exception puts the user back at the same entry.
                    recipientStr = lib.Client.Input.GetInput(null, recipientStr, 16);
                    recipient = lib.Server.BBS.GetUserID(recipientStr);

                    // An unknown name clears the text, and the loop asks again.
                    if (recipient == new Guid())
                    {
                        lib.Client.Video.Print("\n\n<<A:ltred:black>><<J:C>>User not found!", true);
                        recipientStr = "";
                    }
                }
                catch (UserLib.InputException ex)
                {
                    // Only Escape cancels the message. Any other input exception leaves its
                    // Message as the current text and loops.
                    if (ex.InputEvent.Keyboard != null && ex.InputEvent.Keyboard.Value.Code == UnityEngine.KeyCode.Escape)
                    {
                        lib.Client.Video.Print("\n\n<<A:white:black>><<J:C>>Message canceled!\n\n", true);
                        lib.Server.BBS.DisplayContinue();
                        return;
                    }

                    recipientStr = ex.Message;
                }
            }
            // The subject starts empty. WriteMessage then collects the subject and body using the
            // "StartMail" dialogues.
            Message message = new Message(vthread.VProcess.Computer.ID, lib.Server.BBS.GetCurrentUserID(), recipient, "", null);

            //subject and body
            WriteMessage(vthread, message, "StartMail");
        }
    }
}
