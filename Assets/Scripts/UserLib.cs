/*
 * Adds two nested enums to the partial UserLib class, which implements the many audio, BBS, forms,
 * input, modem, network, owner, text, utility and video interfaces: one for border directions and
 * one for input event kinds.
 */
using System;
using UnityEngine.Events;
using UnityEngine.UI;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using Object = System.Object;

public partial class UserLib : IAudio, IBBS, IForms, IInput, IInternal, IModem, INetwork, IOwner, IClientAudio, IClientBBS, IServerBBS, IClientForms, IClientInput, IClientModem, IClientNetwork, IServerNetwork, IClientOwner, IServerShared, IClientText, IClientUtils, IServerUtils, IClientVideo, IClientUserLib, IServerUserLib, IShared, IText, IUtils, IVideo
{
    public enum BorderDirection
    {
        Horiz,
        Vert,
        TL,
        TR,
        BL,
        BR
    }
    public enum InputEventType
    {
        None,
        Mouse,
        Tags,
        Full
    }
}
