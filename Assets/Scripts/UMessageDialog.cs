/*
 * Single-button message box whose button runs an optional ButtonAction and then hides the dialog.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UMessageDialog : UDialog
{
    public Text Message;
    public Text ButtonText;
    public Action ButtonAction;

    public void ButtonClickOkay()
    {
        if (ButtonAction != null)
            ButtonAction();

        Show(false);
    }


    protected override void OnEnable()
    {
        base.OnEnable();
        Canvas.ForceUpdateCanvases();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // A custom button label lasts for one showing only, because disabling resets it to OK.
        ButtonText.text = "OK";
    }
}
