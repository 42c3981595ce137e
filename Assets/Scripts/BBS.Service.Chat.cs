/*
 * Runs a scripted chat between the caller and the board's sysop character, then hangs up. Main
 * pages the sysop, runs Converse and finally renders the Logout page. Converse alternates turns.
 * The sysop's line is a weighted random pick from the current dialogue's follow-ups, typed into
 * the upper buffer. The player then picks a reply through a prompt tag while simulated keystrokes
 * fill the lower buffer. Every line spoken is timestamped in Conversations, and those timestamps
 * feed back into the choice weights.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;

using Newtonsoft.Json;
using static VFS;

using UnityEngine;

using TextAttribute = KVideo.TextAttribute;
using BufferEndMode = KVideo.BufferEndMode;


// Bulletin Board System (BBS)
public partial class BBS {
	public partial class Service {
		[JsonObject(MemberSerialization.OptIn)]
		public class Chat: Module {
			/// <summary>
			/// Maps sender ID to recipient ID to dialogue ID to the game time at which that sender
			/// last said that dialogue to that recipient.
			/// </summary>
			[JsonProperty]
			public SConcurrentDictionary<
				Guid, SConcurrentDictionary<
					Guid, SConcurrentDictionary<string, DateTime>
				>
			> Conversations { get; private set; }
			public override bool NetworkCompatible => false;
			public Chat(FileHandle<BBS> bbs, Guid id): base(bbs, id) {
				InitProperties();
			}
			[JsonConstructor]
			private Chat() {
				InitProperties();
			}
			private void InitProperties() {
				Conversations = new SConcurrentDictionary<
					Guid, SConcurrentDictionary<
						Guid, SConcurrentDictionary<string, DateTime>
					>
				>();
			}
			public override void Main(VThread vthread) {
				UserLib userLib = vthread.VProcess.UserLib;
				Page(vthread);
				Converse(vthread);
				Hangup(vthread);
			}
			private void Page(VThread vthread) {
				UserLib userLib = vthread.VProcess.UserLib;
				ShowTitle(vthread, "Sysop Chat");
				userLib.Client.Video.Print(
					"<<P:0:12>><<J:C>><<A:ltred:black>>Paging Sysop, please wait..."
				);
				userLib.Client.Utils.Sleep(RNG.Random.Next(1000, 1000));
			}
			private void Converse(VThread vthread) {
				UserLib userLib = vthread.VProcess.UserLib;
				Character character = Character.Characters[BBS.Value.GetSysopID()];
				Guid? characterId = userLib.Server.BBS.GetCurrentUserID();
				ShowTitle(vthread, "Sysop Chat");
				// Layout: the sysop buffer is shown on screen rows 1-11, a double divider with
				// both names sits on row 12, and the player buffer fills rows 13-22.
				userLib.Client.Forms.DrawLineHoriz(
					0, 12, 79, ANSI.LineType.Double,
					new TextAttribute(
						Color16.White, Color16.Black,
						TextAttribute.TextVisibility.Solid
					)
				);
				userLib.Client.Video.Print(
					"<<P:1:12>> \u001E " + BBS.Value.GetSysopName() + " \u001E ",
					true, true
				);
				userLib.Client.Video.Print(
					"<<J:R>> \u001F " + userLib.Server.BBS.GetCurrentUserName() + " \u001F \u00CD",
					true, true
				);
				userLib.Client.Video.AddStack("chat-sysop", 80, 11, false);
				userLib.Client.Video.SetEndMode(BufferEndMode.Expand, "chat-sysop");
				UserLib.Viewport sysopViewport = new UserLib.Viewport("chat-sysop", new Rect(0, 1, 80, 11));
				userLib.Client.Video.Print(
					"<<N:chat-sysop>><<S:ltgreen:black:1>><<P:0:0>>",
					true, true
				);
				string sysopStr = "";
				userLib.Client.Video.AddStack("chat-player", 80, 10, false);
				userLib.Client.Video.SetEndMode(BufferEndMode.Expand, "chat-player");
				UserLib.Viewport playerViewport = new UserLib.Viewport("chat-player", new Rect(0, 13, 80, 10));
				userLib.Client.Video.Print(
					"<<N:chat-player>><<S:ltcyan:black:1>><<E:1>><<P:0:0>>",
					true, true
				);
				string playerStr = "";
				// The conversation starts from the StartCC dialogue; each later lookup uses the
				// last line said as the parent.
				Dialogue dialogue = Dialogue.Dialogues["StartCC"];
				while (true) {
					var dialoguesProbs = GetDialogueProbs(character.ID, characterId.Value, dialogue.ID);
					if (dialoguesProbs.Count() == 0) {
						break;
					}
					// A negative result from MakeChoice is clamped to the first option.
					int dialogueIdx = Math.Max(0, Processing.MakeChoice(
						dialoguesProbs.Select(x => x.Item2).ToList()
					));
					dialogue = dialoguesProbs[dialogueIdx].Item1;
					dialogue.ExecuteActions(character.ID, characterId.Value, BBS.Value.Computer.ID, true);
					dialogue.ExecuteActions(character.ID, characterId.Value, BBS.Value.Computer.ID, false);
					AddConversation(character.ID, characterId.Value, dialogue);
					// Each simulated character extends sysopStr, which is re-rendered whole and
					// drawn scrolled to its last 11 rows; if the buffer has grown to 30 rows, the
					// viewport starts at row 19.
					foreach (var @char in character.SimulateString(
						dialogue.GetFullTextFinal(character.ID, characterId.Value, BBS.Value.Computer.ID) + "\n\n", true, vthread
					)) {
						sysopStr += @char;
						userLib.Client.Text.StringToLayer(sysopStr, true, null, "chat-sysop");
						userLib.Client.Forms.DrawViewport(sysopViewport,
							0, userLib.Client.Video.GetDims("chat-sysop").Rows - 11
						);
					}
					// Busy-waits until the video layer records a new draw, so the typed text
					// reaches the screen before the player's turn begins.
					DateTime time = userLib.Client.Video.LastDraw;
					while (time == userLib.Client.Video.LastDraw);
					// Sender and recipient are swapped so the options are the player's replies; if
					// there are none, the chat is over.
					dialoguesProbs = GetDialogueProbs(characterId.Value, character.ID, dialogue.ID);
					if (dialoguesProbs.Count() == 0) {
						break;
					}
					var args = new Dictionary<string, object> {
						{ "action", "active" },
						{ "recipient", character.ID },
						{ "write", true },
						{ "dialogue", dialoguesProbs },
						{ "title", "Select Dialogue" },
					};
					BBS.Value.SendPromptTag(vthread, "Conversation", args);
					userLib.Client.Video.Print(
						$"<<N:chat-player>><<E:1>>",
						true, true
					);
					userLib.Client.Forms.DrawViewport(playerViewport,
						0, userLib.Client.Video.GetDims("chat-player").Rows - 10
					);
					// Waits with no timeout. A Dialogue tag ends the turn by recording the chosen
					// reply. Simulated key events append to playerStr, with the cursor kept at its
					// end. Any other input is ignored.
					while (true) {
						var input = userLib.Client.Input.GetInputEvent(-1);
						if (input.Tag != null && input.Tag.IsTypeOf("Dialogue")) {
							dialogue = Dialogue.Dialogues[input.Tag.GetAttribute<string>("id")];
							dialogue.ExecuteActions(characterId.Value, character.ID, BBS.Value.Computer.ID, true);
							dialogue.ExecuteActions(characterId.Value, character.ID, BBS.Value.Computer.ID, false);
							AddConversation(characterId.Value, character.ID, dialogue);
							playerStr += "\n\n";
							break;
						} else if (input.Keyboard != null && input.Simulated) {
							playerStr += input.Keyboard.Value.Chr;
							userLib.Client.Text.StringToLayer(playerStr, true, playerStr.Length, "chat-player");
							userLib.Client.Forms.DrawViewport(playerViewport,
								0, userLib.Client.Video.GetDims("chat-player").Rows - 10
							);
						}
					}
					userLib.Client.Video.Print(
						$"<<N:chat-player>><<E:0>>",
						true, true
					);
					userLib.Client.Forms.DrawViewport(playerViewport,
						0, userLib.Client.Video.GetDims("chat-player").Rows - 10
					);
				}
				// After the loop, a trailing newline pushes the sysop text up before the final
				// scroll and pause.
				userLib.Client.Video.PrintChar(
					'\n', null, true, true,
					"chat-sysop"
				);
				userLib.Client.Forms.DrawViewport(sysopViewport,
					0, userLib.Client.Video.GetDims("chat-sysop").Rows - 11
				);
				userLib.Client.Utils.Sleep(RNG.Random.Next(1000, 1500));
				BBS.Value.DisplayContinue(vthread);
			}
			/// <summary>
			/// TryAdd creates the inner maps only when they are missing, and the timestamp for a
			/// repeated dialogue is overwritten with the current game time.
			/// </summary>
			private void AddConversation(
				Guid sender, Guid recipient, Dialogue dialogue
			) {
				Conversations.TryAdd(sender,
					new SConcurrentDictionary<Guid, SConcurrentDictionary<string, DateTime>>()
				);
				Conversations[sender].TryAdd(recipient,
					new SConcurrentDictionary<string, DateTime>()
				);
				Conversations[sender][recipient][dialogue.ID] = Clock.Game.Time;
			}
			private List<(Dialogue, float)> GetDialogueProbs(
				Guid sender, Guid recipient, string parent
			) {
				// Yields the game time elapsed since fromID last said the dialogue to toID, or
				// null if it never has.
				Func<Guid, Guid, Dialogue, TimeSpan?> getTimeElapsed = (fromID, toID, dialogue) => {
					if (!Conversations.ContainsKey(fromID)) {
						return null;
					} else if (!Conversations[fromID].ContainsKey(toID)) {
						return null;
					} else if (!Conversations[fromID][toID].ContainsKey(dialogue.ID)) {
						return null;
					}
					return Clock.Game.Time - Conversations[fromID][toID][dialogue.ID];
				};
				return Dialogue.GetDialogueProbs(
					sender, recipient,
					BBS.Value.Computer.ID, parent,
					getTimeElapsed
				);
			}
			private void Hangup(VThread vthread) {
				UserLib userLib = vthread.VProcess.UserLib;
				// Renders every page named Logout; if there is none, the caller gets no goodbye
				// screen.
				foreach (Page page in BBS.Value.Pages.Select(x => x.Value)) {
					if (page.Name == "Logout") {
						page.Render(vthread);
					}
				}
			}
		}
	}
}
