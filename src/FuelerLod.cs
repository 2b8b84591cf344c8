/*
 * Builds distance-based levels of detail for a fueler prefab. It first flattens any LODGroups it
 * finds, keeping only the renderers of the first non-empty level enabled. It then collects the
 * enabled renderers that are shown. Except for the prefab named Plugin.PrefabName, which keeps its
 * renderers as they are, it merges readable meshes per material into one medium and one far mesh.
 * In the far mesh, lump meshes are voxel-simplified by Reduce. A single new LODGroup shows the
 * originals up close, the medium meshes in between and the far meshes beyond that. Any exception
 * undoes the new children and LODGroups and re-enables the collected originals.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace NorleMex {
  internal static class FuelerLod {
    internal static void Build(GameObject prefab) {
      if(!prefab) return;
      var created=new List<GameObject>();
      Renderer[] original=null;
      try{
        foreach(var group in prefab.GetComponentsInChildren<LODGroup>(true)){
          // Picks the live renderers of the first LOD level that has any, so that only the most
          // detailed geometry stays visible once the group is removed.
          var existing=group.GetLODs().Select(l=>l.renderers.Where(r=>r).ToArray()).FirstOrDefault(a=>a.Length>0);
          if(existing==null)continue;
          foreach(var renderer in group.GetLODs().SelectMany(l=>l.renderers).Where(r=>r).Distinct())
            renderer.enabled=existing.Contains(renderer);
          Object.DestroyImmediate(group);
        }
        original=prefab.GetComponentsInChildren<Renderer>(true).Where(r=>r.enabled&&ShownIn(prefab.transform,r.transform)).ToArray();
        // The parent rack and hanging logs are carefully detailed. Consolidating them
        // into lower-material buckets is not guaranteed to match every game material.
        // Coal/Resin/Spilled are disposable geometry, so their rigid meshes can be grouped.
        if(prefab.name==Plugin.PrefabName){
          Plugin.Log.LogInfo(prefab.name+" preserves original rack/log renderers at distance.");
          return;
        }
        var buckets=new Dictionary<Material,List<CombineInstance>>();
        var distant=new Dictionary<Material,List<CombineInstance>>();
        var excluded=new List<Renderer>();
        Dictionary<Mesh,Mesh> reduced=new Dictionary<Mesh,Mesh>();
        int converted=0;
        foreach(var renderer in original){
          var filter=renderer.GetComponent<MeshFilter>();
          var mesh=filter?filter.sharedMesh:null;
          var materials=renderer.sharedMaterials;
          // Renderers that cannot be merged (unreadable mesh, fewer materials than submeshes, or a
          // null material) are kept as they are and added to both the medium and the far levels.
          if(!mesh||!mesh.isReadable||materials.Length<mesh.subMeshCount||materials.Any(m=>!m)){excluded.Add(renderer);continue;}
          converted++;
          // Matrices are taken in prefab-root space because each merged child is parented at the
          // root with an identity local transform.
          Matrix4x4 local=prefab.transform.worldToLocalMatrix*renderer.transform.localToWorldMatrix;
          bool lump=HasLumpParent(renderer.transform);
          Mesh low=mesh;
          // Caches each reduced mesh, so a mesh shared by several lumps is simplified only once.
          if(lump&&!reduced.TryGetValue(mesh,out low)){low=Reduce(mesh);reduced.Add(mesh,low);}
          for(int s=0;s<mesh.subMeshCount;s++){
            var material=materials[s];
            // The medium and far dictionaries are always filled together, so they share the same
            // material keys.
            if(!buckets.ContainsKey(material)){buckets[material]=new List<CombineInstance>();distant[material]=new List<CombineInstance>();}
            buckets[material].Add(new CombineInstance{mesh=mesh,subMeshIndex=s,transform=local});
            distant[material].Add(new CombineInstance{mesh=low,subMeshIndex=s,transform=local});
          }
        }
        // If nothing could be merged, no LODGroup is added, but the flattening done above stays in
        // place.
        if(buckets.Count==0)return;
        var near=new List<Renderer>(excluded);
        var far=new List<Renderer>(excluded);
        foreach(var bucket in buckets){
          near.Add(Combine(prefab,bucket.Key,bucket.Value,"Medium",created));
          far.Add(Combine(prefab,bucket.Key,distant[bucket.Key],"Far",created));
        }
        var lodGroup=prefab.AddComponent<LODGroup>();
        lodGroup.fadeMode=LODFadeMode.None;
        // The originals are used above 12% of screen height, the medium meshes from 4% to 12%, and
        // the far meshes below that. A last level at 0 is never culled.
        lodGroup.SetLODs(new[]{
          new LOD(.12f,original),
          new LOD(.04f,near.ToArray()),
          new LOD(0f,far.ToArray())
        });
        // Throwing here sends control to the rollback below.
        foreach(var level in lodGroup.GetLODs())
          if(level.renderers.Length==0||level.renderers.Any(r=>!r||!r.enabled))
            throw new System.InvalidOperationException("LOD contains missing or manually disabled renderers.");
        lodGroup.RecalculateBounds();
        Plugin.Log.LogInfo(prefab.name+" LOD: "+converted+" readable renderers grouped into "+buckets.Count+" per distance level.");
      }catch(System.Exception e){
        foreach(var g in created)if(g)Object.DestroyImmediate(g);
        // Removes the LODGroup this method added to the root.
        foreach(var group in prefab.GetComponents<LODGroup>())Object.DestroyImmediate(group);
        if(original!=null)foreach(var r in original)if(r)r.enabled=true;
        Plugin.Log.LogWarning("Fueler LOD fallback preserved original visuals: "+e);
      }
    }
    // A renderer under an object switched off within the prefab stays hidden and is left out.
    static bool ShownIn(Transform root,Transform t){
      // The root's own active state is not checked.
      for(;t&&t!=root;t=t.parent)if(!t.gameObject.activeSelf)return false;
      return true;
    }
    static bool HasLumpParent(Transform t){
      for(;t;t=t.parent)
        if(t.name.StartsWith("CoalLump")||t.name.StartsWith("ResinLump")||t.name.StartsWith("Spilled"))return true;
      return false;
    }
    static Renderer Combine(GameObject prefab,Material material,List<CombineInstance> parts,string level,List<GameObject> created){
      // 32-bit indices let a merged mesh go past 65535 vertices.
      var mesh=new Mesh{name=prefab.name+"_"+level,indexFormat=IndexFormat.UInt32};
      // Merges all parts into one submesh and applies each part's matrix.
      mesh.CombineMeshes(parts.ToArray(),true,true);
      mesh.RecalculateBounds();
      // An empty result throws, which leads to the rollback in Build.
      if(mesh.vertexCount==0||mesh.GetIndexCount(0)==0)throw new System.InvalidOperationException("Combined LOD mesh is empty.");
      var child=new GameObject("IAF_LOD_"+level);created.Add(child);
      child.layer=prefab.layer;child.transform.SetParent(prefab.transform,false);
      child.AddComponent<MeshFilter>().sharedMesh=mesh;
      var renderer=child.AddComponent<MeshRenderer>();
      renderer.sharedMaterial=material;renderer.enabled=true;
      return renderer;
    }
    static Mesh Reduce(Mesh source){
      // Coal/resin lumps are disposable and often small. A voxel budget of one
      // tenth of the largest bounds axis collapses distant variants while preserving
      // silhouette, without affecting UVs or game collision.
      if(source.vertexCount<100||source.subMeshCount!=1)return source;
      var vertices=source.vertices;var uv=source.uv;
      // For bounds of 0.5×0.2×0.3 the cell is 0.05, giving about ten cells along the longest axis.
      float cell=Mathf.Max(source.bounds.size.x,Mathf.Max(source.bounds.size.y,source.bounds.size.z))/10f;
      if(cell<=0)return source;
      var map=new Dictionary<Vector3Int,int>();var nVertices=new List<Vector3>();var nUv=new List<Vector2>();
      var remap=new int[vertices.Length];
      for(int i=0;i<vertices.Length;i++){
        var grid=vertices[i]/cell;var key=new Vector3Int(Mathf.RoundToInt(grid.x),Mathf.RoundToInt(grid.y),Mathf.RoundToInt(grid.z));
        // The first vertex that lands in a cell keeps its position and UV for all vertices that
        // snap there. A mesh without matching UVs gets zeros.
        if(!map.TryGetValue(key,out int id)){id=nVertices.Count;map.Add(key,id);nVertices.Add(vertices[i]);nUv.Add(uv.Length==vertices.Length?uv[i]:Vector2.zero);}
        remap[i]=id;
      }
      var old=source.triangles;var triangles=new List<int>();
      // Triangles whose corners snapped into fewer than three distinct cells are dropped.
      for(int i=0;i<old.Length;i+=3){int a=remap[old[i]],b=remap[old[i+1]],c=remap[old[i+2]];if(a!=b&&b!=c&&a!=c){triangles.Add(a);triangles.Add(b);triangles.Add(c);}}
      // Keeps the source if fewer than four triangles would remain or if nothing was removed.
      if(triangles.Count<12||triangles.Count>=old.Length)return source;
      var mesh=new Mesh{name=source.name+"_Distant"};mesh.SetVertices(nVertices);mesh.SetUVs(0,nUv);mesh.SetTriangles(triangles,0);
      // Normals are recalculated because the merged vertices carry none, and tangents are then
      // derived from those normals and the UVs.
      mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();return mesh;
    }
  }
}
