/*
 * Runs the hardware shop screens of a board service. Menu loops over four part categories and
 * shows the player's current part beside each one. BuyHardware lists every item of the chosen
 * category with its price, and BuyItem confirms the purchase and charges for it. SendItem then
 * schedules a delivery event. Control nests Menu → BuyHardware → BuyItem → SendItem, and each
 * level looks up the current character again by user ID. The owned level of a category is an index
 * into that category's item list. A purchase does not change that index here; it only queues an
 * event that carries the category and item index.
 */
using static KVideo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using static VFS;

public partial class BBS : BBS.IConfigurable {
    public partial class Service {
        public partial class Market : Module {
            /// <summary>
            /// Redraws the whole screen on every pass, so the current-configuration column reflects
            /// any purchase made in a submenu. It returns only when the prompt yields 'X' or an
            /// unmatched option.
            /// </summary>
            void Menu(VThread vthread) {
                UserLib UserLib = vthread.VProcess.UserLib;

                Character character = Character.Characters[UserLib.BBS.GetCurrentUserID()];

                List<UserLib.TableColAttribute> menuColAttrs = new List<UserLib.TableColAttribute> {
                    new UserLib.TableColAttribute(39, new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Left)
                };

                List<UserLib.TableColAttribute> hardwareColAttrs = new List<UserLib.TableColAttribute> {
                    new UserLib.TableColAttribute(26, new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Left)
                };

                List<List<string>> data = new List<List<string>>();
                List<List<string>> hardware = new List<List<string>>();
                // options and categories are parallel lists: options[i] selects categories[i] for
                // i < 4. 'X' sits at index 4 and has no category, so it can only reach the exit
                // case.
                List<char> options = new List<char> { 'C', 'R', 'H', 'M', 'X' };
                List<string> categories = new List<string> { "CPU", "RAM", "Disk", "Modem" };

                UserLib.Client.Video.SetEndMode(BufferEndMode.StatusScroll);
                while (true) {
                    data.Clear();
                    hardware.Clear();

                    // Build list entries
                    for (int i = 0; i < categories.Count; i++) {
                        string option = options[i].ToString();
                        string category = categories[i];

                        data.Add(new List<string> { BBS.Value.GetMenuItemStr(option, UGame.LookupString("BBS.Service.Market." + category + "Title")) });
                        data.Add(new List<string> { "" });

                        // Hardware[category] is the owned item index. GetDescription returns at
                        // least two strings, shown here as "first (second)".
                        hardware.Add(new List<string> { GetDescription(category, character.Computer.Hardware[category])[0] + " (" + GetDescription(category, character.Computer.Hardware[category])[1] + ")" });
                        hardware.Add(new List<string> { "" });
                    }

                    // Menu header
                    ShowTitle(vthread, BBS.Value.BBSName);

                    // Initial prompt
                    UserLib.Client.Video.Print("<<J:C>>" + UGame.LookupString("BBS.Service.Market.Welcome1", BBS.Value.Computer.CharacterID) + "\n\n");
                    UserLib.Client.Video.Print("<<J:C>>" + UGame.LookupString("BBS.Service.Market.Welcome2"));

                    // Menu drawing
                    UserLib.Client.Video.Print("<<A:ltyellow:black>><<P:9:7>>Browse Hardware<<P:45:7>>Current Configuration");
                    UserLib.Client.Video.Print("<<A:white:black>><<P:9:8>>" + new string('Ä', 25) + "<<P:45:8>>" + new string('Ä', 25));
                    // The two tables sit side by side at columns 9 and 45, under the headings and
                    // rules printed on rows 7 and 8.
                    UserLib.Client.Forms.PrintTable(data, new Rect(9, 9, 39, 12), menuColAttrs, null);
                    UserLib.Client.Forms.PrintTable(hardware, new Rect(45, 9, 26, 12), hardwareColAttrs, null);
                    UserLib.Client.Video.Print("<<P:1:20>>");

                    // Input prompt
                    int input = BBS.Value.DisplayPrompt(vthread, options, "Select Option", false, true);
                    switch (options[input]) {
                        case 'X': default:
                            return;
                        case 'C':
                            // The option characters are unique, so IndexOf(options[input]) equals
                            // input. For example, 'C' at index 0 selects "CPU" and 'M' at index 3
                            // selects "Modem".
                            BuyHardware(vthread, categories[options.IndexOf(options[input])]);
                            break;
                        case 'R':
                            BuyHardware(vthread, categories[options.IndexOf(options[input])]);
                            break;
                        case 'H':
                            BuyHardware(vthread, categories[options.IndexOf(options[input])]);
                            break;
                        case 'M':
                            BuyHardware(vthread, categories[options.IndexOf(options[input])]);
                            break;
                    }
                }
            }

            /// <summary>
            /// Loops until the player exits or a purchase succeeds. A declined or failed purchase
            /// redraws the same category list.
            /// </summary>
            void BuyHardware(VThread vthread, string category) {
                UserLib UserLib = vthread.VProcess.UserLib;

                Character character = Character.Characters[UserLib.BBS.GetCurrentUserID()];

                // The header and body use the same column widths, 5/20/22/10, and differ only in
                // colour.
                List<UserLib.TableColAttribute> headerColAttrs = UserLib.TableColAttribute.GenList(new List<int> { 5, 20, 22, 10 }, new TextAttribute(Color16.LtYellow, Color16.Black, TextAttribute.TextVisibility.Solid));
                List<UserLib.TableColAttribute> bodyColAttrs = UserLib.TableColAttribute.GenList(new List<int> { 5, 20, 22, 10 }, new TextAttribute(Color16.White, Color16.Black, TextAttribute.TextVisibility.Solid));

                List<List<string>> data = new List<List<string>>();
                string title = UGame.LookupString("BBS.Service.Market." + category + "Title");
                string description = "<<J:C>>" + UGame.LookupString("BBS.Service.Market." + category + "Description1") + "\n\n";
                description += "<<J:C>>" + UGame.LookupString("BBS.Service.Market." + category + "Description2") + "\n\n\n";

                while (true) {
                    // Rebuilt on every pass with 'X' first, so the exit key is at index 0 and the
                    // item keys follow in list order.
                    List<char> options = new List<char> { 'X' };

                    // Build list entries
                    data.Clear();
                    data.Add(new List<string> { "", "Stats", "Product", "Price" });

                    for (int i = 0; i < Descriptions[category].Count; i++) {
                        // Grays every item at or below the owned index. With index 2 owned, items
                        // 0, 1 and 2 are grayed, but they can still be selected.
                        string grayed = (i <= character.Computer.Hardware[category] ? "<<A:gray:black>>" : "");
                        string[] spec = GetDescription(category, i);
                        string fmt_price = string.Format("${0}", GetPrice(category, i));

                        data.Add(new List<string> { BBS.Value.GetMenuItemStr(i.ToString(), ""), grayed + spec[0], grayed + spec[1], grayed + fmt_price });
                        // The key is the first character of the index text, so the keys match item
                        // numbers only while indices stay single-digit.
                        options.Add(i.ToString()[0]);
                    }

                    // Menu header
                    ShowTitle(vthread, BBS.Value.BBSName + ": " + title);

                    // Initial prompt
                    UserLib.Client.Video.Print(description);

                    // Menu drawing
                    UserLib.Client.Forms.PrintTable(data, new Rect(16, 7, 52, 12), bodyColAttrs, headerColAttrs, 1);
                    UserLib.Client.Video.Print("\n\n");

                    // Market control prompt
                    UserLib.Client.Video.Print("<<J:C>>" + BBS.Value.GetMenuItemStr("X", "Exit") + "\n\n");

                    // Input prompt
                    int input = BBS.Value.DisplayPrompt(vthread, options, "Select Hardware", false, true);
                    switch (options[input]) {
                        case 'X':
                            return;
                        default:
                            // The chosen key character is parsed back to the item index. A true
                            // result ends this screen and returns to the category menu.
                            if (BuyItem(vthread, category, int.Parse(options[input].ToString()))) {
                                return;
                            }
                            break;
                    }
                }
            }

            /// <summary>
            /// Returns true only when the charge succeeds and delivery is scheduled. The finally
            /// block runs DisplayContinue on every return path, including the early "already own"
            /// exit.
            /// </summary>
            bool BuyItem(VThread vthread, string category, int item) {
                UserLib UserLib = vthread.VProcess.UserLib;

                Character character = Character.Characters[UserLib.BBS.GetCurrentUserID()];

                try {
                    if (item == character.Computer.Hardware[category]) {
                        UserLib.Client.Video.Print("\n\n<<J:C>>You already own this item!\n\n");
                        return false;
                    } else if (item < character.Computer.Hardware[category]) {
                        UserLib.Client.Video.Print("\n\n<<J:C>>Your current item is better than the selected one!");
                    }

                    if (ConfirmPrompt(vthread, "\n\n<<J:C>>Are you sure you wish to buy this item? (Y/N)")) {
                        // The price is passed as a negative amount. A false result from SetFunds
                        // means no purchase, and no event is queued.
                        if (!character.SetFunds(-1 * GetPrice(category, item), true)) {
                            UserLib.Client.Video.Print("\n<<L:ltred:black:1>><<J:C>>Insufficient funds, transaction canceled!\n\n");
                            return false;
                        }

                        UserLib.Client.Video.Print("\n\n<<J:C>>Item purchased!\n\n");
                        SendItem(vthread, category, item);
                        return true;
                    } else {
                        UserLib.Client.Video.Print("\n\n<<J:C>>Item not purchased!\n\n");
                        return false;
                    }
                } finally {
                    BBS.Value.DisplayContinue(vthread);
                }
            }

            /// <summary>
            /// Builds a shipping-notice event at a random future moment and adds it to the
            /// character's event list.
            /// </summary>
            void SendItem(VThread vthread, string category, int item) {
                UserLib UserLib = vthread.VProcess.UserLib;

                Character character = Character.Characters[UserLib.BBS.GetCurrentUserID()];

                DateTime delivery_date = Clock.Game.Time.AddDays(UGame.RNG.Next(2, 5));
                DateTime delivery_time = new DateTime(delivery_date.Year, delivery_date.Month, delivery_date.Day, UGame.RNG.Next(10, 17), UGame.RNG.Next(0, 60), UGame.RNG.Next(0, 60));
                // TrimEnd('s') removes every trailing 's' from the category title to get the
                // singular label shown in the notice.
                string market_title = UGame.LookupString("BBS.Service.Market." + category + "Title").TrimEnd('s');
                string market_body = "Shipping Notice:\n\n" + BBS.Value.BBSName + " has shipped your item!\n\n";
                market_body += "Category: " + market_title + "\n";
                market_body += "Item: " + GetDescription(category, item)[1] + " - " + GetDescription(category, item)[0] + "\n";
                market_body += $"Paid: ${GetPrice(category, item)}.00\n\n";
                market_body += "Thank you for your business!";

                // The event's last argument is action text naming receive_package with the
                // character ID, the category and the item index. This is the only place the
                // purchased item is recorded.
                Event e = new Event(delivery_time, UGame.LookupString("BBS.Service.Market.EventTitle"), market_body, $"receive_package(\"{character.ID}\", \"{category}\", {item})");

                character.Events.Add(e);
            }
        }
    }
}
