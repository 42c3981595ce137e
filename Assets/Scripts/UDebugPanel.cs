/*
 * Runs an in-game debug panel that lists every computer in two dropdowns, shows the first selected
 * computer's funds and focus plus the game clock, and keeps a scrolling log capped at MAX_LOG
 * lines. Update relabels the dropdowns each frame from GetDropdownGuids, whose order is the shared
 * index mapping the dropdown callbacks use to write a Guid back into Computer1 or Computer2.
 * LogMessage stamps lines with real and game time; auto-scroll stays on until the user scrolls and
 * is turned back on when a message arrives while the view is at the bottom. Pointer hover is
 * exposed through MouseOver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UDebugPanel : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Log line limit; once exceeded, the oldest lines are dropped first.
    /// </summary>
    public const int MAX_LOG = 500;

    [HideInInspector]
    public UComputer Computer1;

    [HideInInspector]
    public UComputer Computer2;

    public Text FundsField;
    public Text FocusField;

    public TMP_Dropdown Computer1Field;
    public TMP_Dropdown Computer2Field;

    public Text TimeField;
    public UDebugCommand DebugCommandField;
    public TextMeshProUGUI OutputField;
    public ScrollRect OutputScroll;

    public bool MouseOver { get; private set; }

    /// <summary>
    /// True while the log should follow new output; Update pins the scrollbar to the bottom while
    /// it is set.
    /// </summary>
    private bool _autoScroll;
    private List<string> _messages;
    /// <summary>
    /// Last full message given to LogMessage, including its timestamp prefix, copied to the
    /// clipboard on click.
    /// </summary>
    private string _lastMessage;

    void Awake()
    {
        _autoScroll = true;
        _messages = new List<string>();
    }

    void Start()
    {
        GameObject timeButton = GameObject.Find("DebugTimeMode");
        // Buttons are found by scene object name, so the scene must contain objects named exactly
        // DebugTimeMode and DebugTest.
        timeButton.GetComponent<Button>().onClick.AddListener(delegate { TimeButton(timeButton); });

        GameObject testButton = GameObject.Find("DebugTest");
        testButton.GetComponent<Button>().onClick.AddListener(UGame.Test);

        Computer1 = URoomSceneRoot.Instance.Computer;
        Computer2 = URoomSceneRoot.Instance.DebugComputer;
    }

    void Update()
    {
        // The computer list, characters and clock are only read once the game reports ready.
        if (!UGame.Instance.GameReady)
        {
            return;
        }

        List<Guid> dropdownGuids = GetDropdownGuids();
        for (int i = 0; i < dropdownGuids.Count; i++)
        {
            // Options are appended to both dropdowns together so the two keep the same count and
            // the same index for each computer.
            if (i >= Computer1Field.options.Count)
            {
                Computer1Field.AddOptions(new List<string>() { "" });
                Computer2Field.AddOptions(new List<string>() { "" });
            }

            Computer computer = Computer.Computers[dropdownGuids[i]];
            // Sysop computers are labeled with their BBS name, or an empty string if it is null;
            // others show the username in parentheses.
            string dropdownString = !computer.Character.IsSysop() ? "(" + computer.Character.Username + ")" : computer.BBS.Value.BBSName ?? "";
            // Labels are rewritten only when they differ from the current text.
            if (Computer1Field.options[i].text != dropdownString)
            {
                Computer1Field.options[i].text = dropdownString;
                Computer2Field.options[i].text = dropdownString;
            }
        }

        // IndexOf yields -1 if the selected ID is not among the listed computers.
        Computer1Field.value = dropdownGuids.IndexOf(Computer1.ComputerID);
        Computer2Field.value = dropdownGuids.IndexOf(Computer2.ComputerID);

        FundsField.text = string.Format("${0}", Computer1.Computer.Character.Funds.Get());
        FocusField.text = string.Format("{0}", Computer1.Computer.Character.Focus.Get());
        TimeField.text = Clock.Game.Time.ToLongTimeString();

        if (_autoScroll)
        {
            // A vertical scrollbar value of 0 is the bottom, so this keeps the newest lines
            // visible.
            OutputScroll.verticalScrollbar.value = 0f;
        }
    }

    public void LogMessage(string message, bool showTime = true)
    {
        DateTime now = DateTime.Now;
        // Produces a prefix such as [R:09:05:03 G:14:30:00] with real time first and game time
        // second.
        string realTime = string.Format(
            "[R:{0:00}:{1:00}:{2:00} G:{3:00}:{4:00}:{5:00}] ",
            now.Hour,
            now.Minute,
            now.Second,
            Clock.Game.Time.Hour,
            Clock.Game.Time.Minute,
            Clock.Game.Time.Second);

        // The list is created in Awake; a call arriving before then is dropped.
        if (_messages == null)
        {
            return;
        }

        if (showTime)
        {
            message = realTime + message;
        }

        // Each line of a multi-line message counts separately toward MAX_LOG; e.g. with 500 lines
        // stored, adding a 3-line message removes the 3 oldest.
        foreach (string line in message.Split('\n'))
        {
            _messages.Add(line);
            while (_messages.Count > MAX_LOG)
            {
                _messages.RemoveAt(0);
            }
        }


        OutputField.text = string.Join("\n", _messages);
        // A new message while the view sits at the bottom turns auto-scroll back on after a manual
        // scroll switched it off.
        if (OutputScroll.verticalScrollbar.value == 0f)
        {
            _autoScroll = true;
        }

        _lastMessage = message;
    }

    public void ClearLog()
    {
        _messages.Clear();
        OutputField.text = "";
        _autoScroll = true;
    }

    public void OnMessageScroll()
    {
        // Any scroll event, even one back to the bottom, turns auto-scroll off until LogMessage or
        // ClearLog turns it on.
        _autoScroll = false;
    }

    public void OnPointerClick()
    {
        GUIUtility.systemCopyBuffer = _lastMessage;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        MouseOver = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        MouseOver = false;
    }

    public void Computer1DropdownUpdate()
    {
        List<Guid> dropdownGuids = GetDropdownGuids();
        // The dropdown index is mapped back to a Guid through the same ordering Update used to
        // build the labels.
        Computer1.ComputerID = dropdownGuids[Computer1Field.value];
    }

    public void Computer2DropdownUpdate()
    {
        List<Guid> dropdownGuids = GetDropdownGuids();
        Computer2.ComputerID = dropdownGuids[Computer2Field.value];
    }

    /// <summary>
    /// Cycles the clock through Real, Auto and Fast and shows the new mode's initial on the button;
    /// a mode outside these three is left unchanged.
    /// </summary>
    private void TimeButton(GameObject button)
    {
        Text text = button.GetComponentInChildren<Text>();
        if (Clock.Game.ActiveMode == Clock.Mode.Real)
        {
            Clock.Game.ActiveMode = Clock.Mode.Auto;
            text.text = "A";
        }
        else if (Clock.Game.ActiveMode == Clock.Mode.Auto)
        {
            Clock.Game.ActiveMode = Clock.Mode.Fast;
            text.text = "F";
        }
        else if (Clock.Game.ActiveMode == Clock.Mode.Fast)
        {
            Clock.Game.ActiveMode = Clock.Mode.Real;
            text.text = "R";
        }
    }

    private List<Guid> GetDropdownGuids()
    {
        // Sysops come first, since true sorts above false in descending order, then entries are
        // ordered by BBS name for sysops or username for others; this is the index order both
        // dropdowns rely on.
        return Computer.Computers
            .OrderByDescending(x => x.Value.Character.IsSysop())
            .ThenBy(x => x.Value.Character.IsSysop() ? x.Value.BBS.Value.BBSName : x.Value.Character.Username)
            .Select(x => x.Key)
            .ToList();
    }
}
