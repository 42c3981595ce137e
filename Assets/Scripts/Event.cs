/*
 * Represents a timed game event whose optional action script is scheduled on the game clock, and
 * keeps a cancellation token source so the scheduled run can be cancelled. Only Time, Title,
 * Description and the action string are written to JSON. On load, the action setter reschedules
 * the action only if the event time is still in the future.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;

[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
public class Event
{
	[JsonProperty]
	public DateTime Time { get; private set; }
	[JsonProperty]
	public string Title { get; set; }
	[JsonProperty]
	public string Description { get; set; }

	public string Action { get; private set; }
	public CancellationTokenSource CancellationToken { get; private set; }

	/// <summary>
	/// Order 2 writes this after Time, so when the saved text is read back, Time is already set
	/// before this setter compares it with the clock.
	/// </summary>
	[JsonProperty(Order = 2, ObjectCreationHandling = ObjectCreationHandling.Reuse)]
	private string ActionSerializer
	{
		get { return Action; }
		set
		{
			Action = value;
			CancellationToken = new CancellationTokenSource();
			if (Action != null && Clock.Game.Time < Time)
				Clock.Game.RegisterGameEvent(Time, () => Processing.ExecuteScript<object>(Action, Guid.Empty, Guid.Empty, Guid.Empty, Processing.StackMode.Execute), CancellationToken.Token);
		}
	}

	[JsonConstructor]
	private Event() { }

	public Event(DateTime time, string title, string description, string action)
	{
		Time = time;
		Title = title;
		Description = description;
		Action = action;
		CancellationToken = new CancellationTokenSource();

		if (action != null)
			Clock.Game.RegisterGameEvent(time, () => Processing.ExecuteScript<object>(Action, Guid.Empty, Guid.Empty, Guid.Empty, Processing.StackMode.Execute), CancellationToken.Token);
	}
}
