/*
 * Declares one flat interface whose members also appear, with the same signatures, in the forms,
 * text, utility, input and video interfaces: dialogs, table and line drawing, layer and string
 * conversion, file transfer, debug commands, printing and interop tasks. It inherits none of those
 * interfaces, so a type implementing it alongside them must satisfy each declaration, and because
 * the signatures match, one public method can serve every interface that declares it. Only
 * ProcessScroll has no twin among the other interfaces.
 */
using static UserLib;
using System.Collections.Generic;
using System;
using static KInput;
using static KVideo;
using static VFS;
using UnityEngine;
using static ANSI;

/// <summary>
/// UserLib API for problem solutions, programs, and the OS (or clients).
/// </summary>
public interface IInternal
{
    bool ShowProgressDialog(ProgressOptions options);

    string PrintTable(List<List<string>> table, Rect rect, List<TableColAttribute> colAttrs, List<TableColAttribute> headerAttrs = null, int headerGap = 0, bool immediate = true, string stackName = null, int? layerIdx = null);

    /// <summary>
    /// col2 and numeric2 repeat col and numeric for a second key, which stays off while col2 is
    /// null; indicator is nullable and defaults to 0.
    /// </summary>
    List<List<string>> SortTable(List<List<string>> table, int col, bool header, bool asc = true, int? indicator = 0, bool numeric = false, int? col2 = null, bool numeric2 = false);

    List<List<string>> PageTable(List<List<string>> table, int page, bool header);

    char GetBorderChar(int border, BorderDirection direction);

    void DrawLine(int x1, int y1, int x2, int y2, char chr, TextAttribute attr, char? startChr = null, char? endChr = null);

    void DrawLineHoriz(int x1, int y, int x2, LineType lineType, TextAttribute attr, LineType? startType = null, LineType? endType = null);

    void DrawLineVert(int x, int y1, int y2, LineType lineType, TextAttribute attr, LineType? startType = null, LineType? endType = null);

    /// <summary>
    /// allowRealistic defaults to false here, as in IForms, while IClientForms defaults it to true;
    /// C# takes an omitted argument's default from the interface type the call is compiled against,
    /// so the same object can draw differently depending on the reference used.
    /// </summary>
    void DrawBox(BoxAttributes boxAttributes, bool allowRealistic = false, string stackName = null, int? layerIdx = null);

    void DrawEmboss(int x, int y, int cols, int rows, TextAttribute attr);

    void DrawButton(ButtonAttribute buttonAttr, Color? backColor = null);

    void DrawButtons(int y, List<ButtonAttribute> buttons, int margin = 8, int gap = 6, int width = 0, bool adjust = true);

    void DrawInputField(int x, int y, Rect fieldRect, TextAttribute attr, string title, string initial);

    void DrawScroll(Viewport viewport, int scrollRows, int scrollY, string dstName = null, int? dstIdx = null);

    void DrawViewport(Viewport viewport, int scrollX, int scrollY, bool text = false, string dstName = null, int? dstIdx = null);

    void DrawSelect(SelectAttributes selectAttributes);

    void DrawStatus(string title);

    void DrawStatusTime();

    void DrawPrgTemplate(string title, Color16 desktopColor, Color16 backColor, Color16 foreColor, bool drawTitle = true, bool drawMain = true);

    bool ProcessInputField(InputEvent inputEvent, Rect fieldRect, string inputText, out InputResult inputResult);

    (bool, int) ProcessScroll(InputEvent inputEvent, Viewport viewport, int scrollY);

    (bool exit, int scrollX, int scrollY) ProcessViewport(Viewport viewport, int scrollX, int scrollY);

    /// <summary>
    /// The out parameter is named selectResult here but selectResults in IForms; a call that uses
    /// named arguments must use the name from the interface it goes through.
    /// </summary>
    bool ProcessSelect(InputEvent inputEvent, SelectAttributes selectAttributes, out SelectResult selectResult);

    int ShowQuestionDialog(BoxAttributes boxAttributes, string message, List<ButtonAttribute> buttons, bool close = true);

    string ShowInputDialog(BoxAttributes boxAttributes, string message, string echo = null, string initial = "", int? max = null, bool close = true, string filter = null, bool cancel = true);

    int ShowInfoDialog(BoxAttributes boxAttributes, string stackName, List<ButtonAttribute> buttons, bool close = true);

    SelectResult ShowSelectDialog(SelectAttributes selectAttributes, List<ButtonAttribute> buttons, bool autoLayer = true, string inputTitle = null, int inputCol = -1, string topLayer = null);

    string ShowFileDialog(BoxAttributes boxAttributes, string startDirectory, string activeButton, bool allowNew, bool allowTraversal, bool showLicenses);

    void ShowHelpDialog(string body, string title);

    void ShowTextViewer(string contents, bool text);

    int StringToLayer(string str, bool wrap, int? strPos = null, string stackName = null, int? layerIdx = null);

    string LayerToString(string stackName = null, int? layerIdx = null);

    string UserImageToString(Guid image);

    void Sleep(int amount);

    /// <summary>
    /// time uses default, which for TimeSpan is zero; progress defaults to true, and SendFile
    /// shares both defaults.
    /// </summary>
    bool ReceiveFile(File file, TimeSpan time = default, bool progress = true);

    File SendFile(string path = null, TimeSpan time = default, bool progress = true);

    bool HasFile(File file);

    /// <summary>
    /// Callbacks receive their arguments as a string array; args is given as an int next to the
    /// command name.
    /// </summary>
    void RegisterDebugCallback(string command, int args, Action<string[]> callback);

    void ClearDebugCallbacks();

    /// <summary>
    /// Shares its signature with IInput.GetInputEvent, so one implementing method can serve both
    /// interfaces.
    /// </summary>
    InputEvent GetInputEvent(int timeout = -1, string filter = null);

    string GetInput(string echo = null, string initial = "", int? max = null, InputEventType events = InputEventType.None, TextAttribute? attr = null, string filter = null, bool simulated = false);

    string LayerToFormatString(Rect defaultCursor, List<Tag> tags = null, string stackName = null, int? layerIdx = null);

    string LayerToANS(List<Tag> tags = null, string stackName = null, int? layerIdx = null);

    string ImgToFormatString(Color[] pixels, int width, int height);

    string ANSToFormatString(byte[] data);

    /// <summary>
    /// allowRealistic defaults to false for PrintChar, PrintString and Print here, as in IVideo,
    /// while IClientVideo defaults it to true.
    /// </summary>
    void PrintChar(char chr, TextAttribute? attr = null, bool textMode = true, bool allowRealistic = false, string stackName = null, int? layerIdx = null);

    void PrintString(string str, TextAttribute? attr = null, bool textMode = true, bool center = false, int left = 0, bool allowRealistic = false, string stackName = null, int? layerIdx = null);

    void Print(string str, bool textMode = true, bool allowRealistic = false, string stackName = null, int? layerIdx = null);

    void StartInterop(Interop.InteropType type, Guid moduleID = default, string scriptName = null, bool client = true);

    /// <summary>
    /// The task parameter and the returned value are both Guids, the type CancelInteropTask and
    /// ResetInteropTask take; task defaults to Guid.Empty.
    /// </summary>
    Guid RegisterInteropTask(string actionJSON = null, bool final = false, Guid task = default);

    void CancelInteropTask(Guid task);

    void ResetInteropTask(Guid task);
}
