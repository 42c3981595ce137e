/*
 * Main menu and pause menu that send each button to another dialog or to UGame. When a game is
 * ready, OnEnable titles the menu "Paused" with Continue enabled. Otherwise it shows "Main Menu"
 * and enables Continue only if saves exist. Continue either resumes the running game or loads a
 * save behind the loading screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UMainMenuDialog : UDialog
{
    public Text TitleBarText;
    public Button TitleBarButton;
    public Button ContinueButton;

    public void ButtonClickContinue()
    {
        StartCoroutine(ContinueGame());
    }

    public void ButtonClickNew()
    {
        UUISceneRoot.Instance.NewGameDialog.Show(true);
        Show(false);
    }

    public void ButtonClickLoad()
    {
        UUISceneRoot.Instance.LoadGameDialog.Show(true);
        Show(false);
    }
    
    public void ButtonClickSettings()
    {
        UUISceneRoot.Instance.SettingsDialog.Show(true);
        Show(false);
    }

    public void ButtonClickQuit()
    {
        UGame.Instance.Quit();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        if (UGame.Instance.GameReady)
        {
            ContinueButton.interactable = true;
            TitleBarText.text = "Paused";
            TitleBarButton.gameObject.SetActive(true);
        }
        else
        {
            ContinueButton.interactable = (UGame.Instance.AvailGames().Count > 0);
            TitleBarText.text = "Main Menu";
            TitleBarButton.gameObject.SetActive(false);
        }
    }

    private IEnumerator ContinueGame()
    {
        // If game isn't ready, load the most recent save.
        bool load = !UGame.Instance.GameReady;
        // With no game running, Continue loads the first entry AvailGames returns. The button is
        // interactable in that state only when at least one save exists.
        if (load)
        {
            UUISceneRoot.Instance.Loading.gameObject.SetActive(true);
            UUISceneRoot.Instance.Title.gameObject.SetActive(false);

            // Yielding a frame lets the loading screen draw before the load starts.
            yield return null;

            List<UGame.GameState> availGames = UGame.Instance.AvailGames();
            UGame.Instance.LoadGame(availGames[0].ID);
        }

        // Hide immediately, to prevent loading screen from flicker off, back on.
        Show(false, load);
        URoomSceneRoot.Instance.ActivateRoom(true);
        UUISceneRoot.Instance.Loading.gameObject.SetActive(false);
    }
}
