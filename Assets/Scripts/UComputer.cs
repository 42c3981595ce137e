/*
 * Links a scene object to a Computer by ID, resolving it on each access (null if unregistered),
 * and caches the child UScreen in Awake.
 */
using System;
using UnityEngine;

public class UComputer : MonoBehaviour
{
    public Guid ComputerID { get; set; }

    public UScreen Screen { get; set; }

    public Computer Computer 
    { 
        get 
        {
            Computer res;
            Computer.Computers.TryGetValue(ComputerID, out res);
            return res;
        }
    }

    public void ResetID()
    {
        ComputerID = Computer.PlayerComputer().ID;
    }

    void Awake()
    {
        Screen = gameObject.GetComponentInChildren<UScreen>();
    }
}
