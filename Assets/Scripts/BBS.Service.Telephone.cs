/*
 * Runs a weekly-billed telephone service. Players can add up to six incoming lines and toggle
 * caller ID from Menu, and they pay a prorated up-front share of the weekly charge for each
 * addition. On the maintenance weekday, Maintenance charges every player for each line and for
 * caller ID. It removes services that cannot be paid for and then refreshes a single future
 * invoice event on the calendar. Every path that changes services ends in UpdateCalendar, so the
 * scheduled invoice text matches the current lines and caller ID state.
 */
using static KVideo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using static VFS;

public partial class BBS : BBS.IConfigurable {
    public partial class Service {
        [JsonObject(MemberSerialization.OptIn)]
        public class Telephone : Module {
            public const DayOfWeek MAINT_DAY = DayOfWeek.Tuesday;                       // charges will occur on these maintenance dates
            public override bool NetworkCompatible { get { return false; } }

            public const int LINE_COST = 15;                                            // $15/wk
            public const int CALLERID_COST = 20;                                        // $20/wk

            static int GetLineCost(int line, bool sum) {
                // n(n+1)/2
                if (!sum) return line * LINE_COST;
                else return (line * (line + 1) / 2) * LINE_COST;
            }

            /// <summary>
            /// Removes pending invoice events, those titled like the invoice and later than the
            /// current time, before adding one for the next maintenance date. Past invoice events
            /// stay.
            /// </summary>
            static void UpdateCalendar(Character character) {
                DateTime payDate = Clock.Game.MaintNext(MAINT_DAY);

                // remove old event, if exists
                foreach (Event e in character.Events) {
                    if (e.Title == UGame.LookupString("BBS.Service.Telephone.EventTitle") && e.Time > Clock.Game.Time) {
                        character.Events.Remove(e);
                    }
                }

                // add an event for next payment
                string body = "<<D:A:1>>" + GenerateInvoiceStr(character, 0, 0);
                Event telephone_event = new Event(payDate, UGame.LookupString("BBS.Service.Telephone.EventTitle"), body, null);
                character.Events.Add(telephone_event);
            }

            /// <summary>
            /// Builds a seven-row invoice as display text placed at (x, y). The single outgoing
            /// line is always listed as free. For example, 2 incoming lines plus caller ID give
            /// $45.00 + $20.00 = $65.00/wk.
            /// </summary>
            static string GenerateInvoiceStr(Character character, int x, int y) {
                List<UserLib.TableColAttribute> headAttrs = new List<UserLib.TableColAttribute> {
                    new UserLib.TableColAttribute(16, new TextAttribute(Color16.LtCyan, Color16.Black, TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Left),
                    new UserLib.TableColAttribute(10, new TextAttribute(Color16.LtGray, Color16.Black, TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Left),
                    new UserLib.TableColAttribute(10, new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Right)
                };

                List<List<string>> inv = new List<List<string>>();
                int outgoing_cost = 0;
                int incoming_cost = GetLineCost(character.Computer.Lines, true);
                int caller_id_cost = (character.Computer.CallerID ? CALLERID_COST : 0);
                string invoice = "";

                inv.Add(new List<string> { "<<A:ltyellow:black>>Weekly Invoice", "", "" });
                inv.Add(new List<string> { "", "", "" });
                inv.Add(new List<string> { "Outgoing Lines:", "1", $"${outgoing_cost:f2}/wk" });
                inv.Add(new List<string> { "Incoming Lines:", $"{character.Computer.Lines}", $"${incoming_cost:f2}/wk" });
                inv.Add(new List<string> { "Caller ID:", (character.Computer.CallerID ? "Yes" : "No"), $"${caller_id_cost:f2}/wk" });
                inv.Add(new List<string> { "", "", "" });
                inv.Add(new List<string> { "Total Cost:", "", $"${outgoing_cost + incoming_cost + caller_id_cost:f2}/wk" });

                Rect inv_dim = new Rect(x, y, 36, inv.Count);
                invoice += UserLib.GetTableStr(inv, inv_dim, headAttrs);
                // Draws a 36-character rule over row Y+5, the blank row before the total. It then
                // moves the cursor to column 0 of row Y+8, below the table.
                invoice += string.Format("<<P:{0}:{1}>><<A:white:black>>{2}<<P:0:{3}>>", inv_dim.X, inv_dim.Y + inv_dim.Rows - 2, new string('Ä', 36), inv_dim.Y + inv_dim.Rows + 1);

                return invoice;
            }

            public Telephone(FileHandle<BBS> _bbs, Guid _id) : base(_bbs, _id, true) { }
            [JsonConstructor] public Telephone() { }

            #region Interfacing
            public override void Main(VThread vthread) {
                UserLib UserLib = vthread.VProcess.UserLib;

                // The menu returns only on 'X', after which the logoff screen is shown.
                Menu(vthread);

                // cleanup
                ShowLogoff(vthread);
            }

            /// <summary>
            /// Runs only on the maintenance weekday, except for the New maintenance type. For New,
            /// it only schedules the invoice event for each player.
            /// </summary>
            public override void Maintenance(UGame.MaintenanceType maintType) {
                if (Clock.Game.Time.DayOfWeek != MAINT_DAY && maintType != UGame.MaintenanceType.New) return;

                foreach (Character character in Character.Characters.Values) {
                    if (!character.IsPlayer()) continue;

                    if (maintType == UGame.MaintenanceType.New) {
                        UpdateCalendar(character);
                        continue;
                    }

                    // The line count is saved first. The charging loop then still runs for every
                    // original line even as Lines is decremented, and the difference gives the
                    // number of lines removed.
                    int lines = character.Computer.Lines;

                    // Each line is charged separately at its own rate. With 3 lines, the charges
                    // are 15, 30 and 45, and each refused charge removes one line.
                    for (int i = 1; i <= lines; i++) {
                        if (!character.SetFunds(-1 * GetLineCost(i, false), true)) {
                            // delete lines if we've run out of money
                            character.Computer.Lines--;
                        }
                    }

                    if (lines != character.Computer.Lines) {
                        UGame.Instance.Notifications.Enqueue(($"Unable to pay, {lines - character.Computer.Lines} line(s) removed", "beep2"));
                    }

                    if (character.Computer.CallerID) {
                        if (!character.SetFunds(-1 * CALLERID_COST, true)) {
                            character.Computer.CallerID = false;
                            UGame.Instance.Notifications.Enqueue(("Unable to pay, caller ID removed", "beep2"));
                        }
                    }

                    // Runs after the charges, so the next invoice reflects only the services that
                    // remain.
                    UpdateCalendar(character);
                }
            }
            #endregion

            #region Members
            void Menu(VThread vthread) {
                UserLib UserLib = vthread.VProcess.UserLib;

                Character character = Character.Characters[UserLib.BBS.GetCurrentUserID()];

                string number = character.Computer.PhoneNumber;

                while (true) {
                    List<char> options = new List<char> { 'X', 'C' };
                    // The up-front charges are prorated by the days left until the next
                    // maintenance date. For example, adding a second line (30/wk) with 3 days left
                    // costs Math.Round(30 × 3/7) = Math.Round(12.86) = 13.
                    DateTime next_maint = Clock.Game.MaintNext(MAINT_DAY);
                    float days_til_maint = (float)(next_maint - Clock.Game.Time).TotalDays;
                    int next_line = GetLineCost(character.Computer.Lines + 1, false);
                    int next_line_up = (int)Math.Round((next_line * (days_til_maint / 7d)));
                    int next_caller_id_up = (int)Math.Round(CALLERID_COST * (days_til_maint / 7d));

                    ShowTitle(vthread, "Telephone Services Menu");

                    UserLib.Client.Video.Print("<<A:ltcyan:black>> Phone Number:<<A:white:black>> " + number + "\n");
                    UserLib.Client.Video.Print(GenerateInvoiceStr(character, 22, 4));
                    UserLib.Client.Video.Print(
                        " Next payment will be deducted from your account in " + days_til_maint + " day(s).\n" +
                        " Missed payments will result in suspension of services.\n\n");
                    // Adding is offered only below six lines, and removing only when at least one
                    // line exists. 'C' is always in options because it toggles caller ID either
                    // way.
                    if (character.Computer.Lines < 6) {
                        UserLib.Client.Video.Print(" " + BBS.Value.GetMenuItemStr("A", $"Add incoming line (${next_line_up} up-front, ${next_line}/wk)") + "\n");
                        options.Add('A');
                    }
                    if (character.Computer.Lines > 0) {
                        UserLib.Client.Video.Print(" " + BBS.Value.GetMenuItemStr("R", $"Remove incoming line (no charges will be refunded)") + "\n");
                        options.Add('R');
                    }
                    if (!character.Computer.CallerID) {
                        UserLib.Client.Video.Print(" " + BBS.Value.GetMenuItemStr("C", $"Activate Caller ID (${next_caller_id_up} up-front, ${CALLERID_COST}/wk)") + "\n");
                    } else {
                        UserLib.Client.Video.Print(" " + BBS.Value.GetMenuItemStr("C", $"Deactivate Caller ID (no charges will be refunded)") + "\n");
                    }
                    UserLib.Client.Video.Print(" " + BBS.Value.GetMenuItemStr("X", "Disconnect") + "\n\n ");

                    int input = BBS.Value.DisplayPrompt(vthread, options, "Select Option", false, true);
                    // The finally block refreshes the invoice event after every choice, including
                    // 'X', where it runs before the return.
                    try {
                        switch (options[input]) {
                            case 'X':
                                return;
                            case 'A':
                                AddLine(vthread, next_line_up);
                                break;
                            case 'R':
                                DelLine(vthread);
                                break;
                            case 'C':
                                UpdateCallerID(vthread, next_caller_id_up);
                                break;
                        }
                    } finally {
                        UpdateCalendar(character);
                    }
                }
            }

            /// <summary>
            /// The prorated cost is charged before the line count rises. If the charge is refused,
            /// nothing changes.
            /// </summary>
            void AddLine(VThread vthread, int cost) {
                UserLib UserLib = vthread.VProcess.UserLib;

                Character character = Character.Characters[UserLib.BBS.GetCurrentUserID()];

                if (ConfirmPrompt(vthread, "\n\n<<P:0:-1>>" + "<<J:C>>Are you sure you want to add a line? (Y/N)")) {
                    if (!ProcessTransaction(vthread, cost)) return;

                    character.Computer.Lines++;
                    UGame.Instance.Notifications.Enqueue(($"Line {character.Computer.Lines} added", "beep1"));
                }
            }

            /// <summary>
            /// Removing a line refunds nothing. The zero-line guard keeps Lines from going negative
            /// even though the menu already hides 'R' at zero.
            /// </summary>
            void DelLine(VThread vthread) {
                UserLib UserLib = vthread.VProcess.UserLib;

                Character character = Character.Characters[UserLib.BBS.GetCurrentUserID()];

                if (character.Computer.Lines == 0) return;
                if (ConfirmPrompt(vthread, "\n\n<<P:0:-1>>" + "<<J:C>>Are you sure you want to remove a line? (Y/N)")) {
                    character.Computer.Lines--;
                    UGame.Instance.Notifications.Enqueue(($"Line {character.Computer.Lines + 1} removed", "beep1"));
                }
            }

            void UpdateCallerID(VThread vthread, int cost) {
                UserLib UserLib = vthread.VProcess.UserLib;

                Character character = Character.Characters[UserLib.BBS.GetCurrentUserID()];

                string action = (character.Computer.CallerID ? "deactivate" : "activate");
                if (ConfirmPrompt(vthread, "\n\n<<P:0:-1>>" + $"<<J:C>>Are you sure you want to {action} Caller ID? (Y/N)")) {
                    // Only activation is charged. Deactivation skips ProcessTransaction and just
                    // toggles the flag.
                    if (!character.Computer.CallerID && !ProcessTransaction(vthread, cost)) return;

                    character.Computer.CallerID = !character.Computer.CallerID;
                    UGame.Instance.Notifications.Enqueue(("Caller ID " + action + "d", "beep1"));
                }
            }

            /// <summary>
            /// Deducts the cost through SetFunds. On refusal it prints the error on row 11, waits
            /// for the player to continue and returns false, so callers leave the service state
            /// unchanged.
            /// </summary>
            bool ProcessTransaction(VThread vthread, int cost) {
                UserLib UserLib = vthread.VProcess.UserLib;

                Character character = Character.Characters[UserLib.BBS.GetCurrentUserID()];

                if (!character.SetFunds(-1 * cost, true)) {
                    UserLib.Client.Video.Print("<<S:white:black:1>><<P:0:11>><<L:ltred:black:1>><<J:C>>Insufficient funds, transaction canceled!\n\n");
                    UserLib.Server.BBS.DisplayContinue();
                    return false;
                }

                return true;
            }

            #endregion
        }
    }
}
