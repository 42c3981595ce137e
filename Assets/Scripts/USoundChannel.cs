/*
 * Plays one terminal's audio for a scene computer. On the main thread, Update mirrors the
 * terminal's pause state, advances its audio, starts the AudioSource when sequences exist, and
 * plays or stops queued clips. On the audio thread, OnAudioFilterRead synthesizes each sequence's
 * current voice into the buffer. It keeps a per-voice countdown in _times so waveforms continue
 * across buffers.
 */
using static KAudio;
using System;
using System.Collections.Generic;
using UnityEngine;

public class USoundChannel : MonoBehaviour
{
    /// <summary>
    /// This is the peak of one voice. Voices from several sequences are summed, so three at once
    /// can reach 0.45.
    /// </summary>
    public const float MAX_AMPLITUDE = .15f;

    public USound Sound;
    public int Terminal;

    private UComputer _computer;
    private AudioSource _audioSource;
    private float _sampleRate;
    private Dictionary<Voice, int> _times;
    private System.Random _random;

    public void Initialize(USound sound, int terminal)
    {
        Sound = sound;
        Terminal = terminal;

        // The UComputer lives on the USound's GameObject, which is the parent of this channel.
        _computer = Sound.transform.GetComponent<UComputer>();

        _audioSource = gameObject.AddComponent<AudioSource>();
        _audioSource.playOnAwake = false;
        _audioSource.spatialBlend = 0;
        _audioSource.outputAudioMixerGroup = Sound.MixerGroup;
        _audioSource.Stop();

        _sampleRate = AudioSettings.outputSampleRate;
        _times = new Dictionary<Voice, int>();
        _random = new System.Random();
    }

    void Awake()
    {
        // Awake runs before Initialize. Any channel that is never initialized keeps Sound null,
        // which keeps Update and OnAudioFilterRead idle.
        Sound = null;
    }

    void Update()
    {
        if (!UGame.Instance.GameReady || Sound == null) return;

        Computer computer = _computer.Computer;
        if (computer == null) return;

        try
        {
            KAudio audio = computer.GetProcess(Terminal).Audio;

            if (audio.Paused && _audioSource.isPlaying)
                _audioSource.Pause();
            if (!audio.Paused)
                _audioSource.UnPause();

            if (audio.Paused)
                return;

            audio.Process();

            _audioSource.volume = audio.Enabled ? 1 : 0;

            // OnAudioFilterRead is called only while the AudioSource plays, so the source is
            // started as soon as sequences are queued.
            if (audio.Sequences.Count > 0 && !_audioSource.isPlaying)
                _audioSource.Play();

            while (audio.Clips.TryDequeue(out string clipName))
            {
                // null indicates clear
                if (clipName == null)
                {
                    _audioSource.Stop();
                }
                else
                {
                    AudioClip clip = Resources.Load<AudioClip>("Audio/" + clipName);
                    _audioSource.PlayOneShot(clip);
                }
            }
        }
        catch (Computer.ComputerOff) { }
    }


    void OnAudioFilterRead(float[] data, int channels)
    {
        if (!UGame.Instance.GameReady || Sound == null) return;

        Computer computer = _computer.Computer;
        if (computer == null) return;

        try
        {
            for (int s = 0; s < computer.GetProcess(Terminal).Audio.Sequences.Count; s++)
            {
                Sequence sequence = computer.GetProcess(Terminal).Audio.Sequences[s];

                Voice voice = sequence.Voices[sequence.Current];
                int freq = voice.StartFrequency;
                if (voice.Duration > 0)
                {
                    // The frequency sweeps linearly. For example, Start 200, End 400, Duration
                    // 1000 ms and 250 ms elapsed give progress 0.25 and 250 Hz.
                    double progress = (DateTime.Now - voice.StartTime).TotalMilliseconds / voice.Duration;
                    freq = (int)(voice.StartFrequency + (voice.EndFrequency - voice.StartFrequency) * progress);
                }

                if (voice.Noise)
                {
                    // Random.Next excludes its upper bound, so adding 1 makes EndFrequency
                    // reachable.
                    freq = _random.Next(voice.StartFrequency, voice.EndFrequency + 1);
                }

                // This is the number of samples per waveform cycle, truncated: 48000 / 440 gives
                // 109. A zero or negative frequency yields null, and the voice adds nothing.
                int? maxSample = (freq > 0) ? (int?)(int)(_sampleRate / freq) : null;
                if (!_times.ContainsKey(voice))
                    _times[voice] = 0;

                for (int i = 0; i < data.Length; i += channels)
                {
                    if (maxSample == null)
                    {
                        // A silent voice adds nothing to what the buffer already holds
                    }
                    else
                    {
                        // The countdown runs from maxSample down to 1 and reloads at 0. With
                        // maxSample 4, the indices run 4, 3, 2, 1, 4 and so on, giving one cycle
                        // every four samples.
                        if (_times[voice] == 0)
                            _times[voice] = maxSample.Value;

                        if (voice.WaveForm == Voice.WaveFormType.Sine)
                            data[i] += GenSine(_times[voice], maxSample.Value);
                        else if (voice.WaveForm == Voice.WaveFormType.Square)
                            data[i] += GenSquare(_times[voice], maxSample.Value);
                    }

                    // if we have stereo, we copy the mono data to each channel
                    for (int channelIdx = 1; channelIdx < channels; channelIdx++)
                    {
                        try
                        {
                            // Other channels are overwritten with channel 0, so after each
                            // sequence every channel holds the same mixed sample.
                            data[i + channelIdx] = data[i];
                        }
                        catch (IndexOutOfRangeException)
                        {
                            throw new Exception(string.Format("SoundIndexError: i [{0}] channelIdx [{1}] channels [{2}] length [{3}]", i, channelIdx, channels, data.Length));
                        }
                    }

                    _times[voice]--;
                }
            }
        }
        catch (Computer.ComputerOff) { }
    }

    private float GenSine(int timeIndex, int maxIndex)
    {
        // 6.28 is about 2π, so one full sine cycle spans maxIndex samples.
        return Mathf.Sin(6.28f * timeIndex / maxIndex) * USoundChannel.MAX_AMPLITUDE;
    }

    private float GenSquare(int timeIndex, int maxIndex)
    {
        // With maxIndex 4, indices 4 and 3 (ratios 1 and .75) give +MAX_AMPLITUDE, and indices 2
        // and 1 give -MAX_AMPLITUDE.
        return ((float)timeIndex / maxIndex > .5) ? USoundChannel.MAX_AMPLITUDE : -USoundChannel.MAX_AMPLITUDE;
    }
}
