/*
 * Holds a global RealisticPrint flag that starts as true.
 */
using UnityEngine;

public class UPreferences : MonoBehaviour
{
	public static bool RealisticPrint { get; set; }

	static UPreferences()
	{
		RealisticPrint = true;
	}
}
