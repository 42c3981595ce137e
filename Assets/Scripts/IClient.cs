/*
 * Declares client-side BBS calls: message editing plus lobby start, message and logout, which,
 * unlike their IServerBBS counterparts, take the target lobby as a leading Guid.
 */
using static BBS;
using System;
using System.Collections.Generic;

/// <summary>
/// UserLib API for clients.
/// </summary>
public interface IClientBBS
{
    (Message, int, int) MessageEdit(Message message, MessageEditOptions options, Dictionary<string, object> tagAttributes = null);

    string LobbyStartClientH(Guid lobbyID, LobbyInfo info, Guid character, List<string> custom = null);

    void LobbyAddMessageClientH(Guid lobbyID, string message, Guid character = default, bool broadcast = true);

    void LobbyLogoutClientH(Guid lobbyID, Guid character = default);

}
