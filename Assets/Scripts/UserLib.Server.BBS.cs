/*
 * Implements IBBS by forwarding to the computer's BBS instance, reached through
 * VProcess.Computer.BBS.Value. Calls tied to a session pass the process's active thread. Module
 * data and several lobby calls first resolve the current module from the process, and user lookups
 * by Guid or name pass only their arguments. Nothing is cached, so the thread and module are
 * looked up again on every call.
 */
using System;
using System.Collections.Generic;
using static KInput;

public partial class UserLib : IBBS {
	/// <summary>
	/// Returns the IBBS view; its members are explicit implementations and need this
	/// interface-typed access.
	/// </summary>
	public IBBS BBS => AccessUserLib<IBBS>(this);
	
	// Modules
	void IBBS.SaveModuleData(string name, object value, bool instance, bool overwrite)
		{ BBS.Module module = global::BBS.GetCurrentModule(VProcess); VProcess.Computer.BBS.Value.SaveModuleData(module, name, value, instance, overwrite); }
	/// <summary>
	/// global:: is needed because inside UserLib the simple name BBS in an expression binds to this
	/// class's BBS property, not to the BBS type.
	/// </summary>
	Guid IBBS.GetModuleID()
		{ BBS.Module module = global::BBS.GetCurrentModule(VProcess); return VProcess.Computer.BBS.Value.GetModuleID(module); }
	/// <summary>
	/// Takes the same name and instance arguments as SaveModuleData, and both scope them to the
	/// module found from the process.
	/// </summary>
	object IBBS.LoadModuleData(string name, bool instance)
		{ BBS.Module module = global::BBS.GetCurrentModule(VProcess); return VProcess.Computer.BBS.Value.LoadModuleData(module, name, instance); }
	
	// Prompts and Input
	int IBBS.DisplayPrompt(List<char> options, string prompt, bool center, bool time, string trailer, Dictionary<string, object> tagAttributes)
		{ return VProcess.Computer.BBS.Value.DisplayPrompt(VProcess.GetActiveThread(), options, prompt, center, time, trailer, tagAttributes); }
	/// <summary>
	/// Unlike DisplayPrompt, which returns an int, this returns an InputString produced by the BBS
	/// for the active thread.
	/// </summary>
	InputString IBBS.DisplayInput(string echo, string initial, int? max, string filter, bool escape, string tagType, Dictionary<string, object> tagAttributes)
		{ return VProcess.Computer.BBS.Value.DisplayInput(VProcess.GetActiveThread(), echo, initial, max, filter, escape, tagType, tagAttributes); }
	void IBBS.DisplayContinue(Dictionary<string, object> tagAttributes)
		{ VProcess.Computer.BBS.Value.DisplayContinue(VProcess.GetActiveThread(), tagAttributes); }
	
	// Message
	(BBS.Message,int,int) IBBS.MessageEdit(BBS.Message message, BBS.MessageEditOptions options, Dictionary<string, object> tagAttributes)
		{ return VProcess.Computer.BBS.Value.MessageEdit(VProcess.GetActiveThread(), message, options, tagAttributes); }
		
	// Building Helpers
	Dictionary<string, object> IBBS.BuildTagAttributes(List<BBS.Destination> navigation, List<BBS.Behavior> behaviors, string descriptor)
		{ return VProcess.Computer.BBS.Value.BuildTagAttributes(VProcess.GetActiveThread(), navigation, behaviors, descriptor); }
	
	// User
	TimeSpan IBBS.GetTimeRemaining()
		{ return VProcess.Computer.BBS.Value.GetTimeRemaining(VProcess.GetActiveThread()); }
	void IBBS.AddTime(int amount)
		{ VProcess.Computer.BBS.Value.AddTime(VProcess.GetActiveThread(), amount); }
	
	/// <summary>
	/// Differs from GetModuleID: this asks the BBS through the active thread, while GetModuleID
	/// resolves the module from the process first.
	/// </summary>
	Guid IBBS.GetCurrentModuleID()
		{ return VProcess.Computer.BBS.Value.GetCurrentModuleID(VProcess.GetActiveThread()); }
	Guid IBBS.GetCurrentUserID()
		{ return VProcess.Computer.BBS.Value.GetCurrentUserID(VProcess.GetActiveThread()); }
	string IBBS.GetCurrentUserName()
		{ return VProcess.Computer.BBS.Value.GetCurrentUserName(VProcess.GetActiveThread()); }
	bool IBBS.IsCurrentUserAuthentic()
		{ return VProcess.Computer.BBS.Value.IsCurrentUserAuthentic(VProcess.GetActiveThread()); }
	/// <summary>
	/// These three checks take an explicit character Guid and no thread, so they can query any
	/// user, not just the current one.
	/// </summary>
	bool IBBS.IsUserPlayer(Guid character)
		{ return VProcess.Computer.BBS.Value.IsUserPlayer(character); }
	bool IBBS.IsUserNPC(Guid character)
		{ return VProcess.Computer.BBS.Value.IsUserNPC(character); }
	bool IBBS.IsUserSysop(Guid character)
		{ return VProcess.Computer.BBS.Value.IsUserSysop(character); }
	
	/// <summary>
	/// GetUserName and GetUserID are inverse lookups; what GetUserID returns for an unknown name is
	/// up to the BBS.
	/// </summary>
	string IBBS.GetUserName(Guid character)
		{ return VProcess.Computer.BBS.Value.GetUserName(character); }
	Guid IBBS.GetUserID(string username)
		{ return VProcess.Computer.BBS.Value.GetUserID(username); }
	Guid IBBS.GetSysopID()
		{ return VProcess.Computer.BBS.Value.GetSysopID(); }
	string IBBS.GetSysopName()
		{ return VProcess.Computer.BBS.Value.GetSysopName(); }
	
	// Utilities
	string IBBS.GuidToString(Guid guid)
		{ return VProcess.Computer.BBS.Value.GuidToString(guid); }
	/// <summary>
	/// Conversion goes through the BBS rather than Guid.Parse, so the accepted string form follows
	/// whatever GuidToString produces.
	/// </summary>
	Guid IBBS.StringToGuid(string str)
		{ return VProcess.Computer.BBS.Value.StringToGuid(str); }
	bool IBBS.IsModemConnection()
		{ return VProcess.Computer.BBS.Value.IsModemConnection(VProcess.GetActiveThread()); }

	// Lobby
	string IBBS.LobbyStart(BBS.LobbyInfo info, Guid character, List<string> custom)
		{ BBS.Module module = global::BBS.GetCurrentModule(VProcess); return VProcess.Computer.BBS.Value.LobbyStart(VProcess.GetActiveThread(), module, info, character, custom); }
	/// <summary>
	/// Addresses the lobby by the given lobbyID and passes no module, unlike LobbyStart, which uses
	/// the caller's current module.
	/// </summary>
	string IBBS.LobbyStartClient(Guid lobbyID, BBS.LobbyInfo info, Guid character, List<string> custom)
		{ return VProcess.Computer.BBS.Value.LobbyStartClient(VProcess.GetActiveThread(), lobbyID, info, character, custom); }
	/// <summary>
	/// Returns an array of Guids computed for the current module and the active thread.
	/// </summary>
	Guid[] IBBS.LobbyInGame()
		{ BBS.Module module = global::BBS.GetCurrentModule(VProcess); return VProcess.Computer.BBS.Value.LobbyInGame(VProcess.GetActiveThread(), module); }
	void IBBS.LobbyAddMessage(string message, Guid character, bool broadcast)
		{ BBS.Module module = global::BBS.GetCurrentModule(VProcess); VProcess.Computer.BBS.Value.LobbyAddMessage(VProcess.GetActiveThread(), module, message, character, broadcast); }
	void IBBS.LobbyAddMessageClient(Guid lobbyID, string message, Guid character, bool broadcast)
		{ BBS.Module module = global::BBS.GetCurrentModule(VProcess); VProcess.Computer.BBS.Value.LobbyAddMessageClient(VProcess.GetActiveThread(), lobbyID, message, character, broadcast); }
	void IBBS.LobbyLogout(Guid character)
		{ BBS.Module module = global::BBS.GetCurrentModule(VProcess); VProcess.Computer.BBS.Value.LobbyLogout(VProcess.GetActiveThread(), module, character); }
	void IBBS.LobbyLogoutClient(Guid lobbyID, Guid character)
		{ BBS.Module module = global::BBS.GetCurrentModule(VProcess); VProcess.Computer.BBS.Value.LobbyLogoutClient(VProcess.GetActiveThread(), lobbyID, character); }
}
