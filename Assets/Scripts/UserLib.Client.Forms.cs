/*
 * Implements the IForms surface for tables, line and box drawing, input fields, viewports, selects
 * and dialogs by passing every argument unchanged to the matching Internal method and returning
 * its result. No state lives here, so each result, including out parameters and the scroll tuple
 * from ProcessViewport, comes straight from Internal. Defaults for optional parameters come from
 * the interface declaration, which is why callers such as ShowProgressDialog can omit trailing
 * arguments.
 */
using System.Collections.Generic;
using UnityEngine;
using static KVideo;
using static KInput;

public partial class UserLib : IForms {
	/// <summary>
	/// Returns the IForms view used to reach these members; because they are implemented
	/// explicitly, they are not callable on a plain UserLib reference.
	/// </summary>
	public IForms Forms => AccessUserLib<IForms>(this);
	
	// Tables
	string IForms.PrintTable(List<List<string>> table, Rect rect, List<TableColAttribute> colAttrs, List<TableColAttribute> headerAttrs, int headerGap, bool immediate, string stackName, int? layerIdx)
		{ return Internal.PrintTable(table, rect, colAttrs, headerAttrs, headerGap, immediate, stackName, layerIdx); }
	/// <summary>
	/// The nullable indicator and col2 are passed on as-is, so null is interpreted by Internal
	/// rather than replaced here.
	/// </summary>
	List<List<string>> IForms.SortTable(List<List<string>> table, int col, bool header, bool asc, int? indicator, bool numeric, int? col2, bool numeric2)
		{ return Internal.SortTable(table, col, header, asc, indicator, numeric, col2, numeric2); }
	/// <summary>
	/// The page index and header flag reach Internal untouched; no bounds check on page happens at
	/// this level.
	/// </summary>
	List<List<string>> IForms.PageTable(List<List<string>> table, int page, bool header)
		{ return Internal.PageTable(table, page, header); }

	// Drawing
	char IForms.GetBorderChar(int border, BorderDirection direction)
		{ return Internal.GetBorderChar(border, direction); }
	/// <summary>
	/// Optional start and end characters stay null when omitted, leaving Internal to decide what is
	/// drawn at the line ends.
	/// </summary>
	void IForms.DrawLine(int x1, int y1, int x2, int y2, char chr, TextAttribute attr, char? startChr, char? endChr)
		{ Internal.DrawLine(x1, y1, x2, y2, chr, attr, startChr, endChr); }
	void IForms.DrawLineHoriz(int x1, int y, int x2, ANSI.LineType lineType, TextAttribute attr, ANSI.LineType? startType, ANSI.LineType? endType)
		{ Internal.DrawLineHoriz(x1, y, x2, lineType, attr, startType, endType); }
	void IForms.DrawLineVert(int x, int y1, int y2, ANSI.LineType lineType, TextAttribute attr, ANSI.LineType? startType, ANSI.LineType? endType)
		{ Internal.DrawLineVert(x, y1, y2, lineType, attr, startType, endType); }
	/// <summary>
	/// ShowProgressDialog calls this with only the box attributes, relying on the interface
	/// defaults for allowRealistic, stackName and layerIdx.
	/// </summary>
	void IForms.DrawBox(BoxAttributes boxAttributes, bool allowRealistic, string stackName, int? layerIdx)
		{ Internal.DrawBox(boxAttributes, allowRealistic, stackName, layerIdx); }
	void IForms.DrawEmboss(int x, int y, int cols, int rows, TextAttribute attr)
		{ Internal.DrawEmboss(x, y, cols, rows, attr); }
	void IForms.DrawButton(ButtonAttribute buttonAttr, Color? backColor)
		{ Internal.DrawButton(buttonAttr, backColor); }
	/// <summary>
	/// ShowProgressDialog passes y as the box top plus four and a margin of 8, leaving gap, width
	/// and adjust at their interface defaults.
	/// </summary>
	void IForms.DrawButtons(int y, List<ButtonAttribute> buttons, int margin, int gap, int width, bool adjust)
		{ Internal.DrawButtons(y, buttons, margin, gap, width, adjust); }
	void IForms.DrawInputField(int x, int y, Rect fieldRect, TextAttribute attr, string title, string initial)
		{ Internal.DrawInputField(x, y, fieldRect, attr, title, initial); }
	void IForms.DrawScroll(Viewport viewport, int scrollRows, int scrollY, string dstName, int? dstIdx)
		{ Internal.DrawScroll(viewport, scrollRows, scrollY, dstName, dstIdx); }
	void IForms.DrawViewport(Viewport viewport, int scrollX, int scrollY, bool text, string dstName, int? dstIdx)
		{ Internal.DrawViewport(viewport, scrollX, scrollY, text, dstName, dstIdx); }
	void IForms.DrawSelect(SelectAttributes selectAttributes)
		{ Internal.DrawSelect(selectAttributes); }
	void IForms.DrawStatus(string title)
		{ Internal.DrawStatus(title); }
	void IForms.DrawStatusTime()
		{ Internal.DrawStatusTime(); }
	void IForms.DrawPrgTemplate(string title, Color16 desktopColor, Color16 backColor, Color16 foreColor, bool drawTitle, bool drawMain)
		{ Internal.DrawPrgTemplate(title, desktopColor, backColor, foreColor, drawTitle, drawMain); }

	// Input
	bool IForms.ProcessInputField(InputEvent inputEvent, Rect fieldRect, string inputText, out InputResult inputResult)
		{ return Internal.ProcessInputField(inputEvent, fieldRect, inputText, out inputResult); }
	(bool exit, int scrollX, int scrollY) IForms.ProcessViewport(Viewport viewport, int scrollX, int scrollY)
		{ return Internal.ProcessViewport(viewport, scrollX, scrollY); }
	/// <summary>
	/// selectResults is written by Internal before returning, as C# requires of every out
	/// parameter.
	/// </summary>
	bool IForms.ProcessSelect(InputEvent inputEvent, SelectAttributes selectAttributes, out SelectResult selectResults)
		{ return Internal.ProcessSelect(inputEvent, selectAttributes, out selectResults); }

	// Dialogs
	int IForms.ShowQuestionDialog(BoxAttributes boxAttributes, string message, List<ButtonAttribute> buttons, bool close)
		{ return Internal.ShowQuestionDialog(boxAttributes, message, buttons, close); }
	string IForms.ShowInputDialog(BoxAttributes boxAttributes, string message, string echo, string initial, int? max, bool close, string filter, bool cancel)
		{ return Internal.ShowInputDialog(boxAttributes, message, echo, initial, max, close, filter, cancel); }
	int IForms.ShowInfoDialog(BoxAttributes boxAttributes, string stackName, List<ButtonAttribute> buttons, bool close)
		{ return Internal.ShowInfoDialog(boxAttributes, stackName, buttons, close); }
	SelectResult IForms.ShowSelectDialog(SelectAttributes selectAttributes, List<ButtonAttribute> buttons, bool autoLayer, string inputTitle, int inputCol, string topLayer)
		{ return Internal.ShowSelectDialog(selectAttributes, buttons, autoLayer, inputTitle, inputCol, topLayer); }
	string IForms.ShowFileDialog(BoxAttributes boxAttributes, string startDirectory, string activeButton, bool allowNew, bool allowTraversal, bool showLicenses)
		{ return Internal.ShowFileDialog(boxAttributes, startDirectory, activeButton, allowNew, allowTraversal, showLicenses); }
	/// <summary>
	/// UserLib's own ShowProgressDialog returns false when its button is pressed or Canceled is
	/// set, and true once Percent reaches 1.0.
	/// </summary>
	bool IForms.ShowProgressDialog(ProgressOptions options)
		{ return Internal.ShowProgressDialog(options); }
	void IForms.ShowHelpDialog(string body, string title)
		{ Internal.ShowHelpDialog(body, title); }
	/// <summary>
	/// The contents and text flag are forwarded unchanged; this class does no sizing or wrapping
	/// before the viewer opens.
	/// </summary>
	void IForms.ShowTextViewer(string contents, bool text)
		{ Internal.ShowTextViewer(contents, text); }
}
