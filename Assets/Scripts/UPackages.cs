/*
 * Keeps a fixed pool of package objects where an active object means an occupied floor slot. Show
 * fills the first inactive slot, NumAvail counts the inactive ones, and the index-based calls read
 * or open a slot by its position.
 */
using System.Linq;
using UnityEngine;

public class UPackages : MonoBehaviour
{
    public UPackage[] Packages;

	public void Reset()
	{
		foreach (var e in Packages)
			e.gameObject.SetActive(false);
	}

    public void Show(string category, int item)
    {
        foreach (var e in Packages)
        {
            if (e.gameObject.activeSelf)
                continue;
            
            e.Show(category, item);
            // Only one slot is filled per call; when every slot is active nothing happens, so the
            // door handler in URoomInput checks NumAvail first.
            break;
        }
    }

	public string GetDescription(int packageID)
	{
		return Packages[packageID].Description;
	}

	public int GetInstallTime(int packageID)
	{
		return Packages[packageID].InstallTime;
	}

	public void Open(int packageID)
	{
		if (!Packages[packageID].gameObject.activeSelf)
			return;

		Packages[packageID].Open();
	}

	public int NumAvail()
	{
		return Packages.Length - Packages.Where(x => x.gameObject.activeSelf == true).Count();
	}
}
