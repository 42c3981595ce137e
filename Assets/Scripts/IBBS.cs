/*
 * Declares the services of a BBS, grouped into per-module data storage, prompt and input display,
 * message editing, user, sysop and time queries, and lobby management. The display and edit
 * methods take an optional tag attribute dictionary of the kind BuildTagAttributes returns from
 * navigation destinations, behaviors and a descriptor. Each lobby operation except LobbyInGame has
 * a Client twin that names the lobby by an explicit ID in addition to the other arguments.
 */
using System;
using System.Collections.Generic;

public interface IBBS
{
    #region Module Data Methods

    /// <summary>
    /// The overwrite flag defaults to false, so a caller must pass true explicitly to ask for
    /// replacement.
    /// </summary>
    void SaveModuleData(string name, object value, bool instance, bool overwrite = false);
    object LoadModuleData(string name, bool instance);
    Guid GetModuleID();

    #endregion

    #region Display Methods

    int DisplayPrompt(List<char> options, string prompt, bool center = false, bool time = false, string trailer = ": ",
        Dictionary<string, object> tagAttributes = null);

    KInput.InputString DisplayInput(string echo = null, string initial = "", int? max = default, string filter = null,
        bool escape = false, string tagType = "Selection", Dictionary<string, object> tagAttributes = null);

    void DisplayContinue(Dictionary<string, object> tagAttributes = null);

    #endregion

    #region BBS Core Methods

    (BBS.Message message, int cursorPos, int keyPressed) MessageEdit(BBS.Message message, BBS.MessageEditOptions options,
        Dictionary<string, object> tagAttributes = null);

    /// <summary>
    /// All three arguments are optional, and the returned dictionary has the same type as the
    /// tagAttributes parameters of the display and edit methods.
    /// </summary>
    Dictionary<string, object> BuildTagAttributes(List<BBS.Destination> navigation = null,
        List<BBS.Behavior> behaviors = null,
        string descriptor = null);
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
    /// <summary>
    /// GuidToString and StringToGuid form a pair of conversions between the two representations of
    /// an ID.
    /// </summary>
    string GuidToString(Guid guid);
    Guid StringToGuid(string str);
    bool IsModemConnection();

    #endregion

    #region Lobby Methods

    /// <summary>
    /// LobbyStart returns a string; LobbyStartClient takes the same arguments plus the lobby's ID.
    /// </summary>
    string LobbyStart(
        BBS.LobbyInfo info, Guid character, List<string> custom = null);

    string LobbyStartClient(
        Guid lobbyID, BBS.LobbyInfo info, Guid character, List<string> custom = null);

    Guid[] LobbyInGame();

    /// <summary>
    /// The character is optional and broadcast defaults to true, so a bare message call broadcasts.
    /// </summary>
    void LobbyAddMessage(string message, Guid character = default,
        bool broadcast = true);

    void LobbyAddMessageClient(Guid lobbyID, string message, Guid character = default,
        bool broadcast = true);

    void LobbyLogout(Guid character = default);

    void LobbyLogoutClient(Guid lobbyID, Guid character = default);

    #endregion
}
