/*
 * Runs the contract-working minigame and the contract statistics screen. WorkContract draws a row
 * of symbol and color "ideas" and, on each pass, shifts that row with AdvanceIdeas and redraws it
 * with ShowIdeas. When the player presses space while the idea in slot 21 matches the target, it
 * awards a little experience. Each input timeout turns elapsed game minutes into focus cost and
 * contract progress, until progress reaches the contract's adjusted time. At completion it pays
 * out, moves the contract from _available into the per-character _completed map, and
 * ShowExperience later totals that map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

/// <summary>
/// BBS service for <c>Contracts</c>.
/// </summary>
public partial class BBS
{
	public partial class Service
	{
		/// <summary>
		/// Character services that offers generous payment in exchange for certain coding tasks.
		/// </summary>
		public partial class Contracts : Module
		{
			/// <summary>
			/// Interactive minigame for questing.
			/// </summary>
			/// <remarks>
			/// Spread out generation and checking of random numbers to prevent cheating.
			/// </remarks>
			/// <param name="vthread"></param>
			/// <param name="contract"></param>
			/// <returns></returns>
			private bool WorkContract(VThread vthread, Contract contract)
			{
				UserLib sh = vthread.VProcess.UserLib;

				// Focus is drained from the character owning the client, while funds and
				// experience go to the BBS's current user.
				Character clientCharacter = Character.Characters[sh.Client.Owner.CharacterID];
				Character serverCharacter = Character.Characters[sh.BBS.GetCurrentUserID()];

				var targetIdea = GenerateIdea();
				// GenerateIdeas rerolls any idea equal to the target, so the row starts without
				// it.
				var ideas = GenerateIdeas( targetIdea );
				// Accumulates IDEA_PROB on every pass and resets to 0 whenever a new target is
				// chosen, so after five passes without a new target it is 5 × IDEA_PROB.
				float ideaProb = 0f;

				List<char> validInput = new List<char> { 'S' };

				sh.Client.Video.Print("<<S:white:black:1>><<P:0:4>><<J:C>><<A:ltred:black>>Working on contract...\n\n");

				sh.Client.Forms.DrawBox( new UserLib.BoxAttributes( 43, 3, new KVideo.TextAttribute( Color16.White, Color16.Black, KVideo.TextAttribute.TextVisibility.Solid ), 1, default,default, false, "Stream of Consciousness", default, 10 ), true );
				sh.Client.Video.Print("<<P:0:12>><<J:C>>µ Æ");
				sh.Client.Video.Print($"<<P:0:13>><<J:C>><<A:ltgreen:black>>Good --><<A:white:black>>³<<A:{targetIdea.Color}:black>>{targetIdea.Symbol}<<A:white:black>>³<<A:ltgreen:black>><-- Idea");
				sh.Client.Video.Print("<<P:0:14>><<J:C>><<A:white:black>>ÀÄÙ");

				sh.Client.Video.Print( "<<P:0:17>><<J:C>>" + BBS.Value.GetMenuItemStr( "X", "Stop", 1 ) + " | " + BBS.Value.GetMenuItemStr( "Sp", "Select Idea", 1 ) );

				try
				{
					// Marks the game time up to which progress has been credited; it advances by
					// whole minutes only, so leftover seconds carry into the next pass.
					DateTime countedTime = Clock.Game.Time;
					// The finally block restores Auto mode and the (5, 120) range even on an early
					// return or exception.
					Clock.Game.FastRange = (600, 600);
					Clock.Game.ActiveMode = Clock.Mode.Fast;

					while ( true )
					{
						sh.Client.Video.Print( $"<<P:0:21>><<J:C>>Completed: {(contract.ProgressPercent( serverCharacter.Computer )*100):F0}%", true, false );

						// The += runs before the call, so the first pass already passes IDEA_PROB
						// rather than 0.
						AdvanceIdeas( ideas, targetIdea, ideaProb += IDEA_PROB );

						ShowIdeas( vthread, ideas );

						try
						{
							// Only X, x or space are accepted; when no key arrives in time, a
							// TimeoutException is thrown and handled below. Any key that is not x
							// is therefore a selection.
							string k = sh.Client.Input.GetInputEvent( 150, "[Xx ]" ).Keyboard.Value.Chr.ToLower();

							if ( k == "x" ) return false;

							// Ideas move from index 0 toward the end, so a target only counts
							// while it sits in slot 21.
							var selColor = ideas[21].Color;
							var selSymbol = ideas[21].Symbol;
							var targetColor = targetIdea.Color;
							var targetSymbol = targetIdea.Symbol;

							if ( selColor == targetColor && selSymbol == targetSymbol )
							{
								// A correct pick grants 1% of one randomly chosen required stat,
								// truncated: 250 required gives 2.
								var stat = RNG.RandomElement( contract.ExpRequired.Keys );
								serverCharacter.SetExperience( stat, (int)(contract.ExpRequired[stat] * 0.01), true );
							}
							else
							{
								global::Computer.Computers[sh.Client.Owner.ComputerID].Room.AudioClips.Enqueue( "failcheck" );
							}

							// Whether the pick was right or wrong, a new target is chosen, the
							// probability is reset and only the target glyph is redrawn.
							targetIdea = GenerateIdea();
							ideaProb = 0f;

							sh.Client.Video.Print($"<<P:0:13>><<J:C>><<A:{targetIdea.Color}:black>>{targetIdea.Symbol}", true, false);
						}
						catch ( TimeoutException ex )
						{
							// Generate a new idea if no selected and current ones are equal at the end of time
							var lastIdea = ideas.Last();
							// The target has reached the last slot unselected and would drop off
							// on the next shift, so it is replaced.
							if ( lastIdea.Color == targetIdea.Color && lastIdea.Symbol == targetIdea.Symbol )
							{
								targetIdea = GenerateIdea();
								ideaProb = 0f;

								sh.Client.Video.Print($"<<P:0:13>><<J:C>><<A:{targetIdea.Color}:black>>{targetIdea.Symbol}", true, false);
							}

							TimeSpan elapsed = Clock.Game.Time - countedTime;
							// For example, 150 elapsed seconds give skip 2; countedTime moves 2
							// minutes and 30 seconds carry over.
							int skip = (int)elapsed.TotalMinutes;

							countedTime = countedTime.AddMinutes( skip );

							// Skip to current time and accrue pay
							if ( !clientCharacter.SetFocus( -1 * skip, true, 0 ) ) return false;
							if ( !sh.Client.Owner.ViewingTerminal() ) return false;
							// Progress is kept in seconds, which ShowExperience divides by 3600 to
							// get hours.
							contract.Progress += skip * 60;

							// The only exit that leads to the payout below.
							if ( contract.Progress >= contract.GetAdjustedTime( serverCharacter.Computer ) ) break;
						}
					};
				}
				finally
				{
					Clock.Game.ActiveMode = Clock.Mode.Auto;
					Clock.Game.FastRange = (5d, 120d);
				}

				// On completion the character receives the funds plus 10% of each required stat's
				// experience, truncated.
				serverCharacter.SetFunds( contract.Funds, true );
				foreach ( var key in contract.ExpRequired.Keys )
				{
					serverCharacter.SetExperience( key, (int)(contract.ExpRequired[key] * 0.1), true );
				}

				// Build if upgrade type contract
				if ( contract.RecipeID != default )
				{
					Recipe.Recipes[contract.RecipeID].Build( serverCharacter.Computer );
				}

				_available.TryRemove( contract.ID, out _ );

				// The per-character completed map is created on first completion.
				if ( !_completed.ContainsKey( serverCharacter.ID ) )
				{
					_completed[serverCharacter.ID] = new SConcurrentDictionary<Guid, Contract>();
				}

				_completed[serverCharacter.ID][contract.ID] = contract;

				// Upgrade contracts report the unlocked recipe instead of the funds, although
				// funds are credited in both cases.
				var contractResult = contract.RecipeID == default
					? $"Account credited: {contract.Funds}"
					: $"Unlocked: " + Recipe.Recipes[contract.RecipeID].Name;

				sh.Client.Video.Print( "<<S:white:black:1>><<P:0:11>><<J:C>><<A:ltgreen:black>>Contract complete!\n\n" );
				sh.Client.Video.Print( $"<<J:C>><<A:white:black>>{contractResult}\n\n" );

				sh.BBS.DisplayContinue();

				return true;
			}

			
			/// <summary>
			/// Character experience UI
			/// </summary>
			/// <param name="vthread"></param>
			private void ShowExperience( VThread vthread )
			{
				UserLib sh = vthread.VProcess.UserLib;

				Character user = Character.Characters[sh.BBS.GetCurrentUserID()];

				List<UserLib.TableColAttribute> tableColsLeft = new List<UserLib.TableColAttribute>()
					{
						new UserLib.TableColAttribute( 12, new KVideo.TextAttribute(Color16.LtCyan,Color16.Black,KVideo.TextAttribute.TextVisibility.Solid )),
						new UserLib.TableColAttribute( 20, new KVideo.TextAttribute(Color16.LtGray,Color16.Black,KVideo.TextAttribute.TextVisibility.Solid )),
					};
				List<UserLib.TableColAttribute> tableCols = new List<UserLib.TableColAttribute>()
					{
						new UserLib.TableColAttribute( 18, new KVideo.TextAttribute(Color16.LtCyan,Color16.Black,KVideo.TextAttribute.TextVisibility.Solid )),
						new UserLib.TableColAttribute( 14, new KVideo.TextAttribute(Color16.LtGray,Color16.Black,KVideo.TextAttribute.TextVisibility.Solid )),
					};

				List<char> validInput = new List<char>() { 'X' };

				// All three totals fall back to 0 for a user with no completed contracts.
				var completedSum = _completed.ContainsKey( user.ID ) ? _completed[user.ID].Count : 0;
				var awardedSum = _completed.ContainsKey( user.ID )
					? _completed[user.ID].Sum( x => x.Value.Funds )
					: 0;
				var timeSpentSum = _completed.ContainsKey( user.ID )
					? _completed[user.ID].Sum( x => x.Value.Progress ) / 3600
					: 0;

				List<List<string>> verticalTableLeft = new List<List<string>>();
				verticalTableLeft.Clear();
				verticalTableLeft.Add( new List<string>() { "Completed:", $"{completedSum}" } );
				verticalTableLeft.Add( new List<string>() { "Awarded:", $"${awardedSum}" } );
				verticalTableLeft.Add( new List<string>() { "Time Spent:", $"{timeSpentSum}h" } );
				verticalTableLeft.Add( new List<string>() { "Slots:", $"{UsedSlots( vthread )}/{TotalSlots( vthread )}" } );

				List<List<string>> verticalTable = new List<List<string>>();
				verticalTable.Clear();
				// Experience rows are ordered by their description text.
				foreach ( var stat in Stat.Descriptions.OrderBy( x => x.Value ).Select( x => x.Key ) )
				{
					verticalTable.Add( new List<string>() { $"{Stat.Descriptions[stat]}:", $"{user.GetExperience( stat )}" } );
				}

				ShowTitle( vthread, BBS.Value.BBSName + ": Stats and Experience" );

				sh.Client.Video.Print( $"<<A:ltcyan:black>> Username:<<A:white:black>> " + user.Username );

				sh.Client.Video.Print( $"<<A:ltyellow:black>><<P:10:5>>Contract Statistics<<P:46:5>>Experience Rankings" );
				sh.Client.Video.Print( $"<<A:white:black>><<P:10:6>>" + new string( 'Ä', 25 ) + "<<P:46:6>>" + new string( 'Ä', 25 ) );

				sh.Client.Forms.PrintTable( verticalTableLeft, new Rect( 10, 7, 39, 12 ), tableColsLeft );
				sh.Client.Forms.PrintTable( verticalTable, new Rect( 46, 7, 39, 12 ), tableCols );

				string exitOption = $"<<P:0:13>><<J:C>>" + BBS.Value.GetMenuItemStr( "X", "Exit", 1 ) + "\n\n";

				sh.Client.Video.Print( exitOption );

				// Blocks until X, the only valid input, is entered.
				var userInput = BBS.Value.DisplayPrompt( vthread, validInput, $"View Experience" );
			}

			private void ShowIdeas( VThread vthread, List<(char Symbol, int Color)> ideas )
			{
				UserLib sh = vthread.VProcess.UserLib;
				string ideasStr = "";
				// Reads exactly IDEA_MAX entries, so the list must hold at least that many, as
				// GenerateIdeas ensures.
				for ( int i = 0; i < IDEA_MAX; i++ )
				{
					ideasStr += $"<<A:{ideas[i].Color}:black>>{ideas[i].Symbol}";
				}

				sh.Client.Video.Print( $"<<P:19:11>>{ideasStr}", true, false );
			}

			private string UnqualifiedStr( Character character, string str, Contract contract )
			{
				if ( contract.Qualified( character ) )
				{
					return str;
				}
				else
					return "<<A:gray:black>>" + str + "<<A:white:black>>";
			}

			private int TotalSlots( VThread vthread )
			{
				// Every user has a fixed limit of two contract slots.
				return 2;
			}

			private int UsedSlots( VThread vthread )
			{
				// Counts the available contracts assigned to the current user; AvailableSlots is
				// true while this is below TotalSlots.
				return this._available.Where( x => x.Value.CharacterID == BBS.Value.GetCurrentUserID( vthread ) ).Count();
			}

			private bool AvailableSlots( VThread vthread )
			{
				return UsedSlots( vthread ) < TotalSlots( vthread );
			}

			/// <summary>
			/// Generate an idea swirling in the sea
			/// </summary>
			/// <returns></returns>
			private (char Symbol, int Color) GenerateIdea( (char Symbol, int Color)? targetIdea = null )
			{
				var syms = new List<char>();
				// The symbol pool is code points 1–6, 16–31 and 128–253, which is 148 characters.
				syms.AddRange( Enumerable.Range( 1, 6 ).Select( x => (char)x ) );
				syms.AddRange( Enumerable.Range( 16, 16 ).Select( x => (char)x ) );
				syms.AddRange( Enumerable.Range( 128, 126 ).Select( x => (char)x ) );

				// With a target given, there is a 15% chance of returning the target's symbol in a
				// different color. For target color 11 and r = 4, (2 + 4) % 6 + 9 = 9; because r
				// is 1–5, the offset is never 0, so the color always differs.
				if ( targetIdea != null && RNG.Random.NextDouble() < 0.15 ) // Near target
				{
					return (targetIdea.Value.Symbol, ((targetIdea.Value.Color - 9 + RNG.Random.Next( 1, 6 ) ) % 6) + 9);
				}
				else
					return (RNG.RandomElement( syms ), RNG.Random.Next( 6 ) + 9);
			}

			/// <summary>
			/// Generate a series of ideas swirling in the sea
			/// </summary>
			/// <returns></returns>
			private List<(char Symbol, int Color)> GenerateIdeas( (char Symbol, int Color) targetIdea )
			{
				// Calls GenerateIdea without a target, so the initial row has no near-target bias.
				var ideas = Enumerable.Range( 0, IDEA_MAX ).Select( x => GenerateIdea() ).ToList();

				// Ensure selected idea is not equal to target
				for ( int i = 0; i < IDEA_MAX; i++ )
				{
					var idea = ideas[i];
					while ( idea.Symbol == targetIdea.Symbol && idea.Color == targetIdea.Color )
					{
						idea = ideas[i] = GenerateIdea();
					}
				}

				return ideas;
			}


			private void AdvanceIdeas( List<(char Symbol, int Color)> ideas, (char Symbol, int Color) targetIdea, float ideaProb )
			{
				// Shifts every idea one slot toward the end, dropping the last one; index 0 then
				// takes the new idea.
				for ( int i = IDEA_MAX - 1; i > 0; i-- )
				{
					ideas[i] = ideas[i - 1];
				}

				while ( true )
				{
					var newIdea = GenerateIdea( targetIdea ); // Make off target more likely

					// Do not include more than one target idea
					if ( ideas.Contains( targetIdea ) && newIdea == targetIdea ) continue;

					// Generate additional idea with the same prob every cycle
					// This will accrue total prob until it's guaranteed to appear
					// This prevents players from gaining a normalized advantage as probability will be much higher
					if ( !ideas.Contains( targetIdea ) && RNG.Random.NextDouble() < ideaProb ) newIdea = targetIdea;

					ideas[0] = newIdea;
					break;
				}
			}
		}
	}
}
