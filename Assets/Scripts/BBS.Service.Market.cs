using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using static VFS;

/// <summary>
/// BBS service for <c>Market</c>.
/// </summary>
public partial class BBS
{
	public partial class Service
	{
		/// <summary>
		/// Virtual marketplace for hardware.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)] public partial class Market : Module
		{
			/// <summary>
			/// Static descriptions of hardware in the form of {"HardwareName", {"Name", "Type", ..., "Description"}}
			/// </summary>
			public static SConcurrentDictionary<string, List<string>> Descriptions { get; private set; } = new SConcurrentDictionary<string, List<string>>();

			/// <summary>
			/// Constant starting prices of all hardware components
			/// </summary>
			public static SConcurrentDictionary<string, List<int>> PricesBase { get; private set; } = new SConcurrentDictionary<string, List<int>>();

			/// <summary>
			/// Saved porportional price for hardware in the form of {"HardwareName", ...(# of components)}
			/// </summary>
			[JsonProperty] public SConcurrentDictionary<string, List<double>> PricesRate { get; private set; }

			public override bool NetworkCompatible { get => false; }

			/// <summary>
			/// Export hardware JSON asset
			/// </summary>
			public static void ExportHardware()
			{
				string path;

				// Written into the Resources/Static folder under DataPath so ImportHardware can
				// load the same files through Resources.Load, which takes the path without
				// extension.
				path = Path.Combine( UGame.DataPath, $"Resources/Static", $"HardwareDescriptions.txt" );
				System.IO.File.WriteAllText( path, JsonConvert.SerializeObject( Descriptions ) );

				path = Path.Combine( UGame.DataPath, $"Resources/Static", $"HardwarePrices.txt" );
				System.IO.File.WriteAllText( path, JsonConvert.SerializeObject( PricesBase ) );
			}

			/// <summary>
			/// Import hardware JSON asset
			/// </summary>
			public static void ImportHardware()
			{
				TextAsset asset = ( TextAsset ) UnityEngine.Resources.Load( $"Static/HardwareDescriptions" );
				// Import replaces the static dictionaries wholesale rather than merging them.
				Descriptions = JsonConvert.DeserializeObject<SConcurrentDictionary<string, List<string>>>( asset.text );

				asset = ( TextAsset ) UnityEngine.Resources.Load( $"Static/HardwarePrices" );
				PricesBase = JsonConvert.DeserializeObject<SConcurrentDictionary<string, List<int>>>( asset.text );
			}

			/// <summary>
			/// Get hardware descriptions
			/// </summary>
			/// <param name="category"></param>
			/// <param name="id"></param>
			/// <returns></returns>
			public static string[] GetDescription( string category, int id )
			{
				// Each entry is a ':'-separated string; callers read [0] and [1].
				return Descriptions[category][id].Split( ':' );
			}

			public Market( VFS.FileHandle<BBS> bbs, Guid id ) : base( bbs, id )
			{
				InitProperties();
			}

			[JsonConstructor]
			private Market()
			{
				InitProperties();
			}
			private void InitProperties()
			{
				// Starts empty in both constructors. On load, the saved PricesRate then replaces
				// it. GetPrice needs Maintenance to have filled a category first.
				PricesRate = new SConcurrentDictionary<string, List<double>>();
			}

			public override void Main( VThread vthread )
			{
				UserLib sh = vthread.VProcess.UserLib;

				Menu( vthread );
				ShowLogoff( vthread );
			}

			public override void Maintenance(UGame.MaintenanceType maintType)
			{
				// Update dynamic prices seasonally
				foreach ( var category in PricesBase.Keys )
				{
					// Rates are rebuilt from scratch with one entry per base price, keeping
					// indexes aligned with PricesBase.
					PricesRate[category] = new List<double>();

					for ( int i = 0; i < PricesBase[category].Count; i++ )
					{
						// Adjust by up to x% either way from time to time
						PricesRate[category].Add( UGame.RNG.Next( -20, 20 ) / 100.0 );
					}
				}
			}

			public int GetPrice( string category, int id )
			{
				double price = PricesBase[category][id];
				price *= 1 + PricesRate[category][id];

				// The cast truncates. For example, a base of 200 at +0.07 gives 214.0 → 214, and
				// 199 at +0.13 gives 224.87 → 224.
				return (int)price;
			}
		}
	}
}
