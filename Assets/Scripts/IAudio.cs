/*
 * Declares the audio operations a caller can use: registering clips, queuing voice sequences,
 * stopping them and playing DTMF tones.
 */
using System.Collections.Generic;

public interface IAudio
{
    void AddClip(string sample);
    KAudio.Sequence AddVoice(KAudio.Voice voice, int plays = 1);
    KAudio.Sequence AddVoices(List<KAudio.Voice> voices, int plays = 1);
    void StopSequence(KAudio.Sequence sequence);
    void StopAll();
    void PlayDTMF(string tone, int duration = -1);
}
