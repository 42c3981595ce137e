/*
 * Implements IAudio explicitly by forwarding every call to the owning process's audio object;
 * clips are only added to its queue, while voices, sequences and DTMF tones go through its
 * methods.
 */
using System.Collections.Generic;

public partial class UserLib : IAudio {
	public IAudio Audio => AccessUserLib<IAudio>(this);
	
	// Clips
	void IAudio.AddClip(string sample)
		{ VProcess.Audio.Clips.Enqueue(sample); }
	
	// Voices
	KAudio.Sequence IAudio.AddVoice(KAudio.Voice voice, int plays)
		{ return VProcess.Audio.AddVoice(voice, plays); }
	KAudio.Sequence IAudio.AddVoices(List<KAudio.Voice> voices, int plays)
		{ return VProcess.Audio.AddVoices(voices, plays); }
	void IAudio.StopSequence(KAudio.Sequence sequence)
		{ VProcess.Audio.StopSequence(sequence); }
	void IAudio.StopAll()
		{ VProcess.Audio.StopAll(); }
	
	// Tones
	void IAudio.PlayDTMF(string tone, int duration)
		{ VProcess.Audio.PlayDTMF(tone, duration); }
}
