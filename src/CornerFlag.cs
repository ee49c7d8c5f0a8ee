using System.Collections.Generic;
using UnityEngine;

// wind on the league board's flag cloth - same vertex wave as LeagueColors' WindFlag, but driven
// high (others stay calm) and the wave dies out toward the stitching seam, which is the one edge
// sewn flat along the top of the pole
public class CornerFlag : MonoBehaviour
{
    Mesh mesh;
    Vector3[] basev, basen, v;
    float[] dist, phase;

    public static void Attach(GameObject go, List<Vector3> poles)
    {
        var mf = go.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null) return;
        var c = go.AddComponent<CornerFlag>();
        // Deforming the shared mesh would move every object that uses it, so each flag gets its
        // own copy.
        c.mesh = Instantiate(mf.sharedMesh);            // their own dynamic copy, not the shared mesh
        c.mesh.MarkDynamic();
        mf.sharedMesh = c.mesh;
        c.basev = c.mesh.vertices;
        c.basen = c.mesh.normals;
        c.v = new Vector3[c.basev.Length];
        c.dist = new float[c.basev.Length];
        c.phase = new float[c.basev.Length];
        for (int i = 0; i < c.basev.Length; i++)
        {
            var w = go.transform.TransformPoint(c.basev[i]);
            // With no pole within 9 units, or with no poles at all, phase stays 0 and dist clamps
            // to 1 (full wave).
            float d = 9; int bi = 0;
            for (int p = 0; p < poles.Count; p++)
            {
                float dd = new Vector2(w.x - poles[p].x, w.z - poles[p].z).magnitude;
                if (dd < d) { d = dd; bi = p; }
            }
            c.dist[i] = Mathf.Min(d, 1f);
            c.phase[i] = bi * 1.7f;                     // each flag its own gust timing
        }
    }

    void Update()
    {
        if (mesh == null) return;
        float t = Time.time * 5f;
        for (int i = 0; i < basev.Length; i++)
        {
            float dist = this.dist[i];
            // second wave = the low shake; the seam (dist 0) stays perfectly still
            float off = (Mathf.Sin(t + phase[i] - dist * 14f) * .045f
                       + Mathf.Sin(t * .55f + phase[i] - dist * 6f) * .02f) * Mathf.Clamp01(dist / .45f);
            // Base normals are reused. Normals are never recalculated for the bent cloth.
            v[i] = basev[i] + basen[i] * off;
        }
        mesh.vertices = v;
        // Bounds are refreshed so culling covers the displaced vertices.
        mesh.RecalculateBounds();
    }
}
