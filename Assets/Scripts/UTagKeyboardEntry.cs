/*
 * Handles one clickable entry in the tag keyboard: it highlights on hover and, when clicked, feeds
 * the room computer's input. An entry without a Dialogue acts as abort, posting an F1 key press
 * and disabling the keyboard. An entry with one collapses the keyboard and, on a new thread,
 * unpauses the clock, sends the subject line (in subject mode) and the full text through the
 * character, disables the keyboard and posts a simulated Dialogue tag event carrying the dialogue
 * ID.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UTagKeyboardEntry : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    public Guid Recipient { get; set; }
    public Guid ComputerID { get; set; }
    
    private Dialogue _dialogue;
    public Dialogue Dialogue
    {
        get
        {
            return _dialogue;
        }
        set
        {
            // Setting a dialogue also sets the label to its short text, so Text must already be
            // assigned.
            _dialogue = value;
            Text.text = _dialogue.ShortText;
        }
    }

    public Text Text;
    public Color HoverColor;

    private Color _origColor;

    void Start()
    {
        // The starting color is restored on pointer exit and on click.
        _origColor = Text.color;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        Text.color = HoverColor;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Text.color = _origColor;
    }

    public void OnPointerClick(PointerEventData pointerEventData)
    {
        UTagKeyboard tagKeyboard = UUISceneRoot.Instance.TagKeyboard;
        Computer computer = URoomSceneRoot.Instance.Computer.Computer;
        KInput input = computer.GetProcess().Input;

        Text.color = _origColor;
        if (_dialogue == null)
        {
            input.PutInputEvent(new KInput.InputEvent(
                new KInput.KeyPressed(true, KeyCode.F1, "\0")));
            input.TagKeyboardActive = KInput.TagKeyboardMode.Disabled;
            return;
        }

        tagKeyboard.Title.text = "Typing...";
        tagKeyboard.Collapse(true);
        // The sending runs on a separate thread so the main loop keeps updating while the text is
        // sent.
        new Thread(() =>
        {
            Clock.Game.Paused = false;
            if (tagKeyboard.Subject)
            {
                // A newline ends the subject before the full text follows.
                computer.Character.SendString(computer, _dialogue.GetSubjectFinal(computer.CharacterID, Recipient, ComputerID) + "\n", true);
            }
            computer.Character.SendString(computer, _dialogue.GetFullTextFinal(computer.CharacterID, Recipient, ComputerID), true);
            input.TagKeyboardActive = KInput.TagKeyboardMode.Disabled;

            Tag tag = new Tag(
                "Dialogue",
                new Dictionary<string, object>()
                {
                    { "id", _dialogue.ID },
                });

            input.PutInputEvent(new KInput.InputEvent(tag: tag, simulated: true));
        }).Start();
    }
}
