using static BBS;
using static KInput;
using System;
using System.Collections.Generic;

/// <summary>
/// UserLib API for problem solutions, programs, and the OS (client and server).
/// </summary>
public interface IServerBBS
{
    /// <summary>
    /// Commands reach this interface as "UserLib.Server.BBS": Interop puts "I" before the last two
    /// parts of that name, and the generated Python wrapper drops the leading "I" again. The
    /// interface name must keep that shape.
    /// </summary>
    void SaveModuleData(string name, object value, bool instance, bool overwrite = false);

    object LoadModuleData(string name, bool instance);

    Guid GetModuleID();

    /// <param name="options">The display names of the options. Ordered the same as <see cref="tagAttributes.Options"/> and should be the length of the longest text.</param>
    int DisplayPrompt(List<char> options, string prompt, bool center = false, bool time = false, string trailer = ": ", Dictionary<string, object> tagAttributes = null);

    /// <summary>
    /// Interop fills in any argument a remote command leaves out with the default declared here, so
    /// changing a default changes what remote callers get.
    /// </summary>
    InputString DisplayInput(string echo = null, string initial = "", int? max = null, string filter = null, bool escape = false, string tagType = "Selection", Dictionary<string, object> tagAttributes = null);

    void DisplayContinue(Dictionary<string, object> tagAttributes = null);

    Dictionary<string, object> BuildTagAttributes(List<Destination> navigation = null, List<Behavior> behaviors = null, string descriptor = null);

    /// <remarks>Ignores the simulated delay.</remarks>
    TimeSpan GetTimeRemaining();
    
    void AddTime(int amount);
    
    Guid GetCurrentModuleID();

    Guid GetCurrentUserID();

    string GetCurrentUserName();

    bool IsCurrentUserAuthentic();

    bool IsUserPlayer(Guid character);

    bool IsUserNPC(Guid character);

    bool IsUserSysop(Guid character);

    string GetUserName(Guid character);

    Guid GetUserID(string username);

    Guid GetSysopID();

    string GetSysopName();

    string GuidToString(Guid guid);

    Guid StringToGuid(string str);

    bool IsModemConnection();
    
    (Message, int, int) MessageEdit(Message message, MessageEditOptions options, Dictionary<string, object> tagAttributes = null);
    
    /// <returns>The GUID of the lobby just created.</returns>
    string LobbyStart(LobbyInfo info, Guid character, List<string> custom = null);

    Guid[] LobbyInGame();

    /// <param name="broadcast">Whether to send this message to everyone.</param>
    void LobbyAddMessage(string message, Guid character = default, bool broadcast = true);

    void LobbyLogout(Guid character = default);
}
