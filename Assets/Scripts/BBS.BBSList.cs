/*
 * Provides the configuration screen where the sysop chooses which boards from the owner's phone
 * directory appear on the BBS list, keeping the chosen computer IDs in a serialized set. All
 * screen state lives in a shared values dictionary. Init seeds the table, select attributes,
 * button list, active board and sort column. Draw rebuilds and renders the table on each pass and
 * records the highlighted board, and Process handles the selection and the Show/Hide and Sort
 * buttons. AddFinalize registers the module under the BBS Listing configuration entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using static UserLib;
using static VFS;

public partial class BBS
{
	[JsonObject(MemberSerialization.OptIn)]
	public class BBSList : BBS.Module, BBS.IConfigurable
	{
		public const string RECIPE_GUID = "ac47f2bb-837d-4442-8d3a-e0790abeb383";
		/// <summary>
		/// Computer IDs marked to appear on the listing; Process adds an ID only when it is absent,
		/// so toggling keeps one copy per ID.
		/// </summary>
		[JsonProperty] public SConcurrentBag<Guid> Entries;		
		public override bool Hidden => true;

		public BBSList(FileHandle<BBS> bbs, Guid id) : base(bbs, id)
		{
			// Both constructors create Entries so the Contains calls in Draw and Process never see
			// null; on deserialization the saved set replaces it afterwards.
			InitProperties();
		}

		[JsonConstructor]
		private BBSList() : base()
		{ 
			InitProperties();
		}

		private void InitProperties()
		{
			Entries = new SConcurrentBag<Guid>();
		}

		/// <summary>
		/// Seeds every key that Select, Draw and Process cast out of values, so it must run before
		/// them.
		/// </summary>
		void BBS.IConfigurable.Init(Program program, SConcurrentDictionary<string, object> values)
		{
			var bbses = new List<List<string>>();
			var menuButtons = new List<ButtonAttribute>();
			// Widths line up with the five fields of each row Draw builds; the GUID column has
			// width 0, so the ID stays in each row for lookup without taking screen space.
			var selectColsRegular = new List<TableColAttribute>() 
			{ 
				// Name
				new TableColAttribute(35, new KVideo.TextAttribute(Color16.White, Color16.Blue)),
				// Number
				new TableColAttribute(18, new KVideo.TextAttribute(Color16.White, Color16.Blue)), 
				// Type
				new TableColAttribute(13, new KVideo.TextAttribute(Color16.White, Color16.Blue)),
				// Show
				new TableColAttribute(8, new KVideo.TextAttribute(Color16.White, Color16.Blue)),
				// GUID
				new TableColAttribute(0, new KVideo.TextAttribute(Color16.White, Color16.Blue))
			};

			// Same widths as the regular columns, drawn in light yellow for the highlighted row.
			var selectColsSelected = new List<TableColAttribute>()
			{
				new TableColAttribute(35, new KVideo.TextAttribute(Color16.LtYellow, Color16.Blue)),
				new TableColAttribute(18, new KVideo.TextAttribute(Color16.LtYellow, Color16.Blue)),
				new TableColAttribute(13, new KVideo.TextAttribute(Color16.LtYellow, Color16.Blue)),
				new TableColAttribute(8, new KVideo.TextAttribute(Color16.LtYellow, Color16.Blue)),
				new TableColAttribute(0, new KVideo.TextAttribute(Color16.LtYellow, Color16.Blue)),
			};

			var selectBoxRegular = new BoxAttributes(
				76, 8,
				new KVideo.TextAttribute(Color16.White, Color16.Blue),
				0, null, null, false, null, 3, 9);

			var selectAttrs = new SelectAttributes(
				selectBoxRegular, bbses,
				Color16.Cyan, selectColsRegular, selectColsSelected);

			values["bbses"] = bbses;
			values["bbsSelectAttrs"] = selectAttrs;
			values["menuButtons"] = menuButtons;
			// The empty GUID stands for no active board until Draw picks one from the table.
			values["activeBBS"] = new Guid();
			values["sortCol"] = 0;
		}

		void BBS.IConfigurable.Select(Program program, SConcurrentDictionary<string, object> values)
		{
			UserLib userLib = program.UserLib;
			List<ButtonAttribute> menuButtons = (List<ButtonAttribute>) values["menuButtons"];

			program.DefaultStatus = "Configure BBS Listing";

			userLib.Input.RegisterKeyboardCallback(
				program.VThread, false, false,
				KeyCode.F2, (vthread =>
				{
					program.OpenHelp(Guid.Parse("69266acc-a274-4faa-89bf-e9d55d04c3c4"));
				}), VThread.RelayType.None);

			// Indexes menuButtons[0] and [1], so Draw must already have filled the list or these
			// lookups throw.
			userLib.Input.RegisterHoverCallback(
				program.VThread, menuButtons[0].Rect,
				(vthread =>
				{
					userLib.Forms.DrawStatus("Show board on BBS list");
				}),
				(vthread => program.ResetStatus()), VThread.RelayType.Parent);
			
			userLib.Input.RegisterHoverCallback(
				program.VThread, menuButtons[1].Rect, 
				(vthread =>
				{
					userLib.Forms.DrawStatus("Change sort column for BBS list");
				}), 
				(vthread => program.ResetStatus()), VThread.RelayType.Parent);
		}

		void BBS.IConfigurable.Draw(Program program, SConcurrentDictionary<string, object> values)
		{
			var userLib = program.UserLib;
			var bbses = (List<List<string>>) values["bbses"];
			var selectAttrs = (SelectAttributes) values["bbsSelectAttrs"];
			List<ButtonAttribute> menuButtons = (List<ButtonAttribute>) values["menuButtons"];
			Guid activeBBS = (Guid) values["activeBBS"];
			
			int sortCol = (int) values["sortCol"];

			try
			{
				userLib.Forms.DrawLineVert(24, 6, 8, ANSI.LineType.Single,
					new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), ANSI.LineType.Double, ANSI.LineType.Single);

				userLib.Forms.DrawLineHoriz(1, 17, 78, ANSI.LineType.Single,
					new KVideo.TextAttribute(Color16.LtGray, Color16.Blue), ANSI.LineType.Double, ANSI.LineType.Double);

				// The table is rebuilt from the phone directory on every draw, so the Show column
				// always reflects the current Entries set.
				bbses.Clear();

				// Row 0 is the header and data rows start at index 1, which is why the selection
				// lookup below adds one.
				bbses.Add(new List<string>{ "Name", "Number", "Type", "Show", "" });

				foreach (var computerID in BBS.Value.Computer.Character.PhoneDirectory)
				{
					Computer computer = Computer.Computers[computerID];
					string show = Entries.Contains(computerID) ? "Yes" : "No";

					bbses.Add(new List<string>()
					{
						computer.BBS.Value.BBSName, computer.PhoneNumber,
						computer.BBS.Value.BBSType, show,
						computerID.ToString()
					});
				}

				// SortTable returns a list that replaces bbses, so the finally block stores that
				// list back into values.
				bbses = userLib.Forms.SortTable(bbses, sortCol, true);

				// Clamps the selection to the data rows: with 3 boards the table has 4 rows and
				// SelectRow is limited to 0..2, and with no boards it becomes 0.
				selectAttrs = selectAttrs.Copy(selectRow: Math.Max(0, Math.Min(selectAttrs.SelectRow, bbses.Count - 2)));

				// Reads the GUID column of the highlighted data row; when only the header is left,
				// the empty GUID is used.
				activeBBS = bbses.Count > 1 ? Guid.Parse(bbses[selectAttrs.SelectRow + 1][4]) : new Guid();
				selectAttrs = selectAttrs.Copy(table: bbses);

				userLib.Forms.DrawSelect(selectAttrs);

				menuButtons.Clear();
				// The first button's label follows whether the active board is listed, and the
				// button is disabled when there are no data rows.
				menuButtons.Add(new ButtonAttribute(Entries.Contains(activeBBS) ? "Hide" : "Show", 2, false, false, disabled: bbses.Count < 2));
				menuButtons.Add(new ButtonAttribute("Sort", 0, false, false));

				userLib.Video.RunLocked(() =>
				{
					userLib.Forms.DrawButtons(19, menuButtons, 4);
				});
			}
			finally
			{
				// Writes back even if drawing throws, because selectAttrs and bbses are new
				// objects that later calls read from values.
				values["bbses"] = bbses;
				values["bbsSelectAttrs"] = selectAttrs;
				values["activeBBS"] = activeBBS;
				values["sortCol"] = sortCol;
			}
		}

		bool BBS.IConfigurable.Process(Program program, SConcurrentDictionary<string, object> values, KInput.InputEvent inputEvent)
		{
			UserLib userLib = program.UserLib;
			VProcess vprocess = program.VProcess;
			
			List<List<string>> bbses = (List<List<string>>) values["bbses"];
			SelectAttributes selectAttrs = (SelectAttributes) values["bbsSelectAttrs"];
			List<ButtonAttribute> menuButtons = (List<ButtonAttribute>) values["menuButtons"];
			Guid activeBBS = (Guid) values["activeBBS"];
			
			int sortCol = (int) values["sortCol"];
			
			var buttons = ButtonAttribute.GenList(new List<string> {"OK", "Cancel"});

			try
			{
				// A handled select event ends processing, and the updated attributes are still
				// saved by the finally block.
				bool select = userLib.Forms.ProcessSelect(inputEvent, selectAttrs, out var result);
				selectAttrs = result.SelectAttributes;

				if (select)
				{
					return true;
				}
						
				int button_result = CheckButtons(inputEvent, menuButtons);

				// A negative result means no menu button was hit, so the event is reported as
				// unhandled.
				if (button_result < 0)
				{
					return false;
				}

				// Button 0 toggles the board that Draw last recorded as active.
				if (button_result == 0)
				{
					if (Entries.Contains(activeBBS))
					{
						Entries.Remove(activeBBS);
					}
					else
					{
						Entries.Add(activeBBS);
					}
				}

				if (button_result == 1)
				{
					// Cycles through the first four columns (for example 3 becomes 0), so the GUID
					// column is never the sort key.
					sortCol = (sortCol + 1) % 4;
				}
				
				return true;
			}
			finally
			{
				// bbses is not written back here because the next Draw rebuilds it.
				values["bbsSelectAttrs"] = selectAttrs;
				values["activeBBS"] = activeBBS;
				values["sortCol"] = sortCol;
			}
		}

		public override void Main(VThread vthread)
		{
		}

		public override void AddFinalize()
		{
			base.AddFinalize();
			// Publishes a handle to this module's file under the BBS Listing key.
			BBS.Value.ConfigureCallbacks["BBS Listing"] = 
				((File)BBS.Value.Computer.VFS.GetNode(ModulePath)).GetHandle<BBSList>();
		}
	}
}
