using System.Collections.Generic;
using static KVideo;
using static ANSI;
using static KInput;
using static UserLib;
using UnityEngine;

/// <summary>
/// UserLib API for clients.
/// </summary>
public interface IClientForms
{
    /// <summary>
    /// This matches the signature of IForms.PrintTable and IInternal.PrintTable exactly, so one
    /// public method can implement all three.
    /// </summary>
    string PrintTable(List<List<string>> table, Rect rect, List<TableColAttribute> colAttrs, List<TableColAttribute> headerAttrs = null, int headerGap = 0, bool immediate = true, string stackName = null, int? layerIdx = null);

    void DrawLine(int x1, int y1, int x2, int y2, char chr, TextAttribute attr, char? startChr = null, char? endChr = null);

    void DrawLineHoriz(int x1, int y, int x2, LineType lineType, TextAttribute attr, LineType? startType = null, LineType? endType = null);

    void DrawLineVert(int x, int y1, int y2, LineType lineType, TextAttribute attr, LineType? startType = null, LineType? endType = null);

    /// <summary>
    /// allowRealistic defaults to true here but to false in IForms and IInternal. C# takes optional
    /// defaults from the static type of the reference. So DrawBox(box) on the same object passes
    /// true through IClientForms and false through the others.
    /// </summary>
    void DrawBox(BoxAttributes boxAttributes, bool allowRealistic = true, string stackName = null, int? layerIdx = null);

    /// <summary>
    /// ints are passed by value, so this cannot move the caller's scroll position. Pass the scrollX
    /// and scrollY that ProcessViewport last returned.
    /// </summary>
    void DrawViewport(Viewport viewport, int scrollX, int scrollY, bool text = false, string dstName = null, int? dstIdx = null);

    (bool exit, int scrollX, int scrollY) ProcessViewport(Viewport viewport, int scrollX, int scrollY);
}

/// <summary>
/// UserLib API for problem solutions, programs, and the OS.
/// </summary>
public interface IForms
{
    /// <param name="rect">The cursor pos used to paint the table. Like the columns parameter, rows can be -1.</param>
    /// <param name="headerGap">The amount of space between the table header and its body. 0 means no gap.</param>
    string PrintTable(List<List<string>> table, Rect rect, List<TableColAttribute> colAttrs, List<TableColAttribute> headerAttrs = null, int headerGap = 0, bool immediate = true, string stackName = null, int? layerIdx = null);

    /// <summary>
    /// indicator is nullable but defaults to 0, not null. Passing null is therefore a different
    /// call from leaving it out.
    /// </summary>
    List<List<string>> SortTable(List<List<string>> table, int col, bool header, bool asc = true, int? indicator = 0, bool numeric = false, int? col2 = null, bool numeric2 = false);

    /// <summary>
    /// Like SortTable, this takes a header flag. Give it the same value used when sorting the same
    /// table.
    /// </summary>
    List<List<string>> PageTable(List<List<string>> table, int page, bool header);

    char GetBorderChar(int border, BorderDirection direction);

    /// <summary>
    /// startChr and endChr are nullable and independent of chr. Each end can be given its own
    /// character or left null.
    /// </summary>
    void DrawLine(int x1, int y1, int x2, int y2, char chr, TextAttribute attr, char? startChr = null, char? endChr = null);

    /// <summary>
    /// Unlike DrawLine, this takes a LineType rather than a character. The optional end types are
    /// also LineType values, not chars.
    /// </summary>
    void DrawLineHoriz(int x1, int y, int x2, LineType lineType, TextAttribute attr, LineType? startType = null, LineType? endType = null);

    void DrawLineVert(int x, int y1, int y2, LineType lineType, TextAttribute attr, LineType? startType = null, LineType? endType = null);

    /// <summary>
    /// The options for boxAttributes.SplitGridRows is ignored as boxes can only be drawn with a single row.
    /// </summary>
    void DrawBox(BoxAttributes boxAttributes, bool allowRealistic = false, string stackName = null, int? layerIdx = null);

    void DrawEmboss(int x, int y, int cols, int rows, TextAttribute attr);

    /// <summary>
    /// backColor is a UnityEngine.Color, not the Color16 that DrawPrgTemplate takes. Values from
    /// one cannot be passed to the other unchanged.
    /// </summary>
    void DrawButton(ButtonAttribute buttonAttr, Color? backColor = null);

    /// <param name="adjust">Whether to move out-of-viewport buttons to visible locations.</param>
    void DrawButtons(int y, List<ButtonAttribute> buttons, int margin = 8, int gap = 6, int width = 0, bool adjust = true);

    void DrawInputField(int x, int y, Rect fieldRect, TextAttribute attr, string title, string initial);

    /// <summary>
    /// dstName and dstIdx are optional here, as in DrawViewport.
    /// </summary>
    void DrawScroll(Viewport viewport, int scrollRows, int scrollY, string dstName = null, int? dstIdx = null);

    void DrawViewport(Viewport viewport, int scrollX, int scrollY, bool text = false, string dstName = null, int? dstIdx = null);

    /// <summary>
    /// The same SelectAttributes type is read by ProcessSelect and ShowSelectDialog.
    /// </summary>
    void DrawSelect(SelectAttributes selectAttributes);

    /// <summary>
    /// Draws a template title and footer bar.
    /// </summary>
    void DrawStatus(string title);

    /// <summary>
    /// Draws an up-to-date clock for the status bar.
    /// </summary>
    void DrawStatusTime();

    /// <summary>
    /// Draws a generic template with a title and footer bar, then fills the middle with some desktop space.
    /// Draws starting at (0, 0) without shifting the cursor pos. The parameters are all 24-bit RGBA values.
    /// </summary>
    /// <param name="desktopColor">The color of the desktop fill.</param>
    /// <param name="backColor">The color of the template and default for the line color.</param>
    /// <param name="foreColor">The color of the title and footer text (and alpha is always 255).</param>
    /// <param name="drawTitle">Whether to draw the template title and footer bar.</param>
    /// <param name="drawMain">Whether to draw the middle section of the template bar.</param>
    void DrawPrgTemplate(string title, Color16 desktopColor, Color16 backColor, Color16 foreColor, bool drawTitle = true, bool drawMain = true);

    /// <param name="inputText">The full text in the input field, as from GetInput.</param>
    /// <remarks>KInput.CurrentModifiers cannot always be relied to be up-to-date!</remarks>
    bool ProcessInputField(InputEvent inputEvent, Rect fieldRect, string inputText, out InputResult inputResult);

    /// <summary>
    /// Scrolling also works with the mousewheel.
    /// </summary>
    (bool exit, int scrollX, int scrollY) ProcessViewport(Viewport viewport, int scrollX, int scrollY);

    /// <param name="selectResults">The results of the selection. Depending on the values and order of the options, this may be a cursor Y position or a list index.</param>
    bool ProcessSelect(InputEvent inputEvent, SelectAttributes selectAttributes, out SelectResult selectResults);

    /// <summary>
    /// Also not updated until text is emitted. Primarily, this function displays a box with a question asked, question description, and an array of buttons.
    /// </summary>
    /// <param name="buttons">An array of question buttons, probably (for example) Yes or No or OK or Cancel, that enable the user to answer the question.</param>
    /// <param name="close">Whether to clear the stack of the layer before exiting and display the label text. Should (probably) only be true for dialogues that launch other tasks.</param>
    /// <returns>The invoked dialog result, or -1 if the viewer closed.</returns>
    int ShowQuestionDialog(BoxAttributes boxAttributes, string message, List<ButtonAttribute> buttons, bool close = true);

    /// <summary>
    /// The return value of boxAttributes.Selectable is ignored.
    /// Also not updated until text is emitted. Obtains input from the user with a prompt.
    /// </summary>
    /// <param name="boxAttributes">The box to draw.</param>
    /// <param name="cancel">Whether to add a cancel button ("Cancel" or CHR[1031]) to exit this dialog.</param>
    /// <returns>The input string from the user, or null if the viewer closed.</returns>
    string ShowInputDialog(BoxAttributes boxAttributes, string message, string echo = null, string initial = "", int? max = null, bool close = true, string filter = null, bool cancel = true);

    /// <summary>
    /// Any buttons without something set to close this dialog will act weird.
    /// Also not updated until text is emitted. Displays a box with stuff or something.
    /// </summary>
    /// <param name="boxAttributes">The attributes of the dialog to show.</param>
    /// <param name="stackName">The stack with the content to display.</param>
    /// <param name="buttons">An array of ways to close this dialog.</param>
    /// <param name="close">Whether to clear the stack of the layer before exiting and display the label text. Should (probably) only be true for dialogues that launch other tasks.</param>
    /// <returns>The invoked dialog result, or -1 if the viewer closed.</returns>
    int ShowInfoDialog(BoxAttributes boxAttributes, string stackName, List<ButtonAttribute> buttons, bool close = true);

    /// <param name="inputTitle">The title of <see cref="selectAttributes.Input"/> if present.</param>
    /// <param name="inputCol">The X to the right of which to draw the input field, relative to the column selection start if <see cref="selectAttributes.SplitGridCols"/> is true then it is absolute.</param>
    /// <param name="topLayer">The name of the initial layer. The cursor cannot go above this layer. If null, the topmost layer is used.</param>
    SelectResult ShowSelectDialog(SelectAttributes selectAttributes, List<ButtonAttribute> buttons, bool autoLayer = true, string inputTitle = null, int inputCol = -1, string topLayer = null);

    /// <summary>
    /// The return value of boxAttributes.Col is ignored. 0 means no limit.
    /// Also not updated until text is emitted. Note that it does not manage directories, but instead assumes they already exist.
    /// </summary>
    /// <param name="boxAttributes">The box to draw.</param>
    /// <param name="startDirectory">The default directory path to select, like "~/" or "Files/Users/".</param>
    /// <param name="activeButton">The text of the button to short circuit on in addition to selecting a known file. Leave null to disable this functionality.</param>
    /// <param name="allowNew">Whether to allow right-clicking a folder to create a new file.</param>
    /// <param name="allowTraversal">Whether to show any parent folders to navigate, or (if not) just whether they're a descendant of `startDirectory`.</param>
    /// <param name="showLicenses">Whether to show the license of the selected file in the footer.</param>
    string ShowFileDialog(BoxAttributes boxAttributes, string startDirectory, string activeButton, bool allowNew, bool allowTraversal, bool showLicenses);

    /// <summary>
    /// Not updated until text is emitted. The progress can be tracked again afterwards simply by invoking the dialog again.
    /// </summary>
    /// <param name="options">A record containing the minimum progress and maximum progress. TIf <see cref="ProgressOptions.markers"/> is non-null, it also contains the positions of the markers to highlight on the bar. Also contains the title of the window and the prefix and suffix of the message.</param>
    /// <returns>false if the viewer closed with the progress.</returns>
    bool ShowProgressDialog(ProgressOptions options);

    /// <summary>
    /// Both parameters are strings and body comes first. Swapped arguments still compile and show
    /// the title as the body.
    /// </summary>
    void ShowHelpDialog(string body, string title);

    /// <summary>
    /// contents is the only string here. The bool is a separate flag.
    /// </summary>
    void ShowTextViewer(string contents, bool text);
}
