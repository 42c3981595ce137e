/*
 * Keeps a pool of offered contracts in _available, keyed by contract ID, and runs the text menus
 * that browse and act on that pool. Maintenance ages out ordinary contracts at random and then
 * refills the pool in three passes: qualified contracts, the cheapest ones by experience, then
 * random ones. It also lists each recipe contract whose recipe is Ready. Menu leads to
 * ShowContracts, which builds a filtered, sorted and paged table from a fresh snapshot of
 * _available on every redraw. From that table ShowContract claims, abandons or works a single
 * contract, and these changes to _available appear in the next table redraw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Object = UnityEngine.Object;

// ReSharper disable UseObjectOrCollectionInitializer
// ReSharper disable once CheckNamespace
partial class BBS
{
	public partial class Service // ReSharper disable once UnusedMember.Global
	{
		public partial class Contracts : Module
		{
			/// <summary>
			/// A New maintenance empties both pools first, so every refill pass below starts from
			/// an empty pool.
			/// </summary>
			public override void Maintenance(UGame.MaintenanceType maintType)
			{
				Character player = Computer.PlayerComputer().Character;
				if (maintType == UGame.MaintenanceType.New)
				{
					_available.Clear();
					_completed.Clear();
				}

				// Iterates a ToList snapshot, so removing entries does not change the sequence
				// being walked; recipe contracts are never expired here.
				foreach (Contract contr in _available.Where(x => !x.Value.RecipeContract).Select(x => x.Value).ToList())
				{
					// The chance of removal grows linearly with age: a contract half as old as
					// EXPIRE_AGE goes with 50% odds, and one at or past EXPIRE_AGE always goes.
					if (RNG.Random.NextDouble() < (contr.Age.TotalDays/EXPIRE_AGE))
					{
						_available.TryRemove(contr.ID, out _);
					}
				}

				// Both queries are lazy and are read by Count() and RandomElements on the next
				// line, before any additions. Qualified contracts already in the pool are
				// excluded, so the request is the shortfall below QUAL_MIN.
				IEnumerable<Contract> qualifiedAvailable = _available.Where(x => !x.Value.RecipeContract && x.Value.Qualified(player)).Select(x => x.Value);
				IEnumerable<Contract> qualified = Contract.Contracts.Where(x => !x.Value.RecipeContract && x.Value.Qualified(player) && !_available.ContainsKey(x.Value.ID)).Select(x => x.Value);

				RNG.RandomElements(qualified,(QUAL_MIN-qualifiedAvailable.Count())).ForEach(x => _available[x.ID] = x.GetInstance());

                IEnumerable<Contract> unqualified = Contract.Contracts.Where(x => !x.Value.RecipeContract && !_available.ContainsKey(x.Value.ID)).Select(x => x.Value);
                // _available.Count includes recipe contracts, and Take with a count of zero or
                // less yields nothing. ToList materialises the query before ForEach writes to
                // _available, which the query's filter reads. Example: with one entry pooled, the
                // single lowest-total-experience contract not yet listed is added.
                unqualified.OrderBy(x => x.ExpRequired.Sum(a => a.Value)).Take(2 - _available.Count).ToList().ForEach(x => _available[x.ID] = x.GetInstance());

				// Re-queried because the earlier passes changed which IDs are in the pool.
				unqualified = Contract.Contracts.Where(x => !x.Value.RecipeContract && !_available.ContainsKey(x.Value.ID)).Select(x => x.Value); // Basically all other contracts
				IEnumerable<Contract> available = _available.Where(x => !x.Value.RecipeContract).Select(x => x.Value);
				RNG.RandomElements(unqualified, (AVAIL_MIN - available.Count())).ForEach(x => _available[x.ID] = x.GetInstance()); // Fill up to 4

				// Recipe contracts already listed are skipped, so a claimed instance is not
				// replaced. The others are offered only while their recipe reports Ready for the
				// player's computer.
				foreach (Contract contract in Contract.Contracts.Where(x => x.Value.RecipeContract).Select(x => x.Value))
				{
					if (_available.ContainsKey(contract.ID))
					{
						continue;
					}

					if (Recipe.Recipes[contract.RecipeID].GetStatus(player.Computer) == Recipe.StatusType.Ready)
					{
						_available[contract.ID] = contract.GetInstance();
					}
				}
			}

			/// <summary>
			/// Loops until X is chosen; DisplayPrompt returns an index into options, which is
			/// mapped back to the letter.
			/// </summary>
			private void Menu(VThread vthread)
			{
				UserLib UserLib = vthread.VProcess.UserLib;
				List<char> options = new List<char> {'A', 'E', 'X'};
				while (true)
				{
					ShowTitle(vthread, $"{BBS.Value.BBSName}: Main Menu");

					UserLib.Client.Video.Print($" {BBS.Value.GetMenuItemStr("A", "Available Contracts")}\n\n"); // Item
					UserLib.Client.Video.Print($" {BBS.Value.GetMenuItemStr("E", "Stats and Experience")}\n\n"); // Item
					UserLib.Client.Video.Print($" {BBS.Value.GetMenuItemStr("X", "Disconnect")}\n\n"); // Exit

					int selection = BBS.Value.DisplayPrompt(vthread, options, "Select Option");
					switch (options[selection])
					{
						case 'A':
							ShowContracts(vthread);
							break;
						case 'E':
							ShowExperience(vthread);
							break;
						case 'X':
							return;
					}
				}
			}

			/// <summary>
			/// page, filterMode and sort persist across redraws. contracts is re-snapshotted each
			/// pass, so claims and removals made in ShowContract show up here.
			/// </summary>
			private void ShowContracts(VThread vthread)
			{
				UserLib UserLib = vthread.VProcess.UserLib;
				Character playerChar = Character.Characters[UserLib.BBS.GetCurrentUserID()];

				List<string> listStr = new List<string> {"All Contracts", "In-Progress", "Available"};
				// Seven columns: a selection label, four visible fields, then two zero-width
				// columns holding a qualification flag and the row's index into contracts.
				List<UserLib.TableColAttribute> header = UserLib.TableColAttribute.GenList(new List<int> {4, 7, 50, 8, 9, 0, 0}, new KVideo.TextAttribute(Color16.LtYellow, Color16.Black), UserLib.TableColAttribute.TextAlignment.Left);
				List<UserLib.TableColAttribute> attr = UserLib.TableColAttribute.GenList(new List<int> {4, 7, 50, 8, 9, 0, 0}, Styles.WhiteBlackTextAttributes, UserLib.TableColAttribute.TextAlignment.Left);
				List<List<string>> tableData = new List<List<string>>();
			
				int page = 0;
				int filterMode = 0;
				int sort = 1;

				while (true)
				{
					List<Contract> contracts = new List<Contract>(_available.Values);
					List<char> options = new List<char> {'X', 'S', 'F'};
					tableData.Clear();
					tableData.Add(new List<string> { "", "Age", "Description", "Award", "Time", "", "" });

					for (int i = 0; i < contracts.Count; i++)
					{
						Contract contract = contracts[i];
						switch (filterMode) // 0 - All, 1 - In-Progress, 2 - Available
						{
							// Filter 1 keeps only contracts held by this player; filter 2 keeps
							// only unclaimed ones, whose CharacterID is Guid.Empty.
							case 1 when contract.CharacterID != playerChar.ID:
								continue;
							case 2 when contract.CharacterID != Guid.Empty:
								continue;
						}

						string age = $"{(int) contract.Age.TotalDays}d";
						// Seconds become whole hours by integer division, so 9000 s shows as "2h".
						// An asterisk marks the player's own contract.
						string progress = $"{contract.GetRemaining(playerChar.Computer) / 3600}h";
						string funds = contract.RecipeID == Guid.Empty ? $"${contract.Funds}" : "Patch";
						progress += contract.CharacterID == playerChar.ID ? "*" : "";

						age = UnqualifiedStr(playerChar, age, contract);
						string title = UnqualifiedStr(playerChar, contract.Title, contract);
						funds = UnqualifiedStr(playerChar, funds, contract);
						progress = UnqualifiedStr(playerChar, progress, contract);
						// Column 6 carries i through sorting and paging, so a chosen row can be
						// mapped back to the same contracts snapshot.
						tableData.Add(new List<string> { "", age, title, funds, progress, contract.Qualified(playerChar) ? "0" : "1", $"{i}" }); // Last value is for sorting only.
					}
					// Ten rows per page, not counting the header. 11 rows in total (header plus
					// 10) gives (11-2)/10 = 0, a single page; 12 rows gives 1, two pages. The
					// clamp keeps page valid after a filter shrinks the list.
					int pageMax = Math.Max(0, (tableData.Count - 2) / 10);
					page = Math.Min(page, pageMax);

					tableData = UserLib.Forms.SortTable(tableData, 5, true, true, 1, false, sort, sort != 2);
					tableData = UserLib.Forms.PageTable(tableData, page, true);
					
					// Options
					for (int i = 0; i < Math.Min(10, tableData.Count - 1); i++)
					{
						// Row i+1 is labelled with digit i because row 0 is the header; each digit
						// becomes a valid option.
						tableData[i+1][0] = BBS.Value.GetMenuItemStr($"{i}", "");
						options.Add($"{i}"[0]);
					}

					ShowTitle(vthread, $"{BBS.Value.BBSName}: Available Contracts");
					UserLib.Client.Forms.DrawLineHoriz(5, 3, 75, ANSI.LineType.Single, new KVideo.TextAttribute(Color16.Yellow, Color16.Black));
					UserLib.Client.Forms.PrintTable(tableData, new Rect(1, 2, 78, 12), attr, header, 1);

					string prompt = $"\n\n <<A:ltcyan:black>>Viewing:<<A:white:black>> {listStr[filterMode]}";
					prompt += $"<<J:R>><<A:ltcyan:black>>Page:<<A:white:black>> {page+1} \n";
					prompt += $"<<J:C>>{BBS.Value.GetMenuItemStr("X", "Exit")}     {BBS.Value.GetMenuItemStr("S", "Sort")}     {BBS.Value.GetMenuItemStr("F", "Filter")}";

					if (page > 0)
					{
						prompt += $"     {BBS.Value.GetMenuItemStr("P", "Prev")}";
						options.Add('P');
					}

					if (page < pageMax)
					{
						prompt += $"     {BBS.Value.GetMenuItemStr("N", "Next")}";
						options.Add('N');
					}
					
					prompt += "\n\n";

					UserLib.Client.Video.Print(prompt);
					int selection = BBS.Value.DisplayPrompt(vthread, options, "Select Contract");
					switch (options[selection])
					{
						case 'X':
							return;
						case 'S':
							// Cycles 1, 2, 3, 4, 1: (4+1)%5 is 0, which Max lifts back to 1. Mode
							// 2 passes false to the sort's final flag.
							sort = Math.Max(1, (sort+1)%5);
							break;
						case 'F':
							// Cycles All, In-Progress, Available, matching listStr.
							filterMode = (filterMode+1)%3;
							break;
						case 'P':
							page -= 1;
							break;
						case 'N':
							page += 1;
							break;
						default:
							// Digit to displayed row to hidden column 6 to the original index in
							// contracts.
							int contractIndex = int.Parse(tableData[int.Parse(options[selection].ToString())+1][6]);
							ShowContract(vthread, contracts[contractIndex]);
							break;
					}
				}
			}

			/// <summary>
			/// playerChar is the BBS's current user and is used for stats and progress; player is
			/// the client owner and is used for SetFocus. The award text is computed once, outside
			/// the loop.
			/// </summary>
			private void ShowContract(VThread vthread, Contract contract)
			{
				UserLib UserLib = vthread.VProcess.UserLib;
				Character playerChar = Character.Characters[UserLib.BBS.GetCurrentUserID()];
				Character player = Character.Characters[UserLib.Client.Owner.CharacterID];

				List<UserLib.TableColAttribute> leftHeader = new List<UserLib.TableColAttribute>
				{
					new UserLib.TableColAttribute(11, new KVideo.TextAttribute(Color16.LtCyan, Color16.Black), UserLib.TableColAttribute.TextAlignment.Left),
					new UserLib.TableColAttribute(20, new KVideo.TextAttribute(Color16.LtGray, Color16.Black), UserLib.TableColAttribute.TextAlignment.Left)
				};
				List<UserLib.TableColAttribute> rightHeader = new List<UserLib.TableColAttribute>
				{
					new UserLib.TableColAttribute(18, new KVideo.TextAttribute(Color16.LtCyan, Color16.Black), UserLib.TableColAttribute.TextAlignment.Left),
					new UserLib.TableColAttribute(14, new KVideo.TextAttribute(Color16.LtGray, Color16.Black), UserLib.TableColAttribute.TextAlignment.Left)
				};

				List<List<string>> infoTable = new List<List<string>>();
				List<List<string>> expTable = new List<List<string>>();

				string award = contract.RecipeID == Guid.Empty ? $"${contract.Funds}": Recipe.Recipes[contract.RecipeID].Name;
				while (true)
				{
					List<char> options = new List<char> {'X'};
					// True when the current user holds this contract, which switches the offered
					// actions from Claim to Abandon and Work.
					bool active = contract.CharacterID == BBS.Value.GetCurrentUserID(vthread);
					infoTable.Clear();
					infoTable.Add(new List<string> {"Award:", award});
					infoTable.Add(new List<string> {"Length:", $"{contract.GetAdjustedTime(playerChar.Computer)/3600}h"});
					infoTable.Add(new List<string> {"Completed:", $"{contract.Progress/3600}h"});
					infoTable.Add(new List<string> {"Progress:", $"{contract.ProgressPercent(playerChar.Computer)*100:F0}%"});
					infoTable.Add(new List<string> {"Qualified:", contract.Qualified(playerChar) ? "Yes" : "No"});

					string color = AvailableSlots(vthread) ? "white" : "ltred";
					infoTable.Add(new List<string> {"Slots:", $"<<A:{color}:black>>{UsedSlots(vthread)}/{TotalSlots(vthread)}<<A:white:black>>"});

					Dictionary<string, int> missing = contract.MissingStats(playerChar);
					expTable.Clear();
					// Stats are listed in order of their descriptions. Any missing experience is
					// shown in red, with the shortfall in parentheses after the requirement.
					foreach (string stat in Stat.Descriptions.OrderBy(x => x.Value).Select(x => x.Key))
					{
						int req = contract.ExpRequired.ContainsKey(stat) ? contract.ExpRequired[stat] : 0;
						string reqStr = missing.ContainsKey(stat) ? $"<<A:ltred:black>>{req} ({missing[stat]})<<A:white:black>>" : $"{req}";
						expTable.Add(new List<string> {Stat.Descriptions[stat] + ":", reqStr});
					}

					ShowTitle(vthread, BBS.Value.BBSName + ": Contract Details");
					// The description is printed into its own expanding buffer and drawn through a
					// viewport. That buffer's row count then sets where the two tables start, so
					// longer text pushes them down.
					UserLib.Client.Video.AddStack("contracts-desc", 76, 1, false);
					UserLib.Client.Video.SetEndMode(KVideo.BufferEndMode.Expand, "contracts-desc");
					UserLib.Client.Video.Print($"<<A:ltcyan:black>>Contract:<<A:white:black>> {contract.Title} ({contract.Offeror})\n\n", true, true, "contracts-desc");
					UserLib.Client.Video.Print(contract.Description + "\n\n\n", true, true, "contracts-desc");

					UserLib.Client.Forms.DrawViewport(new UserLib.Viewport("contracts-desc", new Rect(2, 2, 76, 22)), 0, 0);
					int row = UserLib.Client.Video.GetDims("contracts-desc").Rows;
					UserLib.Client.Video.Print($"<<A:ltyellow:black>><<P:10:{row}>>General Information<<P:46:{row}>>Required Experience\n");
					UserLib.Client.Video.Print($"<<A:white:black>><<P:10:{row+1}>>{new string('Ä', 25)}<<P:46:{row+1}>>{new string('Ä', 25)}\n");

					UserLib.Client.Forms.PrintTable(infoTable, new Rect(10, row + 2, 39, 12), leftHeader);
					UserLib.Client.Forms.PrintTable(expTable, new Rect(46, row + 2, 39, 12), rightHeader);

					string prompt = "\n\n\n<<P:0:-1>><<J:C>>" + BBS.Value.GetMenuItemStr("X", "Exit");
					// Claim is offered only when the player qualifies, has a free slot and does
					// not already hold the contract.
					if (contract.Qualified(playerChar) && AvailableSlots(vthread) && !active)
					{
						prompt += "     " + BBS.Value.GetMenuItemStr("C", "Claim");
						options.Add('C');
					}

					if (active)
					{
						prompt += "     " + BBS.Value.GetMenuItemStr("A", "Abandon");
						prompt += "     " + BBS.Value.GetMenuItemStr("W", "Perform Work");
						options.Add('A');
						options.Add('W');
					}

					prompt += "\n\n";
					UserLib.Client.Video.Print(prompt);

					int selection = BBS.Value.DisplayPrompt(vthread, options, "View Contract");
					switch (options[selection])
					{
						case 'X':
							return;
						case 'C':
							if (ConfirmPrompt(vthread, "\n\n<<P:0:-1>>Are you sure you want to claim this contract? (Y/N)"))
							{
								// When Claim returns false, the error is shown and control goes
								// back to the list.
								if (!contract.Claim(playerChar))
								{
									UserLib.Client.Video.Print("<<S:ltred:black:1>><<P:0:11>><<J:C>>ERROR: Contract claimed by another user!\n\n");
									UserLib.Server.BBS.DisplayContinue();
									return;
								}
							}
							break;
						case 'A':
							if (ConfirmPrompt(vthread, "\n\n<<P:0:-1>>Are you sure you want to abandon this contract? (Y/N)"))
							{
								// Abandoning a money contract drops it from the pool. A recipe
								// contract stays listed but is released, so it can be claimed
								// again.
								if (contract.RecipeID == Guid.Empty)
								{
									_available.TryRemove(contract.ID, out _);
								}
								else
								{
									contract.CharacterID = Guid.Empty;
								}

								return;
							}
							break;
						case 'W':
							// Work proceeds only when SetFocus succeeds. When WorkContract returns
							// true, control goes back to the list; otherwise the details screen is
							// redrawn.
							if (!player.SetFocus(0, true))
							{
								break;
							}
							if (WorkContract(vthread, contract))
							{
								return;
							}
							break;
					}
				}
			}
		}
	}
}
