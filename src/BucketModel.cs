/*
 * Builds a resin-filled half barrel from vanilla prefabs. It copies the barrel visual and measures
 * its height from readable vertices in the copy's own space. Each mesh is clipped at 57% of that
 * height, and only the cropped renderers are kept. A resin dome, bronze fittings, a shovel, resin
 * lumps and spilled resin are then added, and the model is lowered. The order matters:
 * KeepCroppedBarrel looks for the "_LowerHalf" names that Clip gives its meshes, and
 * AddResinSurface and AddDecoration sample the clipped vertices at the cut height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorleMex {
internal static class BucketModel {
  /// <summary>
  /// Throws if the barrel or resin prefab is missing. Otherwise it returns the finished model,
  /// parented under parent.
  /// </summary>
  internal static GameObject Create(Transform parent, GameObject barrel, GameObject iron,
                                    GameObject bronze, GameObject resin) {
    if (!barrel || !resin) throw new InvalidOperationException("Lamplighter: vanilla barrel or resin prefab missing.");
    var half = Plugin.Visual(barrel, parent, "LamplighterHalfBarrel");
    half.transform.localPosition = Vector3.zero;
    half.transform.localRotation = Quaternion.identity;
    // Heights are taken in the copy's local space, so child transforms are included. Meshes that
    // are not readable add nothing.
    float minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
    foreach (var f in half.GetComponentsInChildren<MeshFilter>(true)) {
      if (!f.sharedMesh || !f.sharedMesh.isReadable) continue;
      foreach (var v in f.sharedMesh.vertices) {
        float y = half.transform.InverseTransformPoint(f.transform.TransformPoint(v)).y;
        minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
      }
    }
    // With no readable mesh the barrel is taken as 0 to 1 high, so the model keeps its place.
    if (float.IsInfinity(minY)) { minY = 0; maxY = 1; }
    // The cut sits 57% of the way up from the lowest vertex. For example, minY 0 and maxY 1 give a
    // cut of 0.57.
    float cut = Mathf.Lerp(minY, maxY, 0.57f);
    // Clip every vanilla mesh individually.
    foreach (var f in half.GetComponentsInChildren<MeshFilter>(true))
      if (f.sharedMesh) f.sharedMesh = Clip(f, half.transform, cut);
    // This must follow the clipping, because it keeps only meshes whose names end in "_LowerHalf".
    KeepCroppedBarrel(half);
    // The surface finds the rim from vertices lying exactly at the cut, and those exist only after
    // clipping has added intersection points.
    AddResinSurface(half.transform, resin, cut);
    // This runs before the lumps are added. BarrelRadius also skips any object whose name contains
    // "Resin", so the resin surface does not distort the measured wall.
    AddDecoration(half.transform, barrel, bronze, cut);
    float resinRadius = 0.34f;
    for (int i = 0; i < 27; i++) {
      var g = ResinVisual(resin, half.transform, "ResinLump" + i);
      g.transform.localScale = Vector3.one * 0.35f;
      // Each lump turns by a fixed step, and its radius grows with the square root of its index,
      // which spreads the lumps over the disk. i=0 gives r≈0.046 and height ≈ cut+0.171. i=26
      // gives r≈0.337 and height ≈ cut-0.024, which forms a mound.
      float angle = i * 2.39996f, r = resinRadius * Mathf.Sqrt((i + .5f) / 27);
      g.transform.localPosition = new Vector3(Mathf.Cos(angle) * r,
        cut - .065f + .24f * (1 - r * r / (resinRadius * resinRadius)) + (i % 3) * .018f, Mathf.Sin(angle) * r);
      g.transform.localRotation = Quaternion.Euler(i * 19, i * 47, i * 13);
    }
    for (int i = 0; i < 5; i++) {
      var g = ResinVisual(resin, half.transform, "SpilledResin" + i);
      g.transform.localScale = Vector3.one * (.22f + (i % 3) * .035f);
      g.transform.localRotation = Quaternion.Euler(i * 33, i * 71, i * 17);
      // Spilled lumps sit beside the barrel on the +x side at floor height minY, with z running
      // from -0.2 to 0.2.
      g.transform.localPosition = new Vector3(.46f + (i % 2) * .12f, minY, -.2f + i * .1f);
      // Finds the lowest vertex of the enabled renderers only, since ResinVisual disables the
      // other LOD levels. The lump is then raised or lowered so it rests 0.005 above minY. If no
      // mesh is readable, it stays at minY.
      float rendered = float.PositiveInfinity;
      foreach (var f in g.GetComponentsInChildren<MeshFilter>(true))
        if (f.sharedMesh && f.sharedMesh.isReadable && f.GetComponent<Renderer>() &&
            f.GetComponent<Renderer>().enabled)
          foreach (var v in f.sharedMesh.vertices)
            rendered = Mathf.Min(rendered, half.transform.InverseTransformPoint(f.transform.TransformPoint(v)).y);
      if (!float.IsInfinity(rendered)) g.transform.localPosition += Vector3.up * (minY - rendered + .005f);
    }
    Plugin.KeepVisibleLODs(half);
    // Moves the model by -0.75·minY. For example, minY 0.2 places the root at y -0.15.
    half.transform.localPosition = Vector3.down * minY * .75f;
    return half;
  }

  // Keep only the renderers whose meshes were cropped to the lower half.
  static void KeepCroppedBarrel(GameObject model) {
    // A renderer qualifies only if its mesh is readable, non-empty and named by Clip. Clip returns
    // unreadable meshes unchanged, so those never qualify.
    var kept = new List<Renderer>();
    foreach (var f in model.GetComponentsInChildren<MeshFilter>(true)) {
      var r = f.GetComponent<Renderer>();
      if (r && f.sharedMesh && f.sharedMesh.isReadable && f.sharedMesh.vertexCount > 0 &&
          f.sharedMesh.name.EndsWith("_LowerHalf", StringComparison.Ordinal)) kept.Add(r);
    }
    // Assets loaded from an AssetBundle can be non-readable. Never turn an
    // optional cosmetic crop into an exception: retain the original visual.
    if (kept.Count == 0) {
      Plugin.Log.LogWarning("No cropped barrel renderer found; retaining original visual without interrupting world loading.");
      return;
    }
    // LOD groups are removed so that the enabled flags set below alone decide what is drawn.
    foreach (var group in model.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
    foreach (var r in model.GetComponentsInChildren<Renderer>(true)) r.enabled = kept.Contains(r);
    // Also reactivates the objects, because GetComponentsInChildren(true) can return renderers on
    // inactive objects.
    foreach (var r in kept) { r.gameObject.SetActive(true); r.enabled = true; }
  }

  /// <summary>
  /// Expects g to hold three triangle lists, one per submesh, matched to the materials by index.
  /// The new object takes the parent's layer.
  /// </summary>
  internal static GameObject MakeGeometry(RackModel.Geometry g, Transform parent, string name,
                                          params Material[] materials) {
    RackModel.MapBarrelMetalUV(g, 2);
    var mesh = new Mesh { name = name };
    mesh.SetVertices(g.vertices); mesh.SetUVs(0, g.uv); mesh.subMeshCount = 3;
    for (int i = 0; i < 3; i++) mesh.SetTriangles(g.triangles[i], i);
    mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
    var o = new GameObject(name) { layer = parent.gameObject.layer };
    o.transform.SetParent(parent, false);
    o.AddComponent<MeshFilter>().sharedMesh = mesh;
    o.AddComponent<MeshRenderer>().sharedMaterials = materials;
    return o;
  }

  /// <summary>
  /// Returns the horizontal distance from the axis of the vertex whose height is nearest to height.
  /// Ties within 0.002 keep the larger radius. For example, at height 0.3, vertices at 0.300 (r
  /// 0.38) and 0.301 (r 0.40) give 0.40. Returns 0.4 if no vertex is found.
  /// </summary>
  static float BarrelRadius(Transform root, float height) {
    float bestDistance = float.MaxValue, radius = .4f;
    foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
      if (f.sharedMesh && f.sharedMesh.isReadable && !f.gameObject.name.Contains("Resin"))
        foreach (var v in f.sharedMesh.vertices) {
          var p = root.InverseTransformPoint(f.transform.TransformPoint(v));
          float distance = Mathf.Abs(p.y - height), horizontal = new Vector2(p.x, p.z).magnitude;
          if (distance < bestDistance - .002f) { bestDistance = distance; radius = horizontal; }
          else if (Mathf.Abs(distance - bestDistance) < .002f) radius = Mathf.Max(radius, horizontal);
        }
    return radius;
  }

  static void AddDecoration(Transform parent, GameObject barrel, GameObject bronze, float cut) {
    // The bronze material is copied so that scaling its texture leaves the shared prefab material
    // untouched.
    var bronzeMat = new Material(RackModel.Pick(bronze, "bronze")); bronzeMat.mainTextureScale *= .65f;
    var metal = RackModel.BarrelMetal(barrel);
    var stave = new RackModel.Geometry();
    // Six turned studs sit on a 0.37 circle, evenly spaced 60° apart, just under the cut rim.
    for (int i = 0; i < 6; i++) {
      float angle = i * Mathf.PI / 3;
      var p = new Vector3(Mathf.Cos(angle) * .37f, cut - .008f, Mathf.Sin(angle) * .37f);
      stave.Turned(p, new[]{-.055f,-.025f,.006f,.024f,.042f}, new[]{.032f,.039f,.039f,.027f,.009f}, 0);
    }
    // Two hoops sit at 24% and 84% of the cut height measured from the origin. Each is pushed
    // 0.012 outside the measured wall.
    foreach (var relativeHeight in new[] { .24f, .84f }) {
      float height = cut * relativeHeight;
      float radius = BarrelRadius(parent, height) + .012f;
      // Each hoop has 16 segments. Even segments also get a 0.064-tall vertical clamp, and every
      // segment gets a short outward bar whose start alternates between 0.012 and 0.003 out.
      for (int i = 0; i < 16; i++) {
        float a = i * Mathf.PI / 8, b = (i + 1) * Mathf.PI / 8;
        var p0 = new Vector3(Mathf.Cos(a) * radius, height, Mathf.Sin(a) * radius);
        var p1 = new Vector3(Mathf.Cos(b) * radius, height, Mathf.Sin(b) * radius);
        stave.Bar(p0, p1, .018f, 0);
        if (i % 2 == 0) stave.Bar(p0 - Vector3.up * .032f, p0 + Vector3.up * .032f, .039f, 0);
        var outward = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
        float reveal = i % 2 == 0 ? .012f : .003f;
        stave.Bar(p0 + outward * reveal, p0 + outward * (reveal + .014f), .02f, 2);
      }
    }
    // Spigots sit on both x sides at 72% of the cut height. Each has a vertical clamp and a
    // 12-segment elliptical ring (0.095 tall, 0.080 wide) in the yz plane, centred 0.095 below the
    // clamp and 0.026 further out.
    float spigotHeight = cut * .72f;
    float spigotRadius = BarrelRadius(parent, spigotHeight) + .026f;
    foreach (float side in new[] { -1f, 1f }) {
      var clamp = new Vector3(spigotRadius * side, spigotHeight, 0);
      stave.Bar(clamp - Vector3.up * .05f, clamp + Vector3.up * .05f, .066f, 0);
      var valveCenter = clamp + new Vector3(.026f * side, -.095f, 0);
      for (int segment = 0; segment < 12; segment++) {
        float a = segment * Mathf.PI / 6, b = (segment + 1) * Mathf.PI / 6;
        stave.Bar(valveCenter + new Vector3(0, Mathf.Cos(a) * .095f, Mathf.Sin(a) * .080f),
                  valveCenter + new Vector3(0, Mathf.Cos(b) * .095f, Mathf.Sin(b) * .080f),
                  .020f, 2);
      }
    }
    MakeGeometry(stave, parent, "BronzeBarrelDecorations", new[] { bronzeMat, bronzeMat, metal });
    // The shovel is built around the origin and then placed just above the resin, tilted along the
    // given direction and turned -25° about its own axis.
    var tool = new RackModel.Geometry();
    RackModel.AddShovel(tool, Vector3.zero, Vector3.forward);
    tool.Bar(Vector3.up * .3f, Vector3.up * .91f, .024f, 2); tool.Turned(Vector3.zero, new[]{.89f,.92f,.95f,1,1.04f,1.065f}, new[]{.028f,.028f,.019f,.027f,.035f,.007f}, 0);
    var shovel = MakeGeometry(tool, parent, "ResinShovel", new[] { bronzeMat, bronzeMat, metal });
    shovel.transform.localPosition = new Vector3(.18f, cut + .015f, -.12f);
    shovel.transform.localRotation = Quaternion.FromToRotation(Vector3.up, new Vector3(.55f, .80f, .06f).normalized) * Quaternion.Euler(0,-25,0);
    shovel.transform.localScale = Vector3.one * .85f;
  }

  // The resin surface follows the barrel's cut rim: an inner raised ring, an
  // outer ring meeting the barrel wall and a center crest complete the dome.
  static void AddResinSurface(Transform root, GameObject resin, float cut) {
    // Vertices within 0.001 of the cut are the rim points produced by Clip's intersections and
    // caps.
    var source = new List<Vector3>();
    foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
      if (f.sharedMesh && f.sharedMesh.isReadable)
        foreach (var v in f.sharedMesh.vertices) {
          var p = root.InverseTransformPoint(f.transform.TransformPoint(v));
          if (Mathf.Abs(p.y - cut) < .001f) source.Add(p);
        }
    var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
    // Vertex 0 is the crest, 0.14 above the cut. Ring 0 uses indices 1 to 32 and ring 1 uses 33 to
    // 64.
    vertices.Add(new Vector3(0, cut + .14f, 0)); uv.Add(new Vector2(.5f,.5f));
    for (int ring = 0; ring < 2; ring++) for (int i = 0; i < 32; i++) {
      float angle = i * Mathf.PI * 2 / 32;
      var r = new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));
      // For each of the 32 angles, the rim point with the closest polar angle sets the radius. If
      // there are no rim points, it falls back to 0.4.
      float distance = float.MaxValue; var surface = r * .4f;
      foreach (var p in source) {
        float d = Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, Mathf.Atan2(p.z, p.x) * Mathf.Rad2Deg));
        if (d < distance) { distance = d; surface = new Vector3(p.x, 0, p.z); }
      }
      // The inner ring sits at 52% of the rim radius and wobbles ±0.025 around cut+0.07. The outer
      // ring sits at 98%, 0.015 below the cut, against the wall.
      var v = surface * (ring == 0 ? .52f : .98f); v.y = ring == 0 ? cut + .07f + Mathf.Sin(i * 1.7f) * .025f : cut - .015f;
      vertices.Add(v); uv.Add(new Vector2(.5f+v.x,.5f+v.z));
    }
    // A fan joins the crest to the inner ring, and two triangles per step join the inner ring to
    // the outer one. Index n wraps 31 back to 0.
    for (int i = 0; i < 32; i++) { int n = (i+1)%32;
      tris.Add(0); tris.Add(1+n); tris.Add(1+i);
      int a=1+i,b=1+n,c=33+i,d=33+n; tris.Add(a); tris.Add(b); tris.Add(d); tris.Add(a); tris.Add(d); tris.Add(c);
    }
    var mesh = new Mesh { name = "UnevenResinFill" }; mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
    mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
    var surfaceObject = new GameObject("UnevenResinSurface") { layer = root.gameObject.layer };
    surfaceObject.transform.SetParent(root, false); surfaceObject.AddComponent<MeshFilter>().sharedMesh = mesh;
    surfaceObject.AddComponent<MeshRenderer>().sharedMaterial = RackModel.Pick(resin, "resin");
  }

  /// <summary>
  /// For each LOD group, the renderers of the first LOD that has any live renderer are kept enabled
  /// and all others are disabled. The group is then destroyed, so the chosen level shows at every
  /// distance.
  /// </summary>
  internal static GameObject ResinVisual(GameObject resin, Transform parent, string name) {
    var visual = Plugin.Visual(resin, parent, name);
    foreach (var group in visual.GetComponentsInChildren<LODGroup>(true)) {
      var lods = group.GetLODs();
      var visible = new HashSet<Renderer>();
      foreach (var lod in lods) { foreach (var r in lod.renderers) if (r) visible.Add(r); if (visible.Count > 0) break; }
      foreach (var lod in lods) foreach (var r in lod.renderers) if (r) r.enabled = visible.Contains(r);
      UnityEngine.Object.DestroyImmediate(group);
      foreach (var r in visible) r.enabled = true;
    }
    return visual;
  }

  /// <summary>
  /// Moves a point 0.045 toward the vertical axis in root space, for example radius 0.4 to 0.355.
  /// Points within 0.06 of the axis stay where they are. The result is returned in the filter's
  /// local space.
  /// </summary>
  static Vector3 Inset(MeshFilter filter, Transform root, Vector3 position) {
    var p = root.InverseTransformPoint(filter.transform.TransformPoint(position));
    var radial = new Vector3(p.x, 0f, p.z);
    if (radial.magnitude > .06f) p -= radial.normalized * .045f;
    return filter.transform.InverseTransformPoint(root.TransformPoint(p));
  }

  // Clip a runtime mesh copy at the given height in the root's space, keeping
  // the part below the cut.
  static Mesh Clip(MeshFilter filter, Transform root, float cut) {
    // An unreadable mesh comes back unchanged, which is how KeepCroppedBarrel recognises it.
    // Missing normals default to up and missing UVs default to zero.
    var source = filter.sharedMesh; if (!source.isReadable) return source;
    var vertices = source.vertices; var normals = source.normals; var uv = source.uv;
    var newVertices = new List<Vector3>(); var newNormals = new List<Vector3>(); var newUV = new List<Vector2>();
    var newTriangles = new List<int[]>();
    for (int submesh = 0; submesh < source.subMeshCount; submesh++) {
      var triangles = new List<int>();
      int[] old = source.GetTriangles(submesh);
      for (int triangle = 0; triangle < old.Length; triangle += 3) {
        var face = new List<Vertex>();
        for (int i = 0; i < 3; i++) { int n = old[triangle + i];
          face.Add(new Vertex { Position = vertices[n], Normal = normals.Length > n ? normals[n] : Vector3.up,
            UV = uv.Length > n ? uv[n] : Vector2.zero }); }
        var clipped = new List<Vertex>(); var intersection = new List<Vertex>();
        // Each triangle is clipped against the root-space plane y ≤ cut. One corner below gives a
        // triangle, two below give a quad, and none gives nothing. The result is fan-triangulated
        // below.
        for (int i = 0; i < face.Count; i++) {
          var a = face[i]; var b = face[(i + 1) % face.Count];
          float fromY = root.InverseTransformPoint(filter.transform.TransformPoint(a.Position)).y;
          float toY = root.InverseTransformPoint(filter.transform.TransformPoint(b.Position)).y;
          if (fromY <= cut) clipped.Add(a);
          // t comes from root-space heights but interpolates local positions. This is valid
          // because the transform is affine, so the hit lies exactly at the cut.
          if ((fromY <= cut) != (toY <= cut)) { var hit = Vertex.Lerp(a, b, (cut - fromY) / (toY - fromY)); clipped.Add(hit); intersection.Add(hit); }
        }
        int first = newVertices.Count;
        foreach (var v in clipped) { newVertices.Add(v.Position); newNormals.Add(v.Normal); newUV.Add(v.UV); }
        for (int i = 1; i < clipped.Count - 1; i++) { triangles.Add(first); triangles.Add(first + i); triangles.Add(first + i + 1); }
        // Two intersections mean the triangle crossed the cut. Its cut edge gets a flat strip
        // running inward to its inset copy, which gives the wall a visible top.
        if (intersection.Count == 2) {
          // Preserve the cut face with its own cap.
          int capVertices = newVertices.Count;
          var a = intersection[0].Position;
          var b = intersection[1].Position;
          var loop = new[] { a, b, Inset(filter, root, b), Inset(filter, root, a) };
          var capNormal = filter.transform.InverseTransformDirection(root.up).normalized;
          for (int i = 0; i < loop.Length; i++) {
            newVertices.Add(loop[i]); newNormals.Add(capNormal);
            newUV.Add(i is 0 or 3 ? intersection[0].UV : intersection[1].UV);
          }
          // The winding is chosen by comparing the quad's cross product with the up normal, so the
          // strip faces up whatever the order of the edge.
          bool cutCapFacesUp = Vector3.Dot(Vector3.Cross(loop[1] - loop[0], loop[2] - loop[0]), capNormal) > 0f;
          triangles.Add(capVertices); triangles.Add(capVertices + (cutCapFacesUp ? 1 : 2)); triangles.Add(capVertices + (cutCapFacesUp ? 2 : 1));
          triangles.Add(capVertices); triangles.Add(capVertices + (cutCapFacesUp ? 2 : 3)); triangles.Add(capVertices + (cutCapFacesUp ? 3 : 2));
        }
        // An inset copy of the clipped polygon, with flipped normals and reversed winding, forms
        // the inner face of the wall.
        int underside = newVertices.Count;
        foreach (var v in clipped) { newVertices.Add(Inset(filter, root, v.Position)); newNormals.Add(-v.Normal); newUV.Add(v.UV); }
        for (int i = 1; i < clipped.Count - 1; i++) { triangles.Add(underside); triangles.Add(underside + i + 1); triangles.Add(underside + i); }
      }
      newTriangles.Add(triangles.ToArray());
    }
    var mesh = new Mesh { name = source.name + "_LowerHalf" };
    // Beyond 65535 vertices, 16-bit indices cannot address every vertex.
    if (newVertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
    mesh.SetVertices(newVertices); mesh.SetNormals(newNormals); mesh.SetUVs(0, newUV);
    mesh.subMeshCount = newTriangles.Count;
    for (int i = 0; i < newTriangles.Count; i++) mesh.SetTriangles(newTriangles[i], i);
    // Normals were set explicitly, including the cap and inner faces, so they are not
    // recalculated.
    mesh.RecalculateTangents(); mesh.RecalculateBounds();
    return mesh;
  }

  /// <summary>
  /// Lerp renormalises the blended normal, because interpolating two unit vectors shortens the
  /// result.
  /// </summary>
  struct Vertex { internal Vector3 Position, Normal; internal Vector2 UV;
    internal static Vertex Lerp(Vertex a, Vertex b, float t) { return new Vertex {
      Position = Vector3.Lerp(a.Position, b.Position, t), Normal = Vector3.Lerp(a.Normal, b.Normal, t).normalized,
      UV = Vector2.Lerp(a.UV, b.UV, t) }; } }
}
}
