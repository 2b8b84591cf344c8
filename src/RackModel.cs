/*
 * Builds a three-submesh rack mesh from flat polygons. Geometry gathers vertices, UVs and
 * per-submesh triangle lists, and Bar, Turned and Cap compose square prisms and eight-sided lathe
 * solids from Face. Create lays out two end frames joined by rails and appends a rotated tool
 * stand through AddToolSet. It then squeezes the UVs of submeshes 1 and 2 into a strip of the
 * barrel texture and assigns copies of vanilla materials in submesh order.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NorleMex;

internal static class RackModel
{
    /// <summary>
    /// No vertex is shared between faces, so every face keeps its own corners and UVs.
    /// </summary>
    internal sealed class Geometry
    {
        internal readonly List<Vector3> vertices = [];
        internal readonly List<Vector2> uv = [];
        /// <summary>
        /// The index is the material slot: 0 gets the bronze material, 1 the darkened bristle copy
        /// and 2 the barrel iron, matching the renderer array in Create.
        /// </summary>
        internal readonly List<int>[] triangles = [[], [], []];

        /// <summary>
        /// Fan-triangulates from the first point, so points must form a convex polygon in order; n
        /// points give n-2 triangles, a quad giving (s,s+1,s+2) and (s,s+2,s+3).
        /// </summary>
        internal void Face(int material, params Vector3[] points)
        {
            int start = vertices.Count;
            vertices.AddRange(points);
            for (int i = 0; i < points.Length; i++)
                uv.Add(new(i is 0 or 3 ? 0 : 1, i < 2 ? 0 : 1));
            for (int i = 1; i < points.Length - 1; i++)
            {
                triangles[material].Add(start);
                triangles[material].Add(start + i);
                triangles[material].Add(start + i + 1);
            }
        }

        /// <summary>
        /// Makes a square prism of the given width from a to b as four side quads and two end caps,
        /// 24 vertices in all.
        /// </summary>
        internal void Bar(Vector3 a, Vector3 b, float width, int material = 2)
        {
            Vector3 direction = (b - a).normalized;
            // Near-vertical bars cross with forward, since crossing with up would give a near-zero
            // vector.
            Vector3 u = Vector3.Cross(direction, Mathf.Abs(direction.y) > .9f ? Vector3.forward : Vector3.up).normalized * width * .5f;
            Vector3 v = Vector3.Cross(direction, u).normalized * width * .5f;
            Vector3[] n = [u + v, -u + v, -u - v, u - v];
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                Face(material, a + n[i], a + n[j], b + n[j], b + n[i]);
            }
            // The two caps list their corners in opposite orders so they face away from each
            // other.
            Face(material, a + n[3], a + n[2], a + n[1], a + n[0]);
            Face(material, b + n[0], b + n[1], b + n[2], b + n[3]);
        }

        /// <summary>
        /// Each height/radius pair, matched by index, makes an eight-point ring; adjacent rings are
        /// joined by eight quads and the end rings are closed, so four heights give 24 quads plus
        /// two octagons.
        /// </summary>
        internal void Turned(Vector3 center, float[] heights, float[] radii, int material)
        {
            Vector3[][] rings = new Vector3[heights.Length][];
            for (int ring = 0; ring < heights.Length; ring++)
            {
                rings[ring] = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4;
                    rings[ring][i] = center + new Vector3(Mathf.Cos(angle) * radii[ring], heights[ring], Mathf.Sin(angle) * radii[ring]);
                }
            }
            for (int ring = 0; ring < rings.Length - 1; ring++)
                for (int i = 0; i < 8; i++)
                {
                    int next = (i + 1) % 8;
                    Face(material, rings[ring][i], rings[ring + 1][i], rings[ring + 1][next], rings[ring][next]);
                }
            Face(material, rings[0]);
            // The top ring is reversed so its winding opposes the bottom cap.
            Face(material, rings[^1].Reverse().ToArray());
        }

        /// <summary>
        /// A fixed material-0 profile running from .065 below the given point to .115 above it.
        /// </summary>
        internal void Cap(Vector3 center) => Turned(center,
            [-.065f, -.04f, -.02f, 0, .025f, .06f, .095f, .115f],
            [.055f, .055f, .03f, .027f, .054f, .069f, .05f, .008f], 0);
    }

    /// <summary>
    /// Builds the stand around c=(1,0,0); toolStart marks where its vertices begin so only they are
    /// moved at the end.
    /// </summary>
    private static void AddToolSet(Geometry g)
    {
        Vector3 c = Vector3.right;
        int toolStart = g.vertices.Count;

        g.Turned(c, [.015f, .035f, .07f, .105f], [.21f, .21f, .17f, .065f], 2);
        g.Bar(c + Vector3.up * .08f, c + Vector3.up * 1.03f, .035f, 2);

        g.Turned(c, [1.01f, 1.045f, 1.08f], [.035f, .047f, .015f], 0);

        const float turn = 45;
        for (int slot = 0; slot < 4; slot++)
        {
            // Slot 0 sits at 45°, giving radial (.707,0,.707), and the four slots sit 90° apart at
            // radius .145.
            float a = (slot * 90 + turn) * Mathf.Deg2Rad;
            Vector3 radial = new(Mathf.Cos(a), 0, Mathf.Sin(a));
            Vector3 p = c + radial * .145f;

            g.Bar(c + Vector3.up * .94f, p + Vector3.up * .94f, .027f, 2);
            g.Bar(p + Vector3.up * .94f, p + Vector3.up * .97f, .027f, 2);
            // Slot 3 gets only its arm and hook; its two handles are built in the final branch.
            if (slot != 3)
            {
                g.Turned(p,
                    [.96f, .975f, .995f, 1.025f, 1.06f, 1.075f, 1.09f, 1.105f, 1.135f, 1.16f, 1.175f],
                    [.035f, .035f, .02f, .03f, .02f, .027f, .018f, .03f, .042f, .03f, .008f], 0);
                g.Bar(p + Vector3.up * .95f, p + Vector3.up * .23f, .018f, 2);
            }

            if (slot == 0)
            {
                g.Turned(p, [.12f, .23f], [.003f, .015f], 2);
                g.Bar(p + Vector3.up * .25f, p + Vector3.up * .18f + radial * .06f, .018f, 2);
                g.Bar(p + Vector3.up * .18f + radial * .06f, p + Vector3.up * .205f + radial * .09f, .013f, 2);
            }
            else if (slot == 1) AddShovel(g, p, radial);
            else if (slot == 2)
            {
                // Flat metal toe and notched rake teeth.
                g.Bar(p + Vector3.left * .06f + Vector3.up * .26f, p + Vector3.right * .06f + Vector3.up * .26f, .040f, 0);
                for (int t = 0; t < 7; t++)
                {
                    Vector3 n = p + Vector3.right * ((t - 3) * .018f) + Vector3.up * .24f;
                    // Teeth step .018 apart from -.054 to .054, and odd ones reach .122 instead of
                    // .11.
                    g.Bar(n, n + Vector3.down * (.11f + t % 2 * .012f), .014f, 1);
                }
            }
            else
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 core = p + Vector3.right * .05f * side;
                    g.Turned(core, [.96f, .98f, 1.02f, 1.07f, 1.105f, 1.14f, 1.17f],
                        [.026f, .026f, .019f, .024f, .018f, .031f, .008f], 0);
                    g.Bar(core + Vector3.up * .96f, p + Vector3.up * .54f, .016f, 2);
                    Vector3 hand = p + Vector3.up * .54f, outer = p + Vector3.up * .36f + Vector3.right * .065f * side;
                    Vector3 inner = p + Vector3.up * .16f + Vector3.right * .035f * side;
                    g.Bar(hand, outer, .016f, 2); g.Bar(outer, inner, .016f, 2);
                    g.Bar(inner, inner + Vector3.right * (-side * .018f), .02f, 2);
                }
            }
        }

        Quaternion rotation = Quaternion.Euler(0, 45, 0);
        Vector3 offset = new(0, 0, -.25f);
        // Each vertex is rotated 45° about the vertical axis through c, then shifted .25 along -z.
        for (int i = toolStart; i < g.vertices.Count; i++)
            g.vertices[i] = c + rotation * (g.vertices[i] - c) + offset;
    }

    /// <summary>
    /// Collects distinct materials from every MeshRenderer, inactive ones included, skipping names
    /// with fire or flame; hints are tried in order, falling back to the first material and
    /// throwing when none remain.
    /// </summary>
    internal static Material Pick(GameObject source, params string[] hints)
    {
        Material[] materials = source.GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(r => r.sharedMaterials)
            .Where(m => m && m.name.IndexOf("fire", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                m.name.IndexOf("flame", System.StringComparison.OrdinalIgnoreCase) < 0)
            .Distinct().ToArray();
        foreach (string hint in hints)
            if (materials.FirstOrDefault(m => m.name.IndexOf(hint, System.StringComparison.OrdinalIgnoreCase) >= 0) is { } found)
                return found;
        return materials.Length > 0 ? materials[0] : throw new System.InvalidOperationException("Privozo: vanilla model materials missing.");
    }

    /// <summary>
    /// Copies the picked material so later changes leave the source object's material untouched.
    /// </summary>
    internal static Material BarrelMetal(GameObject barrel) => new(Pick(barrel, "barrelplayer"));

    /// <summary>
    /// Maps each UV of the listed slots into u .76–.96 and v .04–.96, e.g. (1,1) becomes (.96,.96);
    /// the set stops a vertex from being remapped twice.
    /// </summary>
    internal static void MapBarrelMetalUV(Geometry geometry, params int[] slots)
    {
        var changed = new HashSet<int>();
        foreach (int slot in slots)
            foreach (int vertex in geometry.triangles[slot])
                if (changed.Add(vertex)) { Vector2 u = geometry.uv[vertex]; geometry.uv[vertex] = new(.76f + u.x * .2f, .04f + u.y * .92f); }
    }

    internal static void AddShovel(Geometry g, Vector3 pos, Vector3 radial)
    {
        // A horizontal axis across the blade, perpendicular to the outward radial.
        Vector3 side = Vector3.Cross(Vector3.up, radial).normalized;
        Vector3 lt = pos + Vector3.up * .300f - side * .065f;
        Vector3 rt = pos + Vector3.up * .300f + side * .065f;
        Vector3 lb = pos + Vector3.up * .105f - side * .065f + radial * .015f;
        Vector3 rb = pos + Vector3.up * .105f + side * .065f + radial * .015f;
        Vector3 ti = lb - side * .030f + radial * .040f;
        Vector3 td = rb + side * .030f + radial * .040f;
        Vector3 li = lt - side * .020f + radial * .035f;
        Vector3 ri = rt + side * .020f + radial * .035f;
        var body = new[]
        {
            new[]{lt,rt,rb,lb}, new[]{li,lt,lb,ti}, new[]{rt,ri,td,rb}, new[]{pos+Vector3.up*.350f-side*.022f,pos+Vector3.up*.35f+side*.022f,rt,lt}
        };
        // Each of the four panels gets a front face, a back face .008 behind it and edge strips
        // joining the two.
        foreach (var s in body)
        {
            g.Face(2, s);
            // Reversing the points makes the back face wind opposite to the front.
            g.Face(2, s.Reverse().Select(p => p - radial * .008f).ToArray());
            for (int i = 0; i < s.Length; i++)
            {
                int j = (i + 1) % s.Length;
                g.Face(2, s[i], s[j], s[j] - radial * .008f, s[i] - radial * .008f);
            }
        }
    }

    internal static GameObject Create(Transform parent, GameObject ironStack, GameObject bronzeStack, GameObject barrel)
    {
        Geometry g = new();
        foreach (float z in new[] { -.4f, .4f })
        {
            foreach (float x in new[] { -.7f, .7f })
            {
                g.Bar(new(x, .76f, z), new(x, .88f, z), .065f);
                g.Cap(new(x, .88f, z));
                g.Bar(new(x, .765f, z), new(x, .8f, z), .082f, 0);
            }
            Vector3 prev = new(-.7f, .8f, z);
            for (int i = 1; i <= 10; i++)
            {
                float f = i / 10f;
                // Since x=-.7+1.4f, 2f-1 equals x/.7, so the arch is .8 high at the posts and dips
                // to .28 at the middle.
                var n = new Vector3(-.7f + 1.4f * f, .28f + .52f * Mathf.Pow(2 * f - 1, 2), z);
                g.Bar(prev, n, .065f);
                prev = n;
            }
            // A saddle, not one flat beam: two arms joined by a cross-strut.
            foreach (float x in new[] { -.47f, .47f })
            {
                Vector3 p = new(x * 1.13f, .035f, z * 1.22f);
                // Matches the arch: x=.47 gives .28+.52·(.47/.7)² ≈ .51, so each arm ends .05
                // above the curve.
                float y = .28f + .52f * Mathf.Pow(x / .7f, 2);
                g.Bar(p, new(x, y + .05f, z), .075f);
                g.Bar(p + Vector3.left * .075f, p + Vector3.right * .075f, .035f);
                g.Turned(new(p.x, 0, p.z), [.018f, .032f, .045f, .06f, .083f, .098f], [.095f, .095f, .08f, .055f, .05f, .041f], 0);
                Vector3 dir = (new Vector3(x, y + .05f, z) - p).normalized;
                g.Bar(p + dir * .10f, p + dir * .145f, .090f, 0);
            }
            // A low arched cross-rail.
            Vector3 rprev = new(-.49f, .16f, z);
            for (int i = 1; i <= 16; i++)
            {
                float f = i / 16f;
                // The rail rises to .235 at its centre, where f=.5.
                Vector3 n = new(-.49f + .98f * f, .16f + .075f * Mathf.Sin(f * Mathf.PI), z);
                g.Bar(rprev, n, .030f); rprev = n;
            }
            g.Turned(new(0, 0, z), [.22f, .245f, .27f], [.018f, .034f, .012f], 0);
        }

        // Two parallel rails, not a closed crosstie or a table top.
        foreach (float x in new[] { -.45f, .45f })
            g.Bar(new(x, .32f, -.4f), new(x, .32f, .4f), .055f);

        AddToolSet(g);
        // Submesh 0 keeps its full 0–1 UVs.
        MapBarrelMetalUV(g, 1, 2);
        Mesh mesh = new() { name = "Privozo_IronRack" };
        mesh.SetVertices(g.vertices); mesh.SetUVs(0, g.uv); mesh.subMeshCount = 3;
        for (int i = 0; i < 3; i++) mesh.SetTriangles(g.triangles[i], i);
        // Because Face never shares vertices, recalculated normals stay flat per face.
        mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();

        var racks = new GameObject("IronRack");
        // The rack takes the parent's layer.
        racks.transform.SetParent(parent, false); racks.layer = parent.gameObject.layer;
        racks.AddComponent<MeshFilter>().sharedMesh = mesh;

        Material ironMaterial = BarrelMetal(barrel);
        // The smaller texture scale makes the bronze pattern appear larger on the mesh.
        Material bronzeMaterial = new(Pick(bronzeStack, "bronze", "metal")); bronzeMaterial.mainTextureScale *= .65f;
        Material brushMat = new(ironMaterial) { name = "Privozo_BrushBristles" };
        // Only shaders that expose _Color are darkened.
        if (brushMat.HasProperty("_Color")) brushMat.SetColor("_Color", new(0.18f, 0.18f, 0.17f));
        racks.AddComponent<MeshRenderer>().sharedMaterials = [bronzeMaterial, brushMat, ironMaterial];
        return racks;
    }
}
