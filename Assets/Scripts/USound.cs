/*
 * Creates nine child sound channels, one for each terminal number from -3 to 5, all routed to
 * MixerGroup.
 */
using UnityEngine;
using UnityEngine.Audio;

public class USound : MonoBehaviour
{
    public AudioMixerGroup MixerGroup;

    void Start()
    {
        for (int i = -3; i < 6; i++)
        {
            GameObject audioChannel = new GameObject(string.Format("SoundChannel{0}", i));
            audioChannel.transform.parent = gameObject.transform;

            // AddComponent runs the channel's Awake first, so Initialize's assignments are the
            // ones that remain.
            USoundChannel soundChannel = audioChannel.AddComponent<USoundChannel>();
            soundChannel.Initialize(this, i);
        }
    }
}
