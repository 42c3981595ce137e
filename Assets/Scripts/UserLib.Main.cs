using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Newtonsoft.Json;

using static VFS;
using static Interop;
using static KVideo;
using Task = System.Guid;

public partial class UserLib : IAudio, IBBS, IForms, IInput, IInternal, IModem, INetwork, IOwner, IClientAudio, IClientBBS, IServerBBS, IClientForms, IClientInput, IClientModem, IClientNetwork, IServerNetwork, IClientOwner, IServerShared, IClientText, IClientUtils, IServerUtils, IClientVideo, IClientUserLib, IServerUserLib, IShared, IText, IUtils, IVideo {

    #region Initializations

    public VProcess VProcess { get; private set; }
    
    public bool SendMirror { get; set; }

    /// <summary>
    /// Mirroring starts off. The client-video forwarding methods repeat a call on this process's
    /// own Video only once SendMirror is set.
    /// </summary>
    public UserLib(VProcess vprocess) {
        VProcess = vprocess;
        SendMirror = false;
    }

    /// <summary>
    /// Shared and Text are read through here, so each read yields the thread with accessTime false.
    /// It then blocks for as long as the game clock's pause handle is unset. The library comes back
    /// unchanged.
    /// </summary>
    private Library AccessUserLib<Library>(Library library) {
        VProcess.YieldThread(/*accessTime:*/false);
        Clock.Game.PauseHandle.WaitOne();
        return library;
    }

    #endregion

    #region Box Drawing Characters

    /// <summary>
    /// Rows are indexed by BoxAttributes.BorderType from 0 to 3, so reordering them changes which
    /// border each type draws. Columns keep the order given in the first row's comment.
    /// </summary>
    private static readonly char[,] _borders = {
        // Rows: Invisible | Double | Single | Filled, as code page 437 values
        {'\0',  '\0',  '\0',  '\0',  '\0',  '\0'}, // Horizontal, vertical, then corners top-left, top-right, bottom-left, bottom-right
        {'\u00CD',  '\u00BA',  '\u00C9',  '\u00BB',  '\u00C8',  '\u00BC'}, // ═ ║ ╔ ╗ ╚ ╝
        {'\u00C4',  '\u00B3',  '\u00DA',  '\u00BF',  '\u00C0',  '\u00D9'}, // ─ │ ┌ ┐ └ ┘
        {'\u00DB',  '\u00DB',  '\u00DB',  '\u00DB',  '\u00DB',  '\u00DB'}  // █
    };
    /// <summary>
    /// Rows follow the same order as _borders: invisible, double, single. There is no row for the
    /// filled border type.
    /// </summary>
    private static readonly char[,] _titles = {
        {'\0',  '\0'}, // Left and right ends: ╡╞
        {'\u00B5',  '\u00C6'},
        {'\u00B4',  '\u00C3'},
    };
    /// <summary>
    /// Unlike _borders and _titles, row 0 here holds the single horizontal-line character instead
    /// of '\0'.
    /// </summary>
    private static readonly char[,] _separators = {
        {'\u00C4',  '\u00C4'}, // Left and right ends: ╟╢
        {'\u00C7',  '\u00B6'},
        {'\u00C3',  '\u00B4'},
    };

    #endregion

    #region Progress

    /// <summary>
    /// Mutable options, and Callback receives this same instance. Canceled always starts false,
    /// ButtonText defaults to "Cancel" and Interval to 50.
    /// </summary>
    public class ProgressOptions {
        public BoxAttributes BoxAttributes {get; set;}
        public Action<ProgressOptions> Callback {get; set;}
        public double Percent {get; set;}
        public string Text {get; set;}
        public string ButtonText {get; set;}
        public int Interval {get; set;}
        public bool Canceled {get; set;}

        public ProgressOptions(BoxAttributes boxAttributes, Action<ProgressOptions> callback, double percent, string text, string buttonText="Cancel", int interval=50) {
            BoxAttributes = boxAttributes;
            Callback = callback;
            Percent = percent;
            Text = text;
            ButtonText = buttonText;
            Interval = interval;
            Canceled = false;
        }
    }

    #endregion

    #region Structs

    /// <summary>
    /// Parameters for drawing a box, used with Box, Input, Progress, Select
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public struct BoxAttributes {
        /// <summary>
        /// Setters are private, so new values come only from the constructor, which Json.NET also
        /// uses through [JsonConstructor], or from Copy.
        /// </summary>
        [JsonProperty] public Rect Rect {get; private set;}
        /// <summary>
        /// The color used for the entire area of the box.
        /// </summary>
        [JsonProperty] public TextAttribute Attr {get; private set;}
        /// <summary>
        /// The box-drawing characters to use for this box. 0 - no border, 1 - double, 2 - single, 3 - filled
        /// </summary>
        [JsonProperty] public int BorderType {get; private set;}
        /// <summary>
        /// The color used for the border of the box.
        /// </summary>
        [JsonProperty] public TextAttribute? BorderAttr {get; private set;}
        /// <summary>
        /// The color used for the title section of the box.
        /// </summary>
        [JsonProperty] public TextAttribute? TitleAttr {get; private set;}
        /// <summary>
        /// Described whether the box should have a shadow.
        /// </summary>
        [JsonProperty] public bool Shadow {get; private set;}
        /// <summary>
        /// The title text of the box.
        /// </summary>
        [JsonProperty] public string Title {get; private set;}
        /// <summary>
        /// Character for the background of the box.
        /// </summary>
        [JsonProperty] public char BackChar {get; private set;}

        /// <summary>
        /// The constructor always builds Rect from concrete ints, so these casts always have a
        /// value to convert.
        /// </summary>
        public int X {get {return (int)Rect.X;}}
        public int Y {get {return (int)Rect.Y;}}
        public int Cols {get {return (int)Rect.Cols;}}
        public int Rows {get {return (int)Rect.Rows;}}

        /// <summary>
        /// An omitted x or y centers the box on an 80x25 text screen using integer division. For
        /// example, cols 41 gives x = (80 - 41) / 2 = 19, and rows 10 gives y = 7. A box wider than
        /// 80 gets a negative x.
        /// </summary>
        [JsonConstructor] public BoxAttributes(int cols, int rows, TextAttribute attr, int borderType, TextAttribute? borderAttr=null, TextAttribute? titleAttr=null, bool shadow=false, string title=null, int? x=null, int? y=null, char backChar='\0') {
            int xFin = x ?? (80 - cols) / 2;
            int yFin = y ?? (25 - rows) / 2;
            Rect = new Rect(xFin, yFin, cols, rows);
            Attr = attr;
            BorderType = borderType;
            BorderAttr = borderAttr;
            TitleAttr = titleAttr;
            Shadow = shadow;
            Title = title;
            BackChar = backChar;
        }

        /// <summary>
        /// A null argument keeps the current value, so Copy cannot set Title, BorderAttr or
        /// TitleAttr back to null.
        /// </summary>
        public BoxAttributes Copy(int? cols=null, int? rows=null, TextAttribute? attr=null, int? borderType=null, TextAttribute? borderAttr=null, TextAttribute? titleAttr=null, bool? shadow=null, string title=null, int? x=null, int? y=null, char? backChar=null, bool centerX=false, bool centerY=false) {
            x = x ?? X;
            y = y ?? Y;
            cols = cols ?? Cols;
            rows = rows ?? Rows;
            attr = attr ?? Attr;
            borderType = borderType ?? BorderType;
            borderAttr = borderAttr ?? BorderAttr;
            titleAttr = titleAttr ?? TitleAttr;
            shadow = shadow ?? Shadow;
            title = title ?? Title;
            backChar = backChar ?? BackChar;
            // Centering runs after the merge, so it uses the new size and overrides any x or y
            // passed in.
            if (centerX) x = (80 - cols)/2;
            if (centerY) y = (25 - rows)/2;

            return new BoxAttributes((int)cols, (int)rows, (TextAttribute)attr, (int)borderType, borderAttr, titleAttr, (bool)shadow, title, x, y, (char)backChar);
        }
    }

    /// <summary>
    /// Parameters for drawing a table, used with Select
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public struct TableColAttribute {
        public enum TextAlignment {Left, Center, Right}
        /// <summary>
        /// Negative sentinels cannot collide with a real width in chars.
        /// </summary>
        public const int COL_WIDTH_AUTO = -1;
        public const int COL_WIDTH_REMAINING = -2;

        /// <summary>
        /// The width of this column in chars. Use COL_WIDTH_AUTO for this column to be automatically wide enough to fit the largest item and use COL_WIDTH_REMAINING for the remainder of the horizontal space.
        /// </summary>
        [JsonProperty] public int Cols;
        /// <summary>
        /// The color attribute of the text in this column.
        /// </summary>
        [JsonProperty] public TextAttribute? Attr;
        /// <summary>
        /// How to align the text in the column: Left, Center, or Right.
        /// </summary>
        [JsonProperty] public TextAlignment Alignment;

        /// <summary>
        /// Builds one column per width, in list order, all with the same color and alignment.
        /// </summary>
        public static List<TableColAttribute> GenList(List<int> colsList, TextAttribute? attr=null, TextAlignment alignment=TextAlignment.Left) {
            List<TableColAttribute> attributes = new List<TableColAttribute>();
            foreach (int cols in colsList) attributes.Add(new TableColAttribute(cols, attr, alignment));
            return attributes;
        }

        [JsonConstructor] public TableColAttribute(int cols, TextAttribute? attr=null, TextAlignment alignment=TextAlignment.Left) {
            Cols = cols;
            Attr = attr;
            Alignment = alignment;
        }

        /// <summary>
        /// A null argument keeps the current value, so Attr cannot be cleared through Copy.
        /// </summary>
        public TableColAttribute Copy(int? cols=null, TextAttribute? attr=null, TextAlignment? alignment=null) {
            cols = cols ?? Cols;
            attr = attr ?? Attr;
            alignment = alignment ?? Alignment;

            return new TableColAttribute((int)cols, attr, (TextAlignment)alignment);
        }
    }

    /// <summary>
    /// Information for the buttons at the bottom of a select window.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public struct ButtonAttribute {
        /// <summary>
        /// Text to display for the button
        /// </summary>
        [JsonProperty] public string Text {get;}
        /// <summary>
        /// Which character of the text should be colored differently?
        /// </summary>
        [JsonProperty] public int KeyPos {get;}
        /// <summary>
        /// Does this button respond to pressing the Enter key?
        /// </summary>
        [JsonProperty] public bool Enter {get;}
        /// <summary>
        /// Does this button respond to pressing the Escape key?
        /// </summary>
        [JsonProperty] public bool Escape {get;}
        /// <summary>
        /// Defaults to false in the constructor.
        /// </summary>
        [JsonProperty] public bool Disabled {get;}
        /// <summary>
        /// The rect to draw the button in
        /// </summary>
        [JsonProperty] public Rect Rect {get;}

        /// <summary>
        /// Null until Finalize supplies a position and width.
        /// </summary>
        public int? X {get {return Rect.X;}}
        public int? Y {get {return Rect.Y;}}
        public int? Cols {get {return Rect.Cols;}}

        /// <summary>
        /// Enter and Escape are inferred by case-sensitive substring match, so a text containing
        /// both "OK" and "Cancel" answers both keys. A leading space moves KeyPos to 1, so " OK "
        /// marks 'O'. An empty text throws on text[0], and a null text throws at Contains.
        /// </summary>
        public static List<ButtonAttribute> GenList(List<string> texts) {
            List<ButtonAttribute> attributes = new List<ButtonAttribute>();
            foreach (string text in texts) {
                bool enter = text.Contains("OK") || text.Contains("Select") || text.Contains("Edit");
                bool escape = text.Contains("Cancel") || text.Contains("Close");
                attributes.Add(new ButtonAttribute(text, text[0] == ' ' ? 1 : 0, enter, escape));
            }

            return attributes;
        }

        /// <summary>
        /// A button is always one row high. Position and width may stay null until Finalize.
        /// </summary>
        [JsonConstructor] public ButtonAttribute(string text, int keyPos, bool enter, bool escape, bool disabled=false, int? x=null, int? y=null, int? cols=null) {
            Text = text;
            KeyPos = keyPos;
            Enter = enter;
            Escape = escape;
            Disabled = disabled;
            Rect = new Rect(x, y, cols, 1);
        }

        /// <summary>
        /// Returns a positioned copy, and the value it is called on keeps its null position.
        /// </summary>
        public ButtonAttribute Finalize(int x, int y, int cols) {
            return new ButtonAttribute(Text, KeyPos, Enter, Escape, Disabled, x, y, cols);
        }
    }

    /// <summary>
    /// Parameters for drawing a select box, used with Select
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public struct SelectAttributes {
        /// <summary>
        /// The attributes used for drawing the box
        /// </summary>
        [JsonProperty] public BoxAttributes BoxAttributes {get; private set;}
        /// <summary>
        /// A 2d array of the text values for each item
        /// </summary>
        [JsonProperty] public List<List<string>> Table {get; private set;}
        /// <summary>
        /// The color of the highlight background for the selected row
        /// </summary>
        [JsonProperty] public Color16 HighlightColor {get; private set;}
        /// <summary>
        /// Formatting information for the table columns
        /// </summary>
        [JsonProperty] public List<TableColAttribute> ColAttrs {get; private set;}
        /// <summary>
        /// Optional. Formatting information for a header that doesn't scroll with the table items
        /// </summary>
        [JsonProperty] public List<TableColAttribute> HeaderAttrs {get; private set;}
        /// <summary>
        /// How many lines of blank space to draw between the headers and the scrollable table
        /// </summary>
        [JsonProperty] public int HeaderMargin {get; private set;}
        /// <summary>
        /// The first item row to display
        /// </summary>
        [JsonProperty] public int ScrollRow {get; private set;}
        /// <summary>
        /// The currently selected row
        /// </summary>
        [JsonProperty] public int SelectRow {get; private set;}
        /// <summary>
        /// The currently selected col
        /// </summary>
        [JsonProperty] public int SelectCol {get; private set;}
        /// <summary>
        /// Whether the box is configured in column mode, where there is only one column in the box and the other columns are drawn over top of it
        /// </summary>
        [JsonProperty] public bool ColMode {get; private set;}

        public int X {get {return BoxAttributes.X;}}
        public int Y {get {return BoxAttributes.Y;}}
        public int Cols {get {return BoxAttributes.Cols;}}
        public int Rows {get {return BoxAttributes.Rows;}}

        /// <summary>
        /// Two fewer than the box width, so Cols 40 gives 38.
        /// </summary>
        public int TableWidth {get {return Cols - 2;}}
        /// <summary>
        /// With a header, the first row of Table is the header and is not counted, so 11 rows give
        /// 10.
        /// </summary>
        public int TableHeight {get {return Table.Count - (HeaderAttrs == null ? 0 : 1);}}
        /// <summary>
        /// The scroll area starts below the header row plus HeaderMargin blank lines, so Y 5 with
        /// margin 1 gives 7.
        /// </summary>
        public int ScrollY {get {return BoxAttributes.Y + (HeaderAttrs == null ? 0 : 1 + HeaderMargin);}}
        /// <summary>
        /// Box rows minus the same header space, so Rows 20 with margin 1 gives 18.
        /// </summary>
        public int ScrollHeight {get {return BoxAttributes.Rows - (HeaderAttrs == null ? 0 : 1 + HeaderMargin);}}

        /// <summary>
        /// A table holding only its header row counts as empty.
        /// </summary>
        public bool Empty {get {return Table.Count == 0 || (Table.Count == 1 && HeaderAttrs != null);}}

        /// <summary>
        /// HeaderMargin defaults to 1 and only takes effect when HeaderAttrs is set.
        /// </summary>
        [JsonConstructor] public SelectAttributes(BoxAttributes boxAttributes, List<List<string>> table, Color16 highlightColor, List<TableColAttribute> colAttrs, List<TableColAttribute> headerAttrs=null, int headerMargin=1, int scrollRow=0, int selectRow=0, int selectCol=0, bool colMode=false) {
            BoxAttributes = boxAttributes;
            Table = table;
            HighlightColor = highlightColor;
            ColAttrs = colAttrs;
            HeaderAttrs = headerAttrs;
            HeaderMargin = headerMargin;
            ScrollRow = scrollRow;
            SelectRow = selectRow;
            SelectCol = selectCol;
            ColMode = colMode;
        }

        /// <summary>
        /// A null argument keeps the current value, so HeaderAttrs cannot be removed through Copy.
        /// Table and the attribute lists are reused by reference, so changing one in the copy also
        /// changes it in the original.
        /// </summary>
        public SelectAttributes Copy(BoxAttributes? boxAttributes=null, List<List<string>> table=null, Color16 highlightColor=null, List<TableColAttribute> colAttrs=null, List<TableColAttribute> headerAttrs=null, int? headerMargin=null, int? scrollRow=null, int? selectRow=null, int? selectCol=null, bool? colMode=null) {
            boxAttributes = boxAttributes ?? BoxAttributes;
            table = table ?? Table;
            highlightColor = highlightColor ?? HighlightColor;
            colAttrs = colAttrs ?? ColAttrs;
            headerAttrs = headerAttrs ?? HeaderAttrs;
            headerMargin = headerMargin ?? HeaderMargin;
            scrollRow = scrollRow ?? ScrollRow;
            selectRow = selectRow ?? SelectRow;
            selectCol = selectCol ?? SelectCol;
            colMode = colMode ?? ColMode;

            return new SelectAttributes((BoxAttributes)boxAttributes, table, highlightColor, colAttrs, headerAttrs, (int)headerMargin, (int)scrollRow, (int)selectRow, (int)selectCol, (bool)colMode);
        }
    }

    /// <summary>
    /// Contains the result returned by the Input function, it will contain the string the player typed and the method they used to exit the input box.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public struct InputResult {
        /// <summary>
        /// None is the default value, and it is also what the constructor uses when no type is
        /// given.
        /// </summary>
        public enum ResultType {
            /// <summary>
            /// No exit key was typed.
            /// </summary>
            None,
            /// <summary>
            /// The player exited via the Enter key.
            /// </summary>
            Enter,
            /// <summary>
            /// The player exited via the Escape key.
            /// </summary>
            Escape,
            /// <summary>
            /// The player exited by clicking outside the input box.
            /// </summary>
            Mouse
        };

        /// <summary>
        /// The text the player typed into the input box
        /// </summary>
        [JsonProperty] public string Text;
        [JsonProperty] public ResultType Type;
        [JsonProperty] public KInput.InputEvent? MouseEvent;

        /// <summary>
        /// With no arguments this gives type None, null text and no mouse event.
        /// </summary>
        [JsonConstructor] public InputResult(ResultType type=ResultType.None, string text=null, KInput.InputEvent? mouseEvent=null) {
            Type = type;
            Text = text;
            MouseEvent = mouseEvent;
        }
    }

    /// <summary>
    /// Default result returned by Select function, with information about which row was selected, which button, confirmed or canceled, etc.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public struct SelectResult {
        /// <summary>
        /// The original select settings
        /// </summary>
        [JsonProperty] public SelectAttributes SelectAttributes;
        /// <summary>
        /// Did the player exit by clicking OK or Cancel?
        /// </summary>
        [JsonProperty] public bool Confirmed;
        /// <summary>
        /// Which button was clicked to exit. Counts from left to right, null if exited by clicking outside select box.
        /// </summary>
        [JsonProperty] public int? ButtonIdx;
        /// <summary>
        /// Text the user typed into the window if the window contains a text field.
        /// </summary>
        [JsonProperty] public string Text;
        
        [JsonConstructor] public SelectResult(SelectAttributes selectAttributes, bool confirmed, int? buttonIdx=null, string text=null) {
            SelectAttributes = selectAttributes;
            Confirmed = confirmed;
            ButtonIdx = buttonIdx;
            Text = text;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public struct Viewport {
        [JsonProperty] public Rect View;
        [JsonProperty] public string StackName;

        [JsonConstructor] public Viewport(string stackName, Rect view) {
            View = view;
            StackName = stackName;
        }
    }
    #endregion
}
