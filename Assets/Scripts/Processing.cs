using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

// Runs the scripts of dialogues, events, prompt triggers and Execute tags, e.g.
//   set_flag(%r_id%, "met_sean"); add_funds(%r_id%, mul(2, 10))
// Statements are split by ';', arguments may be calls; literals are numbers, "strings", true/false and
// Guids; %var% is filled in when the script runs, as ReplaceVars does. A script is kept as a stack
// of its steps in postfix order, the first step on top.
public static class Processing
{
	public enum StackMode { Execute, Evaluate }

	class Var { public string Name; }
	class Call { public string Name; public int Argc; }

	/// <summary>
	/// Invariant culture makes "0.5" read the same in every locale. Booleans convert to 1 or 0, so
	/// not(flag(...)) works.
	/// </summary>
	static float F(object o) => Convert.ToSingle(o, CultureInfo.InvariantCulture);
	/// <summary>
	/// Guid literals arrive already parsed. Strings are parsed here and throw FormatException if
	/// malformed.
	/// </summary>
	static Guid G(object o) => o is Guid guid ? guid : Guid.Parse((string)o);
	static Character C(object o) => Character.Characters[G(o)];
	/// <summary>
	/// Actions push null, so every call still leaves exactly one value on the stack.
	/// </summary>
	static Func<object[], object> Do(Action<object[]> action) => a => { action(a); return null; };

	static readonly Dictionary<string, Func<object[], object>> Functions = new Dictionary<string, Func<object[], object>>
	{
		["not"] = a => F(a[0]) == 0,
		["or"] = a => F(a[0]) != 0 || F(a[1]) != 0,
		["mul"] = a => F(a[0]) * F(a[1]),
		["gt"] = a => F(a[0]) > F(a[1]),
		["flag"] = a => C(a[0]).IsFlagSet((string)a[1], (int)F(a[2])),
		["met"] = a => C(a[0]).CharactersMet.Contains(G(a[1])),
		["emotion"] = a => (C(a[0]) as NPC)?.GetEmotion((string)a[1], G(a[2])) ?? 0f,
		["interest"] = a => (C(a[0]) as NPC)?.GetInterest(G(a[1])) ?? 0f,
		["set_flag"] = Do(a => C(a[0]).SetFlag((string)a[1])),
		["clear_flag"] = Do(a => C(a[0]).ClearFlag((string)a[1])),
		["meet"] = Do(a => C(a[0]).CharactersMet.AddUnique(G(a[1]))),
		["add_exp"] = Do(a => C(a[0]).SetExperience((string)a[1], (int)F(a[2]), true)),
		["add_funds"] = Do(a => C(a[0]).SetFunds((int)F(a[1]), true, 0, true)),
		["add_emotion"] = Do(a => { if (C(a[0]) is NPC npc) npc.SetEmotion((string)a[1], G(a[2]), npc.GetEmotion((string)a[1], G(a[2])) + F(a[3])); }),
		["add_interest"] = Do(a => { if (C(a[0]) is NPC npc) npc.SetInterest(G(a[1]), npc.GetInterest(G(a[1])) + F(a[2])); }),
		["add_entry"] = Do(a => C(a[0]).AddEntry(G(a[1]))),
		["receive_package"] = Do(a => C(a[0]).Computer.Room.ReceivePackage((string)a[1], (int)F(a[2]))),
	};

	// %s_...% is the sender, %r_...% the recipient (id, username, first, last), %c_...% the computer
	// (id, bbsname, phone)
	static object GetVar(string name, Guid sender, Guid recipient, Guid computerID)
	{
		Guid id = name[0] == 's' ? sender : recipient;
		Character.Characters.TryGetValue(id, out Character character);
		Computer.Computers.TryGetValue(computerID, out Computer computer);
		// Only an 's' or 'r' prefix is stripped, so "s_id" and "r_id" both match "_id". Computer
		// names keep their "c".
		switch ("sr".Contains(name[0]) ? name.Substring(1) : name)
		{
			case "_id": return id;
			case "_username": return character?.Username;
			case "_first": return character?.FirstName;
			case "_last": return character?.LastName;
			case "c_id": return computerID;
			case "c_bbsname": return computer?.BBS?.Value.BBSName;
			case "c_phone": return computer?.PhoneNumber;
		}
		// For unknown names, ReplaceVars leaves the %name% text as written.
		return null;
	}

	public static string ReplaceVars(string text, Guid sender, Guid recipient = default, Guid computerID = default)
	{
		return text == null ? null : Regex.Replace(text, @"%(\w+)%", m => GetVar(m.Groups[1].Value, sender, recipient, computerID)?.ToString() ?? m.Value);
	}

	public static Stack<object> DeserializeStack(string script)
	{
		// Alternatives are tried in order: quoted strings with escapes, %var%, then words, numbers
		// and Guids (letters, digits, '.', '-'), then any single symbol.
		List<string> tokens = Regex.Matches(script ?? "", @"""(?:[^""\\]|\\.)*""|%\w+%|[\w.\-]+|\S").Select(x => x.Value).ToList();
		List<object> steps = new List<object>();
		int pos = 0;
		while (pos < tokens.Count)
		{
			if (tokens[pos] == ";")
				pos++;
			else
				Parse(tokens, ref pos, steps);
		}
		// new Stack pushes in list order, so reversing puts the first postfix step on top.
		steps.Reverse();
		return new Stack<object>(steps);
	}

	static void Parse(List<string> tokens, ref int pos, List<object> steps)
	{
		string token = tokens[pos++];
		// A token followed by "(" is a call. Its arguments go in first, so mul(2, 10) becomes 2,
		// 10, mul/2.
		if (pos < tokens.Count && tokens[pos] == "(")
		{
			int argc = 0;
			// A missing ")" makes this run past the token list and throw.
			for (pos++; tokens[pos] != ")"; argc++)
			{
				Parse(tokens, ref pos, steps);
				if (tokens[pos] == ",")
					pos++;
			}
			pos++;
			steps.Add(new Call { Name = token, Argc = argc });
		}
		else if (token[0] == '"')
			steps.Add(Regex.Unescape(token.Substring(1, token.Length - 2)));
		else if (token[0] == '%')
			steps.Add(new Var { Name = token.Trim('%') });
		else if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
			steps.Add(number);
		else if (Guid.TryParse(token, out Guid guid))
			steps.Add(guid);
		else
			steps.Add(bool.Parse(token));
	}

	public static T ExecuteScript<T>(string script, Guid sender, Guid recipient, Guid computerID, StackMode mode = StackMode.Execute)
	{
		return ExecuteScript<T>(DeserializeStack(script), sender, recipient, computerID, mode);
	}

	// Execute runs the script for its actions; Evaluate returns the value of its last statement (1 when empty)
	public static T ExecuteScript<T>(Stack<object> stack, Guid sender, Guid recipient, Guid computerID, StackMode mode = StackMode.Execute)
	{
		Stack<object> values = new Stack<object>();
		// Enumerating a Stack runs from the top without popping, so the same stack can be executed
		// again.
		foreach (object step in stack)
		{
			if (step is Var var)
				values.Push(GetVar(var.Name, sender, recipient, computerID));
			else if (step is Call call)
			{
				object[] args = new object[call.Argc];
				// Popping in reverse puts the first written argument at a[0].
				for (int i = call.Argc - 1; i >= 0; i--)
					args[i] = values.Pop();
				// An unknown function name throws KeyNotFoundException.
				values.Push(Functions[call.Name](args));
			}
			else
				values.Push(step);
		}
		if (mode == StackMode.Execute)
			return default;
		// Each statement's value stays on the stack, so Peek returns the last statement's value.
		object result = values.Count > 0 ? values.Peek() : 1f;
		return result is T value ? value : (T)Convert.ChangeType(result, typeof(T), CultureInfo.InvariantCulture);
	}

	// Draws an index by the weights given; -1 when none is above 0
	public static int MakeChoice(List<float> weights)
	{
		// The roll falls in [0, sum of positive weights). For weights {1, 0, 3} and a roll of 2.5,
		// subtracting 1 leaves 1.5, and subtracting 3 goes below 0, so the result is 2.
		double roll = RNG.Random.NextDouble() * weights.Where(x => x > 0).Sum(x => (double)x);
		int choice = -1;
		for (int i = 0; i < weights.Count; i++)
		{
			if (weights[i] > 0)
			{
				// The choice stays on the last positive index, which covers a roll that rounding
				// never takes below zero.
				choice = i;
				if ((roll -= weights[i]) < 0)
					break;
			}
		}
		return choice;
	}
}
