/*
 * Yes/no prompt whose answers call the YesAction or NoAction the caller set before showing it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UQuestionDialog : UDialog
{
    public Text Message;

    public Action YesAction;
    public Action NoAction;

    public void ButtonClickYes()
    {
        // Hiding first lets an action show another dialog in its place.
        Show(false);
        if (YesAction != null)
            YesAction();
    }
    
    public void ButtonClickNo()
    {
        Show(false);
        if (NoAction != null)
            NoAction();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        Canvas.ForceUpdateCanvases();
    }
}
