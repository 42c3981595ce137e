/*
 * Charges callers a daily fee before they can log in to the board. Login lets the sysop, free
 * boards and characters already in Payments straight through. Otherwise it shows the price, asks
 * for confirmation and calls BuyDay, which moves the funds and records the payer. Maintenance
 * empties Payments, so each paid access lasts until the next maintenance pass.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

using Newtonsoft.Json;
using static VFS;

// Bulletin Board System (BBS)
public partial class BBS {
	[JsonObject(MemberSerialization.OptIn)]
	public class Payment: Module {
		public const string RECIPE_GUID = "f828e1bf-dbd8-4a97-821e-23493f331e41";
		[JsonProperty]
		public SConcurrentBag<Guid> Payments { get; private set; }
		[JsonProperty]
		public int Cost { get; set; }
		public override bool Hidden => true;
		public Payment(FileHandle<BBS> bbs, Guid id): base(bbs, id) {
			InitProperties();
		}
		[JsonConstructor]
		private Payment() {
			InitProperties();
		}
		private void InitProperties() {
			Cost = 0;
			Payments = new SConcurrentBag<Guid>();
		}
		public override void Main(VThread vthread) {
		}
        public bool Login(VThread vthread) {
			UserLib userLib = vthread.VProcess.UserLib;
			if (CharacterPaid(userLib.BBS.GetCurrentUserID())) {
				return true;
			}
			ShowTitle(vthread, BBS.Value.BBSName);
			userLib.Client.Video.Print($"<<P:0:7>><<J:C>>Cost for current day access: ${BBS.Value.Cost}\n\n");
			// Both the decline path and the insufficient-funds path fall through to the goodbye
			// message and return false.
			if (ConfirmPrompt(vthread, "<<J:C>>Purchase? (Y/N)\n\n")) {
				if (BuyDay(userLib.BBS.GetCurrentUserID())) {
					userLib.Client.Video.Print("<<J:C>>Day access purchased!\n\n");
					userLib.BBS.DisplayContinue();
					return true;
				} else {
					userLib.Client.Video.Print("<<L:ltred:black:1>><<J:C>>Insufficient funds!\n\n");
				}
			} else {
				userLib.Client.Video.Print("<<L:ltred:black:1>><<J:C>>Purchase declined\n\n");
			}
			userLib.Client.Video.Print("<<L:white:black:1>><<J:C>>Thank you for calling!\n\n");
			return false;
		}
		public override void Maintenance(UGame.MaintenanceType maintType) {
			Payments.Clear();
		}
		public bool CharacterPaid(Guid character) {
			if (
				BBS.Value.GetSysopID() == character ||
				BBS.Value.Cost == 0
			) {
				return true;
			}
			return Payments.Contains(character);
		}
		/// <summary>
		/// The caller is debited first, and if that fails nothing else changes and false is
		/// returned. Only after a successful debit is the board owner's character credited, the
		/// revenue logged and the payer added to Payments.
		/// </summary>
		private bool BuyDay(Guid character) {
			Character characterInstance = Character.Characters[character];
			if (!characterInstance.SetFunds(-BBS.Value.Cost, true)) {
				return false;
			}
			BBS.Value.Computer.Character.SetFunds(BBS.Value.Cost, true);
			BBS.Value.RegisterRevenue(character, BBS.Value.Cost, RevenueType.Login);
			Payments.Add(character);
			return true;
		}
	}
}
