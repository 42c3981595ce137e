/*
 * Acts as the UI singleton: it steps the screens from splash to title to main menu, then, once the
 * game is ready, refreshes the focus bar, funds display, clock face and a scrolling notification
 * ticker each frame. Splash and Title are polled for Done, and CurrentScreen advances one step
 * each time. DialogsEnabled counts open dialogs; the first one opened pauses the game clock and
 * closing the last one unpauses it. Notifications come from a queue on UGame and replace the funds
 * text while they scroll, and UpdateAction lets other code run once per ready frame.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public class UUISceneRoot : MonoBehaviour
{
    public enum ScreenType
    {
        Init,
        Splash,
        Title,
        Game,
    }

    public const float EXP_TIME = 2000f; // Time to expand the notification
    /// <summary>
    /// Milliseconds between ticker steps, also used as the height AnimateNotification raises the
    /// text to.
    /// </summary>
    public const float NOTIFICATION_TIME = 200f;

    public static UUISceneRoot Instance { get; private set; }

    [HideInInspector]
    public Action UpdateAction;

    [HideInInspector]
    public ScreenType CurrentScreen;

    public int DialogsEnabled
    {
        get
        {
            return _dialogsEnabled;
        }
        set
        {
            // Only transitions between zero and non-zero matter: going from 0 to 2 pauses once,
            // and 2 to 1 changes nothing.
            if(_dialogsEnabled == 0 && value > 0)
            {
                Clock.Game.Paused = true;
                if (UGame.Instance.GameReady)
                {
                    URoomSceneRoot.Instance.Computer.Screen.MouseX = -1;
                }
            }
            if (_dialogsEnabled > 0 && value == 0)
            {
                Clock.Game.Paused = false;
            }
            _dialogsEnabled = value;
        }
    }

    public bool UIActive
    {
        // True when any dialog is open or the pointer is over the visible debug panel.
        get
        {
            if (DialogsEnabled > 0)
            {
                return true;
            }

            if (DebugPanel.gameObject.activeSelf && DebugPanel.MouseOver)
            {
                return true;
            }

            return false;
        }
    }

    public UDebugPanel DebugPanel;
    public GameObject HUDLeft;
    public GameObject HUDRight;
    public USplash Splash;
    public UTitle Title;
    public GameObject Loading;
    public UTagKeyboard TagKeyboard;
    public UDialog MainMenuDialog;
    public UDialog SettingsDialog;
    public UMessageDialog MessageDialog;
    public UActiveDialog ActiveDialog;
    public UQuestionDialog QuestionDialog;
    public UNewGameDialog NewGameDialog;
    public ULoadGameDialog LoadGameDialog;
    public Image FocusBar;
    public Text FundsAmount;
    public Image ClockFrame;
    public Image ClockGlow;
    public Text ClockDay;
    public Text ClockHour;
    public Text ClockColon;
    public Text ClockMin;
    public Text ClockPM;
    public TMP_Text NotificationText;

    public AudioMixer Mixer;
    public AudioSource MusicAudio;
    public AudioSource UIAudio;
    public AudioSource RoomAudio;
    public AudioSource RainAudio;
    public AudioSource CityAudio;
    public AudioClip GameClip;
    public AudioClip TitleClip;

    private int _dialogsEnabled;
    private string _notificationMsg;
    /// <summary>
    /// Offset of the 10-character ticker window into the padded message; it starts at -10 so the
    /// text scrolls in from the right.
    /// </summary>
    private int _notificationPos;
    private DateTime _notificationTime;

    // Focus bar variables
    private int _lastFocus;

    private DateTime _previousTime;
    private DateTime _glowStart;

    void Awake()
    {
        Instance = this;

        _dialogsEnabled = 0;
        _lastFocus = -1;
        _notificationMsg = null;
        _notificationPos = 0;
        _previousTime = default(DateTime);
        CurrentScreen = ScreenType.Init;
    }

    void Update()
    {
        if (CurrentScreen == ScreenType.Splash)
        {
            // Switching to Title activates it, and its Start resets its own Done before the next
            // poll.
            if(Splash.Done)
            {
                Splash.gameObject.SetActive(false);
                Title.gameObject.SetActive(true);
                CurrentScreen = ScreenType.Title;
            }
        }

        if (CurrentScreen == ScreenType.Title)
        {
            if (Title.Done)
            {
                MainMenuDialog.Show(true, false);
                CurrentScreen = ScreenType.Game;
            }
        }

        if (!UGame.Instance.GameReady)
        {
            return;
        }

        UComputer computer = URoomSceneRoot.Instance.Computer;
        Character character = computer.Computer.Character;

        if (_lastFocus != character.Focus.Get())
        {
            _lastFocus = character.Focus.Get();
            // e.g. focus 30 of max 120 fills a quarter of the bar.
            FocusBar.fillAmount = (float)_lastFocus / (float)character.Focus.MaxValue;
        }
        // While a notification scrolls the ticker owns this text; otherwise funds are
        // right-aligned in 9 characters after the dollar sign.
        if (_notificationMsg == null)
        {
            FundsAmount.text = string.Format("${0,9}", character.Funds.Get());
        }

        if (UpdateAction != null)
        {
            UpdateAction.Invoke();
        }

        UpdateClock();
        UpdateNotifications();
    }

    public void UpdateClock()
    {
        // Speed 1 is real time: the glow is off and the frame keeps its outline and shadow; any
        // other speed swaps them for a pulsing glow.
        if (Clock.Game.Speed == 1.0)
        {
            if (ClockGlow.enabled)
            {
                ClockGlow.enabled = false;
                ClockFrame.GetComponent<Outline>().enabled = true;
                ClockFrame.GetComponent<Shadow>().enabled = true;
            }
            ClockFrame.color = new Color(1f, 1f, 1f);
        }
        else
        {
            if (!ClockGlow.enabled)
            {
                ClockGlow.enabled = true;
                ClockFrame.GetComponent<Outline>().enabled = false;
                ClockFrame.GetComponent<Shadow>().enabled = false;
                // Starting 50 ms back makes the first pulse value slightly above its minimum.
                _glowStart = DateTime.Now.AddMilliseconds(-50.0);

            }
            // Alpha pulses between 0.2 and 0.7 over a 2-second cycle; at 1000 ms into a cycle
            // sin(pi/2) = 1 gives 1 * 0.5 + 0.2 = 0.7.
            float alpha = ((float)Math.Sin(((DateTime.Now - _glowStart).TotalMilliseconds % 2000.0) / 2000.0 * Math.PI) * 0.5f) + 0.2f;
            // A higher FastPercent pulls green and blue down with the pulse, tinting the frame
            // toward red; the glow goes from orange at 0 to red at 1.
            ClockFrame.color = new Color(1f, (float)(1.0 - Clock.Game.FastPercent + (Clock.Game.FastPercent*(0.7f-alpha))), 0.7f-alpha);
            ClockGlow.color = new Color(1f, (float)(0.7f - (Clock.Game.FastPercent * 0.7)), 0f, alpha);
        }

        // Text refreshes only when game time has moved at least one second, in either direction,
        // since the last refresh.
        if (Math.Abs((Clock.Game.Time - _previousTime).TotalSeconds) >= 1)
        {
            if (Clock.Game.Speed == 1.0)
            {
                // The colon blinks on real seconds at normal speed and on 250 ms slots otherwise,
                // sampled only when this block runs.
                ClockColon.text = DateTime.Now.Second % 2 == 0 ? ":" : "";
            }
            else
            {
                ClockColon.text = (DateTime.Now.Millisecond / 250) % 2 == 0 ? ":" : "";
            }
            ClockDay.text = Clock.Game.Time.ToString("ddd");
            // Converts 0 to 23 into 12-hour form: hour 0 gives 12, 12 gives 12 and 13 gives 1.
            ClockHour.text = (((Clock.Game.Time.Hour + 11) % 12) + 1).ToString();
            ClockMin.text = Clock.Game.Time.Minute.ToString("00");
            ClockPM.text = Clock.Game.Time.Hour < 12 ? "AM" : "PM";
            _previousTime = Clock.Game.Time;
        }
    }

    public void UpdateNotifications()
    {
        // While a notification is showing, queued copies of the same text are discarded so it is
        // not shown again back to back.
        if (_notificationMsg != null)
        {
            (string notification, string sample) notification;
            while (UGame.Instance.Notifications.TryPeek(out notification))
            {
                if(_notificationMsg != notification.notification)
                {
                    break;
                }
                UGame.Instance.Notifications.TryDequeue(out notification);
            }
            // The ticker advances one character every NOTIFICATION_TIME milliseconds.
            if ((DateTime.Now - _notificationTime).TotalMilliseconds < NOTIFICATION_TIME)
            {
                return;
            }
        }

        if (_notificationMsg == null && UGame.Instance.Notifications.TryDequeue(out (string text, string sample) text))
        {
            _notificationMsg = text.text;
            _notificationPos = -10;
            if(text.sample != null)
            {
                // Sample names are loaded from Resources under the Audio folder.
                AudioClip clip = Resources.Load<AudioClip>("Audio/" + text.sample);
                UIAudio.PlayOneShot(clip);
            }
        }

        if (_notificationMsg == null)
        {
            return;
        }

        // e.g. a 2-letter message is shown at positions -10 to 4 over 15 steps; at 5 it is cleared
        // and the funds text returns on the next frame.
        if (_notificationPos == _notificationMsg.Length + 3)
        {
            _notificationMsg = null;
        }
        else
        {
            // Ten spaces on each side let the 10-character window slide the text in from the right
            // and fully out to the left.
            string tickerMsg = new string(' ', 10) + _notificationMsg + new string(' ', 10);
            tickerMsg = tickerMsg.Substring(_notificationPos + 10);
            tickerMsg = tickerMsg.Substring(0, Math.Min(tickerMsg.Length, 10));
            FundsAmount.text = tickerMsg;
            _notificationPos++;
            _notificationTime = DateTime.Now;
        }
    }

    public void StartSplash()
    {
        Splash.gameObject.SetActive(true);
        CurrentScreen = ScreenType.Splash;
    }

    /// <summary>
    /// Raises the notification text by NOTIFICATION_TIME units over EXP_TIME milliseconds and then
    /// hides it, playing the sample the same way the ticker does.
    /// </summary>
    private IEnumerator AnimateNotification((string text, string sample) notification)
    {
        DateTime startTime = DateTime.Now;
        Vector3 textPos = NotificationText.GetComponent<RectTransform>().anchoredPosition;

        if(notification.sample != null)
        {
            AudioClip clip = Resources.Load<AudioClip>("Audio/" + notification.sample);
            UIAudio.PlayOneShot(clip);
        }

        NotificationText.text = notification.text;
        NotificationText.gameObject.SetActive(true);
        while (true)
        {
            float percentage = (float)((DateTime.Now - startTime).TotalMilliseconds / EXP_TIME);
            if (percentage > 1)
            {
                break;
            }

            textPos.y = NOTIFICATION_TIME*percentage;
            NotificationText.GetComponent<RectTransform>().anchoredPosition = textPos;

            yield return null;
        }
        NotificationText.gameObject.SetActive(false);
    }
}
