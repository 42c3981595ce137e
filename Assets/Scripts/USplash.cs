/*
 * Starts the title music and runs a splash sequence as a coroutine: an optional black hold, a fade
 * of the black overlay from opaque to clear over RAMP_TIME, a WAIT_TIME hold, then a fade back
 * toward black. All timings are wall-clock milliseconds from DateTime.Now. A mouse click sets
 * Done, which ends the coroutine at its next per-frame check; Done is also set when the sequence
 * finishes, and UUISceneRoot polls it to move on to the title screen.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System;

public class USplash : MonoBehaviour
{
    /// <summary>
    /// Milliseconds; with a black time of zero the first loop never runs.
    /// </summary>
    public const float BLACK_TIME  = 000f;
    public const float RAMP_TIME   = 1000f;
    public const float WAIT_TIME   = 3000f;

    public Image BlackScreen;

    [HideInInspector]
    public bool Done;

    void Start()
    {
        Done = false;
        UUISceneRoot.Instance.MusicAudio.clip = UUISceneRoot.Instance.TitleClip;
        UUISceneRoot.Instance.MusicAudio.volume = 1.0f;
        UUISceneRoot.Instance.MusicAudio.Play();
        StartCoroutine(AnimateShow());
    }

    void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            Done = true;
        }
    }

    private IEnumerator AnimateShow()
    {
        DateTime startTime = DateTime.Now;

        while ((DateTime.Now - startTime).TotalMilliseconds < BLACK_TIME)
        {
            if (Done)
            {
                yield break;
            }
            yield return null;
        }

        startTime = DateTime.Now;
        while (true)
        {
            if (Done)
            {
                yield break;
            }
            // Alpha falls from 1 to 0; e.g. 250 ms into the ramp gives 1 - 250/1000 = 0.75.
            float percentage = 1f - (float)((DateTime.Now - startTime).TotalMilliseconds / RAMP_TIME);
            if (percentage <= 0)
            {
                break;
            }
            RampAlpha(percentage);
            yield return null;
        }

        startTime = DateTime.Now;
        while ((DateTime.Now - startTime).TotalMilliseconds < WAIT_TIME)
        {
            if (Done)
            {
                yield break;
            }
            yield return null;
        }

        startTime = DateTime.Now;
        while (true)
        {
            if (Done)
            {
                yield break;
            }
            // Alpha rises from 0 toward 1; the loop exits before applying a value of 1 or more, so
            // the last value set is just under fully opaque.
            float percentage = (float)((DateTime.Now - startTime).TotalMilliseconds / RAMP_TIME);
            if (percentage >= 1)
            {
                break;
            }
            RampAlpha(percentage);
            yield return null;
        }
        Done = true;
    }

    private void RampAlpha(float percentage)
    {
        Color color = BlackScreen.color;
        color.a = percentage;
        BlackScreen.color = color;
    }
}
