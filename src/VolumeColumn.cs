/*
 * Draws a smoke trail as one continuous column instead of separate billboards: every linked pair of
 * consecutive trail nodes becomes one capsule segment, written as a quad with the same vertex
 * layout as SmokeTrail.Render and drawn with the shared smoke material (LightSource, which carries
 * the lighting) and a property block holding the trail's tint, noise frame, flame core, nozzles and
 * body. Meshes come from a per-frame pool, so a mesh already drawn this frame is never rewritten
 * for the next trail.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricSmoke
{
    public static class VolumeColumn
    {
        /// <summary>
        /// The shared smoke material, handed over by SmokeManager.Awake.
        /// </summary>
        public static Material LightSource;

        public static bool Ready => VSSettings.volumeColumn && LightSource != null;

        static readonly List<Mesh> pool = new List<Mesh>();
        static int poolFrame = -1, poolUsed;
        static readonly List<Vector3> V = new List<Vector3>(1024);
        static readonly List<Vector2> U0 = new List<Vector2>(1024);
        static readonly List<Vector4> U1 = new List<Vector4>(1024);
        static readonly List<Vector4> U2 = new List<Vector4>(1024);
        static readonly List<Vector4> U3 = new List<Vector4>(1024);
        static readonly List<Color32> C = new List<Color32>(1024);
        static readonly List<int> TR = new List<int>(2048);
        static readonly List<Vector4> dirs = new List<Vector4>();
        static readonly Vector2[] corners =
        {
            new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f)
        };
        static readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();

        public static void Draw(Vector3[] w, float[] r, float[] dens, Vector3[] drift, bool[] link, int n,
            Color tint, NoiseFrame nf, Vector3 head, List<Vector4> nozzles, List<Vector3> nozzleDirs,
            Color core, Vector3 bodyPos, float bodyRadius)
        {
            V.Clear(); U0.Clear(); U1.Clear(); U2.Clear(); U3.Clear(); C.Clear(); TR.Clear();
            Vector3 mn = new Vector3(1e30f, 1e30f, 1e30f), mx = new Vector3(-1e30f, -1e30f, -1e30f);
            int quads = 0;
            for (int i = 1; i < n; i++)
            {
                if (!link[i]) continue;
                float sd = 0.5f * (dens[i - 1] + dens[i]);
                // Fainter segments are skipped, as the billboard path skips faint puffs.
                if (sd < 0.004f) continue;
                Vector3 seg = w[i] - w[i - 1];
                float len = seg.magnitude, sr = 0.5f * (r[i - 1] + r[i]);
                Vector3 cen = (w[i - 1] + w[i]) * 0.5f;
                Vector3 axis = len > 1e-4f ? seg / len : nf.up;
                // Short segments still reach 0.9 of their mean radius, so the joins stay closed.
                float hl = Mathf.Max(len, 0.9f * sr);
                Vector3 pn = (drift[i - 1] + drift[i]) * 0.5f;
                Vector4 u1 = new Vector4(sr, sd, i, 0f);
                Vector4 u2 = new Vector4(axis.x, axis.y, axis.z, hl);
                Vector4 u3 = new Vector4(pn.x, pn.y, pn.z, 0f);
                for (int k = 0; k < 4; k++)
                {
                    V.Add(cen); U0.Add(corners[k]); U1.Add(u1); U2.Add(u2); U3.Add(u3); C.Add(new Color32(0, 0, 0, 0));
                }
                int b = quads * 4;
                TR.Add(b); TR.Add(b + 1); TR.Add(b + 2); TR.Add(b); TR.Add(b + 2); TR.Add(b + 3);
                float e = Mathf.Max(hl, sr) * 1.3f;
                mn = Vector3.Min(mn, cen - new Vector3(e, e, e));
                mx = Vector3.Max(mx, cen + new Vector3(e, e, e));
                quads++;
            }
            if (quads == 0) return;

            if (poolFrame != Time.frameCount) { poolFrame = Time.frameCount; poolUsed = 0; }
            if (poolUsed == pool.Count)
            {
                Mesh fresh = new Mesh();
                fresh.MarkDynamic();
                pool.Add(fresh);
            }
            Mesh mesh = pool[poolUsed++];
            mesh.Clear();
            mesh.SetVertices(V);
            mesh.SetUVs(0, U0); mesh.SetUVs(1, U1); mesh.SetUVs(2, U2); mesh.SetUVs(3, U3);
            mesh.SetColors(C);
            mesh.SetTriangles(TR, 0, false);
            Bounds bounds = new Bounds();
            bounds.SetMinMax(mn, mx);
            mesh.bounds = bounds;

            mpb.Clear();
            mpb.SetColor("_VS_Tint", tint);
            mpb.SetVector("_VS_NoiseO", new Vector4(nf.origin.x, nf.origin.y, nf.origin.z, 0f));
            mpb.SetMatrix("_VS_NoiseM", nf.worldToPlanet);
            mpb.SetColor("_VS_Core", core);
            mpb.SetVector("_VS_Head", new Vector4(head.x, head.y, head.z, 0f));
            mpb.SetFloat("_VS_NozzleCount", nozzles.Count);
            if (nozzles.Count > 0)
            {
                dirs.Clear();
                for (int i = 0; i < nozzleDirs.Count; i++) dirs.Add(nozzleDirs[i]);
                mpb.SetVectorArray("_VS_Nozzles", nozzles);
                mpb.SetVectorArray("_VS_NozzleDirs", dirs);
            }
            mpb.SetVector("_VS_Body", new Vector4(bodyPos.x, bodyPos.y, bodyPos.z, bodyRadius));
            mpb.SetFloat("_VS_VolumeDepth", VSSettings.volumeDepth ? 1f : 0f);

            Graphics.DrawMesh(mesh, Matrix4x4.identity, LightSource, 0, null, 0, mpb);
        }
    }
}
