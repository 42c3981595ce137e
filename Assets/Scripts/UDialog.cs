/*
 * Base for dialogs that fade in and out. Awake records each graphic's starting alpha, and Show
 * activates the object and runs a coroutine that ramps those alphas over SHOW_TIME milliseconds.
 * Enable and disable keep UUISceneRoot's count of open dialogs, so overrides must call the base.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UDialog : MonoBehaviour
{
    public const float SHOW_TIME = 250; // All dialogs

    private Dictionary<MaskableGraphic, float> _origAlphas;


    public void Show(bool show, bool immediate = false)
    {
        // Asking for the state the object already has does nothing, so repeated calls do not
        // restart a fade.
        if (show == gameObject.activeSelf)
            return;

        // The object is activated before fading because a coroutine cannot be started on an
        // inactive GameObject.
        if (show)
            gameObject.SetActive(true);

        if (immediate)
        {
            gameObject.SetActive(show);
        }
        else
        {
            StartCoroutine(AnimateShow(show));
        }
    }

    public virtual void Awake()
    {
        // Keep track of original alpha channel so we can ramp them back.
        _origAlphas = new Dictionary<MaskableGraphic, float>();
        MaskableGraphic[] graphics = gameObject.GetComponents<MaskableGraphic>();
        foreach (MaskableGraphic graphic in graphics)
            _origAlphas[graphic] = graphic.color.a;

        // GetComponentsInChildren also returns the object's own graphics. Called without
        // arguments, it skips inactive children, whose graphics are then never faded.
        graphics = gameObject.GetComponentsInChildren<MaskableGraphic>();
        foreach (MaskableGraphic graphic in graphics)
            _origAlphas[graphic] = graphic.color.a;
    }

    protected virtual void OnEnable()
    {
        UUISceneRoot.Instance.DialogsEnabled++;
    }

    protected virtual void OnDisable()
    {
        UUISceneRoot.Instance.DialogsEnabled--;
    }
    private IEnumerator AnimateShow(bool show)
    {
        DateTime startTime = DateTime.Now;
        while (true)
        {
            // Percentage is elapsed time over SHOW_TIME. For example, 125 ms gives 0.5, so a
            // graphic with original alpha 0.8 is drawn at 0.4 whether it is showing or hiding.
            float percentage = (float)(DateTime.Now - startTime).TotalMilliseconds / UDialog.SHOW_TIME;
            if (percentage > 1)
                break;

            foreach (MaskableGraphic graphic in _origAlphas.Keys)
            {
                RampAlpha(graphic, show, percentage);
            }

            yield return null;
        }

        // The final pass at 1 leaves graphics at their full original alpha when shown or at zero
        // when hidden, before the object is switched to the target state.
        foreach (MaskableGraphic graphic in _origAlphas.Keys)
        {
            RampAlpha(graphic, show, 1);
        }

        gameObject.SetActive(show);
    }

    private void RampAlpha(MaskableGraphic graphic, bool show, float percentage)
    {
        float alpha = (show) ? _origAlphas[graphic] * percentage : _origAlphas[graphic] - _origAlphas[graphic] * percentage;

        Color color = graphic.color;
        color.a = alpha;
        graphic.color = color;
    }
}
