/*
 * Builds a coal scuttle model in code. ScuttleModel.Create fills geometry groups with a body that
 * has a tilted rim, a heaped coal surface, ribs and pivot posts, and turns them into a GameObject
 * through BucketModel. It then adds the bail, forty coal lumps, a hung shovel with its bracket and
 * four spilled lumps, all in unscaled scuttle space, and only then shrinks the whole model to 0.8.
 * Each coal lump goes through FitCoal, which measures it with VisualBounds in the scuttle's local
 * space, then recentres, shrinks and lifts it onto the heap. RoundedScuttleHandle sweeps a round
 * tube mesh along a half-ellipse whose ends meet the body's pivot posts. PlacementRadius is a
 * Harmony postfix that keeps a copy of a template range circle under the placement ghost while the
 * ghost carries a Privozo.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace NorleMex
{
  internal static class ScuttleModel
  {
    /// <summary>
    /// Gives the axis-aligned box, in root's local space, around every enabled renderer's mesh
    /// under visual. Inactive children are included. It works on the eight corners of each mesh's
    /// own bounds, not on its vertices.
    /// </summary>
    private static Bounds VisualBounds(GameObject visual, Transform root)
    {
      var b = default(Bounds);
      // Makes the first corner found seed the box, so that the origin is not wrongly enclosed.
      bool first = true;
      foreach (var f in visual.GetComponentsInChildren<MeshFilter>(true))
      {
        var r = f.GetComponent<Renderer>();
        if (!f.sharedMesh || !r || !r.enabled) continue;
        var m = f.sharedMesh.bounds;
        // The low three bits of i pick the sign on each axis; for example, i = 5 gives (+1, -1,
        // +1).
        for (int i = 0; i < 8; i++)
        {
          var p = m.center
            + Vector3.Scale(m.extents, new Vector3((i & 1) == 0 ? -1 : 1,
              (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
          // Goes from mesh space to world space to root space, so rotation and scale on the lump
          // and its children are included.
          p = root.InverseTransformPoint(f.transform.TransformPoint(p));
          if (first) { b = new Bounds(p, Vector3.zero); first = false; }
          else b.Encapsulate(p);
        }
      }
      // When no renderer qualifies, this is a zero-size box at the origin.
      return b;
    }

    // A deterministic pile fit for the scuttle's mouth; no physics settling.
    private static void FitCoal(GameObject lump, Transform root, Vector2 desired)
    {
      // Shifts only x and z so the footprint's centre lands on desired; height is settled at the
      // end.
      var b = VisualBounds(lump, root);
      lump.transform.localPosition += new Vector3(desired.x - b.center.x, 0, desired.y - b.center.z);
      // The lump's horizontal radius must keep it inside a 0.365 circle. For example, with desired
      // at distance 0.2, max is 0.165. The spiral in Create keeps the distance under 0.315, so max
      // stays above about 0.05.
      float r = new Vector2(b.extents.x, b.extents.z).magnitude,
        max = 0.365f - desired.magnitude;
      if (r > max && r > 0)
      {
        // Uniform scaling about the pivot also moves the bounds' centre, so the lump is measured
        // and recentred again.
        lump.transform.localScale *= max / r;
        b = VisualBounds(lump, root);
        lump.transform.localPosition += new Vector3(desired.x - b.center.x, 0,
          desired.y - b.center.z);
      }
      b = VisualBounds(lump, root);
      // The heap height under this point: 0.099225 is 0.315 squared, so the dome term falls from
      // 0.10 at the centre to 0 at radius 0.315, and the z term tilts it like the rim. At the
      // centre the height is 0.62; at (0, 0.315) it is 0.6145.
      float hull = 0.52f + desired.y * 0.3f
        + 0.10f * (1 - desired.sqrMagnitude / 0.099225f);
      // Sets the lump's lowest point 0.025 below the heap height, so it sinks slightly into the
      // surface.
      lump.transform.localPosition += Vector3.up * (hull - b.min.y - 0.025f);
    }

    internal static GameObject Create(Transform parent, GameObject bronze, GameObject barrel,
      GameObject coal)
    {
      var body = new RackModel.Geometry();
      // Each of the sixteen steps builds one wedge between angle a and nextA; every ring shares
      // these angles, so adjacent faces meet edge to edge.
      const int Segments = 16;
      for (int i = 0; i < Segments; i++)
      {
        float a = i * Mathf.PI * 2 / Segments,
          nextA = (i + 1) * Mathf.PI * 2 / Segments;
        var o = new Vector3(Mathf.Cos(a) * 0.31f, 0.08f, Mathf.Sin(a) * 0.31f);
        var no = new Vector3(Mathf.Cos(nextA) * 0.31f, 0.08f, Mathf.Sin(nextA) * 0.31f);
        // The rim height varies with sin(a), so the mouth tilts: it is 0.68 at a = π/2 (+z) and
        // 0.44 at a = 3π/2 (-z).
        var oi = new Vector3(Mathf.Cos(a) * 0.4f,
          0.56f + Mathf.Sin(a) * 0.12f, Mathf.Sin(a) * 0.4f);
        var noi = new Vector3(Mathf.Cos(nextA) * 0.4f,
          0.56f + Mathf.Sin(nextA) * 0.12f, Mathf.Sin(nextA) * 0.4f);
        // The inner wall of the rim, a little inside the outer lip.
        var oiBottom = oi - new Vector3(Mathf.Cos(a) * 0.03f, 0, Mathf.Sin(a) * 0.03f);
        var noiBottom = noi - new Vector3(Mathf.Cos(nextA) * 0.03f, 0, Mathf.Sin(nextA) * 0.03f);
        // Outer wall from the base ring up to the lip, then the inner wall back down, then the
        // narrow top between them; the order of vertices sets which way each face points.
        body.Face(0, new[] { o, oi, noi, no });
        body.Face(0, new[] { no, noiBottom, oiBottom, o });
        body.Face(0, new[] { oi, oiBottom, noiBottom, noi });
        body.Bar(oi, noi, 0.023f, 0);

        // The heaped coal surface inside the rim.
        var rim = new Vector3(0, 0.68f, 0);
        // The coal's edge ring sits 0.023 below the rim at the same angle, which equals the rim
        // bar's radius, so the bar covers the seam.
        var lip = new Vector3(Mathf.Cos(a) * 0.375f, oi.y - 0.023f, Mathf.Sin(a) * 0.375f);
        var nextLip = new Vector3(Mathf.Cos(nextA) * 0.375f, noi.y - 0.023f,
          Mathf.Sin(nextA) * 0.375f);
        // Bumpy heap heights; using (i + 1) % Segments makes the last wedge's nh equal the first
        // wedge's h, so the ring closes with no step.
        float h = 0.61f + Mathf.Sin(a) * 0.065f + Mathf.Sin(i * 2.3f) * 0.045f,
          nh = 0.61f + Mathf.Sin(nextA) * 0.065f + Mathf.Sin((i + 1) % Segments * 2.3f) * 0.045f;
        var heap = new Vector3(Mathf.Cos(a) * 0.22f, h, Mathf.Sin(a) * 0.22f);
        var nextHeap = new Vector3(Mathf.Cos(nextA) * 0.22f, nh, Mathf.Sin(nextA) * 0.22f);
        // A fan from the raised centre point to the heap ring, then a quad from the heap ring out
        // to the lip ring, both in face group 1.
        body.Face(1, new[] { rim, nextHeap, heap });
        body.Face(1, new[] { heap, nextHeap, nextLip, lip });
        var base_ = new Vector3(Mathf.Cos(a) * 0.33f, 0.09f, Mathf.Sin(a) * 0.33f);
        var nextBase = new Vector3(Mathf.Cos(nextA) * 0.33f, 0.09f, Mathf.Sin(nextA) * 0.33f);
        body.Bar(base_, nextBase, 0.023f, 2);
      }
      // A slightly cupped floor.
      body.Turned(Vector3.zero, new[] { 0.015f, 0.045f, 0.065f, 0.085f },
        new[] { 0.34f, 0.36f, 0.34f, 0.31f }, 0);

      // Side pivot posts for the bail.
      for (float side = -1; side <= 1; side += 2)
      {
        // Post centres match the bail's end points at height 0.53 and z 0.08, just inside its x of
        // ±0.41.
        var post = new Vector3(side * 0.405f, 0.53f, 0.08f);
        body.Bar(post - Vector3.up * 0.04f, post + Vector3.up * 0.04f, 0.052f, 2);
        body.Bar(post, post + Vector3.right * side * 0.023f, 0.023f, 0);
      }

      // Eight ribs at (2i + 0.5)·π/8, so i = 0 sits at π/16, halfway between two wall segment
      // vertices.
      for (int i = 0; i < 8; i++)
      {
        float a = (i * 2 + 0.5f) * Mathf.PI / 8,
          lift = 0.56f + Mathf.Sin(a) * 0.12f;
        var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
        var lo = dir * 0.323f + Vector3.up * 0.13f;
        var hi = dir * 0.395f
          + Vector3.up * (lift - 0.045f);
        body.Bar(lo, hi, 0.022f, 2);
        // A short stub pointing outward at both rib ends, like a rivet.
        foreach (var anchor in new[] { lo, hi })
        {
          body.Bar(anchor, anchor + dir * 0.014f, 0.018f, 2);
        }
      }
      body.Turned(Vector3.zero, new[] { 0.012f, 0.030f, 0.040f, 0.060f },
        new[] { 0.365f, 0.375f, 0.375f, 0.35f }, 0);

      // Pivot cuffs where the bail meets the body.
      for (float side = -1; side <= 1; side += 2)
      {
        var pivot = new Vector3(side * 0.398f, 0.53f, 0.08f);
        body.Turned(pivot, new[] { -0.052f, -0.038f, 0.038f, 0.052f }, new[] { 0.040f, 0.048f, 0.048f, 0.032f }, 0);
        body.Bar(pivot, pivot + Vector3.right * side * 0.030f, 0.028f, 2);
      }

      // A new Material copies the picked one, so the texture scaling and the coal tint below leave
      // the source assets unchanged.
      var bronzeMat = new Material(RackModel.Pick(bronze, "bronze")); bronzeMat.mainTextureScale *= 0.65f;
      var coalM = new Material(RackModel.Pick(coal, "coal"));
      if (coalM.HasProperty("_Color")) coalM.SetColor("_Color", new Color(0.28f, 0.28f, 0.28f, 1));
      // The barrel's metal material goes unchanged to the body, the bail, the shovel and the
      // bracket.
      var metal = RackModel.BarrelMetal(barrel);

      // Receives the three materials in the order bronze, coal, metal, along with the geometry
      // whose faces use groups 0 to 2.
      var scuttle = BucketModel.MakeGeometry(body, parent, "BrazierCoalScuttle",
        bronzeMat, coalM, metal);
      RoundedScuttleHandle.Create(scuttle.transform, metal);
      // A sunflower spiral: 2.39996 rad is the golden angle, and the square root gives even
      // coverage by area. For example, i = 0 gives r ≈ 0.035 and i = 39 gives r ≈ 0.313.
      for (int i = 0; i < 40; i++)
      {
        var fresh = BucketModel.ResinVisual(coal, scuttle.transform, "CoalLump" + i);
        float a = i * 2.39996f,
          r = 0.315f * Mathf.Sqrt((i + 0.5f) / 40),
          x = Mathf.Cos(a) * r, z = Mathf.Sin(a) * r;
        fresh.transform.localPosition = new Vector3(x, 0.48f + z * 0.3f
          + 0.13f * (1 - r * r / 0.099225f), z);
        // Cycles the lump scales 0.38, 0.425 and 0.47; the rotations are fixed multiples of i, so
        // each build looks the same.
        fresh.transform.localScale = Vector3.one * (0.38f + i % 3 * 0.045f);
        fresh.transform.localRotation = Quaternion.Euler(i * 17, i * 47, i * 29);
        // FitCoal then recentres, shrinks and lifts the lump, using the x and z chosen here.
        FitCoal(fresh, scuttle.transform, new Vector2(x, z));
      }

      // Small shovel hung beside the scuttle.
      var shovel = new RackModel.Geometry();
      // The shovel is built around its own origin, facing forward, and is placed as a whole
      // afterwards.
      RackModel.AddShovel(shovel, Vector3.zero, Vector3.forward);
      shovel.Bar(Vector3.up * 0.30f, Vector3.up * 0.62f, 0.027f, 2);
      shovel.Turned(Vector3.zero, new[] { 0.60f, 0.63f, 0.68f, 0.72f },
        new[] { 0.032f, 0.026f, 0.031f, 0.008f }, 0);
      // Uses the bronze material for both of the first two face groups, so the shovel has no
      // coal-coloured faces.
      var shovelGo = BucketModel.MakeGeometry(shovel, scuttle.transform, "ScuttleShovel", bronzeMat, bronzeMat, metal);
      shovelGo.transform.localPosition = new Vector3(0.205f, 0.060f, -0.293f);
      shovelGo.transform.localRotation = Quaternion.Euler(0, -35, 0) *
        Quaternion.Euler(-5, 0, 0);

      // The bracket's coordinates are in the shovel's frame; copying the shovel's transform onto
      // it below keeps the two aligned.
      var shovelBracket = new RackModel.Geometry();
      shovelBracket.Bar(new Vector3(-0.10f, 0.24f, -0.04f),
        new Vector3(0.10f, 0.24f, -0.04f), 0.030f, 2);
      foreach (var sx in new[] { -0.10f, 0.10f })
      {
        shovelBracket.Bar(new Vector3(sx, 0.24f, 0.078f),
          new Vector3(sx, 0.24f, -0.04f), 0.030f, 2);
        shovelBracket.Bar(new Vector3(sx, 0.20f, 0.068f),
          new Vector3(sx, 0.28f, 0.068f), 0.050f, 0);
      }

      var hook = BucketModel.MakeGeometry(shovelBracket, scuttle.transform, "ShovelBracket",
        bronzeMat, bronzeMat, metal);
      // Must run after the shovel's transform is set, because the bracket copies it.
      hook.transform.localRotation = shovelGo.transform.localRotation;
      hook.transform.localPosition = shovelGo.transform.localPosition;

      // A few coal lumps spilled on the ground beside the scuttle.
      for (int i = 0; i < 4; i++)
      {
        var fleck = BucketModel.ResinVisual(coal, scuttle.transform, "SpilledCoal" + i);
        fleck.transform.localPosition = new Vector3(0.43f + (i % 2) * 0.10f,
          0.055f, -0.20f + i * 0.09f);
        fleck.transform.localScale = Vector3.one * 0.19f;
        fleck.transform.localRotation = Quaternion.Euler(i * 29, i * 71, i * 19);
        // Probe only for the lowest point; it never changes scale.
        float lowest = float.PositiveInfinity;
        // Reads real vertices, not bounds; mesh.vertices needs a readable mesh, hence the
        // isReadable check.
        foreach (var f in fleck.GetComponentsInChildren<MeshFilter>(true))
        {
          if (!f.sharedMesh || !f.sharedMesh.isReadable || !f.GetComponent<Renderer>()
            || !f.GetComponent<Renderer>().enabled) continue;
          foreach (var point in f.sharedMesh.vertices)
            lowest = Mathf.Min(lowest, scuttle.transform.InverseTransformPoint(
                f.transform.TransformPoint(point)).y);
        }
        // Lifts each fleck so its lowest vertex sits at 0.005; if no mesh could be read, the fleck
        // stays where it was placed.
        if (!float.IsInfinity(lowest))
          fleck.transform.localPosition += Vector3.up * (0.005f - lowest);
      }

      // Scaling comes last, so every fit and height above is in unscaled scuttle space.
      scuttle.transform.localScale = Vector3.one * 0.8f;
      return scuttle;
    }
  }

  // Client-only range circle while placing a stand or scuttle, reusing the
  // game's own CircleProjector.
  [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
  internal static class PlacementRadius
  {
    /// <summary>
    /// The circle prefab that gets copied; while it is unset, no marker is shown.
    /// </summary>
    internal static GameObject Template;
    /// <summary>
    /// current is the ghost the marker was made for, and marker is the copy placed under that
    /// ghost.
    /// </summary>
    private static GameObject current, marker;
    /// <summary>
    /// Runs on every placement ghost update. The marker exists only while the ghost carries a
    /// Privozo and a template is set, and it is rebuilt when the ghost object changes.
    /// </summary>
    private static void Postfix(Player __instance)
    {
      // The ghost is read from the player's private field through reflection.
      var ghostGo = Ghost.GetValue(__instance) as GameObject;
      var privozo = ghostGo ? ghostGo.GetComponent<Privozo>() : null;
      // With no ghost, no Privozo or no template, any marker is removed and the state is reset.
      if (!privozo || !Template)
      {
        if (marker) UnityEngine.Object.Destroy(marker);
        current = null; marker = null;
        return;
      }
      // Also rebuilds when marker tests false, which covers a marker destroyed along with an old
      // ghost.
      if (current != ghostGo || !marker)
      {
        if (marker) UnityEngine.Object.Destroy(marker);
        current = ghostGo;
        // Parenting to the ghost makes the circle follow it, and zeroing the local transform
        // centres it.
        marker = UnityEngine.Object.Instantiate(Template, ghostGo.transform);
        marker.name = "IAF_PlacementRadius";
        marker.transform.localPosition = Vector3.zero;
        marker.transform.localRotation = Quaternion.identity;
        marker.transform.localScale = Vector3.one;
        // Drop any tint and use the projector's plain white.
        foreach (var rend in marker.GetComponentsInChildren<Renderer>(true))
          foreach (var mat in rend.materials)
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
      }
      // Scuttles use Scuttle.Radius, lamps Plugin.LampRadius, and every other Privozo
      // Plugin.Radius; this runs on every update, not just when the marker is built.
      var projector = marker.GetComponent<CircleProjector>();
      if (projector)
        projector.m_radius = privozo.IsScuttle
          ? Scuttle.Radius
          : privozo.IsLamp
            ? Plugin.LampRadius
            : Plugin.Radius;
      // Hides the circle while the ghost itself is inactive.
      marker.SetActive(ghostGo.activeInHierarchy);
    }
    /// <summary>
    /// The field is looked up once and reused on every update.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Ghost =
      AccessTools.Field(typeof(Player), "m_placementGhost");
  }

  // The scuttle's round iron bail, arching over the mouth.
  internal static class RoundedScuttleHandle
  {
    // A round iron tube swept along a half-ellipse between the pivots.
    internal static void Create(Transform parent, Material iron)
    {
      var vertices = new List<Vector3>();
      var normals = new List<Vector3>();
      var uvs = new List<Vector2>();
      var triangles = new List<int>();
      // Arc steps along the bail, Segments around the tube and CapSegments in each end cap.
      const int Arc = 24, Segments = 8, CapSegments = 8;
      const float TubeRadius = 0.019f;
      var points = new Vector3[Arc + 1];
      var radialUnit = new Vector3[Arc + 1];
      var lengths = new float[Arc + 1];
      for (int i = 0; i <= Arc; i++)
      {
        // a runs from π to 0, so the tube goes from (-0.41, 0.53) over the top at y 1.01 to (0.41,
        // 0.53).
        float a = Mathf.PI - i * Mathf.PI / Arc;
        points[i] = new Vector3(Mathf.Cos(a) * 0.41f, 0.53f + Mathf.Sin(a) * 0.48f, 0.08f);
        // The ellipse's outward normal.
        radialUnit[i] = new Vector3(Mathf.Cos(a) / 0.41f, Mathf.Sin(a) / 0.48f, 0).normalized;
        // Running chord length, so v below spreads by distance along the bail rather than by
        // angle.
        if (i > 0) lengths[i] = lengths[i - 1] + Vector3.Distance(points[i - 1], points[i]);
      }
      for (int i = 0; i <= Arc; i++)
      for (int j = 0; j <= Segments; j++)
      {
        float a = j * Mathf.PI * 2 / Segments;
        // Cross-section in the plane of the outward normal and z; both are perpendicular to the
        // curve's direction, so every ring is round.
        var normal = radialUnit[i] * Mathf.Cos(a) + Vector3.forward * Mathf.Sin(a);
        vertices.Add(points[i] + normal * TubeRadius);
        normals.Add(normal);
        // Each ring holds Segments + 1 vertices; the first and last share a position, so u can run
        // from 0.76 to 0.96 without wrapping.
        uvs.Add(new Vector2(0.76f + 0.20f * j / Segments, 0.04f + 0.92f * lengths[i] / lengths[Arc]));
      }
      for (int i = 0; i < Arc; i++)
      for (int j = 0; j < Segments; j++)
      {
        // v0 and v1 are neighbours on ring i, and v2 and v3 are the same positions on ring i + 1;
        // each quad becomes two triangles.
        int v0 = i * (Segments + 1) + j, v1 = v0 + 1, v2 = v0 + Segments + 1, v3 = v2 + 1;
        triangles.Add(v0); triangles.Add(v1); triangles.Add(v2);
        triangles.Add(v1); triangles.Add(v3); triangles.Add(v2);
      }

      // Both ends point straight down at the pivots, so each disc cap uses a down normal and its
      // own centre vertex.
      foreach (int end in new[] { 0, Arc })
      {
        int center = vertices.Count;
        vertices.Add(points[end]); normals.Add(Vector3.down);
        uvs.Add(new Vector2(0.86f, 0.50f));
        for (int s = 0; s < CapSegments; s++)
        {
          float a0 = s * Mathf.PI * 2 / CapSegments, a1 = (s + 1) * Mathf.PI * 2 / CapSegments;
          int first = vertices.Count;
          vertices.Add(points[end] + (radialUnit[end] * Mathf.Cos(a0) + Vector3.forward * Mathf.Sin(a0)) * TubeRadius);
          vertices.Add(points[end] + (radialUnit[end] * Mathf.Cos(a1) + Vector3.forward * Mathf.Sin(a1)) * TubeRadius);
          normals.Add(Vector3.down); normals.Add(Vector3.down);
          uvs.Add(new Vector2(0.86f + 0.08f * Mathf.Cos(a0), 0.50f + 0.30f * Mathf.Sin(a0)));
          uvs.Add(new Vector2(0.86f + 0.08f * Mathf.Cos(a1), 0.50f + 0.30f * Mathf.Sin(a1)));
          // The winding is reversed at end 0, because that cap's ring runs the other way relative
          // to the tube's direction.
          triangles.Add(center); triangles.Add(first + (end == 0 ? 1 : 0)); triangles.Add(first + (end == 0 ? 0 : 1));
        }
      }

      var mesh = new Mesh(); mesh.name = "RoundedIronScuttleHandle";
      mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs);
      // Tangents are worked out from the normals and UVs, so they must be set first.
      mesh.SetTriangles(triangles, 0); mesh.RecalculateTangents(); mesh.RecalculateBounds();
      // Copies the parent's layer, and SetParent(parent, false) keeps the identity local
      // transform, so the points land in scuttle space.
      var go = new GameObject("RoundedIronHandle"); go.layer = parent.gameObject.layer;
      go.transform.SetParent(parent, false);
      go.AddComponent<MeshFilter>().sharedMesh = mesh;
      go.AddComponent<MeshRenderer>().sharedMaterial = iron;
    }
  }
}
