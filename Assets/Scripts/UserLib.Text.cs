public partial class UserLib {
    /// <summary>
    /// Explicit interface members, reachable only through an IText reference; both forward
    /// unchanged to Internal.
    /// </summary>
    string IText.LayerToString(string stackName, int? layerIdx) {
        return Internal.LayerToString(stackName, layerIdx);
    }

    string IText.UserImageToString(System.Guid image) {
        return Internal.UserImageToString(image);
    }
}
