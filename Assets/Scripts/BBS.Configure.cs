/*
 * The partial BBS class drives a board's configuration screen, its daily maintenance, its module
 * and page registries, login sessions, revenue records, module data files and call statistics.
 * Draw and Process both read the same "fields" dictionary of Rects from values. Every key that
 * Process handles ("name", "mode", "handle", "password", "time", "cost", "ringer") must have an
 * entry there, or the lookup throws. Login, logout and simulated logins all update Users and
 * SessionHistory under _loginLock, so they never interleave. The statistics methods then read
 * SessionHistory and RevenueHistory.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using static VFS;

public partial class BBS : BBS.IConfigurable
{
    /// <summary>
    /// Paints each label at a fixed position and its value at the field's Rect. Each value area is
    /// first filled with Cols '\0' characters, and the negated width is passed to the R tag before
    /// the value is printed.
    /// </summary>
    void IConfigurable.Draw(Program program, SConcurrentDictionary<string, object> values)
    {
        var userLib = program.UserLib;
        var fields = (Dictionary<string, Rect>)values["fields"];

        // LINES
        userLib.Forms.DrawLineVert(24, 6, 8, ANSI.LineType.Single, new KVideo.TextAttribute(Color16.LtGray, Color16.Blue, KVideo.TextAttribute.TextVisibility.Solid), ANSI.LineType.Double, ANSI.LineType.Single);

        // BBS NAME
        userLib.Video.Print(string.Format("<<P:3:9>><<A:ltyellow:blue>>BBS Name:<<P:{0}:{1}>><<A:white:black>>{2}<<R:-{3}:0>><<A:white:black>>{4}", fields["name"].X, fields["name"].Y, new string('\0', fields["name"].Cols.Value), fields["name"].Cols, BBSName));
        // The select-list fields (mode, cost, ringer) fill only Cols-1 cells and end with a gray
        // \x1F glyph. These are the three fields Process edits through ShowSelectDialog.
        userLib.Video.Print(string.Format("<<P:42:9>><<A:ltyellow:blue>>Current Mode:<<P:{0}:{1}>><<A:white:black>>{2}<<A:gray:black>>\x1F<<R:-{3}:0>><<A:white:black>>{4}", fields["mode"].X, fields["mode"].Y, new string('\0', fields["mode"].Cols.Value - 1), fields["mode"].Cols, CurrentMode));
        userLib.Video.Print(string.Format("<<P:3:11>><<A:ltyellow:blue>>Handle:<<P:{0}:{1}>><<A:white:black>>{2}<<R:-{3}:0>><<A:white:black>>{4}", fields["handle"].X, fields["handle"].Y, new string('\0', fields["handle"].Cols.Value), fields["handle"].Cols, Computer.Character.Username));
        // A fixed run of asterisks is printed, so the stored password is never drawn.
        userLib.Video.Print(string.Format("<<P:42:11>><<A:ltyellow:blue>>Password:<<P:{0}:{1}>><<A:white:black>>{2}<<R:-{3}:0>><<A:white:black>>{4}", fields["password"].X, fields["password"].Y, new string('\0', fields["password"].Cols.Value), fields["password"].Cols, "**********"));
        userLib.Video.Print(string.Format("<<P:3:13>><<A:ltyellow:blue>>Time/Day:<<P:{0}:{1}>><<A:white:black>>{2}<<R:-{3}:0>><<A:white:black>>{4}", fields["time"].X, fields["time"].Y, new string('\0', fields["time"].Cols.Value), fields["time"].Cols, TimeDay));
        // Cost 0 prints "None". Any other value uses the custom format "$0.00", so a Cost of 2
        // prints "$2.00".
        userLib.Video.Print(string.Format("<<P:42:13>><<A:ltyellow:blue>>Cost/Day:<<P:{0}:{1}>><<A:white:black>>{2}<<A:gray:black>>\x1F<<R:-{3}:0>><<A:white:black>>{4}", fields["cost"].X, fields["cost"].Y, new string('\0', fields["cost"].Cols.Value - 1), fields["cost"].Cols, Cost == 0 ? "None" : string.Format("{0:$0.00}", Cost)));
        userLib.Video.Print(string.Format("<<P:3:15>><<A:ltyellow:blue>>Ringer:<<P:{0}:{1}>><<A:white:black>>{2}<<A:gray:black>>\x1F<<R:-{3}:0>><<A:white:black>>{4}", fields["ringer"].X, fields["ringer"].Y, new string('\0', fields["ringer"].Cols.Value - 1), fields["ringer"].Cols, Ringer ? "Enabled" : "Disabled"));
    }

    /// <summary>
    /// Returns true once a click inside one field's Rect has been handled, and false if no field
    /// was hit. Each field's closure returns true when editing is finished (saved or cancelled) and
    /// false to show its dialog again after an error message.
    /// </summary>
    bool IConfigurable.Process(Program program, SConcurrentDictionary<string, object> values, KInput.InputEvent inputEvent)
    {
        var vprocess = program.VProcess;
        var userLib = program.UserLib;
        var fields = (Dictionary<string, Rect>)values["fields"];

        // GENERATE COMMON VARIABLES
        var errorButtons = UserLib.ButtonAttribute.GenList(new List<string> { "OK" });
        var fieldFuncs = new Dictionary<string, Func<bool>>();
        // This is shared by every input closure. Each closure reads it right after StartMethod
        // returns, so the dialog's result must already be stored by then.
        string retStr = null;

        // BBS NAME
        fieldFuncs["name"] = () =>
        {
            // A cancelled dialog leaves retStr null. The text is limited to MAX_BBSNAME characters
            // and starts as the current name.
            vprocess.StartMethod(vthread => retStr = userLib.Forms.ShowInputDialog(Styles.InputBoxAttributes, "Enter BBS Name", null, BBSName, MAX_BBSNAME));

            // EXIT IF USER CANCELED DIALOG
            if (retStr == null)
            {
                return true;
            }

            // ERROR IF INVALID INPUT
            else if (retStr == "")
            {
                vprocess.StartMethod(vthread => userLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Invalid BBS name!", errorButtons));
                // Returning false makes the retry loop below call this closure again, which
                // reopens the input dialog.
                return false;
            }
            else
            {
                BBSName = retStr;
                return true;
            }
        };

        // CURRENT MODE
        fieldFuncs["mode"] = () =>
        {
            var modeTable = new List<List<string>>
            {
                new List<string> { "Normal" },
                new List<string> { "Maintenance" }
            };

            var modeCols = new List<UserLib.TableColAttribute>
            {
                new UserLib.TableColAttribute(14, new KVideo.TextAttribute(Color16.White, Color16.Cyan, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Left)
            };

            var modeButtons = UserLib.ButtonAttribute.GenList(new List<string> { "OK", "Cancel" });

            var modeSelectAttrs = new UserLib.SelectAttributes(Styles.SmSelectBoxAttributes.Copy(title: "Select Mode"), modeTable, Color16.Blue, modeCols, null, 1, 0, (int)CurrentMode, 0, false);
            var modeSelectResult = new UserLib.SelectResult { SelectAttributes = modeSelectAttrs };
            vprocess.StartMethod(vthread => modeSelectResult = userLib.Forms.ShowSelectDialog(modeSelectAttrs, modeButtons));

            if (modeSelectResult.Confirmed)
            {
                // The mode changes only when the dialog is confirmed. Cancel keeps the current
                // mode.
                CurrentMode = (Mode)modeSelectResult.SelectAttributes.SelectRow;
            }

            return true;
        };

        // HANDLE
        fieldFuncs["handle"] = () =>
        {
            // The handle is at most 16 characters and is written straight to the computer's
            // character.
            vprocess.StartMethod(vthread => retStr = userLib.Forms.ShowInputDialog(Styles.InputBoxAttributes, "Enter online handle", null, Computer.Character.Username, 16));

            // EXIT IF USER CANCELED DIALOG
            if (retStr == null)
            {
                return true;
            }

            // ERROR IF INVALID INPUT
            else if (retStr == "")
            {
                vprocess.StartMethod(vthread => userLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Invalid online handle!", errorButtons));
                return false;
            }
            else
            {
                Computer.Character.Username = retStr;
                return true;
            }
        };

        // PASSWORD
        fieldFuncs["password"] = () =>
        {
            // Input is masked with "*" and starts empty, so the old password is never shown in the
            // dialog.
            vprocess.StartMethod(vthread => retStr = userLib.Forms.ShowInputDialog(Styles.InputBoxAttributes, "Enter new password", "*", "", 16));

            // EXIT IF USER CANCELED DIALOG
            if (retStr == null)
            {
                return true;
            }

            // ERROR IF INVALID INPUT
            else if (retStr == "")
            {
                vprocess.StartMethod(vthread => userLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Invalid password!", errorButtons));
                return false;
            }
            else
            {
                Computer.Character.Password = retStr;
                return true;
            }
        };

        // TIME
        fieldFuncs["time"] = () =>
        {
            // The input width is the field's own Cols, and the pattern accepts digits only. That
            // leaves an empty string as the only non-numeric input that needs handling below.
            vprocess.StartMethod(vthread => retStr = userLib.Forms.ShowInputDialog(Styles.InputBoxAttributes, "Enter caller mins per day", null, TimeDay.ToString(), fields["time"].Cols, false, "^[0-9]*$"));

            // EXIT IF USER CANCELED DIALOG
            if (retStr == null)
            {
                return true;
            }

            // ERROR IF INVALID INPUT
            else if (retStr == "")
            {
                vprocess.StartMethod(vthread => userLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Invalid mins per day!", errorButtons));
                return false;
            }
            else
            {
                var time = int.Parse(retStr);
                // Digits such as "0" or "000" parse to 0 and are rejected here. "45" sets TimeDay
                // to 45 minutes.
                if (time < 1)
                {
                    vprocess.StartMethod(vthread => userLib.Forms.ShowQuestionDialog(Styles.ConfirmBoxAttributes, "Invalid mins per day!", errorButtons));
                    return false;
                }
                else
                {
                    TimeDay = time;
                    return true;
                }
            }
        };

        // COST
        fieldFuncs["cost"] = () =>
        {
            var costTable = new List<List<string>>
            {
                new List<string> { "None" }
            };

            var costCols = new List<UserLib.TableColAttribute>
            {
                new UserLib.TableColAttribute(14, new KVideo.TextAttribute(Color16.White, Color16.Cyan, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Left)
            };

            var costButtons = UserLib.ButtonAttribute.GenList(new List<string> { "OK", "Cancel" });

            var costSelectAttrs = new UserLib.SelectAttributes(Styles.SmSelectBoxAttributes.Copy(title: "Set Caller Cost"), costTable, Color16.Blue, costCols, null, 1, 0, Cost, 0, false);
            var costSelectResult = new UserLib.SelectResult { SelectAttributes = costSelectAttrs };

            // The paid rows are appended only when the Payment module is installed. Without it the
            // list offers only "None".
            if (Modules.ContainsKey(Payment.RECIPE_GUID))
            {
                for (var i = 1; i <= 3; i++)
                {
                    costTable.Add(new List<string> { string.Format("${0} / Day", i) });
                }
            }
            vprocess.StartMethod(vthread => costSelectResult = userLib.Forms.ShowSelectDialog(costSelectAttrs, costButtons));

            if (costSelectResult.Confirmed)
            {
                // Choosing "$2 / Day" (row 2) stores Cost 2, which Draw shows as "$2.00".
                Cost = costSelectResult.SelectAttributes.SelectRow;
            }

            return true;
        };

        // RINGER
        fieldFuncs["ringer"] = () =>
        {
            var ringerTable = new List<List<string>>
            {
                new List<string> { "Enabled" },
                new List<string> { "Disabled" }
            };

            var ringerCols = new List<UserLib.TableColAttribute>
            {
                new UserLib.TableColAttribute(14, new KVideo.TextAttribute(Color16.White, Color16.Cyan, KVideo.TextAttribute.TextVisibility.Solid), UserLib.TableColAttribute.TextAlignment.Left)
            };

            var ringerButtons = UserLib.ButtonAttribute.GenList(new List<string> { "OK", "Cancel" });

            var ringerSelectAttrs = new UserLib.SelectAttributes(Styles.SmSelectBoxAttributes.Copy(title: "Set Ringer"), ringerTable, Color16.Blue, ringerCols, null, 1, 0, Ringer ? 0 : 1, 0, false);
            var ringerSelectResult = new UserLib.SelectResult { SelectAttributes = ringerSelectAttrs };
            vprocess.StartMethod(vthread => ringerSelectResult = userLib.Forms.ShowSelectDialog(ringerSelectAttrs, ringerButtons));

            if (ringerSelectResult.Confirmed)
            {
                Ringer = ringerSelectResult.SelectAttributes.SelectRow == 0;
            }

            return true;
        };

        // PROCESS CLICK OF SELECTED FIELD
        foreach (var fieldFunc in fieldFuncs.Keys)
        {
            // Each field's Rect is tested against the input event with a pressed key carrying
            // KeyCode.None and "\0". Only the first field that matches is handled.
            if (UserLib.CheckRect(inputEvent, new KInput.KeyPressed(true, KeyCode.None, "\0"), fields[fieldFunc]))
            {
                // Runs the field's closure until it returns true, so invalid input keeps reopening
                // the dialog.
                while (true)
                {
                    try
                    {
                        if (fieldFuncs[fieldFunc]())
                        {
                            break;
                        }
                    }
                    finally
                    {
                        // DelLayer runs after every attempt, even one that throws, before the loop
                        // repeats or exits.
                        userLib.Video.DelLayer("overlay", -1);
                    }
                }
                return true;
            }
        }

        // NO FIELD CLICK FOUND
        return false;
    }

    /// <summary>
    /// Refills every user's allowance on each maintenance run. Then, for a player-owned board on
    /// Normal maintenance only, it charges the daily expense.
    /// </summary>
    public void Maintenance(UGame.MaintenanceType maintType)
    {
        // RESET TIME FOR USERS
        foreach (var user in Users.Values)
        {
            // The user matching the computer's own character, which the statistics treat as the
            // sysop, gets a full 24 hours. Everyone else gets TimeDay minutes.
            if (user.CharacterID == Computer.CharacterID)
            {
                user.TimeRemaining = new TimeSpan(24, 0, 0);
            }
            else
            {
                user.TimeRemaining = new TimeSpan(0, TimeDay, 0);
            }
        }

        if (Computer.Character.IsPlayer())
        {
            int fundsChange;

            // CHARGE FOR DAILY EXPENSES
            if (maintType == UGame.MaintenanceType.Normal)
            {
                // The value returned is used as the amount actually taken. -20 means the expense
                // was paid in full.
                fundsChange = Computer.Character.Funds.Set(-20, true, true, 0);
                // The unpaid part (20 + fundsChange) lowers Focus.MaxValue by MAINT_DURATION_MINS
                // per dollar. If the call returns -5, MaxValue drops by 15 × MAINT_DURATION_MINS.
                // A full payment gives 0 and changes nothing.
                Computer.Character.Focus.MaxValue -= (20 + fundsChange) * MAINT_DURATION_MINS; //15 minutes is maintenance period

                // NOTIFY USER IF ARREARS
                if (-20 != fundsChange)
                {
                    UGame.Instance.Notifications.Enqueue(new ValueTuple<string, string>("Can't pay daily expenses", "beep2"));
                }
            }
        }
    }

    /// <summary>
    /// With perform false, this only reports whether the recipe's module could be added. The
    /// product string is split on ':'. Its first part is the module GUID and the Modules key. An
    /// External module also takes the second part as a constructor argument.
    /// </summary>
    public bool AddModule(Guid recipeID, bool perform)
    {
        var recipe = Recipe.Recipes[recipeID];
        var product = recipe.GetProduct();
        var productArgs = product.Item2.Split(':');

        // RETURN FALSE IF ALREADY EXISTS
        if (Modules.ContainsKey(productArgs[0]))
        {
            // A module whose key is already present is never added twice, and false is returned.
            return false;
        }

        if (perform)
        {
            BBS.Module module = null;
            if (product.Item1 == typeof(BBS.External))
            {
                module = (BBS.Module)Activator.CreateInstance(product.Item1, _fileHandle, Guid.Parse(productArgs[0]), productArgs[1]);
            }
            else
            {
                module = (BBS.Module)Activator.CreateInstance(product.Item1, _fileHandle, Guid.Parse(productArgs[0]));
            }
            // The return value of TryAdd is not checked, so true is returned once construction
            // succeeds.
            Modules.TryAdd(productArgs[0], module, recipe.Size);
        }

        return true;
    }

    /// <summary>
    /// Pages are keyed by the page's ID string, not its name. AddPage never checks names, so
    /// duplicate names can exist.
    /// </summary>
    public Page AddPage(string name, Page.PageType pageType)
    {
        var page = new Page(this._fileHandle, name, pageType);
        Pages.TryAdd(page.ID.ToString(), page, 0);
        return page;
    }

    /// <summary>
    /// Scans every page and returns the first whose Name matches exactly, or null when none does.
    /// </summary>
    public Page GetPage(string name)
    {
        foreach (var fileHandle in Pages)
        {
            if (fileHandle.Value.Name == name)
            {
                return fileHandle.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Creates the User record on a first login and pushes the login time. It then records a new
    /// Session at the modem's connected speed, both in the history and as the active session for
    /// this terminal.
    /// </summary>
    public Session RegisterLogin(VThread vthread, Guid character)
    {
        lock (_loginLock)
        {
            if (!Users.ContainsKey(character))
            {
                Users[character] = new User(character, this);
            }

            Users[character].LoginHistory.Push(Clock.Game.Time);

            // CREATE NEW SESSION
            var session = new Session(character, vthread.VProcess.Modem.ConnectedSpeed);

            // REGISTER SESSION IN HISTORY and ADD TO ACTIVE SESSIONS
            SessionHistory.Push(session);
            // A second login from the same terminal replaces that terminal's active session entry.
            ActiveSessions[vthread.VProcess.Terminal] = session;

            // RETURN SESSION
            return session;
        }
    }

    /// <summary>
    /// Does nothing if the terminal has no active session. Otherwise it cancels and renews the
    /// session's logout token, saves the caller's remaining time and stamps the logout time.
    /// </summary>
    public void RegisterLogout(VThread vthread)
    {
        lock (_loginLock)
        {
            // RETURN IF COMPUTER NOT IN ACTIVE SESSIONS
            if (!ActiveSessions.TryGetValue(vthread.VProcess.Terminal, out var session))
            {
                return;
            }

            // CANCEL SESSION TOKEN
            session.LogoutToken.Cancel();
            // GetTimeRemaining runs on the next line while the session is still in ActiveSessions.
            // It is removed only at the end.
            session.ResetLogoutToken();

            // UPDATE USER TIME REMAINING
            Users[session.CharacterID].TimeRemaining = GetTimeRemaining(vthread);

            // SET SESSION LOGOUT, REMOVE FROM ACTIVE SESSIONS
            session.Logout = Clock.Game.Time;
            ActiveSessions.TryRemove(vthread.VProcess.Terminal, out _);
        }
    }

    /// <summary>
    /// Records a finished session with given times without touching ActiveSessions. The speed is
    /// CONNECT_SPEEDS at the lower of the two computers' "Modem" hardware levels, so levels 3 and 1
    /// give CONNECT_SPEEDS[1].
    /// </summary>
    public void SimulateLogin(Guid character, DateTime loginTime, DateTime logoutTime)
    {
        lock (_loginLock)
        {
            if (!Users.ContainsKey(character))
            {
                Users[character] = new User(character, this);
            }

            // ADD LOGIN
            Users[character].LoginHistory.Push(loginTime);

            // CREATE NEW SESSION
            var session = new Session(character, KModem.CONNECT_SPEEDS[Math.Min(this.Computer.Hardware["Modem"], Character.Characters[character].Computer.Hardware["Modem"])]);
            session.Login = loginTime;
            session.Logout = logoutTime;
            SessionHistory.Push(session);
        }
    }

    /// <summary>
    /// Revenue credited to the sysop's own ID is dropped. Every other call adds one entry to
    /// RevenueHistory.
    /// </summary>
    public void RegisterRevenue(Guid character, int amount, RevenueType type)
    {
        // SKIP REVENUE IF FOR SYSOP ID
        if (character == GetSysopID()) return;

        // CREATE NEW REVENUE ENTRY
        var revenue = new Revenue(character, amount, type);
        RevenueHistory.Push(revenue);
    }

    public void SaveModuleData(Module module, string name, object value, bool instance, bool overwrite = false)
    {
        // The instance flag chooses between the module's per-instance data directory and its
        // module-wide directory.
        var dataPath = instance ? module.InstanceDataPath : module.ModuleDataPath;
        var vfs = global::Computer.Computers[_computerID].VFS;
        var dataDir = (Directory)vfs.GetNode(dataPath);

        // ADD FILE
        dataDir.AddFile(name, value, 0, overwrite);
    }

    public object LoadModuleData(Module module, string name, bool instance)
    {
        var dataPath = instance ? module.InstanceDataPath : module.ModuleDataPath;
        var vfs = global::Computer.Computers[_computerID].VFS;
        var dataDir = (Directory)vfs.GetNode(dataPath);

        // GET FILE
        return dataDir.GetFile(name).Value;
    }

    public Module GetModule(Guid moduleID)
    {
        // The key is the GUID's string form. If TryGet leaves module null, the cast returns null.
        Modules.TryGet(moduleID.ToString(), out object module);
        return (Module)module;
    }

    public Guid GetModuleID(Module module)
    {
        return module.ID;
    }


    // STATISTICS HELPERS

    public List<ValueTuple<string, string>> GetStatistics(int range = -1)
    {
        // Range -1 covers all history, 0 covers calls since the previous 8:00 game time, and n > 0
        // covers the last n days. Caller time shows whole hours, then minutes and seconds, so 27 h
        // 5 min 3 s reads "27:05:03".
        var time = GetTotalTime(range);
        return new List<(string, string)>
        {
            ("Calls",               GetTotalCalls(range).ToString()),
            ("Calls / day",         GetAverageCalls(range).ToString("0.00")),
            ("Caller time",         string.Format("{0:00}:{1:mm\\:ss}", (int)time.TotalHours, time)),
            ("Caller time / day",   GetAverageTime(range).ToString()),
            ("Unique callers",      GetUniqueCallers(range).ToString()),
            ("New users",           GetNewCallers(range).ToString()),
            ("Revenue",             string.Format("${0}", GetTotalRevenue(range)))
        };
    }

    public int GetTotalCalls(int range = -1)
    {
        // Sysop sessions are never counted as calls.
        var sessionHistory = SessionHistory.Where(x => x.CharacterID != GetSysopID());

        if (range == 0)
        {
            // Range 0 keeps only logins after the most recent 8:00 mark, matching the "per day"
            // window.
            sessionHistory = sessionHistory.Where(x => x.Login > Clock.Game.TimePrevious(8, 0));
        }

        if (range > 0)
        {
            sessionHistory = sessionHistory.Where(x => x.Login > Clock.Game.Time.AddDays(-range));
        }

        // PROCESS SESSION HISTORY
        return sessionHistory.Count();
    }

    public float GetAverageCalls(int range = -1)
    {
        if (SessionHistory.Count == 0)
        {
            return 0.0f;
        }

        // CALCULATE DAYS
        var days = (int)(Clock.Game.Time - SessionHistory.Last().Login).TotalDays + 1;
        // Days counts whole days since the Login of SessionHistory.Last(), plus one, so 2.5 days
        // gives 3. Range -1 divides by those days, range 0 by 1, and others by min(range, days).
        // For example, range 7 with days 3 and 12 calls gives 4.00.
        float rangeDays = range == -1 ? days : range == 0 ? 1 : Math.Min(range, days);

        // CALCULATE CALLS
        return GetTotalCalls(range) / rangeDays;
    }
}
