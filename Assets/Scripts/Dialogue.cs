/*
 * Keeps a shared registry of dialogue nodes keyed by string ID, and saves it to or loads it from
 * JSON. Parent and child ID lists link the nodes into a graph. Each node holds text keyed by
 * sender, by personality or by Guid.Empty, plus condition and action scripts, and each script
 * string is parsed into a stack as soon as it is set. GetDialogueProbs walks a parent's children
 * and weights each one with its condition script, flattening text-less nodes into their own
 * children and optionally filtering by age. The constructor registers a node at once, so a parent
 * must exist before AddParent links to it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class Dialogue
{
	/// <summary>
	/// The constructor adds every new node here, and ImportDialogues replaces the whole dictionary.
	/// </summary>
	public static SConcurrentDictionary<string, Dialogue> Dialogues = new SConcurrentDictionary<string, Dialogue>();

	[JsonProperty]
	public string ID { get; private set; }
	[JsonProperty]
	public SConcurrentDictionary<Guid, string> FullText { get; private set; }
	[JsonProperty]
	public SConcurrentBag<string> ParentIDs { get; private set; }
	[JsonProperty]
	public SConcurrentBag<string> ChildIDs { get; private set; }

	[JsonProperty]
	public string Subject { get; set; }
	[JsonProperty]
	public string ShortText { get; set; }

	private string _conditionStr;
	private string _senderActionStr;
	private string _recipientActionStr;

	[JsonProperty]
	public int RepeatDays { get; set; }
	[JsonProperty]
	public int Order { get; set; }

	private Stack<object> _conditionStack;
	private Stack<object> _senderActionStack;
	private Stack<object> _recipientActionStack;

	/// <summary>
	/// Setting the string reparses it, so the stack read by GetProbability or ExecuteActions always
	/// matches the last string assigned. JSON import also sets these public properties, which
	/// rebuilds the stacks.
	/// </summary>
	public string ConditionStr { get { return _conditionStr; } set { _conditionStr = value; _conditionStack = Processing.DeserializeStack(_conditionStr); } }
	public string SenderActionStr { get { return _senderActionStr; } set { _senderActionStr = value; _senderActionStack = Processing.DeserializeStack(_senderActionStr); } }
	public string RecipientActionStr { get { return _recipientActionStr; } set { _recipientActionStr = value; _recipientActionStack = Processing.DeserializeStack(_recipientActionStr); } }

	public static void ExportDialogues()
	{
		string path = Path.Combine(UGame.DataPath, "Resources/Static", "Dialogues.txt");
		File.WriteAllText(path, JsonConvert.SerializeObject(Dialogues));
	}

	public static void ImportDialogues()
	{
		TextAsset asset = (TextAsset)Resources.Load("Static/Dialogues");
		Dialogues = JsonConvert.DeserializeObject<SConcurrentDictionary<string, Dialogue>>(asset.text);
	}
	
	/// <summary>
	/// Returns the children of parent that can be chosen, each with its weight. A null parent gives
	/// an empty list.
	/// </summary>
	public static List<(Dialogue dialogue, float probability)> GetDialogueProbs(Guid sender, Guid recipient, Guid bbsID, string parent, Func<Guid, Guid, Dialogue, TimeSpan?> ageFilter = null)
	{
		List<(Dialogue dialogue, float probability)> dialogues = new List<(Dialogue dialogue, float probability)>();

		if (parent != null) // Set probability to all matching child dialogues.
		{
			foreach (string childID in Dialogues[parent].ChildIDs)
			{
				Dialogue childDialogue = Dialogues[childID];
				// A node without text only groups its children. Its own weight multiplies every
				// descendant's weight, so a group at 0.5 and a child at 0.4 give 0.2, and products
				// of zero are dropped.
				if (childDialogue.FullText.Count() == 0) // Pass through dialogue.
				{
					float groupProbability = childDialogue.GetProbability(sender, recipient, bbsID);
					GetDialogueProbs(sender, recipient, bbsID, childDialogue.ID, ageFilter).Where(x => x.probability * groupProbability > 0).ToList().ForEach(x => dialogues.Add((x.dialogue, x.probability * groupProbability)));
				}
				else // Selectable dialogue.
				{
					// Skips a child that has no text for the sender, the sender's personality or
					// the Guid.Empty default, the same keys GetFullTextFinal falls back through.
					if (!childDialogue.FullText.ContainsKey(sender) && !childDialogue.FullText.ContainsKey(Character.Characters[sender].PersonalityID) && !childDialogue.FullText.ContainsKey(Guid.Empty))
						continue;
					float finalProbability = childDialogue.GetProbability(sender, recipient, bbsID);
					if (finalProbability == 0)
						continue;
					dialogues.Add((childDialogue, finalProbability));
				}
			}

			// Sorts by Order, then by ShortText, both descending. The sort is lazy and runs only
			// at ToList.
			IEnumerable<(Dialogue dialogue, float probability)> dialogs = dialogues.OrderByDescending(x => x.dialogue.Order).ThenByDescending(x => x.dialogue.ShortText);
			if (ageFilter != null)
			{
				dialogs = dialogs.Where(x =>
				{
					TimeSpan? age = ageFilter.Invoke(sender, recipient, x.dialogue);
					bool first = false;
					// For RepeatDays -2, the node is dropped when any child of any of its parents
					// has an age, even if its own age is null.
					if (x.dialogue.RepeatDays == -2) // Check for blank dialogues with entries past their age.
						first = x.dialogue.ParentIDs.Select(y => Dialogues[y].ChildIDs.Count(z => ageFilter.Invoke(sender, recipient, Dialogues[z]).HasValue)).Sum() > 0;
					// A node is kept if it has no age, or if RepeatDays is at least 0 and the age
					// has reached it. For example, RepeatDays 3 with an age of 4 days passes.
					return (!age.HasValue && !first) || x.dialogue.RepeatDays >= 0 && age.Value.TotalDays >= x.dialogue.RepeatDays;
				});
			}
			return dialogs.ToList();
		}
		return dialogues;
	}

	/// <summary>
	/// With no id, a new Guid string is used. Passing an existing id overwrites that registry
	/// entry. The empty script strings build the initial stacks.
	/// </summary>
	public Dialogue(string id = null)
	{
		ID = id ?? Guid.NewGuid().ToString();
		ParentIDs = new SConcurrentBag<string>();
		ChildIDs = new SConcurrentBag<string>();
		FullText = new SConcurrentDictionary<Guid, string>();
		ConditionStr = "";
		SenderActionStr = "";
		RecipientActionStr = "";

		Dialogues[ID] = this;
	}
	
	/// <summary>
	/// Links both ways, so parentID must already be in Dialogues.
	/// </summary>
	public void AddParent(string parentID)
	{
		ParentIDs.Add(parentID);
		Dialogues[parentID].ChildIDs.Add(ID);
	}

	public string GetSubjectFinal(Guid sender, Guid recipient, Guid bbsID)
	{
		return Processing.ReplaceVars(Subject, sender, recipient, bbsID);
	}

	public string GetFullTextFinal(Guid sender, Guid recipient, Guid bbsID)
	{
		Guid personalityID = Character.Characters.ContainsKey(sender) ? Character.Characters[sender].PersonalityID : Guid.Empty;
		// Tries the sender, then the personality, then Guid.Empty. An unknown sender is looked up
		// under Guid.Empty as its personality.
		string text = FullText.ContainsKey(sender) ? FullText[sender] : (FullText.ContainsKey(personalityID) ? FullText[personalityID] : FullText[Guid.Empty]);
		return Processing.ReplaceVars(text, sender, recipient, bbsID);
	}

	/// <summary>
	/// Evaluates the condition stack to a float, and GetDialogueProbs drops a node when it is zero.
	/// </summary>
	public float GetProbability(Guid sender, Guid recipient, Guid bbsID) => Processing.ExecuteScript<float>(_conditionStack, sender, recipient, bbsID, Processing.StackMode.Evaluate);

	public void ExecuteActions(Guid sender, Guid recipient, Guid bbsID, bool sendAction)
	{
		// Gives the recipient a flag built from the sender's username, lowercased and with spaces
		// removed, so "Night Owl" becomes "introduced_nightowl".
		if (sender != Guid.Empty && recipient != Guid.Empty)
			Character.Characters[recipient].SetFlag("introduced_" + Character.Characters[sender].Username.Replace(" ", "").ToLower());
		// sendAction chooses between the sender's and the recipient's action script.
		Processing.ExecuteScript<object>(sendAction ? _senderActionStack : _recipientActionStack, sender, recipient, bbsID, Processing.StackMode.Execute);
	}
}
