/*
 * Shows a photo card for the owner of the computer's current process and rebuilds it only when
 * that owner's photo ID differs from the cached one. The card is hidden unless the ID is
 * non-empty, belongs to a sysop and has a non-empty username. The portrait sprite, loaded by ID,
 * appears only for characters the player has met; otherwise a no-portrait label shows. A
 * powered-off computer leaves the card as it was.
 */
using System;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.Rendering;

public class UPhoto : MonoBehaviour
{
    public GameObject Photo;
    public TMP_Text Name;

    public TMP_Text NoPortrait;
    public SpriteRenderer Portrait;
    UComputer _computer;
    Guid _photoID;

    void Start()
    {
        // The UComputer is taken from two levels up the transform hierarchy.
        _computer = this.gameObject.transform.parent.parent.GetComponent<UComputer>();
        _photoID = Guid.Empty;
    }

    void Update()
    {
        if (!UGame.Instance.GameReady)
		    return;
        
        var computer = this._computer.Computer;
        try
        {
            if (computer.GetProcess().Owner.PhotoID != _photoID)
            {
                this._photoID = computer.GetProcess().Owner.PhotoID;
                // When the ID is empty the first clause is already true, so the character table is
                // never indexed with an empty ID.
                if (!(this._photoID != Guid.Empty && Character.Characters[this._photoID].IsSysop()) ||
                    Character.Characters[this._photoID].Username == "")
                {
                    Photo.SetActive(false);
                } 
                else 
                {
                    if (computer.Character.CharactersMet.Contains(this._photoID))
                    {
                        Portrait.sprite = Resources.Load<Sprite>(string.Format("Images/Portraits/{0}", this._photoID));
                        NoPortrait.gameObject.SetActive(false);
                        Portrait.gameObject.SetActive(true);
                    }
                    else
                    {
                        Portrait.gameObject.SetActive(false);
                        NoPortrait.gameObject.SetActive(true);
                    }

                    this.Name.text = Character.Characters[this._photoID].Username;
                    Photo.SetActive(true);
                }
            }
        }
        catch (Computer.ComputerOff)
        {
        }
    }
}
