using System;
using Newtonsoft.Json;

// A character the game plays: it uses its computer as the player does.
[JsonObject(MemberSerialization.OptIn)]
public class NPC : Character
{
}
