/*
 * Flattens a page's menu tree into a list of destinations, each naming a target module and the key
 * sequence that reaches it. GenNavigation recurses depth-first and shares one visited list across
 * the walk, so each page is expanded once and cycles end.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using static System.ValueTuple;

using Newtonsoft.Json;

using UnityEngine.Rendering.PostProcessing;

// Bulletin Board System (BBS)
public partial class BBS {
	public partial class Page: Module {
		public enum PageType {
			Menu        = 0,
			Splash      = 1,
			Login       = 2,
			Logout      = 3,
		}
		public List<Destination> GenNavigation(List<Module> visited = null) {
			if (visited == null) visited = new List<Module>();
			List<Destination> mapping = new List<Destination>();
			visited.Add(this);
			foreach (char key in MenuOptions.Keys) {
				// Only options whose value is exactly a Page recurse; subclasses of Page fall to
				// the else branch and are listed as plain modules.
				if (MenuOptions[key].Item1.Value.GetType() == typeof(Page)) {
					Page page = (Page)MenuOptions[key].Item1.Value;
					if (!visited.Contains(page)) {
						List<Destination> results = page.GenNavigation(visited);
						foreach (Destination result in results) {
							// Prefixes the option key, so option '2' leading to a sub-page whose
							// option '5' is a module yields keys "25".
							result.Keys = key + result.Keys;
							mapping.Add(result);
						}
					}
				} else {
					Module module = MenuOptions[key].Item1.Value;
					mapping.Add(new Destination(module.ID, null, key.ToString()));
				}
			}
			if (Type == PageType.Logout) {
				mapping.Add(new Destination(Guid.Empty, null, "0"));
			}
			// The first entry with an empty module ID and no descriptor, such as Logout's "0", is
			// moved to the end of the list.
			Destination back = mapping
				.Where(x => x.ModuleID == Guid.Empty && x.Descriptor == null)
				.FirstOrDefault();
			if (mapping.Remove(back))
				mapping.Add(back);
			return mapping;
		}
	}
}
