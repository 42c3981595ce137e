using System;

/// <summary>
/// UserLib API for problem solutions, programs, and the OS.
/// </summary>
public interface IClientText
{
    /// <returns>The number of characters copied.</returns>
    int StringToLayer(string str, bool wrap, int? strPos = null, string stackName = null, int? layerIdx = null);

    /// <summary>
    /// stackName and layerIdx are optional and default to null, like StringToLayer's target
    /// arguments.
    /// </summary>
    string LayerToString(string stackName = null, int? layerIdx = null);

    string UserImageToString(Guid image);

}

/// <summary>
/// UserLib API for problem solutions, programs, and the OS.
/// </summary>
public interface IText
{
    /// <returns>The number of characters copied.</returns>
    int StringToLayer(string str, bool wrap, int? strPos = null, string stackName = null, int? layerIdx = null);

    /// <summary>
    /// Both text interfaces declare these same three members.
    /// </summary>
    string LayerToString(string stackName = null, int? layerIdx = null);

    string UserImageToString(Guid image);
}
