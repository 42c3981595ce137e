/*
 * Lists saved games and lets the player load or delete them. Every time the dialog is enabled, the
 * rows under the save template's parent are rebuilt from UGame's available games. Load runs a
 * coroutine that shows the loading screen, loads the save and activates the room. Delete asks
 * through the shared QuestionDialog, removes the file and rebuilds the list.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ULoadGameDialog : UDialog
{
    public GameObject SaveTemplate;

    public void ButtonClickCancel()
    {
        UUISceneRoot.Instance.MainMenuDialog.Show(true);
        Show(false);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        UpdateGameList();
    }

    private void UpdateGameList()
    {
        // Rows are clones placed beside SaveTemplate, which stays in place as the pattern and is
        // never destroyed here.
        GameObject parent = SaveTemplate.transform.parent.gameObject;

        // Get rid of any instantiated save game UI objects.
        foreach (Transform child in parent.transform)
        {
            if (child.gameObject != SaveTemplate)
                Destroy(child.gameObject);
        }

        foreach (UGame.GameState gameState in UGame.Instance.AvailGames())
        {
            GameObject saveObject = Instantiate(SaveTemplate, parent.transform);

            Text nameField = saveObject.transform.Find("NameText").GetComponent<Text>();
            nameField.text = gameState.Name;

            Text modifiedField = saveObject.transform.Find("ModifiedText").GetComponent<Text>();
            modifiedField.text = gameState.Modified.ToString("MM/dd/yy h:mm:ss tt");
            
            Button loadButton = saveObject.transform.Find("LoadButton").GetComponent<Button>();
            // Each lambda captures its own gameState, since the foreach variable is fresh on every
            // iteration.
            loadButton.onClick.AddListener(() => StartCoroutine(LoadGame(gameState)));

            Button deleteButton = saveObject.transform.Find("DeleteButton").GetComponent<Button>();
            deleteButton.onClick.AddListener(() => ConfirmDelete(gameState));

            // The versus icon stays only on Versus saves, and the server icon stays only on Server
            // saves.
            if (gameState.Mode != UGame.GameModeType.Versus)
            {
                saveObject.transform.Find("GameModeIcon").gameObject.SetActive(false);
            }

            if (gameState.Mode != UGame.GameModeType.Server)
            {
                saveObject.transform.Find("ServerModeIcon").gameObject.SetActive(false);
            }

            // Clones copy the template's active state, so each row is switched on explicitly.
            saveObject.SetActive(true);
        }
    }

    private void ConfirmDelete(UGame.GameState gameState)
    {
        // This dialog hides while the question is up. Both answers close the question and show
        // this dialog again, which rebuilds the list through OnEnable.
        Show(false);
        UUISceneRoot.Instance.QuestionDialog.Message.text = $"Delete game '{gameState.Name}'?";
        UUISceneRoot.Instance.QuestionDialog.YesAction = () =>
        {
            DeleteGame(gameState);
            UUISceneRoot.Instance.QuestionDialog.Show(false);
            Show(true);
        };

        UUISceneRoot.Instance.QuestionDialog.NoAction = () =>
        {
            UUISceneRoot.Instance.QuestionDialog.Show(false);
            Show(true);
        };
        UUISceneRoot.Instance.QuestionDialog.Show(true);
    }

    private IEnumerator LoadGame(UGame.GameState gameState)
    {
        UUISceneRoot.Instance.Loading.gameObject.SetActive(true);
        UUISceneRoot.Instance.Title.gameObject.SetActive(false);

        // Waiting one frame lets the loading screen draw before LoadGame runs.
        yield return null;

        UGame.Instance.LoadGame(gameState.ID);

        // Hide immediately, to prevent loading screen from flicker off, back on.
        Show(false, true);
        URoomSceneRoot.Instance.ActivateRoom(true);

        UUISceneRoot.Instance.Loading.gameObject.SetActive(false);
    }

    private void DeleteGame(UGame.GameState gameState)
    {
        // File.Delete does not throw when the file is already gone. The rows are then rebuilt from
        // AvailGames.
        File.Delete(gameState.FilePath);
        UpdateGameList();
    }
}
