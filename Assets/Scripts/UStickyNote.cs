/*
 * Once a game is ready, each frame shows the note, and the title if one is set, only when at least
 * one of the three texts is non-empty. Missing texts count as empty.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UStickyNote : MonoBehaviour
{
    public MeshRenderer Note;
    public MeshRenderer Title;
    public TMP_Text Text1;
    public TMP_Text Text2;
    public TMP_Text Text3;


    void Update()
    {
        if (!UGame.Instance.GameReady) return;

        string shortcut1 = (Text1 == null) ? "" : Text1.text;
        string shortcut2 = (Text2 == null) ? "" : Text2.text;
        string shortcut3 = (Text3 == null) ? "" : Text3.text;

        Note.enabled = (shortcut1 + shortcut2 + shortcut3) != "";
        if (Title != null)
            Title.enabled = Note.enabled;
    }
}
