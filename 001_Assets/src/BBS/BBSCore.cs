using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using static VFS;

// The BBS itself: its settings, users, modules and pages, stored in its computer's VFS at /System/BBS.
[JsonObject(MemberSerialization.OptIn)]
public partial class BBS : BBS.IConfigurable
{
    void IConfigurable.Init(Program program, SConcurrentDictionary<string, object> values)
    {
        values["fields"] = new Dictionary<string, Rect>
        {
            ["name"] = new Rect(13, 9, 26, 1),
            ["mode"] = new Rect(56, 9, 14, 1),
            ["handle"] = new Rect(13, 11, 16, 1),
            ["password"] = new Rect(56, 11, 16, 1),
            ["time"] = new Rect(13, 13, 6, 1),
            ["cost"] = new Rect(56, 13, 8, 1),
            ["ringer"] = new Rect(13, 15, 10, 1),
        };
    }

    void IConfigurable.Select(Program program, SConcurrentDictionary<string, object> values)
    {
        program.DefaultStatus = "Configure BBS Options";
    }
}
