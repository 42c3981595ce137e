/*
 * Each frame, shows the modem model only while the simulated computer's hardware has a "Special0"
 * entry. While modems are active it flickers the connection light at random, and it turns the
 * light off when they are not or the computer is off.
 */
using UnityEngine;

public class UModem : MonoBehaviour
{
    public UComputer Computer;
    public GameObject Modem;
    public Light LightConnected;

    void Update()
    {
		if (!UGame.Instance.GameReady)
		    return;

		// Deactivate/activate
		if (!Modem.activeSelf && Computer.Computer.Hardware.ContainsKey("Special0"))
			Modem.SetActive(true);

		if (Modem.activeSelf && !Computer.Computer.Hardware.ContainsKey("Special0"))
			Modem.SetActive(false);

		// If inactive, do nothing
		if (!Modem.activeSelf)
			return;

        try
        {
			// Flicker
			if (Computer.Computer.ModemsActive)
			{
				// With a 2% chance per frame, the light toggles, so the flicker rate follows the
				// frame rate.
				if (RNG.Random.NextDouble() < 0.02)
				{
					LightConnected.enabled = !LightConnected.enabled;
				}
			}
			else
			{
				LightConnected.enabled = false;
			}
        }
        catch (Computer.ComputerOff)
        {
            LightConnected.enabled = false;
        }
    }
}
