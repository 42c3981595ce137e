/*
 * Declares identical client and full owner interfaces, covering photo, computer, character and
 * room IDs, auto-login, free disk, sleep state, experience and flags, plus two aggregates that
 * gather each side's per-area interfaces into one object.
 */
using System;

/// <summary>
/// UserLib API for problem solutions, programs, and the OS.
/// </summary>
public interface IClientOwner
{
    /// <summary>
    /// PhotoID and EnableAutoLogin are the only settable members; the IDs, DiskFree and Sleeping
    /// are read-only.
    /// </summary>
    Guid PhotoID { get; set; }

    Guid ComputerID { get; }

    Guid CharacterID { get; }

    Guid RoomID { get; }

    bool EnableAutoLogin { get; set; }
    
    int DiskFree { get; }

    Character.SleepType Sleeping { get; }

    void ProcessTag(Tag tag);

    int GetExperience(string name);

    bool SetExperience(string name, int amount, bool relative);

    bool IsFlagSet(string flag, int age);

    void SetFlag(string flag);

    bool ViewingTerminal();
}

/// <summary>
/// UserLib API for problem solutions, programs, and the OS.
/// </summary>
public interface IOwner
{
    Guid PhotoID { get; set; }

    Guid ComputerID { get; }

    Guid CharacterID { get; }

    Guid RoomID { get; }

    bool EnableAutoLogin { get; set; }

    int DiskFree { get; }

    Character.SleepType Sleeping { get; }

    void ProcessTag(Tag tag);

    int GetExperience(string name);

    bool SetExperience(string name, int amount, bool relative);

    bool IsFlagSet(string flag, int age);

    void SetFlag(string flag);

    bool ViewingTerminal();
}

/// <summary>
/// The server aggregate exposes only the BBS, network, shared-state and utility areas; audio,
/// forms, input, modem, owner, text and video appear only on the client one.
/// </summary>
public interface IServerUserLib
{
    IServerBBS BBS { get; }

    IServerNetwork Network { get; }

    IServerShared Shared { get; }

    IServerUtils Utils { get; }
}

public interface IClientUserLib
{
    IClientAudio Audio { get; }

    IClientBBS BBS { get; }

    IClientForms Forms { get; }

    IClientInput Input { get; }

    IClientModem Modem { get; }

    IClientNetwork Network { get; }

    IClientOwner Owner { get; }

    IClientText Text { get; }

    IClientUtils Utils { get; }

    IClientVideo Video { get; }
}
