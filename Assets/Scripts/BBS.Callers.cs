/*
 * Adds the Callers BBS module constructor, which calls InitProperties after the base module
 * constructor.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using UnityEngine;
using static VFS;

public partial class BBS
{
	[JsonObject(MemberSerialization.OptIn)]
	public partial class Callers : BBS.Module
	{
		public Callers(FileHandle<BBS> bbs, Guid id) : base(bbs, id)
		{
			InitProperties();
		}
	}
}
