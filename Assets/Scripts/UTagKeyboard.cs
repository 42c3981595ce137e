/*
 * Shows a dialog listing selectable dialogue entries for the room computer's input. On enable it
 * reads the title, optional abort text and dialogue list from that computer's KInput, removes
 * previously spawned entries and clones the template for each, with the abort entry placed first.
 * Collapse switches the title color and, when activated, shrinks the panel from FullSize to
 * CollapseSize over DropTime milliseconds; UTagKeyboardEntry calls it when an entry is chosen.
 * Subject records whether the keyboard was opened in subject mode so entries can read it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class UTagKeyboard : UDialog
{
    public GameObject Entries;
    public UTagKeyboardEntry EntryTemplate;
    public Text Title;
    public float FullSize;
    public float CollapseSize;
    public float DropTime;
    public Color FullColor;
    public Color CollapseColor;

    public bool Subject { get; private set; }

    /// <summary>
    /// Passes to the base Show whether the mode is anything other than Disabled; only Subject mode
    /// sets Subject.
    /// </summary>
    public void Show(KInput.TagKeyboardMode mode)
    {
        Subject = (mode == KInput.TagKeyboardMode.Subject);
        Show(mode != KInput.TagKeyboardMode.Disabled, false);
    }

    public void ClearEntries()
    {
        foreach (Transform child in Entries.transform)
        {
            // Children whose name contains Template are kept so the template can still be cloned;
            // every other child is destroyed.
            if (child.name.Contains("Template"))
            {
                continue;
            }

            Destroy(child.gameObject);
        }
    }

    public void Collapse(bool active)
    {
        RectTransform tagRect = GetComponent<RectTransform>();
        Title.color = active ? CollapseColor : FullColor;
        if (active)
        {
            StartCoroutine(AnimateCollapse());
        }
        else
        {
            tagRect.sizeDelta = new Vector2(tagRect.sizeDelta.x, FullSize);
        }
    }

    #region Unity Methods

    protected override void OnEnable()
    {
        base.OnEnable();

        Computer computer = URoomSceneRoot.Instance.Computer.Computer;
        // Either the computer or its process may be null, in which case the dialog keeps whatever
        // it showed before.
        KInput input = computer?.GetProcess()?.Input;
        if (input == null)
        {
            return;
        }

        Title.text = input.TagKeyboardConfig.Title;
        Collapse(false);

        ClearEntries();

        if (input.TagKeyboardConfig.AbortText != null)
        {
            // The abort entry gets no Dialogue, which is how UTagKeyboardEntry recognizes it on
            // click.
            UTagKeyboardEntry entry = Instantiate(EntryTemplate.gameObject, Entries.transform).GetComponent<UTagKeyboardEntry>();
            entry.Text.text = input.TagKeyboardConfig.AbortText;
            entry.Text.fontStyle = FontStyle.Italic;
            entry.Text.color = Color.grey;
            entry.name = "Abort";
            entry.gameObject.SetActive(true);
        }

        foreach (Dialogue dialogue in input.TagKeyboardDialogue)
        {
            AddEntry(dialogue, input.TagKeyboardConfig);
        }
    }

    #endregion

    #region Private Methods

    private void AddEntry(Dialogue dialogue, KInput.TagKeyboardOptions options)
    {
        UTagKeyboardEntry entry = Instantiate(EntryTemplate.gameObject, Entries.transform).GetComponent<UTagKeyboardEntry>();
        entry.Dialogue = dialogue;
        entry.Recipient = options.Recipient;
        entry.ComputerID = options.ComputerID;
        // The object name carries the dialogue ID so entries can be told apart in the hierarchy.
        entry.name = "Dialog " + dialogue.ID;
        entry.gameObject.SetActive(true);
    }

    private IEnumerator AnimateCollapse()
    {
        RectTransform tagRect = GetComponent<RectTransform>();

        DateTime startTime = DateTime.Now;
        while (true)
        {
            // e.g. with DropTime 500, 250 ms in gives 0.5 and a height halfway between FullSize
            // and CollapseSize.
            float percentage = (float)((DateTime.Now - startTime).TotalMilliseconds / DropTime);
            if (percentage > 1)
            {
                break;
            }

            float newHeight = CollapseSize + ((FullSize - CollapseSize) * (1f - percentage));
            tagRect.sizeDelta = new Vector2(tagRect.sizeDelta.x, newHeight);
            yield return null;
        }

        // Sets the exact final height, since the loop exits without applying the last step.
        tagRect.sizeDelta = new Vector2(tagRect.sizeDelta.x, CollapseSize);
    }

    #endregion
}
