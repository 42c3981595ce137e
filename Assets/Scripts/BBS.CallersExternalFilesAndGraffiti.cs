using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.IO;
using System.Runtime;
using System.Security.Cryptography;
using System.Timers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

#region BBS.Callers

public partial class BBS
{
    public partial class Callers : Module
    {
        /// <summary>
        /// Used when the module is rebuilt from JSON; the callers list keeps no stored state, so
        /// this only runs the empty property setup.
        /// </summary>
        [JsonConstructor]
        private Callers()
        {
            InitProperties();
        }

        private void InitProperties() { }

        /// <summary>
        /// Entry point when a caller opens the module; it only shows the recent-callers screen and
        /// returns after a key press.
        /// </summary>
        public override void Main(VThread vthread)
        {
            Menu(vthread);
        }

        /// <summary>
        /// Builds a table of up to ten recent non-sysop sessions, draws it under the "Recent
        /// Callers" screen, and waits for a key before returning.
        /// </summary>
        private void Menu(VThread vthread)
        {
            var userLib = vthread.VProcess.UserLib;

            // Five widths, one for each of the five columns in the header row and in each caller
            // row below.
            List<int> colWidths = new List<int> { 6, 20, 14, 14, 5 };
            List<UserLib.TableColAttribute> headerTextTableColAttributes =
                UserLib.TableColAttribute.GenList(colWidths, new KVideo.TextAttribute(Color16.LtYellow, Color16.Black), UserLib.TableColAttribute.TextAlignment.Left);
            // Each column gets its own colour, while the header row uses one colour across all
            // columns.
            List<UserLib.TableColAttribute> callerTextTableColAttributes = new List<UserLib.TableColAttribute>()
            {
                new UserLib.TableColAttribute(6, new KVideo.TextAttribute(Color16.LtGray, Color16.Black), UserLib.TableColAttribute.TextAlignment.Left),
                new UserLib.TableColAttribute(20, new KVideo.TextAttribute(Color16.LtCyan, Color16.Black), UserLib.TableColAttribute.TextAlignment.Left),
                new UserLib.TableColAttribute(14, new KVideo.TextAttribute(Color16.LtGreen, Color16.Black), UserLib.TableColAttribute.TextAlignment.Left),
                new UserLib.TableColAttribute(14, new KVideo.TextAttribute(Color16.White, Color16.Black), UserLib.TableColAttribute.TextAlignment.Left),
                new UserLib.TableColAttribute(5, new KVideo.TextAttribute(Color16.LtRed, Color16.Black), UserLib.TableColAttribute.TextAlignment.Left),
            };

            // Row 0 is the header; PrintTable is given separate attributes for it.
            List<List<string>> calls = new List<List<string>>();
            calls.Add(new List<string> { "#", "Caller", "Time", "Day", "Speed" });

            // Sessions by the sysop are dropped, and the rest are sorted newest login first so
            // that Take(10) below keeps the ten latest.
            var sessions = BBS.Value.SessionHistory
                .Where(x => x.CharacterID != BBS.Value.GetSysopID())
                .OrderByDescending(x => x.Login).ToList();
            // Numbers the rows by their place in the full history. For example, with 25 sessions
            // the ten shown are numbered 15 to 24; with 4 sessions the result is Max(0, -6) = 0,
            // so they are numbered 0 to 3.
            int i = Math.Max(0, sessions.Count - 10);
            // The ten newest sessions are re-sorted oldest first, so the numbering rises down the
            // table and the most recent caller comes last.
            foreach (var session in sessions.Take(10).OrderBy(x => x.Login))
            {
                // A difference of 0 days reads "Today", 1 reads "Yesterday", and any other count
                // reads, for example, "3 Days".
                var day = Clock.Game.DaysDifference(session.Login) == 0 ? "Today"
                    : Clock.Game.DaysDifference(session.Login) ==1 ? "Yesterday"
                    : $"{Clock.Game.DaysDifference(session.Login)} Days";
                
                calls.Add(new List<string>
                {
                    i.ToString(),
                    session.Character.Username,
                    session.Login.ToString("h:mm tt"),
                    day,
                    session.Speed.ToString()
                });
                i++;
            }

            // The titled screen is drawn first, and the table and prompt are then printed at fixed
            // positions on top of it.
            ShowScreen(vthread, "Recent Callers", Guid.Parse("e05bbe20-9d49-4fda-9777-8424d116785c"));

            // Display the caller table
            userLib.Client.Forms.PrintTable(calls, new Rect(11, 5, 58, 14), callerTextTableColAttributes, headerTextTableColAttributes, 3);

            // Move cursor down so that command prompt does not overlap
            userLib.Client.Video.Print($"<<P:0:23>>");

            // Wait for key before returning to previous menu
            BBS.Value.DisplayContinue(vthread);
        }
    }
}

#endregion

#region BBS.Externals

public partial class BBS
{
    [JsonObject(MemberSerialization.OptIn)]
    public partial class External : Module
    {
        [JsonProperty]
        public string ScriptName { get; private set; }

        /// <summary>
        /// createDir is passed as true, and the script name goes to the base constructor as well as
        /// being kept in ScriptName.
        /// </summary>
        public External(VFS.FileHandle<global::BBS> bbs, Guid id, string scriptName) : base(bbs, id,
            createDir: true, scriptName)
        {
            ScriptName = scriptName;
        }

        [JsonConstructor]
        private External()
        {
        }

        /// <summary>
        /// Clears the caller's screen and runs the Python script named by ScriptName through the
        /// interop layer.
        /// </summary>
        public override void Main(VThread vthread)
        {
            var userLib = vthread.VProcess.UserLib;
            userLib.Client.Video.ClearText(Styles.WhiteBlackTextAttributes);
            userLib.Client.Video.SetCursorPos(0, 0);
            
            UGame.Log($"Executing Python script: {ScriptName}", UGame.LogLevel.Debug, true);
            
            // On a modem connection, a single interop call with the script name is made through
            // the server-side library.
            if (userLib.Server.BBS.IsModemConnection())
            {
                userLib.Utils.StartInterop(Interop.InteropType.Python, ID, ScriptName);
            }
            else // Non-modem, need to set up both machines.
            {
                // Otherwise the server side is started first with no script name and a false flag,
                // then the client side is started with the script. ExecuteFinal runs in the
                // finally block even if either start throws.
                try
                {
                    userLib.Utils.StartInterop(Interop.InteropType.Python, ID, null, false);

                    userLib.Client.Utils.StartInterop(Interop.InteropType.Python, ID, ScriptName);
                }
                finally
                {
                    vthread.VProcess.Interop.ExecuteFinal();
                }
            }
        }
    }
}

#endregion

#region BBS.Files

public partial class BBS
{
    [JsonObject(MemberSerialization.OptIn)]
    public partial class Files : Module
    {
        /// <summary>
        /// Identifier constant exposed by this module; the module itself does not read it.
        /// </summary>
        public const string RECIPE_GUID = "1154397a-1fde-40e9-85fa-88cd0e093eec";
        /// <summary>
        /// Path of the directory on the BBS computer that holds the files offered for download. It
        /// is derived from InstanceDataPath in InitProperties.
        /// </summary>
        [JsonProperty] private string _filesPath;
        /// <summary>
        /// Shared price table loaded by ImportPrices. It serves as the fallback whenever a file
        /// name has no entry in this instance's Prices.
        /// </summary>
        public static SConcurrentDictionary<string, int> DefaultPrices { get; private set; }

        [JsonProperty]
        public SConcurrentDictionary<string, int> Prices { get; private set; }

        [JsonProperty]
        public SConcurrentQueue<(DateTime timestamp, Guid caller, VFS.File file)> History { get; private set; }

        /// <summary>
        /// Writes DefaultPrices as JSON to Resources/Static/FilePrices.txt under the data path.
        /// That is the same resource that ImportPrices later loads as "Static/FilePrices".
        /// </summary>
        public static void ExportPrices()
        {
            string path = System.IO.Path.Combine(UGame.DataPath, "Resources/Static", "FilePrices.txt");
            File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(DefaultPrices));
        }
        
        public static void ImportPrices()
        {
            // Load loose prices from file.
            TextAsset payload = (TextAsset)Resources.Load("Static/FilePrices");
            // Replaces the whole shared table; any prices set before the import are discarded.
            DefaultPrices = Newtonsoft.Json.JsonConvert.DeserializeObject<SConcurrentDictionary<string, int>>(payload
                .text);
        }

        /// <summary>
        /// InitProperties must run before AddDirectory, because it is what sets _filesPath.
        /// </summary>
        public Files(VFS.FileHandle<global::BBS> bbs, Guid id) : base(bbs, id, true, null)
        {
            InitProperties();
            VFS vfsBBS = Computer.Computers[BBS.Value._computerID].VFS;
            vfsBBS.AddDirectory(_filesPath, false);
        }

        /// <summary>
        /// Runs before Newtonsoft assigns the stored JSON properties, so the empty collections set
        /// up here are replaced by saved values when those are present.
        /// </summary>
        [JsonConstructor]
        private Files()
        {
            InitProperties();
        }

        private void InitProperties()
        {
            _filesPath = InstanceDataPath + "/files";
            Prices = new SConcurrentDictionary<string, int>();
            History = new SConcurrentQueue<(DateTime timestamp, Guid caller, VFS.File file)>();
        }

        public override void Main(VThread vthread)
        {
            var userLib = vthread.VProcess.UserLib;
            Menu(vthread);
        }

        /// <summary>
        /// Moves an existing file into the files directory under the same name, passing the license
        /// count on to MoveNode. No price is recorded, so the file sells at the default price.
        /// </summary>
        public void MoveFile(VFS.File file, int licenses)
        {
            VFS vfsBBS = this.BBS.Value.Computer.VFS;
            vfsBBS.MoveNode(file.Path, _filesPath + "/" + file.Name, licenses);
        }

        /// <summary>
        /// Installs the user file into the files directory. Any negative price leaves Prices
        /// untouched, so the file falls back to DefaultPrices or 0.
        /// </summary>
        public void AddUserFile(Guid fileID, int price)
        {
            VFS.File file = UserFile.InstallUserFile(fileID, BBS.Value.Computer.VFS, _filesPath);
            
            if(price >= 0)
                Prices[file.Name] = price;
        }

        /// <summary>
        /// Same as AddUserFile, but for a resource file installed with the given license count.
        /// Only the installed file is used from the returned tuple.
        /// </summary>
        public void AddResourceFile(Guid recipeID, int licenses, int price)
        {
            VFS.File file = Resource.InstallResourceFile(recipeID, BBS.Value.Computer.VFS, true, licenses, _filesPath).file;
            
            if(price >= 0)
                Prices[file.Name] = price;
        }

        /// <summary>
        /// Deletes the given number of licenses of the named file and also drops its price
        /// override.
        /// </summary>
        public void DelFile(string name, int licenses = 1)
        {
            VFS vfsBBS = this.BBS.Value.Computer.VFS;
            vfsBBS.DeleteNode(_filesPath + "/" + name, licenses);
            
            Prices.TryRemove(name, out _);
        }
        
        /// <summary>
        /// Reports licensed and unlicensed download totals for the same range, using the rules in
        /// GetNumDownloads.
        /// </summary>
        public override List<(string, string)> GetStatistics(int range = -1)
        {
            var stats = new List<(string item, string value)>();

            stats.Add((item: "Licensed downloads", value: this.GetNumDownloads(licensed: true, range).ToString()));
            stats.Add((item: "Unlicensed downloads", value: this.GetNumDownloads(licensed: false, range).ToString()));

            return stats;
        }

        /// <summary>
        /// Sums the license counts of downloaded copies rather than counting downloads. A range of
        /// 0 counts entries after Clock.Game.TimePrevious(), a positive range counts the last that
        /// many days, and any negative value counts the whole history. For example, range 7 keeps
        /// entries newer than the current game time minus 7 days.
        /// </summary>
        public int GetNumDownloads(bool licensed, int range = -1)
        {
            if (range == 0)
                return History.Where(x => x.file.Licensed == licensed && x.timestamp > Clock.Game.TimePrevious()).Sum(x => x.file.Licenses);
            else if (range > 0)
                return History.Where(x => x.file.Licensed == licensed && x.timestamp > Clock.Game.Time.AddDays(-range)).Sum(x => x.file.Licenses);
            else
                return History.Where(x => x.file.Licensed == licensed).Sum(x => x.file.Licenses);
        }

        /// <summary>
        /// Interactive browser loop. Each pass rebuilds the file list, then filters, sorts, pages
        /// and prints it. A single key exits, cycles the sort or the filter, turns the page, or
        /// picks one of up to ten listed files to download.
        /// </summary>
        private void Menu(VThread vthread)
        {
            var userLib = vthread.VProcess.UserLib;
            var vfsBBS = vthread.VProcess.Computer.VFS;

            VFS.Directory fileDirBBS = (VFS.Directory) vfsBBS.GetNode(_filesPath);
            
            Character characterBBS = Character.Characters[userLib.BBS.GetCurrentUserID()];
            
            // view indexes view_names: 0 shows all files, 1 only unlicensed files, 2 only licensed
            // files.
            int page = 0;
            int view = 0;
            List<string> view_names = new List<string>{"All Files", "Free Files", "Licensed Files" };

            // The sixth column has width 0, so it stays hidden. It carries each row's index into
            // fileList so that a selection survives sorting and paging.
            List<int> colWidths = new List<int> { 4, 40, 12, 12, 7, 0 };
            List<UserLib.TableColAttribute> headerTextTableColAttributes =
                UserLib.TableColAttribute.GenList(colWidths, new KVideo.TextAttribute(Color16.LtYellow, Color16.Black), UserLib.TableColAttribute.TextAlignment.Left);

            List<int> fileColWidths = new List<int> { 4, 40, 12, 12, 7, 0 };
            List<UserLib.TableColAttribute> fileTextTableColAttributes =
                UserLib.TableColAttribute.GenList(fileColWidths, Styles.WhiteBlackTextAttributes, UserLib.TableColAttribute.TextAlignment.Left);

            List<List<string>> displayTable = new List<List<string>>();

            // Sort column passed to SortTable. It cycles 1 to 4 and is never 0, the blank selector
            // column.
            int sort_mode = 1;
            while (true)
            {
                // The directory is re-read on every pass, so files bought or added since the last
                // pass are reflected.
                List<VFS.File> fileList = fileDirBBS.Children.Where(x => x.Value.IsFile()).Select(x => (VFS.File)x.Value).ToList();
                // Keys accepted by the prompt. Digit keys for the visible rows, and P and N when
                // those pages exist, are appended below on each pass.
                List<char> validValues = new List<char> { 'X', 'S', 'F' };


                // Load the list and compile
                displayTable.Clear();
                displayTable.Add(new List<string> { "", "Name", "Size", "Licenses", "Price", "" });

                for (int i = 0; i < fileList.Count; i++)
                {
                    var file = fileList[i];
                    // Skip free files that are already on YOUR system. Since it's automatically unlicensed, it shouldn't matter if they have a license. 
                    if(!file.Licensed && userLib.Client.Utils.HasFile(file))
                        continue;

                    if (view == 1 && file.Licensed) continue;
                    if (view == 2 && !file.Licensed) continue;

                    int fileSizeK = file.Size / 1024;
                    string fileLicenseText = !file.Licensed ? "Unlicensed" : file.Licenses.ToString();
                    // The price is the board's own entry, else the shared default, else 0;
                    // unlicensed files always show $0.
                    int fileLicensePrice = file.Licensed ? (Prices.GetValueOrDefault(file.Name, DefaultPrices.GetValueOrDefault(file.Name, 0))) : 0;

                    displayTable.Add(new List<string>
                    {
                        "",
                        UserFile.GetDisplayName(file),
                        $"{fileSizeK}K",
                        fileLicenseText,
                        $"${fileLicensePrice}",
                        $"{i}"
                    });
                }

                // With the header row excluded there are Count - 1 rows, ten to a page. For
                // example, 11 files give Count 12 and (12 - 2) / 10 = 1, so pages 0 and 1; 10
                // files give 9 / 10 = 0, so one page.
                int maxPages = Math.Max(0, (displayTable.Count - 2) / 10);
                // Clamps the page when the filter or a download has shrunk the list below the
                // current page.
                page = Math.Min(page, maxPages);

                // Sort options
                displayTable = userLib.Forms.SortTable(displayTable, sort_mode, true, false);
                // Handle page offset
                displayTable = userLib.Forms.PageTable(displayTable, page, true);

                // Labels each visible row 0 to 9 in the blank first column and makes that digit a
                // valid key. The i + 1 skips the header row.
                for (int i = 0; i < Math.Min(10, displayTable.Count - 1); i++)
                {
                    displayTable[i + 1][0] = BBS.Value.GetMenuItemStr(i.ToString(), "");
                    validValues.Add(i.ToString()[0]);
                }

                ShowTitle(vthread);
                if (displayTable.Count < 2)
                {
                    userLib.Client.Video.Print($"<<J:C>><<A:ltyellow:black>>No Files Available");
                }
                else
                {
                    userLib.Client.Forms.DrawLineHoriz(5, 3, 76, ANSI.LineType.Single, new KVideo.TextAttribute(Color16.Yellow, Color16.Black));

                    // Display the file table
                    userLib.Client.Forms.PrintTable(displayTable, new Rect(1, 2, 78, 12), fileTextTableColAttributes, headerTextTableColAttributes, 1);
                }


                // Status line and command bar. P and N are only offered, and only accepted, when
                // there is a previous or next page.
                string promptBuf = "\n\n";
                promptBuf += $" <<A:ltcyan:black>>Viewing:<<A:white:black>> {view_names[view]}";
                promptBuf += $"<<J:R>><<A:ltcyan:black>>Page:<<A:white:black>> {page + 1} \n";
                promptBuf += $"<<J:C>>" + BBS.Value.GetMenuItemStr("X", "Exit") + $"     " + BBS.Value.GetMenuItemStr("S", "Sort") + $"     " + BBS.Value.GetMenuItemStr("F", "Filter");
                if (page > 0)
                {
                    promptBuf += $"     " + BBS.Value.GetMenuItemStr("P", "Prev");
                    validValues.Add('P');
                }


                if (page < maxPages)
                {
                    promptBuf += $"     " + BBS.Value.GetMenuItemStr("N", "Next");
                    validValues.Add('N');
                }

                promptBuf += "\n\n";

                userLib.Client.Video.Print(promptBuf);
                
                // The returned value is an index into validValues, which is why the switch reads
                // validValues[selection] rather than using it directly.
                int selection = BBS.Value.DisplayPrompt(vthread, validValues, "File Command", false, true);

                switch (validValues[selection])
                {
                    case 'X':
                        return;
                    case 'S':
                        // Advances 1→2→3→4, and then (4 + 1) % 5 = 0 is raised back to 1.
                        sort_mode = Math.Max(1, (sort_mode + 1) % 5);
                        break;
                    case 'F':
                        view = (view + 1) % 3;
                        break;
                    case 'P':
                        page--;
                        break;
                    case 'N':
                        page++;
                        break;
                    default: // This is an actual file.
                        // The digit key picks a row on the current page (+1 skips the header), and
                        // that row's hidden sixth column gives the index into this pass's
                        // fileList.
                        int fileIndex = Int32.Parse(displayTable[Int32.Parse(validValues[selection].ToString()) + 1][5]);
                        DownloadFile(vthread, fileList[fileIndex]);
                        break;
                }
            }
        }

        /// <summary>
        /// Sells and transfers one file to the caller. It asks for a license count, checks disk
        /// space, funds and daily time, takes the licenses off the board, then sends the copy.
        /// Payment and licenses are returned on any failure after they have been taken.
        /// </summary>
        private void DownloadFile(VThread vthread, VFS.File file)
        {
            var userLib = vthread.VProcess.UserLib;

            var vfsBBS = vthread.VProcess.Computer.VFS;

            Character character = Character.Characters[userLib.Server.BBS.GetCurrentUserID()];

            VFS.Directory fileDirBBS = (VFS.Directory)vfsBBS.GetNode(_filesPath);
    
            // Start with a message
            ShowTitle(vthread);

            // Unlicensed files skip the prompt, so they keep a count of 1 at a price of 0. That
            // makes the total cost 0, while the transfer time still covers one copy.
            int licensesRequested = 1;
            
            int licensePrice = file.Licensed ? (Prices.GetValueOrDefault(file.Name, DefaultPrices.GetValueOrDefault(file.Name, 0))) : 0;
            
            // Prints an optional red reason, then "Download canceled", and waits for a key.
            Action<string> cancelDownload = (message) =>
            {
                userLib.Client.Video.Print( $"{(message != "" ? $"<<J:C>><<A:ltred:black>>{message}<<A:white:black>>\n\n" : message)}<<J:C>>Download canceled\n\n");
                BBS.Value.DisplayContinue(vthread);
            };

            userLib.Client.Video.Print($"<<J:C>><<A:ltyellow:black>>{UserFile.GetDisplayName(file)}\n\n");
            
            if (file.Licensed)
            {
                userLib.Client.Video.Print($"<<J:C>>Cost per license to download: <<A:ltcyan:black>>${licensePrice}<<A:white:black>>\n\n");

                userLib.Client.Video.Print($"<<J:C>>Enter desired number of licenses [<<A:ltcyan:black>>0-{file.Licenses}<<A:white:black>>]: ");

                // Only digits can be typed. Empty input fails to parse and leaves 0, which the
                // next check treats as a cancel.
                int.TryParse(userLib.Client.Input.GetInput(null, "", null, UserLib.InputEventType.None, null, "^[0-9]*$"), out licensesRequested);

                // Move down past the input line
                userLib.Client.Video.Print("\n\n");

                if (licensesRequested <= 0)
                {
                    cancelDownload("");
                    return;
                }

                if (licensesRequested > file.Licenses)
                {
                    cancelDownload("Requested license count not available");
                    return;
                }

                // Check for sufficient disk space
                if (file.Size * licensesRequested > userLib.Client.Owner.DiskFree)
                {
                    cancelDownload("Not enough free disk space");
                    return;
                }
            }

            // Transfer time scales with the license count. For example, 3 licenses of a 100K file
            // are timed as 300K.
            var transferTime = userLib.Client.Modem.GetTransferTime(file.Size * licensesRequested);

            userLib.Client.Video.Print($"<<J:C>>Total cost: <<A:ltcyan:black>>${licensePrice * licensesRequested}<<A:white:black>>     Download time: [<<A:ltcyan:black>>{(int)transferTime.TotalMinutes:00}:{transferTime.Seconds:00}<<A:white:black>>]\n\n");
            userLib.Client.Video.Print($"<<J:C>>Confirm purchase and begin download? ({BBS.Value.GetInputKeyStr("Y")}/{BBS.Value.GetInputKeyStr("N")})\n\n");
            KInput.InputEvent keyEvent = userLib.Client.Input.GetInputEvent(-1, "[yYnN]");

            if (keyEvent.Keyboard.Value.Chr.ToString().ToLower() == "n")
            {
                cancelDownload("");
                return;
            }

            // See if we can afford it. If so, remove the funds from their account.
            if (!character.SetFunds((-1)*licensePrice*licensesRequested, true, 0, true))
            {
                cancelDownload("Insufficient funds");
                return;
            }

            // Check that transfer time is good
            if (transferTime > BBS.Value.GetTimeRemaining(vthread))
            {
                character.SetFunds(licensePrice * licensesRequested, true);
                cancelDownload("Not enough daily time remaining");
                return;
            }

            // Builds the copy to be sent, carrying only the requested licenses for a licensed file
            // and no count otherwise.
            VFS.File remoteCopy = file.GetIndependentCopy(false, file.Licensed ? licensesRequested : default(int?));
            try
            {
                // Removes the sold licenses from the board's copy before the transfer. If another
                // caller took them first, the payment is refunded.
                if(file.Licensed)
                    fileDirBBS.DeleteNode(file.Name, licensesRequested);
            } 
            catch (VFS.InsufficientLicenses)
            {
                character.SetFunds(licensePrice*licensesRequested, true);
                cancelDownload("Requested license count no longer available, please try again");
                return;
            }
            
            // File is removed here from the remote system.
            // The remote system is responsible for this remote copy now.
            
            bool success = false;
            try
            {
                // ReceiveFile's result decides the settlement. If it throws, success stays false
                // and the finally block still refunds the caller.
                success = userLib.Client.Utils.ReceiveFile(remoteCopy);
            }
            finally
            {
                // Settlement runs with the process's interrupts disabled, and they are enabled
                // again afterwards.
                vthread.VProcess.SetIntDisabled(true);
                if (success)
                {
                    // On success the taken payment is credited to the BBS owner's character and
                    // recorded as file-sale revenue, and a copy is logged in History for download
                    // statistics.
                    BBS.Value.Computer.Character.SetFunds(licensePrice * licensesRequested, true);
                    BBS.Value.RegisterRevenue(character.ID, licensePrice * licensesRequested, RevenueType.FileSale);
                    History.Enqueue((timestamp: Clock.Game.Time, caller: character.ID, file: remoteCopy.GetIndependentCopy(true)));
                }
                else
                {
                    // Return to the remote side
                    if(file.Licensed)
                        fileDirBBS.AddFile(file.Name, remoteCopy.Value, remoteCopy.Size, false, remoteCopy.RawLicenses);
                    
                    // Refund the payment
                    character.SetFunds(licensePrice * licensesRequested, true);
                }

                vthread.VProcess.SetIntDisabled(false);
            }

            if (success)
            {
                userLib.Client.Video.Print($"<<J:C>>Download complete\n\n");
                BBS.Value.DisplayContinue(vthread);
            }
            else
            {
                cancelDownload("");
                return;
            }
        }
    }
}

#endregion

#region BBS.Graffiti

public partial class BBS
{
    [JsonObject(MemberSerialization.OptIn)]
    public partial class Graffiti : Module
    {
        /// <summary>
        /// Identifier constant exposed by this module; the module itself does not read it.
        /// </summary>
        public const string RECIPE_GUID = "2554bafb-7eb5-4459-a836-d5b62307207e";
        public const int MAX_MESSAGES = 7;

        [JsonProperty]
        public SConcurrentDictionary<Guid, SConcurrentBag<(Guid messageID, DateTime timestamp)>> MessagesSeen { get; private set; }

        [JsonProperty]
        public SConcurrentBag<Message> Messages { get; private set; }

        public Graffiti(VFS.FileHandle<global::BBS> bbs, Guid id) : base(
            bbs, id, true, null)
        {
            InitProperties();
        }

        [JsonConstructor]
        private Graffiti()
        {
            InitProperties();
        }

        /// <summary>
        /// Shared by both constructors. When the object is loaded from JSON, the stored collections
        /// then replace these empty ones.
        /// </summary>
        private void InitProperties()
        {
            Messages = new SConcurrentBag<Message>();

            MessagesSeen = new SConcurrentDictionary<Guid, SConcurrentBag<(Guid messageID, DateTime timestamp)>>();
        }

        public override void Main(VThread vthread)
        {
            Menu(vthread);
        }

        public override List<(string, string)> GetStatistics(int range = -1)
        {
            var stats = new List<(string item, string value)>();

            stats.Add((item: "Graffiti posts", value: this.GetNumPosts(range).ToString()));

            return stats;
        }

        /// <summary>
        /// Counts posts by timestamp, using the same range rules as the download statistics: 0 is
        /// since TimePrevious(), a positive value is the last that many days, and any negative
        /// value is all posts.
        /// </summary>
        public int GetNumPosts(int range = -1)
        {
            if (range == 0)
                return Messages.Count(x => x.Timestamp > Clock.Game.TimePrevious());
            else if (range > 0)
                return Messages.Count(x => x.Timestamp > Clock.Game.Time.AddDays(-range));
            else
                return Messages.Count();
        }

        /// <summary>
        /// Stores the text with its tags as a new message on this board's computer. Every tag of
        /// type "Dialogue" then has that dialogue's actions run for the sender.
        /// </summary>
        public void AddPost(Guid senderID, KInput.InputString inputString)
        {
            Message message = new Message(BBS.Value.Computer.ID, senderID, default, "", new UserFile.Text()
            {
                String = inputString.String,
                Tags = inputString.Tags
            });

            this.Messages.Add(message);

            // Capture special tags
            foreach (var tag in inputString.Tags)
            {
                if (tag.IsTypeOf("Dialogue"))
                {
                    // The tag's "id" attribute is used as the key into the dialogue table.
                    Dialogue dialogue = Dialogue.Dialogues[tag.GetAttribute<string>("id")];

                    dialogue.ExecuteActions(senderID, Guid.Empty, this.BBS.Value.Computer.ID, true);
                }
            }
        }

        /// <summary>
        /// Posts a dialogue's final text, tagged with its own Dialogue tag. The other overload
        /// therefore both stores the post and runs that dialogue's actions.
        /// </summary>
        public void AddPost(Guid senderID, Guid dialogueID)
        {
            Dialogue convo = Dialogue.Dialogues[dialogueID.ToString()];
            KInput.InputString text = new KInput.InputString(
                convo.GetFullTextFinal(senderID, default, this.BBS.Value.Computer.ID),
                tags: new List<Tag>()
                {
                    new Tag("Dialogue", new Dictionary<string, object>()
                    {
                        { "id", dialogueID.ToString() }
                    })
                },
                escaped: false);

            this.AddPost(senderID, text);
        }
    }
}

#endregion
