/*
 * Starts a new named game in the chosen mode, asking through QuestionDialog before replacing a
 * save with the same name. The start runs as a coroutine behind the loading screen.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class UNewGameDialog : UDialog
{
    public InputField GameNameInput;
    public Dropdown GameModeDropdown;

    public void ButtonClickStart()
    {
        string name = GameNameInput.text;
        // Dropdown options must be ordered like GameModeType, since the index is cast straight to
        // the enum.
        UGame.GameModeType mode = (UGame.GameModeType) GameModeDropdown.value;

        // See if we have a game already saved with this name.
        UGame.GameState existingGame = UGame.Instance.AvailGames().Where(x => x.Name == name).DefaultIfEmpty(null).First();
        if (existingGame != null)
        {
            Show(false);
            UUISceneRoot.Instance.QuestionDialog.Message.text = $"'{name}' already exists, overwrite?";
            UUISceneRoot.Instance.QuestionDialog.YesAction = () =>
            {
                // The dialog is activated at once so the coroutine below can be started on it.
                Show(true, true);
                File.Delete(existingGame.FilePath);
                StartCoroutine(NewGame(name, mode));
            };
            UUISceneRoot.Instance.QuestionDialog.NoAction = () =>
            {
                // OnEnable clears the name field, so the typed name and mode are put back after
                // the dialog reappears.
                Show(true);
                GameNameInput.text = name;
                GameModeDropdown.value = (int) mode;
            };
            UUISceneRoot.Instance.QuestionDialog.Show(true);
        }
        else
        {
            StartCoroutine(NewGame(name, mode));
        }

    }

    public void ButtonClickCancel()
    {
        UUISceneRoot.Instance.MainMenuDialog.Show(true);
        Show(false);
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        GameNameInput.text = "";
        // Selecting the input gives it focus, so the player can type a name straight away.
        GameNameInput.Select();
    }
    
    private IEnumerator NewGame(string name, UGame.GameModeType mode)
    {
        UUISceneRoot.Instance.Loading.gameObject.SetActive(true);
        UUISceneRoot.Instance.Title.gameObject.SetActive(false);

        yield return null;

        UGame.Instance.NewGame(name, mode);

        // Hide immediately, to prevent loading screen from flicker off, back on.
        Show(false, true);
        URoomSceneRoot.Instance.ActivateRoom(true);

        UUISceneRoot.Instance.Loading.gameObject.SetActive(false);
    }
}
