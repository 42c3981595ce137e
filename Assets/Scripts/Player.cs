/*
 * Character type for the player, found through a fixed ID, that adds player-only effects on top of
 * the base tag handling. After the base handling, a Prompt tag stops clock fast-forward. A written
 * Conversation tag either loads dialogue choices and options into the terminal's tag keyboard or,
 * on action end, disables it.
 */
using System;
using Newtonsoft.Json;

[JsonObject(MemberSerialization.OptIn)]
public class Player : Character
{
	public const int DAILY_COST = 20; // salary  -- for display
	public const int FOCUS_PENALTY = 15; // effort/difficulty - for display

	/// <summary>
	/// Casts the registry entry for PlayerID and assumes that character is a Player.
	/// </summary>
	static new public Player GetPlayer()
	{
		return (Player)Character.Characters[PlayerID];
	}

	public static readonly Guid PlayerID = Guid.Parse("9e054994-b893-465c-a382-6bfb7e95fc4f");

	//-----

	public Player(Guid computerID, bool register = true) : base(computerID, register)
	{
	}

	[JsonConstructor]
	private Player() : base()
	{
	}

	public override void ProcessTag(Tag tag, int terminal)
	{
		base.ProcessTag(tag, terminal);

		if (tag.IsTypeOf("Prompt"))
		{
			Clock.Game.FastForward = false;
		}

		if (tag.IsTypeOf(TagType.GetType("Conversation")) && tag.GetAttribute<bool>("write"))
		{
			// Runs only when the recipient uses the tag keyboard; the list is cleared before
			// refilling so earlier choices do not remain, and the float paired with each entry is
			// dropped.
			if (tag.GetAttribute<string>("action") == "active" && UsesTagKeyboard(tag.GetAttribute<Guid>("recipient")))
			{
				var dialogue = tag.GetAttribute<System.Collections.Generic.List<(Dialogue, float)>>("dialogue");
				Computer.GetProcess(terminal).Input.TagKeyboardDialogue.Clear();
				foreach (var d in dialogue) Computer.GetProcess(terminal).Input.TagKeyboardDialogue.Add(d.Item1);
				Computer.GetProcess(terminal).Input.TagKeyboardConfig = new KInput.TagKeyboardOptions
				{
					Recipient = tag.GetAttribute<Guid>("recipient"),
					ComputerID = tag.GetAttribute<Guid>("computer"),
					Title = tag.GetAttribute<string>("title"),
					AbortText = tag.GetAttribute<string>("abort"),
				};
				// A true subject attribute selects Subject mode; otherwise Basic is used.
				Computer.GetProcess(terminal).Input.TagKeyboardActive = tag.GetAttribute<bool>("subject") ? KInput.TagKeyboardMode.Subject :
				KInput.TagKeyboardMode.Basic;
			}

			if (tag.GetAttribute<string>("action") == "end")
			{
				Computer.GetProcess(terminal).Input.TagKeyboardActive = KInput.TagKeyboardMode.Disabled;
			}
		}
	}
}
