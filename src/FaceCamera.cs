using UnityEngine;

// nametags: axis-free billboard (replaces TextMesh, whose renderer crashes Unity 2022.3.62's
// sharedCommandBuffer native code at shutdown)
public class FaceCamera : MonoBehaviour
{
    void LateUpdate()
    {
        var cam = Camera.main;
        if (cam == null) return;
        // Forward points away from the camera, so the readable face looks at it. Using the
        // camera's up makes tags follow its roll.
        transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, cam.transform.up);
    }
}
