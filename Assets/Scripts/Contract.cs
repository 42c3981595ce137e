/*
 * Keeps a shared registry of contract templates keyed by string, plus a pool of offeror names, and
 * loads both from JSON resources or writes them back to files. GetInstance turns a template into a
 * concrete contract, working out time and pay when they are marked -1 from the summed required
 * experience with some random variation. At runtime a computer's CPU level scales the duration, a
 * character's experience is checked against the requirements, and a single character can claim the
 * contract under a per-instance lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

[JsonObjectAttribute(MemberSerialization.OptIn)]
public class Contract
{
    public static SConcurrentDictionary<string, Contract> Contracts = new SConcurrentDictionary<string, Contract>();
    public static SConcurrentBag<string> Offerors = new SConcurrentBag<string>();

    [JsonProperty]
    public Guid ID { get; private set; }
    [JsonProperty]
    public string Title { get; set; }
    [JsonProperty]
    public string Description { get; set; }
    [JsonProperty]
    public DateTime CreateDate { get; set; }
    [JsonProperty]
    public SConcurrentDictionary<string, int> ExpRequired { get; set; }
    [JsonProperty]
    public int Time { get; set; }
    [JsonProperty]
    public int Funds { get; set; }
    [JsonProperty]
    public Guid RecipeID { get; set; }
    [JsonProperty]
    public Guid CharacterID { get; set; }

    /// <summary>
    /// Created in InitProperties, which both constructors call, so Offeror and Claim can lock on it
    /// even after deserialization.
    /// </summary>
    object _lock;
    [JsonProperty]
    private int _progress;
    [JsonProperty]
    private string _offeror;

    public string Offeror
    {
        get
        {
            lock(_lock)
            {
                // Assigned once from the Offerors pool on first read; later reads return the
                // stored name.
                if(_offeror == null)
                {
                    _offeror = RNG.RandomElement(Offerors);
                }

                return _offeror;
            }
        }
        set
        {
            lock (_lock)
            {
                _offeror = value;
            }
        }
    }

    public int Progress
    {
        get => _progress;
        // Clamped to the unadjusted Time, e.g. Time 7200 and a set of 9000 stores 7200.
        set => _progress = Math.Min(Time, value);
    }

    public TimeSpan Age
    {
        get
        {
            return Clock.Game.Time - CreateDate;
        }
    }

    public bool RecipeContract
    {
        get
        {
            // A default Guid means no recipe is attached.
            return RecipeID != default(Guid);
        }
    }

    public static void ExportContracts()
    {
        string path = Path.Combine(UGame.DataPath, "Resources/Static", "Contracts.txt");
        string exportText = JsonConvert.SerializeObject(Contracts);
        File.WriteAllText(path, exportText);

        path = Path.Combine(UGame.DataPath, "Resources/Static", "Offerors.txt");
        exportText = JsonConvert.SerializeObject(Offerors);
        File.WriteAllText(path, exportText);
    }

    public static void ImportContracts()
    {
        // Resources.Load paths are relative to a Resources folder, so this reads the same Static
        // files that ExportContracts writes.
        TextAsset resource = (TextAsset)Resources.Load("Static/Contracts");
        Contracts = JsonConvert.DeserializeObject<SConcurrentDictionary<string, Contract>>(resource.text);

        resource = (TextAsset)Resources.Load("Static/Offerors");
        Offerors = JsonConvert.DeserializeObject<SConcurrentBag<string>>(resource.text);
    }

    public Contract(string title, string description, string offeror, int hours, int funds)
    {
        ID = Guid.NewGuid();
        Title = title;
        Description = description;
        // Stored in seconds, e.g. 2 hours gives 7200.
        Time = (hours) * 3600;
        Funds = funds;

        InitProperties();
        _offeror = offeror;
    }

    [JsonConstructor]
    private Contract()
    {
        // Json.NET then overwrites whichever opt-in members appear in the JSON, so absent ones
        // keep these defaults.
        InitProperties();
    }

    private void InitProperties()
    {
        _lock = new object();
        _progress = 0;

        ExpRequired = new SConcurrentDictionary<string, int>();
        CreateDate = Clock.Game.Time;
        RecipeID = default(Guid);
        CharacterID = default(Guid);
    }

    public Contract GetInstance()
    {
        var totalReq = ExpRequired.Sum(x => x.Value) / 100; //Value of Required Exp Points
        // Example: required values 2000 and 1000 give totalReq 30, so the rate is min(25,
        // (30/15+1)*5) = 15.
        var perHourFunds = Math.Min(25, ((totalReq / 15) + 1) * 5); //Set payrate for contract
        // With totalReq 30, a -1 Time becomes 108000 plus a random amount in [-7200, 7200), and
        // never less than 3600.
        var time = Time == -1 ? Math.Max(3600, (totalReq * 3600) + RNG.Random.Next(-7200, 7200)) : Time; //Calculates Time to Complete
        // Whole hours times the rate, scaled by a factor from 0.75 to 1.24, with a minimum of 1.
        // For example, 30 hours at 15 gives between 337 and 558.
        var funds = Funds == -1 ? Math.Max(1, (int)(((time / 3600) * perHourFunds) * (1 + (RNG.Random.Next(-25, 25) / 100f)))) : Funds; //Calculates Reward

        // The copy keeps the template's ID and refers to the same ExpRequired dictionary. It gets
        // CreateDate from the current game time and starts unclaimed.
        var result = new Contract()
        {
            _offeror = _offeror, 
            ID = this.ID,
            Title = this.Title,
            Description = this.Description, 
            Time = time, 
            Funds = funds, 
            ExpRequired = this.ExpRequired,
            RecipeID = this.RecipeID,
        };

        return result;
    }

    public int GetAdjustedTime(Computer computer)
    {
        // Each CPU level removes 10%: level 3 gives 0.7, so 7200 becomes 5040.
        float cpu = 1 - (computer.Hardware["CPU"] * 0.1f);
        return (int)(Time * cpu);
    }

    public int GetRemaining(Computer computer)
    {
        return GetAdjustedTime(computer) - Progress;
    }

    public float ProgressPercent(Computer computer)
    {
        return Math.Min(1, Progress / (float)GetAdjustedTime(computer));
    }

    public Dictionary<string, int> MissingStats(Character character)
    {
        Dictionary<string, int> missingStats = new Dictionary<string, int>();
        foreach (string stat in ExpRequired.Keys)
        {
            // The stored value is the character's current experience, not the shortfall.
            if (character.GetExperience(stat) < ExpRequired[stat])
            {
                missingStats.Add(stat, character.GetExperience(stat));
            }
        }

        return missingStats;
    }

    public bool Qualified(Character character)
    {
        Dictionary<string, int> missingExp = MissingStats(character);
        return missingExp.Count == 0;
    }

    public bool Claim(Character character)
    {
        lock(_lock)
        {
            // Checking and setting happen inside the same lock, so only one character can become
            // the owner. Afterwards, only that character gets true.
            if(CharacterID != default(Guid))
            {
                return CharacterID == character.ID;
            }

            CharacterID = character.ID;
        }

        return true;
    }

}
