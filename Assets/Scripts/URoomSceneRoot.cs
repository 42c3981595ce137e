/*
 * Central room scene object reached through a static Instance set in Awake. It switches between
 * the room and computer cameras, drives lights, the clock and post-process brightness from the
 * player's sleep state, and shows walls by camera yaw. It also rebuilds package slots from the
 * saved inside list and plays audio clips queued by the simulated room. Once the game is ready,
 * Update runs CheckSleep and then CheckRoomAudio each frame.
 */
using System.Linq;
using System;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

public class URoomSceneRoot : MonoBehaviour
{
	/// <summary>
	/// Holds the default value while awake; any other value is the real time at which sleep dimming
	/// began.
	/// </summary>
	DateTime _sleepStart;
	/// <summary>
	/// Holds the last sleep state seen, so CheckSleep reacts only to changes.
	/// </summary>
	Character.SleepType _sleepLast;
    bool _computerCameraActive;

    (Vector3, Quaternion) _startCamera;

    /// <summary>
    /// Its brightness is lowered step by step during sleep and reset to 0 when the lights go back
    /// on.
    /// </summary>
    ColorGrading _colorGrading;

    /// <summary>
    /// Set in Awake, so the last instance to wake is the one other scripts reach.
    /// </summary>
    public static URoomSceneRoot Instance { get; private set; }

    public bool ComputerCameraActive
    {
        get
        {
            return _computerCameraActive;
        }
    }

    public Camera ComputerCamera;
    public Camera RoomCamera;
    public UComputer Computer;
    public UComputer DebugComputer;
    public GameObject Room;
    public GameObject Wall0;
    public GameObject Wall1;
    public GameObject Wall2;
    public GameObject Wall3;
    public GameObject Sticky1;
    public GameObject Sticky2;
    public GameObject Photo;
    public GameObject Floor;
    public GameObject Bed;
    public GameObject Door;
    public UPackages Packages;
    public PostProcessVolume PPV;
    public enum LightMode { On, Dim, Off };
    public System.Collections.Generic.List<GameObject> Lights;

    void Awake()
    {
        Instance = this;

		_sleepStart = default(DateTime);
		_sleepLast = Character.SleepType.Awake;

        _computerCameraActive = false;
        // Keeps the starting camera pose so ResetRoomCamera can return to it.
        _startCamera = (RoomCamera.transform.position, RoomCamera.transform.rotation);
        PPV.profile.TryGetSettings(out _colorGrading);
    }

    void Update()
    {
		if (!UGame.Instance.GameReady)
		    return;

        CheckSleep();
        CheckRoomAudio();
    }

    public void ActivateRoom(bool activate)
    {
        Room.SetActive(activate);
        UUISceneRoot.Instance.HUDLeft.SetActive(activate);
        UUISceneRoot.Instance.HUDRight.SetActive(activate);
    }

    public void ActivateComputerCamera(bool? activate = null)
    {
        // Toggle
        if (activate == null)
            activate = !ComputerCamera.gameObject.activeSelf;

        // The computer view raises ambient light to 0.8, and the room view uses 0.45, the same
        // value SetLights uses for lights on.
        _computerCameraActive = (bool)activate;
        ComputerCamera.gameObject.SetActive((bool)activate);
        RoomCamera.gameObject.SetActive(!(bool)activate);
        RenderSettings.ambientIntensity = (bool)activate ? 0.8f : 0.45f;

        Sticky1.SetActive((bool)activate);
        Sticky2.SetActive((bool)activate);
        Photo.SetActive((bool)activate);

        UpdateWalls();

        if ((bool)activate)
        {
            if (!Computer.Computer.On)
            {
                Computer.Computer.Startup();
            }
        }

        Computer.GetComponentInChildren<UScreen>().GetComponent<Renderer>().sharedMaterial.SetFloat("_Mode", (bool)activate ? 0 : 0);
    }

    public void ActivateDebugComputer(bool activate)
    {
        // Entering debug mode shifts the computer camera 0.75 left and widens it to size 0.8;
        // leaving undoes the shift and sets 0.535. The activeSelf checks stop repeated calls from
        // shifting the camera twice.
        if (!DebugComputer.gameObject.activeSelf & activate)
        {
            DebugComputer.gameObject.SetActive(true);
            var position = ComputerCamera.transform.position;
            position.x -= 0.75f;
            ComputerCamera.transform.position = position;
            ComputerCamera.orthographicSize = 0.8f;
        }

        if (DebugComputer.gameObject.activeSelf && !activate)
        {
            DebugComputer.gameObject.SetActive(false);
            var position = ComputerCamera.transform.position;
            position.x += 0.75f;
            ComputerCamera.transform.position = position;
            ComputerCamera.orthographicSize = 0.535f;
        }
    }

    /// <summary>
    /// Dim and Off share the dark floor and ambient values and differ only in whether the Lights
    /// objects stay active. Brightness is reset only for On, since CheckSleep drives it during
    /// sleep.
    /// </summary>
    public void SetLights(LightMode mode)
    {
        foreach (var light in Lights)
        {
            light.SetActive(mode != LightMode.Off);
        }

        if (mode == LightMode.On)
        {
            Floor.GetComponent<Renderer>().material.SetColor("_Color", new Color(0.94f, 0.92f, 1f, 1f));
            RenderSettings.ambientIntensity = 0.45f;
            RenderSettings.reflectionIntensity = 0.9f;
            _colorGrading.brightness.value = 0;
        }
        else
        {
            Floor.GetComponent<Renderer>().material.SetColor("_Color", new Color(0.35f, 0.35f, 0.35f, 1f));
            RenderSettings.ambientIntensity = 0.19f;
            RenderSettings.reflectionIntensity = 0.19f;
        }
    }

	public void UpdateWalls()
	{
		var walls = new GameObject[] {
			URoomSceneRoot.Instance.Wall0,
			URoomSceneRoot.Instance.Wall1,
			URoomSceneRoot.Instance.Wall2,
			URoomSceneRoot.Instance.Wall3 };

		// Yaw in whole degrees. Example: 45 shows walls 0 and 1, 200 shows walls 2 and 3, and 0
		// shows walls 0, 1 and 3.
		var rd = Mathf.RoundToInt(RoomCamera.transform.eulerAngles.y);
		// In the computer view only Wall0 is switched on; the other walls keep their last state.
		if (ComputerCamera.gameObject.activeSelf) {
			foreach (var w in new[] { walls[0] })
				ShowObj(w, true);
		}
		else
		{
			// All walls are hidden first, so each angle test below only switches walls back on.
			foreach (var w in walls)
				ShowObj(w, false);

			if ((rd <= 90) || (rd >= 270))
				ShowObj(walls[0], true);

			if (rd <= 180)
				ShowObj(walls[1], true);
			
			if ((rd >= 90) && (rd <= 270))
				ShowObj(walls[2], true);

			if ((rd >= 180) || (rd == 0))
				ShowObj(walls[3], true);
		}
	}

    public void ResetRoom()
    {
        ResetComputerIDs();

        Packages.Reset();
        
        // If the list holds more entries than there are slots, the extras are not shown, because
        // Show ignores them once every slot is active.
        foreach (var p in Computer.Computer.Room.PackagesInside)
        {
            Packages.Show(p.Item1, p.Item2);            
        }

        ActivateComputerCamera(false);
        ResetRoomCamera();
    }

    public void ResetRoomCamera()
    {
        RoomCamera.transform.position = _startCamera.Item1;
        RoomCamera.transform.rotation = _startCamera.Item2;
        UpdateWalls();
    }

    public void ResetComputerIDs()
    {
        Computer.ResetID();
        DebugComputer.ResetID();
    }

	void CheckSleep()
	{
		var p = Player.GetPlayer();

		if (p.Sleeping != _sleepLast)
		{
			// On waking, the clock gets a fast range of 5 to 120 in auto mode. A nap and deep
			// sleep pin the range at 2400 and 4000 in fast mode and dim or switch off the lights.
			if (p.Sleeping == Character.SleepType.Awake)
			{
				Clock.Game.FastRange = (5, 120);
				Clock.Game.ActiveMode = Clock.Mode.Auto;
				_sleepStart = default(DateTime);
				SetLights(URoomSceneRoot.LightMode.On);
			}

            if (p.Sleeping == Character.SleepType.Napping)
			{
				Clock.Game.FastRange = (2400, 2400);
				Clock.Game.ActiveMode = Clock.Mode.Fast;
                _sleepStart = DateTime.Now;
				SetLights(URoomSceneRoot.LightMode.Dim);
			}

			if (p.Sleeping == Character.SleepType.Deep)
			{
				Clock.Game.FastRange = (4000, 4000);
				Clock.Game.ActiveMode = Clock.Mode.Fast;
				_sleepStart = DateTime.Now;
				SetLights(URoomSceneRoot.LightMode.Off);
			}

			_sleepLast = p.Sleeping;
		}

		// Each frame subtracts the milliseconds since sleep start divided by 10000, so the steps
		// grow over time. Brightness bottoms out at -35 for a nap and -100 otherwise; for example,
		// 2 seconds in, a frame lowers it by 0.2.
		if (_sleepStart != default(DateTime))
		{
			var minBrightness = p.Sleeping == Character.SleepType.Napping ? -35 : -100;
			var elapsed = (float)(DateTime.Now - _sleepStart).TotalMilliseconds;
            _colorGrading.brightness.value = Math.Max(minBrightness, _colorGrading.brightness.value - elapsed / 10000);
		}
	}
	
	void CheckRoomAudio()
	{
		string clipName;
		// Drains every queued clip name each frame, loading each one from Resources under Audio,
		// so "doorshut" loads Audio/doorshut.
		while (Computer.Computer.Room.AudioClips.TryDequeue(out clipName))
		{
			var clip = Resources.Load<AudioClip>("Audio/" + clipName);
			UUISceneRoot.Instance.RoomAudio.PlayOneShot(clip);
		}
	}

    /// <summary>
    /// Applies visibility to an object and all its descendants. Objects tagged AlwaysShadow switch
    /// to shadows-only instead of losing their renderer, and colliders are toggled too, so hidden
    /// walls stop catching the room raycast.
    /// </summary>
    void ShowObj(GameObject obj, bool active)
    {
        Renderer re = obj.GetComponent<Renderer>();
        Collider co = obj.GetComponent<Collider>();

        if (re != null)
        {
            if (obj.tag == "AlwaysShadow")
            {
                re.shadowCastingMode = active ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            }
            else
            {
                re.enabled = active;
            }
        }

        if (co != null)
            co.enabled = active;

        foreach (Transform c in obj.transform)
            ShowObj(c.gameObject, active);
    }
}
