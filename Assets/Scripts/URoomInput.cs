/*
 * Handles room input every frame while no UI is active. A raycast from the cursor picks the
 * computer, bed, door or a package, lights its outline and reacts to a left click: the computer
 * switches cameras, the bed asks to sleep, the door brings hallway packages inside, and a package
 * asks to install. Installing shuts the computer down on a thread, runs the clock fast and
 * finishes through UUISceneRoot's UpdateAction. Space wakes a nap, right-drag orbits the camera
 * and the wheel zooms.
 */
using System.Linq;
using UnityEngine;

public class URoomInput : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {
		if (!UGame.Instance.GameReady)
		    return;

        UComputer comp = URoomSceneRoot.Instance.Computer;

        if (UUISceneRoot.Instance == null || UUISceneRoot.Instance.UIActive)
            return;

        Camera cam = URoomSceneRoot.Instance.RoomCamera;
        RaycastHit hit;
        Ray ray = cam.ScreenPointToRay(Input.mousePosition);
        // When nothing is hit within 100 units, hit.collider stays null, which the check further
        // down relies on.
        Physics.Raycast(ray, out hit, 100);

		// Colliders and outlines are gathered every frame, inactive children included, so package
		// slots switched on since the last frame are covered.
		var computerCol = new System.Collections.Generic.List<MeshCollider>(URoomSceneRoot.Instance.Computer.GetComponentsInChildren<MeshCollider>(true));
		var computerFx = new System.Collections.Generic.List<cakeslice.Outline>(URoomSceneRoot.Instance.Computer.GetComponentsInChildren<cakeslice.Outline>(true));

        var bedCol = new System.Collections.Generic.List<MeshCollider>(URoomSceneRoot.Instance.Bed.GetComponentsInChildren<MeshCollider>(true));
		var bedFx = new System.Collections.Generic.List<cakeslice.Outline>(URoomSceneRoot.Instance.Bed.GetComponentsInChildren<cakeslice.Outline>(true));

        var doorCol = new System.Collections.Generic.List<MeshCollider>(URoomSceneRoot.Instance.Door.GetComponentsInChildren<MeshCollider>(true));
		var doorFx = new System.Collections.Generic.List<cakeslice.Outline>(URoomSceneRoot.Instance.Door.GetComponentsInChildren<cakeslice.Outline>(true));

        var pkgCols = new System.Collections.Generic.List<System.Collections.Generic.List<MeshCollider>>();
        var pkgFxs = new System.Collections.Generic.List<System.Collections.Generic.List<cakeslice.Outline>>();
        for (int i = 0; i < URoomSceneRoot.Instance.Packages.Packages.Length; i++)
        {
			pkgCols.Add(new System.Collections.Generic.List<MeshCollider>(URoomSceneRoot.Instance.Packages.Packages[i].GetComponentsInChildren<MeshCollider>(true)));
			pkgFxs.Add(new System.Collections.Generic.List<cakeslice.Outline>(URoomSceneRoot.Instance.Packages.Packages[i].GetComponentsInChildren<cakeslice.Outline>(true)));
        }

		// Reset Outlines
        computerFx.ForEach(x => x.enabled = false);
        bedFx.ForEach(x => x.enabled = false);
        doorFx.ForEach(x => x.enabled = false);
        // Outlines are cleared before the sleep check, so no highlight lingers while the character
        // sleeps.
        pkgFxs.ForEach(x => x.ForEach(a => a.enabled = false));

		// Wake from Nap
		if (Input.GetKeyDown(KeyCode.Space) && comp.Computer.Character.Sleeping == Character.SleepType.Napping)
		{
			// Only a nap ends with Space; in deep sleep the check below keeps all other room input
			// blocked.
			comp.Computer.Character.Sleeping = Character.SleepType.Awake;
		}

		// Main Input Selection
		if (comp.Computer.Character.Sleeping != Character.SleepType.Awake)
			return;

        if (hit.collider != null)
        {
			// Handle Clicks
            if (computerCol.Contains(hit.collider as MeshCollider))
            {
                computerFx.ForEach(x => x.enabled = true);
                if (Input.GetMouseButtonDown(0))
                {
                    computerFx.ForEach(x => x.enabled = false);
                    URoomSceneRoot.Instance.ActivateComputerCamera(true);
                }
            }

            if (bedCol.Contains(hit.collider as MeshCollider))
            {
                bedFx.ForEach(x => x.enabled = true);
                if (Input.GetMouseButtonDown(0))
                {
                    bedFx.ForEach(x => x.enabled = false);
                    UUISceneRoot.Instance.QuestionDialog.Message.text = "Sleep?";
                    // The dialog runs StartSleep only when the player confirms.
                    UUISceneRoot.Instance.QuestionDialog.YesAction = delegate()
                    {
                        URoomSceneRoot.Instance.Computer.Computer.Character.StartSleep();
                    };
                    UUISceneRoot.Instance.QuestionDialog.Show(true, false);
                }
            }

            // The door's colliders are always in the list, so the door's own active state gates
            // this branch.
            if (doorCol.Contains(hit.collider as MeshCollider) && URoomSceneRoot.Instance.Door.activeSelf)
            {
                doorFx.ForEach(x => x.enabled = true);
                if (Input.GetMouseButtonDown(0))
                {
                    doorFx.ForEach(x => x.enabled = false);

					// Sound
					comp.Computer.Room.AudioClips.Enqueue("doorshut");
                    
					var packs = comp.Computer.Room.PackagesHallway;
					var packnum = packs.Count();

					// Example: with two hallway packages and no free slot, the player sees the
					// floor-space message and nothing moves.
					if (packnum == 0)
						UUISceneRoot.Instance.MessageDialog.Message.text = "No packages outside!";
					else if (URoomSceneRoot.Instance.Packages.NumAvail() == 0)
						UUISceneRoot.Instance.MessageDialog.Message.text = "No floor space for packages!";
					else
					{
						// Example: 1 gives "1 package was outside!", while 3 gives "3 packages
						// were outside!". The count covers every hallway package, even if fewer
						// fit.
						string content = packnum == 1 ? "package was" : "packages were";
						UUISceneRoot.Instance.MessageDialog.Message.text = string.Format("{0} {1} outside!", packnum , content);

						foreach (var p in packs)
						{
							URoomSceneRoot.Instance.Packages.Show(p.Item1, p.Item2);
							packs.Remove(p);
							comp.Computer.Room.PackagesInside.Add(p);

							// Once the floor is full the loop stops, and the remaining packages
							// stay in the hallway list.
							if (URoomSceneRoot.Instance.Packages.NumAvail() == 0)
								break;
						}
					}

					UUISceneRoot.Instance.MessageDialog.Show(true, false);
                }
            }

            for (var i = 0; i < pkgCols.Count; i++)
            {
                var pkgCol = pkgCols[i];
                var pkgFx = pkgFxs[i];

                if (pkgCol.Contains(hit.collider as MeshCollider))
                {
                    pkgFx.ForEach(x => x.enabled = true);
                    if (Input.GetMouseButtonDown(0))
                    {
                        pkgFx.ForEach(x => x.enabled = false);

                        // A for loop variable is shared across iterations, so the closures that
                        // run later capture this copy.
                        var installPackageID = i;
                        var installTime = URoomSceneRoot.Instance.Packages.GetInstallTime(installPackageID);

                        System.Action installAction = delegate()
                        {
                            void InstallDone()
                            {
                                // Example: with installTime 60, the install is refused when fewer
                                // than 90 minutes remain before TimeUntilHour(8) runs out.
                                if (Clock.Game.TimeUntilHour(8).TotalMinutes < installTime + 30) // Account some startup time
                                {
                                    UUISceneRoot.Instance.MessageDialog.Message.text = "Not enough time before daily maintenance!";
                                    UUISceneRoot.Instance.MessageDialog.Show(true, false);
                                }
                                else
                                {
									// The dialog's Cancel button sets this flag, and the update
									// action below reads it.
									bool installCancel = false;
									var installStart = Clock.Game.Time;
                                    UUISceneRoot.Instance.MessageDialog.Message.text = "Installing...";
									UUISceneRoot.Instance.MessageDialog.ButtonText.text = "Cancel";
                                    UUISceneRoot.Instance.MessageDialog.Show(true, false);
									UUISceneRoot.Instance.MessageDialog.ButtonAction = delegate()
									{ 
										installCancel = true;
									};

                                    // Go Fast
                                    Clock.Game.ActiveMode = Clock.Mode.Fast;
                                    Clock.Game.Paused = false;

                                    // Update action
                                    UUISceneRoot.Instance.UpdateAction = delegate()
                                    {
										// The action waits until the computer reports off. On
										// cancel it restarts the computer at once; otherwise it
										// waits for installTime game minutes before opening the
										// package and restarting.
										if (!URoomSceneRoot.Instance.Computer.Computer.On)
										{
											if (installCancel)
											{
												UUISceneRoot.Instance.UpdateAction = null;
												URoomSceneRoot.Instance.Computer.Computer.Startup();
												Clock.Game.ActiveMode = Clock.Mode.Auto;
											}
											else
											{
												// Example: an install started at 10:00 with
												// installTime 15 returns on every call until the
												// game clock reaches 10:15.
												if ((Clock.Game.Time - installStart).TotalMinutes < installTime)
													return;

												URoomSceneRoot.Instance.Packages.Open(installPackageID);
												URoomSceneRoot.Instance.Computer.Computer.Startup();

												// Done Popup
												UUISceneRoot.Instance.MessageDialog.Show(false, true);
												// A replacement update action, run on a later call,
												// restores auto clock mode, clears itself and shows
												// the success message with an OK button.
												UUISceneRoot.Instance.UpdateAction = delegate ()
												{
													Clock.Game.ActiveMode = Clock.Mode.Auto;
													UUISceneRoot.Instance.UpdateAction = null;
													UUISceneRoot.Instance.MessageDialog.Message.text = "Installed " + URoomSceneRoot.Instance.Packages.GetDescription(installPackageID) + "!";
													UUISceneRoot.Instance.MessageDialog.ButtonText.text = "OK";
													UUISceneRoot.Instance.MessageDialog.Show(true, false);
												};
											}
										}
                                    };

                                    // Shutdown is started on a worker thread and is not awaited;
                                    // the update action polls Computer.On instead.
                                    var th = new System.Threading.Thread(delegate()
                                    {
                                        URoomSceneRoot.Instance.Computer.Computer.Shutdown(true);
                                    });
                                    th.Start();
                                }
                            }

                            UUISceneRoot.Instance.QuestionDialog.Message.text = "Install " + URoomSceneRoot.Instance.Packages.GetDescription(i) + "?";
                            UUISceneRoot.Instance.QuestionDialog.YesAction = InstallDone;
                            UUISceneRoot.Instance.QuestionDialog.Show(true, false);
                        };

                        // The action is built and called at once and only sets up the confirmation
                        // dialog, whose Yes runs InstallDone.
                        installAction();
                    }
                }
            }
        }

        // Right-drag orbits the camera around the world origin: horizontal movement turns it about
        // the world up axis, vertical movement about the camera's right axis.
        if (Input.GetMouseButton(1))
        {
            float x = Input.GetAxis("Mouse X") * UGame.Settings.MouseSensitivity;
            float y = -Input.GetAxis("Mouse Y") * UGame.Settings.MouseSensitivity;

            cam.transform.RotateAround(Vector3.zero, Vector3.up, x);

            // A pitch step that would leave the 0 to 90 degree range is dropped. Example: at 85
            // degrees a step of 10 would give 95, so y becomes 0.
            if (cam.transform.eulerAngles.x + y > 90)
                y = 0;
            
            if (cam.transform.eulerAngles.x + y < 0)
                y = 0;
            
            cam.transform.RotateAround(Vector3.zero, cam.transform.right, y);
            
            // Wall visibility depends on the camera's yaw, so it is re-evaluated after each orbit.
            URoomSceneRoot.Instance.UpdateWalls();
        }

        if (Input.mouseScrollDelta.y != 0)
        {
            // Each wheel step changes the orthographic size by 0.5, and scrolling up zooms in. The
            // result is clamped to 2..9; for example, 2.3 with one step up gives 1.8, which is
            // clamped to 2.
            float zoom = Input.mouseScrollDelta.y * 0.5f;
            cam.orthographicSize -= zoom;

            cam.orthographicSize = Mathf.Min(9, Mathf.Max(2, cam.orthographicSize));
        }
    }
}
