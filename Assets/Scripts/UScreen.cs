/*
 * Draws a computer's video output onto the mesh this object sits on. Awake creates a TOTAL_WIDTH
 * by TOTAL_HEIGHT texture and caches the arrow cursor. Start finds the UComputer two levels up and
 * puts the texture on the material. At most once per REFRESH milliseconds, Update copies the
 * process's screen buffer, overlays the cursor at MouseX/MouseY and uploads the result, or blanks
 * the texture when the computer is off.
 */
using System;
using UnityEngine;

public class UScreen : MonoBehaviour
{
    public int MouseX
    {
        get; set;
    }
    public int MouseY
    {
        get; set;
    }

    public const int SCREEN_WIDTH = 640;
    public const int SCREEN_HEIGHT = 400;
    public const int SCREEN_MARGIN = 15;
    /// <summary>
    /// The texture is the screen plus a margin on each side: 640 + 2 × 15 = 670 by 400 + 2 × 15 =
    /// 430.
    /// </summary>
    public const int TOTAL_WIDTH = SCREEN_WIDTH + 2 * SCREEN_MARGIN;
    public const int TOTAL_HEIGHT = SCREEN_HEIGHT + 2 * SCREEN_MARGIN;
    /// <summary>
    /// Minimum milliseconds between redraws, which allows at most about 28 redraws per second.
    /// </summary>
    public const int REFRESH = 35;

    private UComputer _computer;
    private Texture2D _screenTex;
    private Color[] _blankBuffer;
    /// <summary>
    /// Pairs the cursor texture with its pixel array, so pixels are read again only when the cursor
    /// image changes.
    /// </summary>
    private (Texture2D, Color[]) _mouseCursor;
    private DateTime _lastUpdate;

    void Awake()
    {
        // Preload mouse cursor image for a more buttery smooth gaming experience!
        Texture2D mouseCursor = Resources.Load<Sprite>("Images/Mouse/ArrowNormal").texture;

        _screenTex = new Texture2D(TOTAL_WIDTH, TOTAL_HEIGHT);
        _mouseCursor = (mouseCursor, mouseCursor.GetPixels());
    }

    // Start is called before the first frame update
    void Start()
    {
        _computer = gameObject.transform.parent.parent.GetComponent<UComputer>();
        gameObject.GetComponent<MeshRenderer>().material.mainTexture = _screenTex;

        // Default Color values are transparent black, used to clear the screen while the computer
        // is off.
        _blankBuffer = new Color[TOTAL_HEIGHT * TOTAL_WIDTH];
        _lastUpdate = DateTime.Now;
    }

    // Update is called once per frame
    void Update()
    {
        if (!UGame.Instance.GameReady) return;

        Computer computer = _computer.Computer;
        if (computer == null) return;

        if ((DateTime.Now - _lastUpdate).TotalMilliseconds < REFRESH) return;

        try
        {
            computer.GetProcess().Video.DrawText();
            _screenTex.SetPixels(computer.GetProcess().Video.ScreenBuffer);

            // A MouseX of -1 or less leaves the cursor undrawn.
            if (MouseX > -1)
            {
                if (_mouseCursor.Item1.name != computer.GetProcess().Video.MouseCursor)
                {
                    Texture2D mouseCursor = Resources.Load<Sprite>($"Images/Mouse/{computer.GetProcess().Video.MouseCursor}").texture;
                    _mouseCursor = (mouseCursor, mouseCursor.GetPixels());
                }

                for (int y = 0; y < _mouseCursor.Item1.height; y++)
                {
                    for (int x = 0; x < _mouseCursor.Item1.width; x++)
                    {
                        // Cursor pixels are read row by row from the bottom-left. A pixel is drawn
                        // only if its alpha is above zero and it passes the clip test. For
                        // example, with MouseX 650, x = 3 gives 654 < 655 and is drawn, while x =
                        // 4 gives 655 and is skipped.
                        Color32 pixel = _mouseCursor.Item2[y * _mouseCursor.Item1.width + x];

                        // Only color on-screen pixels or pixels that are authored.
                        if (pixel.a > 0 && (MouseX + x + 1) < (UScreen.SCREEN_WIDTH + UScreen.SCREEN_MARGIN) && (UScreen.SCREEN_HEIGHT - (MouseY + y) - 1) < (UScreen.SCREEN_HEIGHT + UScreen.SCREEN_MARGIN))
                            _screenTex.SetPixel(MouseX + x, MouseY + y, pixel);
                    }
                }
            }
        }
        catch (Computer.ComputerOff)
        {
            // Blank out the buffer if the terminal is off
            _screenTex.SetPixels(_blankBuffer);
        }

        // Apply uploads the changed pixels after either branch, then the refresh timer restarts.
        _screenTex.Apply();
        _lastUpdate = DateTime.Now;
    }
}
