/*
 * Debug control that steps a scene computer through every known Computer. Start binds the button's
 * click and picks the scene's debug computer for Left or its main computer for Right. Each click
 * finds the field's phone number in the list, moves one entry forward or back with wrap-around,
 * and assigns that computer's ID.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UDebugButton : MonoBehaviour
{
    public enum UComputers
    {
        Left,
        Right
    }

    private UComputer _computer;

    public Text ComputerField;
    public Button ComputerButton;
    public UComputers ComputerModel = new UComputers();

    void Start()
    {
        Button btn = ComputerButton.GetComponent<Button>();
        btn.onClick.AddListener(TaskOnClick);

        if(ComputerModel == UComputers.Left)
        {
           _computer = URoomSceneRoot.Instance.DebugComputer;
        } else
        {
            _computer = URoomSceneRoot.Instance.Computer;
        }       
        
    }

    public void TaskOnClick()
    {
        List<Computer> computers = new List<Computer>(Computer.Computers.Values);
        for (int i = 0; i < computers.Count; i++)
        {
            if (ComputerField.text == computers[i].PhoneNumber)
            {
                // Buttons whose name contains "Prev" step back, and every other button steps
                // forward.
                int increment = (ComputerButton.name.Contains("Prev")) ? -1 : 1;
                int newIdx = (i + increment) % computers.Count;
                // C# % keeps the sign of the left operand, so stepping back from index 0 gives -1
                // % n = -1, which is wrapped to the last entry.
                if (newIdx < 0) newIdx = computers.Count - 1;

                ComputerField.text = computers[newIdx].PhoneNumber;
                _computer.ComputerID = computers[newIdx].ID;
                break;
            }
            else if (i == computers.Count - 1)
            {
                // This branch is reached on the last pass only when no phone number matched, so an
                // unrecognised field value resets to the first computer. An empty list does
                // nothing.
                ComputerField.text = computers[0].PhoneNumber;
                _computer.ComputerID = computers[0].ID;
            }
        }        
    }
}
