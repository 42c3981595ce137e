/*
 * Shows one of the active process's shortcut keys on a clickable label and sends that key when
 * clicked. The shortcut index comes from the last character of the GameObject's name. The collider
 * is on only while a shortcut exists, and hovering swaps in HighlightColor until the mouse leaves.
 */
using static KInput;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UStickyText : MonoBehaviour
{
    public UComputer Computer;
    public Color HighlightColor;

    private TMP_Text _text;
    private BoxCollider _collider;
    private Color _previousColor;

    void Awake()
    {
        _text = GetComponent<TMP_Text>();
        _collider = GetComponent<BoxCollider>();
    }

    void Update()
    {
        if (!UGame.Instance.GameReady) return;

        Tuple<string,InputEvent> shortcut = GetShortcut();
        if (shortcut != null)
        {
            _text.text = shortcut.Item1;
            _collider.enabled = true;
        }
        else
        {
            _text.text = "";
            // With the collider off, the empty label receives no mouse events.
            _collider.enabled = false;
        }
    }

    void OnMouseEnter()
    {
        _previousColor = _text.color;
        _text.color = HighlightColor;
    }

    void OnMouseExit()
    {
        _text.color = _previousColor;
    }

    void OnMouseDown()
    {
        Computer computer = Computer.Computer;

        Tuple<string,InputEvent> shortcut = GetShortcut();
        if (shortcut != null)
        {
            KeyPressed keyPressed = shortcut.Item2.Keyboard.Value;
            // Alt with a digit switches terminals instead of sending input. Alt+0 selects -2, and
            // Alt+1 to Alt+9 select 0 to 8, so Alt+3 gives 2. The shortcut's event must carry a
            // Keyboard value.
            if (keyPressed.Modifiers.Alt && keyPressed.Chr[0] >= '0' && keyPressed.Chr[0] <= '9')
            {
                computer.ActiveTerminal = (keyPressed.Chr[0] == '0') ? -2 : (int.Parse(keyPressed.Chr.ToString()) - 1);
            }
            else
            {
                computer.GetProcess().Input.PutInputEvent(shortcut.Item2);
            }
        }
    }

    private Tuple<string,InputEvent> GetShortcut()
    {
        Computer computer = Computer.Computer;

        // A name ending in 2 selects shortcut index 2. The last character must be a digit, or
        // int.Parse throws.
        int idx = int.Parse(name.Substring(name.Length - 1));
        try
        {
            List<Tuple<string,InputEvent>> shortcutKeys = new List<Tuple<string,InputEvent>>(computer.GetProcess().Input.ShortcutKeys);
            // An index past the end of the list, or a computer that is off, yields null.
            if (idx < shortcutKeys.Count)
                return shortcutKeys[idx];
        }
        catch (Computer.ComputerOff) { }

        return null;
    }
}
