using UnityEngine;

// Draws the match-film HUD on the camera ("Videos in VRFS" style): behind = backdrop (depth 1000),
// front = text/bars (depth -100).
public class FilmGui : MonoBehaviour
{
    public ViewerApp app;
    public bool back;
    void OnGUI()
    {
        // Lower depth draws on top, so the backdrop (1000) stays behind the overlay (-100).
        GUI.depth = back ? 1000 : -100;
        if (back) app.FilmBackdrop(); else app.FilmOverlay();
    }
}
