/*
 * Routes the client-side and server-side BBS, forms and input members of UserLib through one
 * dispatcher. Most explicit interface members call GetUserLib twice, once typed as the shared
 * interface (IBBS, IForms or IInput) and once as the side-specific one. They pass both bound
 * members and the caller's arguments to SendAction and return what it returns. Client members use
 * ClientType.Client and server members use ClientType.Server, so each interface is tied to one
 * side. When VProcess.UserLib.SendMirror is set, the forms calls first repeat themselves on
 * VProcess.UserLib.Forms, and GetInput hands off to GetInputMirror instead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

public partial class UserLib : IBBS, IClientBBS, IServerBBS, IForms, IClientForms, IInput, IClientInput, IClientUserLib, IServerUserLib
{
  (BBS.Message, int, int) IClientBBS.MessageEdit(BBS.Message message, BBS.MessageEditOptions options, Dictionary<string, object> tagAttributes) 
  { 
    // Both locals come from the same GetUserLib call for the same side. Only the declared type
    // decides which interface's MessageEdit is bound below, so the shared and client-specific
    // versions can reach SendAction as two separate delegates.
    IBBS common = GetUserLib(KNetwork.ClientType.Client);
    IClientBBS specific = GetUserLib(KNetwork.ClientType.Client);
    // The tuple from SendAction is returned unchanged, and nothing here gives meaning to its two
    // int parts.
    return SendAction(KNetwork.ClientType.Client, common.MessageEdit, specific.MessageEdit, message, options, tagAttributes); 
  }
  /// <summary>
  /// The shared member bound here is LobbyStartClient, while the client-specific one is
  /// LobbyStartClientH. Both get the same four arguments. Unlike the server LobbyStart, this
  /// variant names the lobby through lobbyID.
  /// </summary>
  string IClientBBS.LobbyStartClientH(Guid lobbyID, BBS.LobbyInfo info, Guid character, List<string> custom)
  {
    IBBS common = GetUserLib(KNetwork.ClientType.Client);
    IClientBBS specific = GetUserLib(KNetwork.ClientType.Client);
    return SendAction(KNetwork.ClientType.Client, common.LobbyStartClient, specific.LobbyStartClientH, lobbyID, info, character, custom); 
  }
  void IClientBBS.LobbyAddMessageClientH(Guid lobbyID, string message, Guid character, bool broadcast)
  {
    IBBS common = GetUserLib(KNetwork.ClientType.Client);
    IClientBBS specific = GetUserLib(KNetwork.ClientType.Client);
    // Same shape as LobbyStartClientH, but the method is void, so no value from SendAction reaches
    // the caller.
    SendAction(KNetwork.ClientType.Client, common.LobbyAddMessageClient, specific.LobbyAddMessageClientH, lobbyID, message, character, broadcast); 
  }

  void IClientBBS.LobbyLogoutClientH(Guid lobbyID, Guid character)
  {
    IBBS common = GetUserLib(KNetwork.ClientType.Client);
    IClientBBS specific = GetUserLib(KNetwork.ClientType.Client);
    // Only the lobby and the character are forwarded; there is no broadcast flag as there is for
    // messages.
    SendAction(KNetwork.ClientType.Client, common.LobbyLogoutClient, specific.LobbyLogoutClientH, lobbyID, character); 
  }

	void IServerBBS.SaveModuleData(string name, object value, bool instance, bool overwrite) 
  { 
    // From here on the members belong to IServerBBS. The lookups and SendAction use
    // ClientType.Server instead of Client.
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    SendAction(KNetwork.ClientType.Server, common.SaveModuleData, specific.SaveModuleData, name, value, instance, overwrite); 
  }
	
  object IServerBBS.LoadModuleData(string name, bool instance) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // The result is typed object, so the caller has to cast it. The instance flag is forwarded
    // exactly as SaveModuleData forwards its own.
    return SendAction(KNetwork.ClientType.Server, common.LoadModuleData, specific.LoadModuleData, name, instance); 
  }
	
  Guid IServerBBS.GetModuleID() 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // With no arguments, SendAction receives only the side and the two bound members. The same
    // holds for the other parameterless getters below.
    return SendAction(KNetwork.ClientType.Server, common.GetModuleID, specific.GetModuleID); 
  }

	int IServerBBS.DisplayPrompt(List<char> options, string prompt, bool center, bool time, string trailer, Dictionary<string, object> tagAttributes) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // The options arrive as a List<char> and the result is an int. Neither is checked or converted
    // here, so an empty list reaches the dispatched member as is.
    return SendAction(KNetwork.ClientType.Server, common.DisplayPrompt, specific.DisplayPrompt, options, prompt, center, time, trailer, tagAttributes); 
  }
	
  KInput.InputString IServerBBS.DisplayInput(string echo, string initial, int? max, string filter, bool escape, string tagType, Dictionary<string, object> tagAttributes) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // A null max passes through unchanged. The return type is KInput.InputString rather than a
    // plain string, unlike the client GetInput.
    return SendAction(KNetwork.ClientType.Server, common.DisplayInput, specific.DisplayInput, echo, initial, max, filter, escape, tagType, tagAttributes); 
  }
	
  Dictionary<string, object> IServerBBS.BuildTagAttributes(List<BBS.Destination> navigation, List<BBS.Behavior> behaviors, string descriptor) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // The returned dictionary has the same type as the tagAttributes parameter taken by
    // DisplayPrompt, DisplayInput, DisplayContinue and MessageEdit, so it can be passed straight
    // into them.
    return SendAction(KNetwork.ClientType.Server, common.BuildTagAttributes, specific.BuildTagAttributes, navigation, behaviors, descriptor); 
  }
	
  void IServerBBS.DisplayContinue(Dictionary<string, object> tagAttributes) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    SendAction(KNetwork.ClientType.Server, common.DisplayContinue, specific.DisplayContinue, tagAttributes); 
  }
	
  TimeSpan IServerBBS.GetTimeRemaining() 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    return SendAction(KNetwork.ClientType.Server, common.GetTimeRemaining, specific.GetTimeRemaining); 
  }
	
  void IServerBBS.AddTime(int amount) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // The amount is not range-checked here, so zero or a negative value reaches the dispatched
    // member unchanged.
    SendAction(KNetwork.ClientType.Server, common.AddTime, specific.AddTime, amount); 
  }

	Guid IServerBBS.GetCurrentModuleID() 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // This is dispatched separately from GetModuleID; nothing here relates the two results.
    return SendAction(KNetwork.ClientType.Server, common.GetCurrentModuleID, specific.GetCurrentModuleID); 
  }
	
  Guid IServerBBS.GetCurrentUserID() 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    return SendAction(KNetwork.ClientType.Server, common.GetCurrentUserID, specific.GetCurrentUserID); 
  }
	
  string IServerBBS.GetCurrentUserName() 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    return SendAction(KNetwork.ClientType.Server, common.GetCurrentUserName, specific.GetCurrentUserName); 
  }

  bool IServerBBS.IsCurrentUserAuthentic() 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    return SendAction(KNetwork.ClientType.Server, common.IsCurrentUserAuthentic, specific.IsCurrentUserAuthentic); 
  }

	bool IServerBBS.IsUserPlayer(Guid character) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // IsUserPlayer, IsUserNPC and IsUserSysop each dispatch on their own, and nothing here ensures
    // that exactly one of them holds for a character.
    return SendAction(KNetwork.ClientType.Server, common.IsUserPlayer, specific.IsUserPlayer, character); 
  }
	
  bool IServerBBS.IsUserNPC(Guid character) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    return SendAction(KNetwork.ClientType.Server, common.IsUserNPC, specific.IsUserNPC, character); 
  }
	
  bool IServerBBS.IsUserSysop(Guid character) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    return SendAction(KNetwork.ClientType.Server, common.IsUserSysop, specific.IsUserSysop, character); 
  }
	
  string IServerBBS.GetUserName(Guid character) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    return SendAction(KNetwork.ClientType.Server, common.GetUserName, specific.GetUserName, character); 
  }

  string IServerBBS.GuidToString(Guid guid) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // GuidToString and StringToGuid are forwarded independently, and no round-trip check between
    // them is made here.
    return SendAction(KNetwork.ClientType.Server, common.GuidToString, specific.GuidToString, guid); 
  }
	
  Guid IServerBBS.GetUserID(string username) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    return SendAction(KNetwork.ClientType.Server, common.GetUserID, specific.GetUserID, username); 
  }
	
  Guid IServerBBS.GetSysopID() 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    return SendAction(KNetwork.ClientType.Server, common.GetSysopID, specific.GetSysopID); 
  }
	
  string IServerBBS.GetSysopName() 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    return SendAction(KNetwork.ClientType.Server, common.GetSysopName, specific.GetSysopName); 
  }
	
  Guid IServerBBS.StringToGuid(string str) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    return SendAction(KNetwork.ClientType.Server, common.StringToGuid, specific.StringToGuid, str); 
  }

  bool IServerBBS.IsModemConnection() 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    return SendAction(KNetwork.ClientType.Server, common.IsModemConnection, specific.IsModemConnection); 
  }
	
  (BBS.Message, int, int) IServerBBS.MessageEdit(BBS.Message message, BBS.MessageEditOptions options, Dictionary<string, object> tagAttributes) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // Identical to the client MessageEdit except that it is dispatched under ClientType.Server.
    return SendAction(KNetwork.ClientType.Server, common.MessageEdit, specific.MessageEdit, message, options, tagAttributes); 
  }

	string IServerBBS.LobbyStart(BBS.LobbyInfo info, Guid character, List<string> custom) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // Unlike LobbyStartClientH, this takes no lobby id and passes only info, character and custom.
    return SendAction(KNetwork.ClientType.Server, common.LobbyStart, specific.LobbyStart, info, character, custom); 
  }
	
  Guid[] IServerBBS.LobbyInGame() 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // The array is returned as SendAction gives it, with no copy or null check here.
    return SendAction(KNetwork.ClientType.Server, common.LobbyInGame, specific.LobbyInGame); 
  }

  void IServerBBS.LobbyAddMessage(string message, Guid character, bool broadcast) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    // Same arguments as the client LobbyAddMessageClientH, minus the lobby id.
    SendAction(KNetwork.ClientType.Server, common.LobbyAddMessage, specific.LobbyAddMessage,  message, character, broadcast); 
  }

  void IServerBBS.LobbyLogout(Guid character) 
  { 
    IBBS common = GetUserLib(KNetwork.ClientType.Server);
    IServerBBS specific = GetUserLib(KNetwork.ClientType.Server);
    SendAction(KNetwork.ClientType.Server, common.LobbyLogout, specific.LobbyLogout, character);
  }

  /// <summary>
  /// Hands this instance, viewed as IClientForms, to AccessUserLib and returns what that yields.
  /// Callers therefore reach the forms members below through whatever AccessUserLib produces.
  /// </summary>
  IClientForms IClientUserLib.Forms { get { return AccessUserLib((IClientForms)this); } }

  string IClientForms.PrintTable(List<List<string>> table, Rect rect, List<TableColAttribute> colAttrs,
              List<TableColAttribute> headerAttrs, int headerGap, bool immediate, string stackName, int? layerIdx) 
  { 
    // When mirroring is on, the table is first printed on VProcess.UserLib.Forms with the same
    // arguments, and that call's returned string is dropped. The mirror runs before the normal
    // dispatch rather than instead of it, so the caller always gets the SendAction result.
    if (VProcess.UserLib.SendMirror) { VProcess.UserLib.Forms.PrintTable(table, rect, colAttrs, headerAttrs, headerGap, immediate, stackName, layerIdx); }
    IForms common = GetUserLib(KNetwork.ClientType.Client);
    IClientForms specific = GetUserLib(KNetwork.ClientType.Client);
    return SendAction(KNetwork.ClientType.Client, common.PrintTable, specific.PrintTable, table, rect, colAttrs, headerAttrs, headerGap, immediate, stackName, layerIdx); 
  }

  void IClientForms.DrawLine(int x1, int y1, int x2, int y2, char chr, KVideo.TextAttribute attr, char? startChr, char? endChr) 
  { 
    // The mirror draws the line with identical coordinates, character and optional end characters
    // before the normal dispatch runs.
    if (VProcess.UserLib.SendMirror) { VProcess.UserLib.Forms.DrawLine(x1, y1, x2, y2, chr, attr, startChr, endChr); }
    IForms common = GetUserLib(KNetwork.ClientType.Client);
    IClientForms specific = GetUserLib(KNetwork.ClientType.Client);
    SendAction(KNetwork.ClientType.Client, common.DrawLine, specific.DrawLine, x1, y1, x2, y2, chr, attr, startChr, endChr); 
  }

  void IClientForms.DrawLineHoriz(int x1, int y, int x2, ANSI.LineType lineType, KVideo.TextAttribute attr, ANSI.LineType? startType, ANSI.LineType? endType) 
  { 
    // Horizontal and vertical lines follow the same mirror-then-dispatch order, with nullable
    // start and end types passed through both calls.
    if (VProcess.UserLib.SendMirror) { VProcess.UserLib.Forms.DrawLineHoriz(x1, y, x2, lineType, attr, startType, endType); }
    IForms common = GetUserLib(KNetwork.ClientType.Client);
    IClientForms specific = GetUserLib(KNetwork.ClientType.Client);
    SendAction(KNetwork.ClientType.Client, common.DrawLineHoriz, specific.DrawLineHoriz, x1, y, x2, lineType, attr, startType, endType); 
  }

  void IClientForms.DrawLineVert(int x, int y1, int y2, ANSI.LineType lineType, KVideo.TextAttribute attr, ANSI.LineType? startType, ANSI.LineType? endType) 
  { 
    if (VProcess.UserLib.SendMirror) { VProcess.UserLib.Forms.DrawLineVert(x, y1, y2, lineType, attr, startType, endType); }
    IForms common = GetUserLib(KNetwork.ClientType.Client);
    IClientForms specific = GetUserLib(KNetwork.ClientType.Client);
    SendAction(KNetwork.ClientType.Client, common.DrawLineVert, specific.DrawLineVert, x, y1, y2, lineType, attr, startType, endType); 
  }

  void IClientForms.DrawBox(BoxAttributes boxAttributes, bool allowRealistic, string stackName, int? layerIdx) 
  {
    // The mirror copy is always drawn with allowRealistic set to false, whatever the caller asked
    // for. Only the dispatched call below sees the caller's value.
    if (VProcess.UserLib.SendMirror) { VProcess.UserLib.Forms.DrawBox(boxAttributes, false, stackName, layerIdx); }
    IForms common = GetUserLib(KNetwork.ClientType.Client);
    IClientForms specific = GetUserLib(KNetwork.ClientType.Client);
    SendAction(KNetwork.ClientType.Client, common.DrawBox, specific.DrawBox, boxAttributes, allowRealistic, stackName, layerIdx); 
  }

  void IClientForms.DrawViewport(Viewport viewport, int scrollX, int scrollY, bool text, string dstName, int? dstIdx) 
  { 
    // The mirror receives the same scroll offsets and destination name and index as the dispatched
    // draw.
    if (VProcess.UserLib.SendMirror) { VProcess.UserLib.Forms.DrawViewport(viewport, scrollX, scrollY, text, dstName, dstIdx); }
    IForms common = GetUserLib(KNetwork.ClientType.Client);
    IClientForms specific = GetUserLib(KNetwork.ClientType.Client);
    SendAction(KNetwork.ClientType.Client, common.DrawViewport, specific.DrawViewport, viewport, scrollX, scrollY, text, dstName, dstIdx); 
  }

  (bool exit, int scrollX, int scrollY) IClientForms.ProcessViewport(Viewport viewport, int scrollX, int scrollY) 
  { 
    // The mirror's result tuple is discarded, so any exit flag or scroll position it computes does
    // not affect what this method returns.
    if (VProcess.UserLib.SendMirror) { VProcess.UserLib.Forms.ProcessViewport(viewport, scrollX, scrollY); }
    IForms common = GetUserLib(KNetwork.ClientType.Client);
    IClientForms specific = GetUserLib(KNetwork.ClientType.Client);
    return SendAction(KNetwork.ClientType.Client, common.ProcessViewport, specific.ProcessViewport, viewport, scrollX, scrollY); 
  }

  /// <summary>
  /// Same pattern as the Forms property: this instance, viewed as IClientInput, goes through
  /// AccessUserLib.
  /// </summary>
  IClientInput IClientUserLib.Input { get { return AccessUserLib((IClientInput)this); } }
  /// <summary>
  /// Properties cannot be bound as method groups, so each getter wraps the read in a lambda. Each
  /// lambda captures the interface-typed local, so SendAction can read either side's property.
  /// </summary>
  KInput.MouseState IClientInput.MouseCurrent { get { IInput common = GetUserLib(KNetwork.ClientType.Client); IClientInput specific = GetUserLib(KNetwork.ClientType.Client); return SendAction(KNetwork.ClientType.Client, () => common.MouseCurrent, () => specific.MouseCurrent); } }
  SConcurrentQueue<Tuple<string, KInput.InputEvent>> IClientInput.ShortcutKeys { get { IInput common = GetUserLib(KNetwork.ClientType.Client); IClientInput specific = GetUserLib(KNetwork.ClientType.Client); return SendAction(KNetwork.ClientType.Client, () => common.ShortcutKeys, () => specific.ShortcutKeys); } }
  /// <summary>
  /// Setters wrap the assignment in a lambda that takes the new value as its argument, and the
  /// incoming value is passed to SendAction as that argument.
  /// </summary>
  KInput.TagKeyboardMode IClientInput.TagKeyboardActive { get { IInput common = GetUserLib(KNetwork.ClientType.Client); IClientInput specific = GetUserLib(KNetwork.ClientType.Client); return SendAction(KNetwork.ClientType.Client, () => common.TagKeyboardActive, () => specific.TagKeyboardActive); } set { IInput common = GetUserLib(KNetwork.ClientType.Client); IClientInput specific = GetUserLib(KNetwork.ClientType.Client); SendAction(KNetwork.ClientType.Client, (KInput.TagKeyboardMode val) => common.TagKeyboardActive = val, (KInput.TagKeyboardMode val) => specific.TagKeyboardActive = val, value); } }
  SConcurrentBag<Dialogue> IClientInput.TagKeyboardDialogue { get { IInput common = GetUserLib(KNetwork.ClientType.Client); IClientInput specific = GetUserLib(KNetwork.ClientType.Client); return SendAction(KNetwork.ClientType.Client, () => common.TagKeyboardDialogue, () => specific.TagKeyboardDialogue); } }
  KInput.TagKeyboardOptions IClientInput.TagKeyboardConfig { get { IInput common = GetUserLib(KNetwork.ClientType.Client); IClientInput specific = GetUserLib(KNetwork.ClientType.Client); return SendAction(KNetwork.ClientType.Client, () => common.TagKeyboardConfig, () => specific.TagKeyboardConfig); } set { IInput common = GetUserLib(KNetwork.ClientType.Client); IClientInput specific = GetUserLib(KNetwork.ClientType.Client); SendAction(KNetwork.ClientType.Client, (KInput.TagKeyboardOptions val) => common.TagKeyboardConfig = val, (KInput.TagKeyboardOptions val) => specific.TagKeyboardConfig = val, value); } }
  /// <summary>
  /// The duplicate-filter flag uses the same getter and setter lambdas as TagKeyboardActive and
  /// TagKeyboardConfig.
  /// </summary>
  bool IClientInput.DupeFilterEnabled { get { IInput common = GetUserLib(KNetwork.ClientType.Client); IClientInput specific = GetUserLib(KNetwork.ClientType.Client); return SendAction(KNetwork.ClientType.Client, () => common.DupeFilterEnabled, () => specific.DupeFilterEnabled); } set { IInput common = GetUserLib(KNetwork.ClientType.Client); IClientInput specific = GetUserLib(KNetwork.ClientType.Client); SendAction(KNetwork.ClientType.Client, (bool val) => common.DupeFilterEnabled = val, (bool val) => specific.DupeFilterEnabled = val, value); } }

  KInput.InputEvent IClientInput.GetInputEvent(int timeout, string filter) 
  { 
    try
    {
      IInput common = GetUserLib(KNetwork.ClientType.Client);
      IClientInput specific = GetUserLib(KNetwork.ClientType.Client);
      // Unlike the forms members, input reads have no mirror step before dispatch.
      return SendAction(KNetwork.ClientType.Client, common.GetInputEvent, specific.GetInputEvent, timeout, filter); 
    }
    catch(Exception e)
    {
      // Walks the InnerException chain to its deepest entry. For example, an exception A whose
      // inner is B, whose inner is C, ends with C being rethrown, so callers catch the underlying
      // exception type rather than a wrapper.
      while(e.InnerException != null) { e = e.InnerException; }
      // Capture().Throw() rethrows the innermost exception while keeping its original stack trace,
      // which a plain throw of e would reset.
      ExceptionDispatchInfo.Capture(e).Throw();
      // This throw satisfies the compiler's rule that every path must return or throw, since
      // Throw() above does not return normally.
      throw;
    }
  }

	string IClientInput.GetInput(string echo, string initial, int? max, InputEventType events, KVideo.TextAttribute? attr, string filter, bool simulated) 
  { 
		// With mirroring on, the whole read is delegated to GetInputMirror and its string is
		// returned directly, so neither GetUserLib nor SendAction runs on that path.
		if(VProcess.UserLib.SendMirror) { return GetInputMirror(echo, initial, max, events, attr, filter, simulated); }
    else
    {
      try
      {
        IInput common = GetUserLib(KNetwork.ClientType.Client);
        IClientInput specific = GetUserLib(KNetwork.ClientType.Client);
        return SendAction(KNetwork.ClientType.Client, common.GetInput, specific.GetInput, echo, initial, max, events, attr, filter, simulated); 
      }
      catch(Exception e)
      {
        // Same unwrapping as GetInputEvent: the innermost exception is rethrown with its own stack
        // trace preserved.
        while(e.InnerException != null) { e = e.InnerException; }
        ExceptionDispatchInfo.Capture(e).Throw();
        throw;
      }
    }
  }
}
