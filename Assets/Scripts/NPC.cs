using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

// A character the game plays: it uses its computer as the player does.
[JsonObject(MemberSerialization.OptIn)]
public class NPC : Character
{
	static CancellationTokenSource _aiToken;

	// While on, every game minute each NPC may call a BBS, and NPCs answer the prompts BBSes send them
	public static bool AIEnabled
	{
		get { return _aiToken != null; }
		set
		{
			// Cancelling the old token ends the running chain, so turning AI on twice leaves one
			// chain, not two.
			_aiToken?.Cancel();
			_aiToken = value ? new CancellationTokenSource() : null;
			if (value)
				Tick(_aiToken.Token);
		}
	}

	[JsonProperty]
	public bool Enabled { get; set; } = true;

	// emotion -> character -> value
	[JsonProperty]
	private SConcurrentDictionary<string, SConcurrentDictionary<Guid, float>> _emotions = new SConcurrentDictionary<string, SConcurrentDictionary<Guid, float>>();

	// BBS computer -> how much it is called
	[JsonProperty]
	private SConcurrentDictionary<Guid, float> _interests = new SConcurrentDictionary<Guid, float>();

	private Task _task;
	private DateTime _nextCall;

	public NPC(Guid computerID) : base(computerID)
	{
	}

	[JsonConstructor]
	private NPC() : base()
	{
	}

	public float GetEmotion(string emotion, Guid character)
	{
		return _emotions.TryGetValue(emotion, out var values) && values.TryGetValue(character, out float value) ? value : 0;
	}

	public void SetEmotion(string emotion, Guid character, float value)
	{
		_emotions.GetOrAdd(emotion, x => new SConcurrentDictionary<Guid, float>())[character] = value;
	}

	public float GetInterest(Guid computerID)
	{
		return _interests.TryGetValue(computerID, out float value) ? value : 1;
	}

	public void SetInterest(Guid computerID, float value)
	{
		_interests[computerID] = value;
	}

	static void Tick(CancellationToken token)
	{
		Clock.Game.RegisterGameEvent(new TimeSpan(0, 1, 0), () =>
		{
			// The next minute is registered before any NPC thinks, so an exception thrown out of
			// Think does not end the chain. Only the token ends it.
			Tick(token);
			foreach (NPC npc in Characters.Values.OfType<NPC>())
				npc.Think();
		}, token);
	}

	// An NPC awake, offline and on its schedule calls a BBS of its phone directory, chosen by interest
	void Think()
	{
		try
		{
			VProcess process = Computer.GetProcess();
			Terminal terminal = process.Threads.Select(x => x.Executable).OfType<Terminal>().FirstOrDefault();
			// Folds the game time into the week starting at ALIGNED_WEEK, so the schedule windows
			// need to cover one week only. For example, 9 days past it gives ALIGNED_WEEK plus 2
			// days.
			DateTime week = Clock.ALIGNED_WEEK.AddTicks((Clock.Game.Time - Clock.ALIGNED_WEEK).Ticks % (TimeSpan.TicksPerDay * 7));
			if (!Enabled || terminal == null || process.Modem.IsConnected() || Sleeping != SleepType.Awake || Clock.Game.Time < _nextCall ||
				!WaitTiming.Schedule.Any(x => x.Item1 <= week && week < x.Item2))
				return;

			// Only other computers that still exist are listed, so the lookup when dialing cannot
			// miss.
			List<Guid> bbses = PhoneDirectory.Where(x => x != ComputerID && Computer.Computers.ContainsKey(x)).ToList();
			int choice = Processing.MakeChoice(bbses.Select(GetInterest).ToList());
			if (choice < 0)
				return;
			// Dropping the task makes the first selection prompt of this call choose a new one.
			_task = null;
			// The next call is scheduled before dialing, so a failed dial still waits its turn.
			_nextCall = Clock.Game.Time.AddMilliseconds(WaitTiming.RandTime(Timing.WaitType.OfflineTask));
			terminal.DialNumber(Computer.Computers[bbses[choice]].PhoneNumber);
		}
		catch (Computer.ComputerOff) { }
	}

	// Answers the prompts of the BBS it is calling, after thinking
	public override void ProcessTag(Tag tag, int terminal)
	{
		base.ProcessTag(tag, terminal);
		if (!AIEnabled || !Enabled || !tag.IsTypeOf("Prompt"))
			return;

		// A prompt from the task's module marks the task reached. The descriptor must also match,
		// unless the task has none.
		if (_task != null && tag.GetAttribute<Guid>("module") == _task.ModuleID && (_task.Descriptor == null || _task.Descriptor == tag.GetAttribute<string>("descriptor")))
			_task.Reached = true;
		Clock.Game.Wait(_waitHandle, WaitTiming.RandTime(Timing.WaitType.Thinking));

		if (tag.IsTypeOf("Username"))
		{
			_task = null;
			SendString(Computer, Username + "\n", true);
		}
		else if (tag.IsTypeOf("Password"))
			SendString(Computer, Password + "\n", true);
		else if (tag.IsTypeOf("Continue"))
			SendString(Computer, "\n", false);
		else if (tag.IsTypeOf("Conversation"))
			Converse(tag);
		else if (tag.IsTypeOf("Selection"))
		{
			// With nowhere to go from here, it hangs up
			string keys = Navigate(tag);
			if (keys == "")
				Computer.GetProcess().Modem.Hangup();
			else
				SendString(Computer, keys, false);
		}
	}

	// Writes a dialogue drawn from those offered (which does its task), then leaves a message editor
	void Converse(Tag tag)
	{
		if (tag.GetAttribute<string>("action") != "active")
			return;

		var dialogues = tag.GetAttribute<List<(Dialogue, float)>>("dialogue");
		int choice = tag.GetAttribute<bool>("write") && dialogues != null ? Processing.MakeChoice(dialogues.Select(x => x.Item2).ToList()) : -1;
		if (choice >= 0)
		{
			Dialogue dialogue = dialogues[choice].Item1;
			Guid recipient = tag.GetAttribute<Guid>("recipient");
			Guid computerID = tag.GetAttribute<Guid>("computer");
			if (tag.GetAttribute<bool>("subject"))
				SendString(Computer, dialogue.GetSubjectFinal(ID, recipient, computerID) + "\n", true);
			SendString(Computer, dialogue.GetFullTextFinal(ID, recipient, computerID), true);
			SendTag(Computer, new Tag("Dialogue", new Dictionary<string, object> { { "id", dialogue.ID } }));
			if (_task != null)
				_task.Reached = true;
		}
		// The editor is left whenever the tag has a subject attribute, whether or not anything was
		// written.
		if (tag.Attributes.ContainsKey("subject"))
			SendKey(Computer, KeyCode.F1);
	}

	// The keys of a behavior that fires, else of the destination toward the task, else of the way back
	string Navigate(Tag tag)
	{
		if (!Computer.Computers.TryGetValue(tag.GetAttribute<Guid>("computer"), out Computer server))
			return "";
		// A null pattern matches anything. Patterns must match the whole descriptor, and a missing
		// task is tested as the empty string.
		Func<string, bool> matches = pattern => pattern == null || Regex.IsMatch(_task?.Descriptor ?? "", $"^({pattern})$");

		foreach (BBS.Behavior behavior in tag.GetAttribute<List<BBS.Behavior>>("behavior") ?? new List<BBS.Behavior>())
		{
			// The condition is a probability. The first behavior that fires wins, so list order
			// matters.
			if (matches(behavior.Descriptor) && RNG.Random.NextDouble() < Processing.ExecuteScript<float>(behavior.Condition, ID, server.CharacterID, server.ID, Processing.StackMode.Evaluate))
				return string.Concat(behavior.Keys);
		}

		if (_task == null || _task.Reached)
			_task = Task.Choose(this, server.BBS.Value);
		List<BBS.Destination> navigation = tag.GetAttribute<List<BBS.Destination>>("navigation") ?? new List<BBS.Destination>();
		// When no destination leads to the task, the last exit listed (module Guid.Empty) is
		// taken.
		BBS.Destination destination = navigation.FirstOrDefault(x => x.ModuleID == _task.ModuleID && matches(x.Descriptor)) ??
			navigation.LastOrDefault(x => x.ModuleID == Guid.Empty);
		return destination?.Keys ?? "";
	}

	// What the NPC goes to do on a BBS: reach a module and do there what the descriptor says
	// ("read:{id}", "reply:{id}", "write", ...); the module Guid.Empty means leaving
	public class Task
	{
		public Guid ModuleID { get; }
		public string Descriptor { get; }
		public bool Reached { get; set; }

		public Task(Guid moduleID, string descriptor)
		{
			ModuleID = moduleID;
			Descriptor = descriptor;
		}

		// Draws from the tasks the BBS's modules offer, weighed by the filters, or leaving
		public static Task Choose(NPC npc, BBS bbs)
		{
			List<(float, Task)> tasks = bbs.Modules.Select(x => x.Value).SelectMany(module => module.TaskProbabilities(npc)
				.Select(x => (x.Item1 * Filter.Weigh(npc, module, x.Item2), new Task(module.ID, x.Item2)))).ToList();
			// Leaving always carries weight 1, so the list is never empty and its weights are
			// never all zero.
			tasks.Add((1, new Task(Guid.Empty, null)));
			return tasks[Processing.MakeChoice(tasks.Select(x => x.Item1).ToList())].Item2;
		}

		// Multiplies the probability of the tasks it matches: of one NPC (or any), one module class (or
		// any) and descriptors matching a pattern (or any)
		public class Filter
		{
			public static List<Filter> Filters = new List<Filter>();

			public Guid CharacterID { get; set; }
			public string Module { get; set; }
			public string Descriptor { get; set; }
			public float Weight { get; set; }

			public static void ImportFilters()
			{
				TextAsset asset = Resources.Load<TextAsset>("Static/TaskFilters");
				Filters = JsonConvert.DeserializeObject<List<Filter>>(asset.text);
			}

			public static float Weigh(NPC npc, BBS.Module module, string descriptor)
			{
				// Matching filters multiply. With none matching the weight is 1, a weight of 0
				// removes the task, and 0.5 with 3 gives 1.5.
				return Filters.Where(x => (x.CharacterID == default || x.CharacterID == npc.ID) && (x.Module == null || x.Module == module.GetType().Name) &&
					(x.Descriptor == null || Regex.IsMatch(descriptor ?? "", $"^({x.Descriptor})$"))).Aggregate(1f, (weight, x) => weight * x.Weight);
			}
		}
	}
}
