/*
 * Draws the UserLib text-mode chrome (a status bar, a program background template and modal
 * dialogs) and interprets input events for those widgets. The dialogs all work the same way: they
 * save the active stack name, switch to "overlay", add a layer, clear it transparent and draw the
 * box and buttons. They then loop on input events until a button, key or confirmation ends the
 * loop, and a finally block removes the layer when asked and restores the caller's stack.
 * ProcessScroll, ProcessViewport and ProcessSelect draw nothing: they take one event plus the
 * current positions and return new, clamped positions, so the dialog loops call them each pass and
 * redraw. ShowSelectDialog chains the helpers: the input field sees an event first, then the table
 * selection, then the buttons, each only while the event is still unhandled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using static VFS;
using UnityEngine;

public partial class UserLib : IAudio, IBBS, IForms, IInput, IInternal, IModem, INetwork, IOwner, IClientAudio, IClientBBS, IServerBBS, IClientForms,
                        IClientInput, IClientModem, IClientNetwork, IServerNetwork, IClientOwner, IServerShared, IClientText, IClientUtils, IServerUtils,
                        IClientVideo, IClientUserLib, IServerUserLib, IShared, IText, IUtils, IVideo
{
    #region IInternal
 
    /// <summary>
    /// Draws the status bar on row 24 of layer 0 of the "overlay" stack, then puts back the
    /// caller's active stack and layer, so callers drawing on another stack keep their target.
    /// </summary>
    void IInternal.DrawStatus(string title)
    {
            //Save the state
            KVideo vid = VProcess.Video;
            string stackName = vid.ActiveStackName;
            int layerIdx = vid.ActiveLayerIdx;

            //Draw the header
            vid.ActiveStackName = "overlay";
            vid.ActiveLayerIdx = 0;

            vid.RunLocked(() =>
            {
                // The 80-by-1 black-on-light-gray box at column 0, row 24 is the bar background;
                // the clock goes at column 1 and the title area starts at column 10.
                Internal.DrawBox(new BoxAttributes(80, 1, new KVideo.TextAttribute(Color16.Black, Color16.LtGray), 0, x: 0, y: 24));
                Internal.DrawStatusTime();
                vid.SetCursorPos(10, 24);
                Internal.PrintString("³", null, true, false);
                Internal.Print("<<J:C>>" + title, true, false);

                if (VProcess.Terminal >= -1)
                {
                    vid.SetCursorPos(vid.ScreenCols - 9, 24);
                    Internal.PrintString("³ Line ", null, true, false);
                    Internal.PrintString($"{VProcess.Terminal + 1}", new KVideo.TextAttribute(Color16.LtBlue, Color16.LtGray), true, false);
                }
                else
                {
                    vid.SetCursorPos(vid.ScreenCols - 9 - 1, 24);
                    Internal.PrintString($"³ Console", null, true, false);
                }
            });

            //Restore the state
            vid.ActiveStackName = stackName;
            vid.ActiveLayerIdx = layerIdx;
        }

     /// <summary>
     /// Prints the game clock in 12-hour "hh:mm tt" form (for example "03:07 PM") through markup
     /// tags that target the overlay. The closing tag embeds the active stack name as it was when
     /// the string was built.
     /// </summary>
     void IInternal.DrawStatusTime()
    {
        Internal.Print("<<N:overlay>><<I:" + "0" + ">><<P:" + "1" + ":" + "24" + ">><<K:" + "1" + ">>" + Clock.Game.Time.ToString("hh:mm tt") + "<<K:0>><<N:" + VProcess.Video.ActiveStackName + ">>");
    }

    /// <summary>
    /// Returns false with a default result and no drawing when CheckRect rejects the event for
    /// fieldRect. Otherwise it edits the field in place and returns true with how the editing
    /// ended.
    /// </summary>
    bool IInternal.ProcessInputField(KInput.InputEvent inputEvent, Rect fieldRect, string inputText, out InputResult inputResult)
    {
        KVideo video = VProcess.Video;
        InputResult.ResultType inputResultType = InputResult.ResultType.Enter;
        KInput.InputEvent? mouseEvent = null;

        if (!CheckRect(inputEvent, new KInput.KeyPressed(true, KeyCode.None, "\0"), fieldRect))
        {
            inputResult = default;
            return false;
        }

        // GetInput edits the text with width Cols - 1. A normal return breaks with the result type
        // still Enter. An InputException ends the current edit: F1 gives Escape, a left-button
        // mouse event gives Mouse with that event kept, and anything else restarts the edit.
        while (true)
        {
            try
            {
                video.SetCursorPos(fieldRect.X.Value, fieldRect.Y.Value);
                inputText = Internal.GetInput(null, inputText, fieldRect.Cols - 1, InputEventType.Mouse);
            }
            catch (InputException inputException)
            {
                if (inputException.InputEvent.Keyboard != null)
                {
                    if (inputException.InputEvent.Keyboard.Value.Code == KeyCode.F1)
                    {
                        inputResultType = InputResult.ResultType.Escape;
                        break;
                    }

                    // The exception message is taken as the current text and fed back into
                    // GetInput as the starting text on the next pass, so restarting the edit keeps
                    // what was typed.
                    inputText = inputException.Message;
                }

                // Only a press of the first mouse button leaves the field. The event is handed
                // back so the caller can apply the click elsewhere, such as to a table or a
                // button.
                if (inputException.InputEvent.Mouse != null && inputException.InputEvent.Mouse.Value.Buttons[0] == true)
                {
                    inputText = inputException.Message;
                    mouseEvent = inputException.InputEvent;
                    inputResultType = InputResult.ResultType.Mouse;
                    break;
                }

                continue;
            }

            break;
        }

        inputResult = new InputResult(inputResultType, inputText, mouseEvent);
        return true;
    }

    (bool, int) IInternal.ProcessScroll(KInput.InputEvent inputEvent, Viewport viewport, int scrollY)
    {
        KVideo video = VProcess.Video;
        int newScrollY = scrollY;

        if ((inputEvent.Mouse != null && inputEvent.Mouse.Value.Scroll > 0f) || CheckRect(inputEvent, new KInput.KeyPressed(true, KeyCode.UpArrow, "\0"), new Rect(viewport.View.X + viewport.View.Cols + 1, viewport.View.Y, 1, 1)))
        {
            newScrollY--;
        }

        if ((inputEvent.Mouse != null && inputEvent.Mouse.Value.Scroll < 0f) || CheckRect(inputEvent, new KInput.KeyPressed(true, KeyCode.DownArrow, "\0"), new Rect(viewport.View.X + viewport.View.Cols + 1, viewport.View.Y + viewport.View.Rows - 1, 1, 1)))
        {
            newScrollY++;
        }

        newScrollY = Math.Max(0, Math.Min(newScrollY, video.GetDims(viewport.StackName).Rows - viewport.View.Rows.Value));

        // The flag is true only when the clamped value differs from the one passed in.
        return (newScrollY != scrollY, newScrollY);
    }

    (bool exit, int scrollX, int scrollY) IInternal.ProcessViewport(Viewport viewport, int scrollX, int scrollY)
    {
        KVideo video = VProcess.Video;
        int newScrollX = scrollX;
        int newScrollY = scrollY;
        string name = viewport.StackName;
        KVideo.Dimensions dims = video.GetDims(name);
        int cursorPosX = video.GetCursorPos(name).Col;
        int cursorPosY = video.GetCursorPos(name).Row;

        if (video.GetCursorEnabled(name) == true)
        {
            newScrollX = Math.Min(newScrollX, cursorPosX);
            newScrollX = Math.Max(newScrollX + viewport.View.Cols.Value, cursorPosX + 1) - viewport.View.Cols.Value;
            newScrollY = Math.Min(newScrollY, cursorPosY);
            newScrollY = Math.Max(newScrollY + viewport.View.Rows.Value, cursorPosY + 1) - viewport.View.Rows.Value;
        }

        newScrollX = Math.Max(0, Math.Min(dims.Cols - viewport.View.Cols.Value, newScrollX));
        newScrollY = Math.Max(0, Math.Min(dims.Rows - viewport.View.Rows.Value, newScrollY));

        return (newScrollX != scrollX || newScrollY != scrollY, newScrollX, newScrollY);
    }

    /// <summary>
    /// ScrollY is used as the screen row of the table's top: a click inside the table area picks a
    /// column and the row mouse Y - scrollY + ScrollRow, and a double-click also confirms. handled
    /// is true for any click, arrow or wheel event it reacts to, even if the clamped position ends
    /// up unchanged.
    /// </summary>
    bool IInternal.ProcessSelect(KInput.InputEvent inputEvent, SelectAttributes selectAttributes, out SelectResult selectResult) 
    {
        BoxAttributes boxAttributes = selectAttributes.BoxAttributes;
        int scrollY = selectAttributes.ScrollY;
        int scrollHeight = selectAttributes.ScrollHeight;
        int tableHeight = selectAttributes.TableHeight;
        int scrollRow = selectAttributes.ScrollRow;
        int selectRow = selectAttributes.SelectRow;
        int selectCol = selectAttributes.SelectCol;
        List<TableColAttribute> colAttrs = selectAttributes.ColAttrs;
        bool handled = false;
        bool confirm = false;

        if (CheckRect(inputEvent, new KInput.KeyPressed(true, KeyCode.None, "\0"), new Rect(boxAttributes.X, scrollY, boxAttributes.Cols - 2, Math.Min(scrollHeight, tableHeight))))
        {
            int colX = boxAttributes.X;
            for (int idx = 0; idx < colAttrs.Count; idx++)
            {
                // Column edges add up from the box X. With X 2 and widths 10 and 20, columns 2 to
                // 11 select index 0 and 12 to 31 select index 1; a click past every column leaves
                // selectCol as it was.
                if (inputEvent.Mouse.Value.X >= colX && inputEvent.Mouse.Value.X < colX + colAttrs[idx].Cols)
                {
                    selectCol = idx;
                    break;
                }
                colX += colAttrs[idx].Cols;
            }

            selectRow = inputEvent.Mouse.Value.Y - scrollY + selectAttributes.ScrollRow;
            handled = true;
            confirm = confirm || inputEvent.Mouse.Value.DoubleClick;
        }

        if (inputEvent.Keyboard != null && inputEvent.Keyboard.Value.Code == KeyCode.LeftArrow)
        {
            selectCol = selectCol == 0 ? 0 : selectCol - 1;
            handled = true;
        }

        if (inputEvent.Keyboard != null && inputEvent.Keyboard.Value.Code == KeyCode.RightArrow)
        {
            // Moves right only when a next column exists and its width is above zero, so a
            // zero-width column stops the movement.
            selectCol = selectCol >= colAttrs.Count - 1 ? selectCol : colAttrs[selectCol + 1].Cols <= 0 ? selectCol : selectCol + 1;
            handled = true;
        }

        // Scroll arrows sit on the box's right edge, Cols - 1, on the first and last rows of the
        // scroll area; the wheel works anywhere.
        if ((inputEvent.Mouse != null && inputEvent.Mouse.Value.Scroll > 0f) || CheckRect(inputEvent, new KInput.KeyPressed(true, KeyCode.UpArrow, "\0"), new Rect(boxAttributes.X + boxAttributes.Cols - 1, scrollY, 1, 1)))
        { 
            selectRow--;
            handled = true;
        }

        if ((inputEvent.Mouse != null && inputEvent.Mouse.Value.Scroll < 0f) || CheckRect(inputEvent, new KInput.KeyPressed(true, KeyCode.DownArrow, "\0"), new Rect(boxAttributes.X + boxAttributes.Cols - 1, scrollY + scrollHeight - 1, 1, 1)))
        { 
            selectRow++;
            handled = true;
        }

        // Clamps the row to 0 through tableHeight - 1, which gives 0 for an empty table. It then
        // moves scrollRow just enough to keep the row within the visible rows. For example, with
        // scrollHeight 5, scrollRow 0 and selectRow 7, scrollRow becomes 3.
        selectRow = Math.Max(0, selectRow);
        selectRow = Math.Max(0, selectRow >= tableHeight - 1 ? tableHeight - 1 : selectRow);
        scrollRow = Math.Max(0, selectRow < scrollRow ? selectRow : scrollRow);
        scrollRow = selectRow > scrollRow + scrollHeight - 1 ? selectRow - scrollHeight + 1 : scrollRow;

        selectAttributes = selectAttributes.Copy(selectRow: selectRow, selectCol: selectCol, scrollRow: scrollRow);

        selectResult = new SelectResult(selectAttributes, confirm);
        return handled;
    }
        /// <summary>
        /// Fills the 80-by-24 screen with character 176 in desktopColor on black. Optionally it
        /// adds an embossed 78-by-3 title box at (1,1) with the title, and a 78-by-16 main box at
        /// (1,6).
        /// </summary>
        void IInternal.DrawPrgTemplate(string title, Color16 desktopColor, Color16 backColor, Color16 foreColor, bool drawTitle, bool drawMain)
        {
            KVideo video = VProcess.Video;
        
            // draw the black background
            Internal.DrawBox(new BoxAttributes(80, 24, attr: new KVideo.TextAttribute(desktopColor, Color16.Black), 0, backChar: (char) 176));

            // draw the top background box
            if (drawTitle)
            {
                Internal.DrawBox(new BoxAttributes(78, 3, attr: new KVideo.TextAttribute(foreColor, backColor), borderType: 2, shadow: true, x: 1, y: 1));
                Internal.DrawEmboss(1, 1, 78, 3, new KVideo.TextAttribute(Color16.Black, backColor));

                // draw title
                Internal.Print("<<P:0:2>><<C:1>>"+title);
            }
        
            // draw the middle box
            if (drawMain)
            {
                Internal.DrawBox(new BoxAttributes(78, 16, attr: new KVideo.TextAttribute(foreColor, backColor), borderType: 1, shadow: true, x: 1, y: 6));
            }

        }

        /// <summary>
        /// Prints each '\n'-separated message line from row Y + 2 and draws the buttons three rows
        /// above the box bottom. It then blocks until CheckButtons reports an index, which it
        /// returns.
        /// </summary>
        int IInternal.ShowQuestionDialog(BoxAttributes boxAttributes, string message, List<ButtonAttribute> buttons, bool close)
        {
            KVideo video = VProcess.Video;
            string stackName = video.ActiveStackName;
            video.ActiveStackName = "overlay";
            video.AddLayer();

            // Clears the newly added layer with transparent attributes, so only what this dialog
            // draws covers the stacks below.
            video.ClearText(new KVideo.TextAttribute(Color16.White, Color16.Black, KVideo.TextAttribute.TextVisibility.Transparent));

            Internal.DrawBox(boxAttributes);
            video.SetCursorPos(0, boxAttributes.Y + 2, null);
            foreach (string line in message.Split('\n'))
            {
                Internal.Print($"<<J:C>>{line}\n");
            }

            Internal.DrawButtons(boxAttributes.Y + boxAttributes.Rows - 3, buttons);

            try
            {
                while (true)
                {
                    KInput.InputEvent inputEvent = Internal.GetInputEvent();

                    int buttonPressed = CheckButtons(inputEvent, buttons);

                    if (buttonPressed > -1)
                    {
                        return buttonPressed;
                    }
                }
            }
            finally
            {
                // When close is false, the dialog layer stays on the overlay after returning; the
                // active stack is restored either way.
                if (close)
                {
                    video.DelLayer();
                }
                video.ActiveStackName = stackName;
            }
        }

        /// <summary>
        /// max defaults to Cols - 5, and the field is min(max + 1, Cols - 4) wide, centred five
        /// rows above the box bottom. For example, with X 10, Cols 40 and no max, max is 35, the
        /// field is 36 wide and inputX = 10 + 20 - 18 = 12.
        /// </summary>
        string IInternal.ShowInputDialog(BoxAttributes boxAttributes, string message, string echo, string initial, int? max, bool close, string filter, bool cancel)
        {
            KVideo video = VProcess.Video;

            max = max == null ? boxAttributes.Cols - 5 : max;
            string stackName = video.ActiveStackName;
            video.ActiveStackName = "overlay";
            video.AddLayer();  
            
            video.ClearText(new KVideo.TextAttribute(Color16.White, Color16.Black, KVideo.TextAttribute.TextVisibility.Transparent));


            Internal.DrawBox(boxAttributes);
            video.SetCursorPos(0, boxAttributes.Y + 2, null);
            Internal.PrintString(message, null, true, true);

            // With cancel set, a second button is added at index 1, which returns null like F1
            // does; callers must tell null apart from an empty string.
            List<ButtonAttribute> buttons = cancel != true ? ButtonAttribute.GenList( new List<string> { "OK" } ) : ButtonAttribute.GenList( new List<string> { "OK", "Cancel" } );
            Internal.DrawButtons(boxAttributes.Y + boxAttributes.Rows - 3, buttons);

            int inputCols = Math.Min((int)max + 1, boxAttributes.Cols - 4);
            int inputX = boxAttributes.X + boxAttributes.Cols / 2 - inputCols / 2;
            Internal.DrawBox(new BoxAttributes(inputCols, 1, attr: new KVideo.TextAttribute(Color16.White, Color16.Black), 0, x: inputX, y: boxAttributes.Y + boxAttributes.Rows - 5));

            string inputText = initial;

            try
            {
                while (true)
                {
                    video.SetCursorPos(inputX, boxAttributes.Y + boxAttributes.Rows - 5, null);

                    // A normal return from GetInput returns the text. A mouse event on button 0
                    // returns the text carried in the exception, and button 1 returns null. Any
                    // other interruption keeps that text and restarts editing at the field.
                    try
                    {
                        inputText = Internal.GetInput(echo, inputText, inputCols - 1, InputEventType.Mouse, filter: filter);
                        return inputText;
                    }
                    catch (InputException inputException)
                    {
                        if (inputException.InputEvent.Keyboard != null && inputException.InputEvent.Keyboard.Value.Code == KeyCode.F1)
                        {
                            inputText = null;
                            return inputText;
                        }

                        if (inputException.InputEvent.Mouse != null)
                        {
                            int buttonPressed = CheckButtons(inputException.InputEvent, buttons);
                            if (buttonPressed == 0)
                            {
                                inputText = inputException.Message;
                                return inputText;
                            }
                            else if (buttonPressed == 1)
                            {
                                inputText = null;
                                return inputText;
                            }
                        }

                        inputText = inputException.Message;
                    }
                }
            }
            finally
            {
                if (close)
                {
                    video.DelLayer();
                }
                video.ActiveStackName = stackName;
            }

        }

        /// <summary>
        /// Shows the contents of another stack, named by stackName, scrolled inside the box through
        /// a viewport at (X + 2, Y + 2) that is Cols - 4 wide and Rows - 6 high.
        /// </summary>
        int IInternal.ShowInfoDialog(BoxAttributes boxAttributes, string stackName, List<ButtonAttribute> buttons, bool close)
        {
            KVideo video = VProcess.Video;
            // Named apart from the stackName parameter, which here is the content stack rather
            // than the one to restore.
            string oldStackName = video.ActiveStackName;
            video.ActiveStackName = "overlay";
            video.AddLayer();

            video.ClearText(new KVideo.TextAttribute(Color16.White, Color16.Black, KVideo.TextAttribute.TextVisibility.Transparent));

            Viewport viewport = new Viewport(stackName, new Rect(boxAttributes.X + 2, boxAttributes.Y + 2, boxAttributes.Cols - 4, boxAttributes.Rows - 6));
            int scrollY = 0;

            Internal.DrawBox(boxAttributes);
            Internal.DrawButtons(boxAttributes.Y + boxAttributes.Rows - 3, buttons);

            try
            {
                while (true)
                {
                    // Every event goes to both ProcessScroll and CheckButtons, and the contents
                    // are redrawn at the new offset on the next pass; only a button press ends the
                    // loop.
                    Internal.DrawScroll(viewport, boxAttributes.Rows -5, scrollY);
                    KInput.InputEvent inputEvent = Internal.GetInputEvent();
                    (bool Handled, int ScrollY) scrollResult = Internal.ProcessScroll(inputEvent, viewport, scrollY);
                    scrollY = scrollResult.ScrollY;

                    int buttonPressed = CheckButtons(inputEvent, buttons);

                    if (buttonPressed > -1)
                    {
                        return buttonPressed;
                    }
                }
            }
            finally
            {
                if (close)
                {
                    video.DelLayer();
                }
                video.ActiveStackName = oldStackName;
            }

        }

        /// <summary>
        /// The table area starts at Y + 2 and is Rows - 6 high. A topLayer moves it down 2 and
        /// shrinks it by 2, and an inputTitle shrinks it by 2 more. For example, Rows 20 with both
        /// set gives selectY Y + 4 and 10 rows.
        /// </summary>
        SelectResult IInternal.ShowSelectDialog(SelectAttributes selectAttributes, List<ButtonAttribute> buttons, bool autoLayer, string inputTitle, int inputCol, string topLayer)
        {
            KVideo video = VProcess.Video;
            BoxAttributes boxAttributes = selectAttributes.BoxAttributes;
            string inputText = null;
            int selectY = boxAttributes.Y + 2;
            int selectRows = boxAttributes.Rows - 6;
            selectY += topLayer == null ? 0 : 2;
            selectRows += topLayer == null ? 0 : -2;
            selectRows += inputTitle == null ? 0 : -2;

            string stackName = video.ActiveStackName;
            // Without autoLayer nothing is added, and the ClearText below clears whatever layer
            // the caller has active.
            if (autoLayer)
            {
                video.ActiveStackName = "overlay";
                video.AddLayer();
            }

            video.ClearText(new KVideo.TextAttribute(Color16.White, Color16.Black, KVideo.TextAttribute.TextVisibility.Transparent));
            Internal.DrawBox(boxAttributes);

            if (topLayer != null)
            {
                // The top stack is drawn once, at Y + 1 inside the border, at its full height.
                Viewport topViewport = new Viewport(topLayer, new Rect(boxAttributes.X + 1, boxAttributes.Y + 1, boxAttributes.Cols - 2, video.GetDims(topLayer).Rows));
                Internal.DrawScroll(topViewport, video.GetDims(topLayer).Rows, 0);
            }

            if (inputCol >= 0)
            {
                // Seeds the field from the selected row's inputCol cell, skipping one table row
                // when a header is present; an empty table gives "".
                inputText = selectAttributes.Empty ? "" : selectAttributes.Table[selectAttributes.SelectRow + (selectAttributes.HeaderAttrs == null ? 0 : 1)][inputCol];
            }

            Internal.DrawButtons(boxAttributes.Y + boxAttributes.Rows - 3, buttons, 8, 2);

            try
            {
                while (true)
                {
                    // The table is redrawn every pass with a narrowed box. drawAttributes is also
                    // what ProcessSelect hit-tests against, so clicks map to the drawn layout.
                    BoxAttributes selectBoxAttributes = boxAttributes.Copy(cols: boxAttributes.Cols - 2, rows: selectRows, x: boxAttributes.X + 2, y: selectY);
                    SelectAttributes drawAttributes = selectAttributes.Copy(selectBoxAttributes);
                    Internal.DrawSelect(drawAttributes);

                    if (selectAttributes.HeaderAttrs != null)
                    {
                        Internal.DrawLineHoriz(boxAttributes.X, selectY + 1, boxAttributes.X + boxAttributes.Cols - 1, ANSI.LineType.Single, boxAttributes.BorderAttr.Value, ANSI.LineType.Double, ANSI.LineType.Double);
                    }

                    if (inputTitle != null)
                    {
                        if (inputText == null) inputText = "";
                        Rect fieldRect = new Rect(boxAttributes.X + 2 + inputTitle.Length + 1, boxAttributes.Y + boxAttributes.Rows - 5, boxAttributes.Cols - inputTitle.Length - 5, 1);
                        Internal.DrawInputField(boxAttributes.X + 2, boxAttributes.Y + boxAttributes.Rows - 5, fieldRect, new KVideo.TextAttribute(Color16.White, Color16.Black), inputTitle, inputText);
                    }

                    bool handled = false;
                    KInput.InputEvent inputEvent = Internal.GetInputEvent();

                    if (!handled && inputTitle != null)
                    {
                        Rect fieldRect = new Rect(boxAttributes.X + 2 + inputTitle.Length + 1, boxAttributes.Y + boxAttributes.Rows - 5, boxAttributes.Cols - inputTitle.Length - 5, 1);
                        // Enter returns a confirmed result with the typed text and no button
                        // index. A Mouse result keeps the text and replaces the event with the
                        // click, marking it unhandled so the table and buttons can still act on
                        // it. After Escape, handled stays true, so that event goes no further and
                        // the loop continues.
                        handled = Internal.ProcessInputField(inputEvent, fieldRect, inputText, out InputResult inputResult);

                        if (inputResult.Type == InputResult.ResultType.Enter)
                        {
                            return new SelectResult(selectAttributes, true, null, inputResult.Text);
                        }

                        if (inputResult.Type == InputResult.ResultType.Mouse)
                        {
                            inputText = inputResult.Text;
                            inputEvent = inputResult.MouseEvent.Value;
                            handled = false;
                        }
                    }

                    if (!handled)
                    {
                        handled = Internal.ProcessSelect(inputEvent, drawAttributes, out SelectResult selectResult);
                        // Only the scroll, row and column positions are copied back, so
                        // selectAttributes keeps the full dialog box for the next pass.
                        selectAttributes = selectAttributes.Copy(scrollRow: selectResult.SelectAttributes.ScrollRow, selectRow: selectResult.SelectAttributes.SelectRow, selectCol: selectResult.SelectAttributes.SelectCol);

                        if (handled && inputCol >= 0)
                        {
                            // A handled table event refreshes the field text from the newly
                            // selected row.
                            inputText = selectAttributes.Empty ? "" : selectAttributes.Table[selectAttributes.SelectRow + (selectAttributes.HeaderAttrs == null ? 0 : 1)][inputCol];
                        }

                        if (selectResult.Confirmed)
                        {
                            return new SelectResult(selectAttributes, true, null, inputText);
                        }
                    }

                    if (!handled)
                    {
                        int buttonPressed = CheckButtons(inputEvent, buttons);
                        if (buttonPressed > -1)
                        {
                            // A button ends the dialog with Confirmed set to that button's Enter
                            // flag and its index.
                            return new SelectResult(selectAttributes, buttons[buttonPressed].Enter, buttonPressed, inputText);
                        }
                    }
                }
            }
            finally
            {
                // The layer is removed only when this call added it.
                if (autoLayer)
                {
                    video.DelLayer();
                }
                video.ActiveStackName = stackName;
            }
        }

        #endregion
}
