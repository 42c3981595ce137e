/*
 * Keeps a shared registry of polls keyed by Guid and saves it to or loads it from JSON. Each poll
 * is a question whose choices are keyed by Guid and hold text and a vote count. Both constructors
 * call InitProperties, so Choices is never null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using UnityEngine;

[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
public class Poll : ICloneable
{
	public static SConcurrentDictionary<Guid, Poll> Polls = new SConcurrentDictionary<Guid, Poll>();
	
	[JsonProperty]
	public string Question { get; set; }
	[JsonProperty]
	public SConcurrentDictionary<Guid, (string Choice, int Count)> Choices { get; private set; }

	public static void ExportPolls()
	{
		string path = Path.Combine(UGame.DataPath, "Resources/Static", "Polls.txt");
		File.WriteAllText(path, JsonConvert.SerializeObject(Polls));
	}

	public static void ImportPolls()
	{
		TextAsset asset = (TextAsset)Resources.Load("Static/Polls");
		Polls = JsonConvert.DeserializeObject<SConcurrentDictionary<Guid, Poll>>(asset.text);
	}

	public Poll(string question)
	{
		Question = question;
		InitProperties();
	}

	[JsonConstructor]
	private Poll() { InitProperties(); }

	private void InitProperties()
	{
		Choices = new SConcurrentDictionary<Guid, (string Choice, int Count)>();
	}

	public object Clone()
	{
		Poll clone = new Poll(Question);
		foreach (Guid key in Choices.Keys)
			clone.Choices[key] = (Choices[key].Choice, Choices[key].Count); // Copy by value.
		return clone;
	}
}
