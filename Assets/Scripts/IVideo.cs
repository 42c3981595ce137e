/*
 * Declares two views of a text-video system built on named stacks of indexed layers: one for
 * clients, and a larger one that adds a mouse cursor name, reset, stack copying, whole-layer get,
 * set and copy, locked execution, per-cell character and attribute access, and conversion to
 * format strings. Most calls take optional stackName and layerIdx arguments next to the settable
 * ActiveStackName and ActiveLayerIdx properties.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static KVideo;

/// <summary>
/// UserLib API for problem solutions, programs, and the OS.
/// </summary>
public interface IClientVideo
{
    /// <summary>
    /// ActiveStackName and ActiveLayerIdx are settable, giving callers a current target apart from
    /// the per-call stackName and layerIdx arguments.
    /// </summary>
    string ActiveStackName { get; set; }

    int ActiveLayerIdx { get; set; }

    DateTime LastDraw { get; }

    /// <summary>
    /// activate defaults to true, as it also does for AddLayer.
    /// </summary>
    void AddStack(string name, int cols, int rows, bool activate = true);

    void DelStack(string stackName = null);

    void AddLayer(string stackName = null, bool activate = true);

    bool DelLayer(string stackName = null, int? layerIdx = null, bool flatten = false);

    void EnterLock(string stackName = null);

    void ExitLock(string stackName = null);

    Dimensions GetDims(string stackName = null);

    void ClearText(TextAttribute attr, string stackName = null, int? layerIdx = null);

    void SetCursorEnabled(bool enabled, string stackName = null, int? layerIdx = null);

    void SetEndMode(BufferEndMode endMode, string stackName = null);

    void SetLinearCursorPos(int pos, string stackName = null, int? layerIdx = null);

    void SetCursorPos(int col, int row, string stackName = null, int? layerIdx = null);

    int GetLinearCursorPos(string stackName = null, int? layerIdx = null);

    Coordinates GetCursorPos(string stackName = null, int? layerIdx = null);

    /// <summary>
    /// allowRealistic defaults to true on this client interface but to false on IVideo; C# binds
    /// optional-argument defaults at compile time from the declared reference type, so the same
    /// object can print differently depending on which interface a call goes through.
    /// </summary>
    void PrintChar(char chr, TextAttribute? attr = null, bool textMode = true, bool allowRealistic = true, string stackName = null, int? layerIdx = null);

    /// <param name="textMode">Whether to use text mode (Unicode value from character table index, which means out of range may not be visible) or to directly encode the text world byte value.</param>
    void PrintString(string str, TextAttribute? attr = null, bool textMode = true, bool center = false, int left = 0, bool allowRealistic = true, string stackName = null, int? layerIdx = null);

    void Print(string str, bool textMode = true, bool allowRealistic = true, string stackName = null, int? layerIdx = null);
}

/// <summary>
/// UserLib API for problem solutions, programs, and the OS.
/// </summary>
public interface IVideo
{
    string ActiveStackName { get; set; }

    int ActiveLayerIdx { get; set; }

    string MouseCursor { get; set; }

    DateTime LastDraw { get; }

    void Reset();

    void AddStack(string name, int cols, int rows, bool activate = true);

    void DelStack(string stackName = null);

    void CopyStack(string srcName, string dstName);

    void AddLayer(string stackName = null, bool activate = true);

    bool DelLayer(string stackName = null, int? layerIdx = null, bool flatten = false);

    Layer GetLayer(string stackName = null, int? layerIdx = null);

    void SetLayer(Layer layer, string stackName = null, int? layerIdx = null);

    void CopyLayer(string dstName, int dstIdx, string stackName = null, int? layerIdx = null);

    /// <summary>
    /// Takes the work as an Action together with a stackName, the same target argument that
    /// EnterLock and ExitLock take.
    /// </summary>
    void RunLocked(Action action, string stackName = null);

    void EnterLock(string stackName = null);

    void ExitLock(string stackName = null);

    Dimensions GetDims(string stackName = null);

    void ClearText(TextAttribute attr, string stackName = null, int? layerIdx = null);

    void SetCursorEnabled(bool enabled, string stackName = null, int? layerIdx = null);

    void SetEndMode(BufferEndMode endMode, string stackName = null);

    void SetLinearCursorPos(int pos, string stackName = null, int? layerIdx = null);

    void SetCursorPos(int col, int row, string stackName = null, int? layerIdx = null);

    int GetLinearCursorPos(string stackName = null, int? layerIdx = null);

    Coordinates GetCursorPos(string stackName = null, int? layerIdx = null);
    
    /// <summary>
    /// chr and attr are both nullable with null defaults, so a call can pass either one alone;
    /// unlike GetChar, it takes no column or row.
    /// </summary>
    void SetChar(char? chr = null, TextAttribute? attr = null, string stackName = null, int? layerIdx = null);

    /// <summary>
    /// GetChar and GetAttribute take an explicit col and row rather than using the cursor position.
    /// </summary>
    char GetChar(int col, int row, string stackName = null, int? layerIdx = null);

    TextAttribute GetAttribute(int col, int row, string stackName = null, int? layerIdx = null);

    /// <summary>
    /// defaultCursor is a Rect and tags an optional List&lt;Tag&gt;; LayerToANS takes the same tags
    /// list without the Rect.
    /// </summary>
    string LayerToFormatString(Rect defaultCursor, List<Tag> tags = null, string stackName = null, int? layerIdx = null);

    string LayerToANS(List<Tag> tags = null, string stackName = null, int? layerIdx = null);

    string ImgToFormatString(Color[] pixels, int width, int height);

    string ANSToFormatString(byte[] data);

    /// <summary>
    /// allowRealistic defaults to false here, the reverse of IClientVideo.
    /// </summary>
    void PrintChar(char chr, TextAttribute? attr = null, bool textMode = true, bool allowRealistic = false, string stackName = null, int? layerIdx = null);

    void PrintString(string str, TextAttribute? attr = null, bool textMode = true, bool center = false, int left = 0, bool allowRealistic = false, string stackName = null, int? layerIdx = null);

    void Print(string str, bool textMode = true, bool allowRealistic = false, string stackName = null, int? layerIdx = null);
}
