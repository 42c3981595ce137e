/*
 * Holds a board's contract listings: available contracts keyed by ID and completed ones in a
 * nested map. Both are created empty by each constructor and serialized through their JsonProperty
 * fields. Main shows Menu and then starts the Logout page module, so the session ends once the
 * menu returns.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using static VFS;

// Bulletin Board System (BBS)
public partial class BBS {
	public partial class Service {
		[JsonObject(MemberSerialization.OptIn)]
		public partial class Contracts: Module {
			public const float EXPIRE_AGE = 7;
			public const int AVAIL_MIN = 4;
			public const int QUAL_MIN = 2;
			public const int IDEA_MAX = 41;
			public const float IDEA_PROB = 0.005f;
			[JsonProperty]
			private SConcurrentDictionary<Guid, Contract> _available;
			[JsonProperty]
			private SConcurrentDictionary<Guid, SConcurrentDictionary<Guid, Contract>> _completed;
			public override bool NetworkCompatible => false;
			public Contracts(FileHandle<BBS> bbs, Guid id): base(bbs, id) {
				InitProperties();
			}
			[JsonConstructor]
			private Contracts() {
				InitProperties();
			}
			private void InitProperties() {
				_available = new SConcurrentDictionary<Guid, Contract>();
				_completed = new SConcurrentDictionary<Guid, SConcurrentDictionary<Guid, Contract>>();
			}
			public override void Main(VThread vthread) {
				UserLib userLib = vthread.VProcess.UserLib;
				Menu(vthread);
				vthread.VProcess.StartModule(BBS.Value.GetPage("Logout"), vthread);
			}
		}
	}
}
