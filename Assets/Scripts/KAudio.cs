/*
 * Plays tones as sequences of voices, which a repeated Process call advances against the game
 * clock, and keeps a queue of clip names beside them. A Sequence runs its voices in order. Each
 * voice plays Plays times for Duration milliseconds before the next one starts. At the end the
 * sequence wraps to its first voice and repeats Plays times, or forever at -1. The Add methods,
 * StopSequence, StopAll and Process all lock the Sequences list, so changes don't interleave with
 * a Process pass. PlayDTMF builds on AddVoice and starts one single-voice sequence per frequency,
 * so paired tones sound together.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Newtonsoft.Json;

public class KAudio : Kernel
{
	public List<Sequence> Sequences { get; private set; }
	public SConcurrentQueue<string> Clips { get; private set; }
	public bool Enabled { get { return Clock.Game.Speed == 1; } }
	public bool Paused { get { return Clock.Game.Paused; } }

	[JsonObject(MemberSerialization.OptIn)]
	public class Voice
	{
		public enum WaveFormType { Sine, Square };
		
		[JsonProperty] public int StartFrequency { get; set; }
		[JsonProperty] public int EndFrequency { get; set; }
		/// <summary>
		/// A negative duration makes the voice hold until stopped, because Process only advances
		/// voices whose Duration is zero or more.
		/// </summary>
		[JsonProperty] public int Duration { get; set; } // In miliseconds
		[JsonProperty] public WaveFormType WaveForm { get; set; }
		/// <summary>
		/// Number of back-to-back plays of this voice before the sequence moves on; Remaining
		/// counts them down.
		/// </summary>
		[JsonProperty] public int Plays { get; set; }
		[JsonProperty] public bool Noise { get; set; }
		
		/// <summary>
		/// Start of the current play. AddVoice and Process overwrite it with game clock time, and
		/// that is the time Process measures against.
		/// </summary>
		[JsonProperty] public DateTime StartTime { get; set; }
		[JsonProperty] public int Remaining { get; set; }

		public Voice(
			int startFreq,
			int duration = -1,
			int? endFreq = null,
			WaveFormType waveform = WaveFormType.Sine,
			int plays = 1,
			bool noise = false
		)
		{			
			this.StartFrequency = startFreq;
			// Without an end frequency the pitch stays constant over the voice.
			this.EndFrequency = endFreq ?? this.StartFrequency;
			this.Duration = duration;
			this.WaveForm = waveform;
			this.Plays = plays;
			this.Noise = noise;
			
			this.StartTime = DateTime.Now;
			this.Remaining = this.Plays;
		}
		
		[JsonConstructor]
		private Voice() { }
	}
	
	[JsonObject(MemberSerialization.OptIn)]
	public class Sequence
	{
		[JsonProperty] public List<Voice> Voices { get; private set; }
		/// <summary>
		/// Index into Voices of the voice now sounding.
		/// </summary>
		[JsonProperty] public int Current { get; set; }
		[JsonProperty] public int Plays { get; set; } // Sequence playcount, -1 for infinite plays
		
		[JsonConstructor]
		public Sequence()
		{
			this.Voices = new List<Voice>();
			this.Current = 0;
			this.Plays = 1;
		}
	}
	
	public KAudio(VProcess context) : base(context)
	{
		Sequences = new List<Sequence>();
		Clips = new SConcurrentQueue<string>();
	}
	
	public override void OnThreadStart(VThread vthread) { }
	public override void OnThreadStop(VThread vthread) { }
	
	public void Process()
	{
		lock (Sequences)
		{
			DateTime now = Clock.Game.Time;
			
			// Iterates a snapshot backwards so that RemoveAt on Sequences still hits the same
			// index: a removal only shifts entries above seqIdx, and those were already visited.
			List<Sequence> seqs = new List<Sequence>(Sequences);
			for (int seqIdx = seqs.Count - 1; seqIdx >= 0; seqIdx--)
			{
				Sequence seq = seqs[seqIdx];
				
				if (seq.Voices.Count == 0)
				{
					Sequences.RemoveAt(seqIdx);
					continue;
				}

				Voice voice = seq.Voices[seq.Current];
				// Example: one 200 ms voice with Plays 2, in a sequence with Plays 1, restarts
				// once at 200 ms. At 400 ms Current wraps to 0, the sequence Plays drops to 0 and
				// the sequence is removed.
				if (
					(seq.Voices[seq.Current].Duration >= 0) &&
					((now - voice.StartTime).TotalMilliseconds >= voice.Duration)
				)
				{
					voice.Remaining--;
					if (voice.Remaining > 0)
					{
						seq.Voices[seq.Current].StartTime = Clock.Game.Time;
					}
					else
					{
						// The play count is used up, so the next voice starts with its count and
						// start time reset, or the sequence wraps to its first voice.
						seq.Current++;
						if (seq.Current >= seq.Voices.Count)
						{
							seq.Current = 0;
							voice = seq.Voices[seq.Current];
							voice.Remaining = voice.Plays;
							// A negative sequence Plays is never counted down, so the sequence
							// loops until stopped.
							if (seq.Plays >= 0)
							{
								seq.Plays--;
								if (seq.Plays == 0)
									Sequences.RemoveAt(seqIdx);
								else
									voice.StartTime = Clock.Game.Time;
							}
							else
								voice.StartTime = Clock.Game.Time;
						}
						else
						{
							voice = seq.Voices[seq.Current];
							voice.Remaining = voice.Plays;
							voice.StartTime = Clock.Game.Time;
						}
					}
				}
			}
		}
	}
	
	public Sequence AddVoice(Voice voice, int plays = 1)
	{
		lock (Sequences)
		{
			Sequence seq = new Sequence();
			seq.Voices.Add(voice);
			// Replaces the wall-clock start set by the Voice constructor with game clock time, so
			// Process measures from this call.
			seq.Voices[0].StartTime = Clock.Game.Time;
			seq.Plays = plays;
			
			Sequences.Add(seq);
			return seq;
		}
	}
	
	public Sequence AddVoices(List<Voice> voices, int plays = 1)
	{
		// An empty list yields null and starts nothing.
		if (voices.Count == 0) return null;
		
		lock (Sequences)
		{
			Sequence seq = new Sequence();
			seq.Voices.AddRange(voices);
			seq.Voices[0].StartTime = Clock.Game.Time;
			seq.Plays = plays;

			Sequences.Add(seq);
			return seq;
		}
	}
	
	public void StopSequence(Sequence sequence)
	{
		lock (Sequences)
		{
			Sequences.Remove(sequence);
		}
	}
	
	public void StopAll()
	{
		lock (Sequences)
		{
			Sequences.Clear();
			Clips.Clear();
			Clips.Enqueue(null);
		}
	}
	
	public void PlayDTMF(string tone, int duration = -1)
	{
		// Matching ignores case, and an unknown tone name adds nothing.
		tone = tone.ToLower();
		
		// Call tones start two sequences at once, one per frequency, and they sound together.
		if (tone == "dial")
		{
			AddVoice(new Voice(350, duration), 1);
			AddVoice(new Voice(440, duration), 1);
		}
		
		if (tone == "ring")
		{
			AddVoice(new Voice(440, duration), 1);
			AddVoice(new Voice(480, duration), 1);
		}
		
		if (tone == "busy")
		{
			AddVoice(new Voice(480, duration), 1);
			AddVoice(new Voice(620, duration), 1);
		}
		
		// Each key plays one row frequency from these four lines and one column frequency from the
		// next four. For example, '5' plays 770 Hz and 1336 Hz, and with the default duration of
		// -1 both sound until stopped.
		if (tone == "1" || tone == "2" || tone == "3" || tone == "a") AddVoice(new Voice(697, duration), 1);
		if (tone == "4" || tone == "5" || tone == "6" || tone == "b") AddVoice(new Voice(770, duration), 1);
		if (tone == "7" || tone == "8" || tone == "9" || tone == "c") AddVoice(new Voice(852, duration), 1);
		if (tone == "*" || tone == "0" || tone == "#" || tone == "d") AddVoice(new Voice(941, duration), 1);
		
		if (tone == "1" || tone == "4" || tone == "7" || tone == "*") AddVoice(new Voice(1209, duration), 1);
		if (tone == "2" || tone == "5" || tone == "8" || tone == "0") AddVoice(new Voice(1336, duration), 1);
		if (tone == "3" || tone == "6" || tone == "9" || tone == "#") AddVoice(new Voice(1477, duration), 1);
		if (tone == "a" || tone == "b" || tone == "c" || tone == "d") AddVoice(new Voice(1633, duration), 1);
	}
}
