/*
 * Implements IVideo for a process by forwarding every member without changing its arguments or
 * result. Properties and the stack, layer, lock, cursor and cell operations go to VProcess.Video,
 * so the active stack, active layer and mouse cursor seen here are that object's state.
 * Conversions to and from format strings and ANS data, and the print methods, go to Internal
 * instead. Callers normally come in through the Video property, which goes through AccessUserLib
 * before handing back this object.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

using static KVideo;

public partial class UserLib {
    #region IVideo

    /// <summary>
    /// Returns this same instance typed as IVideo; every read yields the process thread with
    /// accessTime false and blocks on the game clock's pause handle before returning.
    /// </summary>
    public IVideo Video => AccessUserLib<IVideo>(this);

    /// <summary>
    /// Getter and setter both pass straight through, so a value set here is what VProcess.Video
    /// reports afterwards, and the reverse.
    /// </summary>
    string IVideo.ActiveStackName {
        get {return VProcess.Video.ActiveStackName;}
        set {VProcess.Video.ActiveStackName = value;}
    }

    int IVideo.ActiveLayerIdx {
        get {return VProcess.Video.ActiveLayerIdx;}
        set {VProcess.Video.ActiveLayerIdx = value;}
    }

    string IVideo.MouseCursor {
        get {return VProcess.Video.MouseCursor;}
        set {VProcess.Video.MouseCursor = value;}
    }

    /// <summary>
    /// Read-only here; IVideo exposes no setter for it.
    /// </summary>
    System.DateTime IVideo.LastDraw {
        get {return VProcess.Video.LastDraw;}
    }

    void IVideo.Reset() {
        VProcess.Video.Reset();
    }

    void IVideo.AddStack(string name, int cols, int rows, bool activate) {
        VProcess.Video.AddStack(name, cols, rows, activate);
    }

    void IVideo.DelStack(string stackName) {
        VProcess.Video.DelStack(stackName);
    }

    void IVideo.CopyStack(string srcName, string dstName) {
        VProcess.Video.CopyStack(srcName, dstName);
    }

    void IVideo.AddLayer(string stackName, bool activate) {
        VProcess.Video.AddLayer(stackName, activate);
    }

    /// <summary>
    /// Returns whatever VProcess.Video reports; a null layerIdx is passed on as null and is not
    /// replaced here.
    /// </summary>
    bool IVideo.DelLayer(string stackName, int? layerIdx, bool flatten) {
        return VProcess.Video.DelLayer(stackName, layerIdx, flatten);
    }

    Layer IVideo.GetLayer(string stackName, int? layerIdx) {
        return VProcess.Video.GetLayer(stackName, layerIdx);
    }

    /// <summary>
    /// Takes the layer first and the target stack and index after it, unlike GetLayer.
    /// </summary>
    void IVideo.SetLayer(Layer layer, string stackName, int? layerIdx) {
        VProcess.Video.SetLayer(layer, stackName, layerIdx);
    }

    /// <summary>
    /// The destination stack and index come first; the stack and layer copied from follow as the
    /// last two arguments.
    /// </summary>
    void IVideo.CopyLayer(string dstName, int dstIdx, string stackName, int? layerIdx) {
        VProcess.Video.CopyLayer(dstName, dstIdx, stackName, layerIdx);
    }

    /// <summary>
    /// Passes the action itself rather than a result; any locking around it is done by
    /// VProcess.Video.
    /// </summary>
    void IVideo.RunLocked(System.Action action, string stackName) {
        VProcess.Video.RunLocked(action, stackName);
    }

    void IVideo.EnterLock(string stackName) {
        VProcess.Video.EnterLock(stackName);
    }

    void IVideo.ExitLock(string stackName) {
        VProcess.Video.ExitLock(stackName);
    }

    Dimensions IVideo.GetDims(string stackName) {
        return VProcess.Video.GetDims(stackName);
    }
    
    void IVideo.ClearText(TextAttribute attr, string stackName, int? layerIdx) {
        VProcess.Video.ClearText(attr, stackName, layerIdx);
    }

    void IVideo.SetCursorEnabled(bool enabled, string stackName, int? layerIdx) {
        VProcess.Video.SetCursorEnabled(enabled, stackName, layerIdx);
    }

    void IVideo.SetEndMode(BufferEndMode endMode, string stackName) {
        VProcess.Video.SetEndMode(endMode, stackName);
    }

    /// <summary>
    /// Two ways to place the cursor: a single linear position here, or a column and row in
    /// SetCursorPos below.
    /// </summary>
    void IVideo.SetLinearCursorPos(int pos, string stackName, int? layerIdx) {
        VProcess.Video.SetLinearCursorPos(pos, stackName, layerIdx);
    }

    void IVideo.SetCursorPos(int col, int row, string stackName, int? layerIdx) {
        VProcess.Video.SetCursorPos(col, row, stackName, layerIdx);
    }

    int IVideo.GetLinearCursorPos(string stackName, int? layerIdx) {
        return VProcess.Video.GetLinearCursorPos(stackName, layerIdx);
    }

    Coordinates IVideo.GetCursorPos(string stackName, int? layerIdx) {
        return VProcess.Video.GetCursorPos(stackName, layerIdx);
    }

    /// <summary>
    /// Both chr and attr are nullable and are forwarded as they are, so null values reach
    /// VProcess.Video unchanged.
    /// </summary>
    void IVideo.SetChar(char? chr, TextAttribute? attr, string stackName, int? layerIdx) {
        VProcess.Video.SetChar(chr, attr, stackName, layerIdx);
    }

    char IVideo.GetChar(int col, int row, string stackName, int? layerIdx) {
        return VProcess.Video.GetChar(col, row, stackName, layerIdx);
    }

    TextAttribute IVideo.GetAttribute(int col, int row, string stackName, int? layerIdx) {
        return VProcess.Video.GetAttribute(col, row, stackName, layerIdx);
    }
    
    /// <summary>
    /// From here down, the conversion and printing calls go to Internal rather than VProcess.Video.
    /// </summary>
    string IVideo.LayerToFormatString(Rect defaultCursor, List<Tag> tags, string stackName, int? layerIdx) {
        return Internal.LayerToFormatString(defaultCursor, tags, stackName, layerIdx);
    }

    string IVideo.LayerToANS(List<Tag> tags, string stackName, int? layerIdx) {
        return Internal.LayerToANS(tags, stackName, layerIdx);
    }

    string IVideo.ImgToFormatString(Color[] pixels, int width, int height) {
        return Internal.ImgToFormatString(pixels, width, height);
    }

    string IVideo.ANSToFormatString(byte[] data) {
        return Internal.ANSToFormatString(data);
    }

    void IVideo.PrintChar(char chr, TextAttribute? attr, bool textMode, bool allowRealistic, string stackName, int? layerIdx) {
        Internal.PrintChar(chr, attr, textMode, allowRealistic, stackName, layerIdx);
    }

    /// <summary>
    /// All eight arguments, including center and left, are forwarded in the same order.
    /// </summary>
    void IVideo.PrintString(string str, TextAttribute? attr, bool textMode, bool center, int left, bool allowRealistic, string stackName, int? layerIdx) {
        Internal.PrintString(str, attr, textMode, center, left, allowRealistic, stackName, layerIdx);
    }

    void IVideo.Print(string str, bool textMode, bool allowRealistic, string stackName, int? layerIdx) {
        Internal.Print(str, textMode, allowRealistic, stackName, layerIdx);
    }

    #endregion
}
