/*
 * Runs the server side of a networked BBS call and manages the login session around it.
 * MainNetwork starts network interop for data or client connections. For a client it also
 * registers a sysop hangup key, draws the local status screen, runs Login and starts the login
 * page's '0' menu module. Login reads a username and password under a five-minute timeout, then
 * FinalizeLogin registers the session and schedules TimeLogout for when the user's remaining time
 * runs out. Disconnect tears down the modem, network and session, and retries whenever a signal
 * interrupts it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;
using static VFS;

public partial class BBS : BBS.IConfigurable
{
    public partial class Server : Program
    {
        public void MainNetwork() {
            BBS bbs = VThread.VProcess.Computer.BBS.Value;
            // Set to true by CallbackHangup when the sysop presses H.
            bool expectedHangup = false;
            bool isData = UserLib.Network.RemoteType == KNetwork.ClientType.Data;
            bool isClient = UserLib.Network.RemoteType == KNetwork.ClientType.Client;

            try
            {
                if (isData)
                {
                    UGame.Log("Starting up Interop data", UGame.LogLevel.Debug);
                    UserLib.Utils.StartInterop(Interop.InteropType.Network, Guid.Empty, null, true);
                }

                if (isClient)
                {
                    UGame.Log("Starting up Interop server", UGame.LogLevel.Debug);
                    UserLib.Utils.StartInterop(Interop.InteropType.Network, Guid.Empty, null, false);

                    UserLib.Input.RegisterKeyboardCallback(
                        VThread, false, true, KeyCode.H, (vthread =>
                        {
                            CallbackHangup(vthread, ref expectedHangup);
                        }), VThread.RelayType.None);

                    UserLib.SendMirror = false;

                    UserLib.Video.ClearText(new KVideo.TextAttribute(Color16.White, Color16.Black));
                    UserLib.Forms.DrawBox(Styles.BBSLineStatusBoxAttributes);
                    UserLib.Video.SetCursorPos(0, 12);
                    UserLib.Forms.DrawStatus("Current User: None");
                    UserLib.Video.PrintString("I'm a network server!");
                    
                    // The login page is rendered only when login is required, which is also the
                    // only case in which Login prompts for credentials.
                    if (bbs.RequireLogin)
                    {
                        bbs.LoginPage.Value.Render(VThread);
                    }
                    
                    // Login(false) treats this as a remote caller; if the BBS does not require
                    // login it returns BadLogin and no module starts.
                    if (Login(false) == LoginResult.Success)
                    {
                        // Menu option '0' names the first module to run after login; without it
                        // the caller only sees a notice.
                        if (bbs.LoginPage.Value.MenuOptions.ContainsKey('0'))
                        {
                            var thread = VProcess.StartModule(bbs.LoginPage.Value.MenuOptions['0'].Item1.Value, VThread);
                            UserLib.Utils.Sleep(1000);
                        }
                        else
                        {
                            UserLib.Client.Video.ClearText(new KVideo.TextAttribute(Color16.White, Color16.Black));
                            UserLib.Client.Video.SetCursorPos(0, 0);
                            UserLib.Client.Video.PrintString("No starting page configured, hanging up!");
                            UserLib.Client.Video.PrintString("\n\n", null, true, false);
                        }
                    }
                }
            }
            catch (VProcess.ThreadTerminated exc)
            {
                // ThreadTerminated is caught first and rethrown so process shutdown still
                // propagates; other signal exceptions below are logged as a client disconnect and
                // swallowed.
                UGame.Log($"BBS Server (network - {(isData ? "data" : "server")}): Shutting down", UGame.LogLevel.Debug);
                throw;
            }
            catch (Exception exc) when (VThread.IsSignalException(exc))
            {
                UGame.Log($"BBS Server (network - {(isData ? "data" : "server")}): Client disconnected", UGame.LogLevel.Debug);
            }
        }

        // Loop until Disconnect 
        // Allows you to call Hangup
        // Handle signals from remote teardown
        private void Disconnect()
        {
            // Repeats the whole teardown if a signal exception interrupts it, so hangup,
            // disconnect and logout all run; ThreadTerminated and any other exception leave by
            // propagating.
            while (true)
            {
                try
                {
                    VProcess.UserLib.Modem.Hangup();
                    VProcess.UserLib.Network.Disconnect();
                    Logout();
                    VProcess.YieldThread(false);
                }
                catch (Exception exc) when (VThread.IsSignalException(exc) && !(exc is VProcess.ThreadTerminated))
                {
                    continue;
                }
                // Reached only after a full pass finishes without a signal.
                break;
            }
        }

        public enum LoginResult
        {
            Success,
            BadLogin,
            LockedOut,
            MaxUsers
        }

        // Login returns the BBS LoginResult
        private LoginResult Login(bool local)
        {
            BBS bbs = VThread.VProcess.Computer.BBS.Value;
            Character loggedInCharacter = Character.Characters[UserLib.Client.Owner.CharacterID];
            bool expectedHangup = false;
                        
            // When login is not required, only local sessions log in, as the current client owner,
            // and remote callers get BadLogin.
            if (!bbs.RequireLogin) 
            {
                if (!local)
                    return LoginResult.BadLogin;

                FinalizeLogin(UserLib.Client.Owner.CharacterID);
                return LoginResult.Success;
            }

            Rect? rectUsername = null;
            Rect? rectPassword = null;

            // Uses the login page image, or a default image when the page has none; tags typed
            // Username and Password supply the input field rectangles.
            var img = bbs.LoginPage.Value.Image?.Value ??
                      UserFile.UserFiles[Guid.Parse("0d934a35-9c36-43e7-bd61-613a3649906e")]
                          .GetValue<UserFile.Image>();
            if (img != null)
            {
                foreach (var tag in img.Tags)
                {
                    if (tag.IsTypeOf("Username"))
                        rectUsername = (Rect) tag.Attributes["rect"];

                    if (tag.IsTypeOf("Password"))
                        rectPassword = (Rect) tag.Attributes["rect"];
                }
            }

            // A missing tag falls back to a fixed prompt on row 20 or 22, with input starting at
            // column 20 and a width of 1.
            if (rectUsername == null)
            {
                UserLib.Client.Video.SetCursorPos(10, 20);
                UserLib.Client.Video.PrintString("Username: ", null, true, false);
                rectUsername = new Rect(20, 20, 1, 1);
            }

            if (rectPassword == null)
            {
                UserLib.Client.Video.SetCursorPos(10, 22);
                UserLib.Client.Video.PrintString("Password: ", null, true, false);
                rectPassword = new Rect(20, 22, 1, 1);
            }

            UserLib.Client.Video.SetCursorPos(rectUsername.Value.X.Value, rectUsername.Value.Y.Value);
            // Fills each field across its width with character zero before input is read.
            UserLib.Client.Video.Print(new string((char)0x0, rectUsername.Value.Cols.Value));

            UserLib.Client.Video.SetCursorPos(rectPassword.Value.X.Value, rectPassword.Value.Y.Value);
            UserLib.Client.Video.Print(new string((char)0x0, rectPassword.Value.Cols.Value));

            // The token cancels the timeout once both inputs are read; if five minutes pass first,
            // CallbackHangup ends the call.
            CancellationTokenSource loginToken = new CancellationTokenSource();
            // Setup 5 min login timeout
            Clock.Game.RegisterComputerEvent(
                new TimeSpan(0, 5, 0), (vthread) => CallbackHangup(vthread, ref expectedHangup),
                VProcess, loginToken: loginToken.Token);

            bbs.SendPromptTag(VThread, "Username");
            // Auto login is enabled only while the username is being read.
            UserLib.Client.Owner.EnableAutoLogin = true;
            UserLib.Client.Video.SetCursorPos(rectUsername.Value.X.Value, rectUsername.Value.Y.Value);
            string username = UserLib.Client.Input.GetInput();
            UserLib.Client.Owner.EnableAutoLogin = false;
            bbs.SendPromptTag(VThread, "Password");
            UserLib.Client.Video.SetCursorPos(rectPassword.Value.X.Value, rectPassword.Value.Y.Value);
            string password = UserLib.Client.Input.GetInput("*");

            loginToken.Cancel();

            Guid currentUserID = new Guid();
            if (local)
            {
                foreach (Character character in Character.Characters.Values)
                {
                    // Usernames match case-insensitively and passwords exactly; a wrong password
                    // stops the search and leaves the ID empty, which gives BadLogin.
                    if (username.ToLower() == character.Username.ToLower())
                    {
                        if (password != character.Password)
                            break;
                        // Known users are checked for lockout; a new user is refused when
                        // Users.Count - 1 >= MaxUsers, for example with MaxUsers 5 and 6
                        // registered users.
                        if(bbs.Users.ContainsKey(character.ID))
                        {
                            if (bbs.Users[character.ID].Locked)
                            {
                                UserLib.Client.Video.Print("<<P:0:23>><<C:1>><<A:ltred:-1>>Your Account is Locked Out!");
                                return LoginResult.LockedOut;
                            }
                        }
                        else if (bbs.Users.Count - 1 >= bbs.MaxUsers)
                        {
                            UserLib.Client.Video.Print("<<P:0:23>><<C:1>><<A:ltred:-1>>BBS Cannot Accept New Users!");
                            return LoginResult.MaxUsers;
                        }
                        currentUserID = character.ID;
                        break;
                    }
                }

                if (currentUserID == new Guid())
                {
                    UserLib.Client.Video.Print("<<P:0:23>><<C:1>><<A:ltred:-1>>Bad Login, Try Again!");
                    return LoginResult.BadLogin;
                }
            }
            else
            {
                // Remote callers are not checked against existing characters; a new computer and
                // player are created and given the typed username.
                Computer remoteComputer = new Computer(false, true);
                remoteComputer.PhoneNumber = "000-000-0000";
                Character remoteCharacter = new Player(remoteComputer.ID, true);
                remoteComputer.CharacterID = remoteCharacter.ID;
                remoteCharacter.Username = username;
                currentUserID = remoteCharacter.ID;
            }

            FinalizeLogin(currentUserID);
            return LoginResult.Success;
        }

        // If Success
        // Add Deamon to poll clock for remaining time
        // Update Status player name
        private void FinalizeLogin(Guid currentUserID)
        {
            BBS bbs = VThread.VProcess.Computer.BBS.Value;
            // The session's LogoutToken is the cancel token for the time-limit event, which calls
            // TimeLogout after the user's TimeRemaining.
            BBS.Session session = bbs.RegisterLogin(VThread, currentUserID);
            UserLib.Forms.DrawStatus("Current User: " + bbs.Users[currentUserID].Character.Username);
            UserLib.Owner.PhotoID = currentUserID;

            Clock.Game.RegisterComputerEvent(bbs.Users[session.CharacterID].TimeRemaining,
                TimeLogout, VProcess, loginToken: session.LogoutToken.Token);
            UGame.Log($"Remaining time: {bbs.Users[session.CharacterID].TimeRemaining.TotalMinutes} mins", UGame.LogLevel.Debug);
        }

        // Mark BBS as vaild logout (clear BBS.Session)
        private void Logout()
        {
            
            BBS bbs = VThread.VProcess.Computer.BBS.Value;
            bbs.RegisterLogout(VThread);
        }

        // Timer callback for user callout
        private void TimeLogout(VThread vthread)
        {
            UserLib userLib = vthread.VProcess.UserLib;

            // Cancels the remote side, then removes video layers on both the client and local
            // screens until DelLayer returns false.
            userLib.Modem.SendRemoteCancel();

            while (userLib.Client.Video.DelLayer(null, -1, false))
                ;

            while (userLib.Video.DelLayer(null, -1, false))
                ;

            userLib.Client.Video.ClearText(Styles.WhiteBlackTextAttributes);
            userLib.Client.Forms.DrawBox(Styles.ProgressBoxAttributes, true);

            userLib.Client.Video.SetCursorPos(0, 12);
            userLib.Client.Video.PrintString("Time expired, call back tomorrow!\n\n\n\n\n");
            
            // The State tag records a timeout as the disconnect reason before the modem hangs up.
            UserLib.Client.Owner.ProcessTag(new Tag("State",
                new Dictionary<string, object>() 
                    { {"id", "BBS.Disconnect.Timeout"}}));

            userLib.Client.Modem.Hangup();
        }

        // Hangup Local session
        private void CallbackHangup(VThread vthread, ref bool expectedHangup)
        {
            UserLib userLib = vthread.VProcess.UserLib;
            // Sets the caller's flag through ref before hanging up, and the method always ends by
            // throwing ModemDisconnected.
            expectedHangup = true;

            userLib.Modem.SendRemoteCancel();

            UserLib.Client.Owner.ProcessTag(new Tag("State",
                new Dictionary<string, object>() { { "id", "BBS.Disconnect.Sysop" } }));

            vthread.VProcess.UserLib.Modem.Hangup();
            throw new KModem.ModemDisconnected();
        }

        // Refreshes the local bbs clock
        private void RefreshClock()
        {
            // Adds a co-thread, then redraws the status clock every 500 ms while the process has
            // any threads.
            VProcess.AddCoThread();
            while (VThread.VProcess.Threads.Count > 0)
            {
                UserLib.Forms.DrawStatusTime();
                Thread.Sleep(500);
            }
        }
    }
}
