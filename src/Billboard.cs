/*
 * Each frame, shows or hides the label's renderers by the viewer's name settings, then turns and
 * scales it toward the main camera.
 */
using UnityEngine;

public class Billboard : MonoBehaviour
{
    public bool hide;

    Renderer[] rs;

    void LateUpdate()
    {
        Camera cam = Camera.main;
        if (!cam) return;
        bool show = ViewerApp.ShowNames && (!ViewerApp.CleanView || ViewerApp.CleanViewNames) && !hide;
        // Renderers, including inactive ones, are gathered once, so children added later are not
        // toggled.
        if (rs == null) rs = GetComponentsInChildren<Renderer>(true);
        foreach (Renderer r in rs) if (r) r.enabled = show;
        Vector3 toCam = transform.position - cam.transform.position;
        // Here the label takes the parent's yaw turned 180 degrees instead of facing the camera.
        if (ViewerApp.NamesFacePlayer && transform.parent)
            transform.rotation = Quaternion.Euler(0, transform.parent.eulerAngles.y + 180f, 0);
        else if (toCam.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.LookRotation(toCam);
        // At 60 units, field of view 50 and NameScale 1, 60/30 = 2 clamps to 1.6.
        float scale = Mathf.Clamp(toCam.magnitude / 30f, 0.35f, 1.6f) * (cam.fieldOfView / 50f) * ViewerApp.NameScale;
        transform.localScale = Vector3.one * scale;
    }
}
