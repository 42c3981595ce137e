/*
 * Dialog with a message text that forces a canvas layout update whenever it is enabled, so the
 * text lays out at once.
 */
using UnityEngine;
using UnityEngine.UI;

public class UActiveDialog : UDialog
{
    public Text Message;

    protected override void OnEnable()
    {
        base.OnEnable();
        Canvas.ForceUpdateCanvases();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
    }
}
