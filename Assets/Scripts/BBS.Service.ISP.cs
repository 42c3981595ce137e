using System;
using System.Linq;
using Newtonsoft.Json;

/// <summary>
/// BBS service for <c>ISP</c>.
/// </summary>
public partial class BBS
{
	public partial class Service
	{
		/// <summary>
		/// Allows the player to link to other networked computers at a price. Entry node to the Internet
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)] public class ISP : Module
		{
			/// <summary>
			/// Override format to a common standard
			/// </summary>
			private new const string _initFormat = "<<S:ltgreen:black:1>><<P:0:0>>";

			public ISP(VFS.FileHandle<BBS> bbs, Guid id) : base(bbs, id) { }

			[JsonConstructor]
			private ISP() { }

			public override void Main(VThread vthread)
			{
				UserLib sh = vthread.VProcess.UserLib;
				
				sh.Client.Video.Print( $"<<S:ltgreen:black:1>><<P:0:0>><<C:1>>You have reached " + BBS.Value.BBSName + "<<C:0>>\n\n\n" );

				sh.Client.Video.Print( $"Detecting your phone number from ANI...  " ); sh.Client.Utils.Sleep( 2000 );
				sh.Client.Video.Print( $"{(global::Computer.Computers[sh.Client.Owner.ComputerID].PhoneNumber)}\n\n" );

				sh.Client.Video.Print( $"Please wait while we verify your account standing...  " ); sh.Client.Utils.Sleep( 2000 );
				sh.Client.Video.Print( $"Account verified!\n\n" );

				sh.Client.Video.Print( $"Enter destination hostname: " );

				string destination = sh.Client.Input.GetInput();

				sh.Client.Video.Print( $"\nConnecting...\n" );
				// If the connection attempt fails, Main returns at once and the mirror flag is
				// left as it was.
				if ( !sh.Network.ClientConnect( destination ) ) return;

				sh.Client.Video.Print( $"\nConnected\n" );
				// Mirroring stays off while both ends start network interop. The client side
				// starts first with a default ID; the server side follows with this module's ID.
				// Mirroring is turned back on afterwards.
				sh.SendMirror = false;
				sh.Client.Network.DataConnectH( destination );
				sh.Client.Utils.StartInterop( Interop.InteropType.Network, default, null, false );
				sh.Utils.StartInterop( Interop.InteropType.Network, ID, null, true );
				sh.SendMirror = true;
			}
		}
	}
}
