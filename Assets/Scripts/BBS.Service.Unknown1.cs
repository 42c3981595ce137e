/*
 * Runs a scripted console screen. Main plays the Intro text and then calls Console. When Console
 * returns true, Main starts the board's "Main Menu" page module on the same thread.
 */
using static KVideo;
using Newtonsoft.Json;
using System;
using static VFS;

public partial class BBS : BBS.IConfigurable {
    public partial class Service {
        [JsonObject(MemberSerialization.OptIn)]
        public partial class Unknown1 : Module {
            public override bool NetworkCompatible { get { return false; } }

            public Unknown1(FileHandle<BBS> _bbs, Guid _id) : base(_bbs, _id, true) { InitProperties(); }
            [JsonConstructor] private Unknown1() { InitProperties(); }

            private void InitProperties() {
            }

            #region Interfacing
            public override void Main(VThread vthread) {
                UserLib UserLib = vthread.VProcess.UserLib;

                Intro(vthread);
                if (Console(vthread)) {
                    vthread.VProcess.StartModule(this.BBS.Value.GetPage("Main Menu"), vthread);
                }
            }
            #endregion

            #region Members
            void Intro(VThread vthread) {
                UserLib UserLib = vthread.VProcess.UserLib;

                // Set before printing so that long output scrolls.
                UserLib.Client.Video.SetEndMode(BufferEndMode.StatusScroll);

                // banner
                string phrase = "USAF NODE 53 (X.25 PAD 35.221): ZULU 22-1X@#$*(&?ZZ>\n";
                phrase += "\n  UNAUT#################%";
                phrase += "\n\n\n             DATABASE CORRUPT, CONTACT SAC IT SYSOP~~((ZZ%^^$#@\n{{{";

                UserLib.Client.Video.Print("<<S:ltyellow:black:1>><<P:4:0>>");
                // Prints the banner one character at a time with a 50 ms pause between characters,
                // giving a typed-out effect.
                foreach (char c in phrase) {
                    UserLib.Client.Video.Print(c.ToString());
                    UserLib.Client.Utils.Sleep(50);
                }

                // boot up
                UserLib.Client.Video.Print("CORE DUMP\n\n" + "MON: int 7 received, executing ISR"); ShowDots(vthread);
                UserLib.Client.Video.Print("\n\nVARION 620/L-100 Recovery Console, v2.25\n\n");
                UserLib.Client.Video.Print("HELP available\n\n");
            }
            #endregion
        }
    }
}
