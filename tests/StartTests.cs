/*
 * Starts the host in fresh roots and checks loading and the build pieces. It checks the config
 * file written on load, values edited between runs, and the carry-over from the older section. It
 * also checks piece costs, the capacity cap, and the menu following the show setting. Two in-game
 * checks cover the mesh used at the furthest distance and barrel models built from meshes that can
 * no longer be read.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static NorleMex.Tests.HostRun;

namespace NorleMex.Tests;

/// <summary>Jobs 1 to 3: loading, the pieces and the build menu.</summary>
public class StartTests
{
    [Fact]
    public void LoadWritesTheConfigAndUsesValuesEditedBeforeStart()
    {
        string root = Root();
        // An empty script only loads, so the log holds just the load line, and the config file now
        // exists for the edit below.
        string output = Output("", root: root);
        Assert.Contains("[Info   :Immersive Auto Fuelers] Immersive Auto Fuelers 1.1.1 loaded.", output);
        string file = Path.Combine(root, "config", "altarel.valheim.immersiveautofuelers.cfg");
        string config = File.ReadAllText(file);
        foreach (var section in new[] { "[Firewood Rack]", "[Lamplighters Barrel]", "[Brazier Scuttle]", "[Diagnostics]" })
            Assert.Contains(section, config);
        // The same root is reused for a second run, so the radius edited in the file, 12 becoming
        // 20, must show in the menu text.
        File.WriteAllText(file, config.Replace("Fuel radius = 12", "Fuel radius = 20"));
        Assert.Contains("within 20 m", Answer(Output("menu", root: root), "menu"));
    }

    [Fact]
    public void TheOlderWoodKeeperSectionCarriesOverToTheRack()
    {
        string root = Root();
        string file = Path.Combine(root, "config", "altarel.valheim.immersiveautofuelers.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // Only the older section exists, holding a hidden menu flag and a radius of 30; the rack
        // must pick up both.
        File.WriteAllText(file, "[Wood Keeper]\n\nShow in build menu = false\n\nFuel radius = 30\n");
        string output = Output("menu; set Firewood Rack/Show in build menu=true; ghost piece_privozo; settings", root: root);
        // The menu runs before the set command, so the carried-over false still hides the rack
        // here.
        Assert.DoesNotContain("piece_privozo:", Answer(output, "menu"));
        Assert.Equal("circle: 30", Answer(output, "ghost piece_privozo"));
        // Once carried over, the old section is gone from both the settings list and the file,
        // while the radius of 30 stays in the file.
        Assert.DoesNotContain("Wood Keeper", Answer(output, "settings") + File.ReadAllText(file));
        Assert.Contains("Fuel radius = 30", File.ReadAllText(file));
    }

    [Fact]
    public void ThePiecesAreBuiltWithTheirCostsAndCanBePlaced()
    {
        // Placed objects are numbered in order, so the scuttle is #3; adding 400 Coal leaves 300,
        // the scuttle's cap.
        string output = Output("menu; place piece_privozo 0 0; place piece_iaf_lamplighter_barrel 3 0; place piece_iaf_brazier_scuttle 6 0; add #3 Coal 400; show #3");
        string menu = Answer(output, "menu");
        Assert.Contains("piece_privozo: Firewood Rack [enabled] 30 Wood, 6 Iron, 3 Bronze at forge", menu);
        Assert.Contains("piece_iaf_lamplighter_barrel: Lamplighter's Barrel [enabled] 1 BarrelRings, 12 Wood, 3 Bronze, 25 Resin at forge", menu);
        Assert.Contains("piece_iaf_brazier_scuttle: Brazier Scuttle [enabled] 4 Bronze, 2 Iron, 25 Coal at forge", menu);
        Assert.Contains("#3 piece_iaf_brazier_scuttle", output);
        Assert.Equal("#3: 300 Coal", Answer(output, "show #3"));
    }

    [Theory]
    [InlineData("Firewood Rack", "piece_privozo:")]
    [InlineData("Lamplighters Barrel", "piece_iaf_lamplighter_barrel:")]
    [InlineData("Brazier Scuttle", "piece_iaf_brazier_scuttle:")]
    public void TheMenuFollowsTheSettingAtRunTime(string section, string piece)
    {
        // Each piece is hidden and then shown again during one run; index 1 reads the second menu.
        string output = Output($"set {section}/Show in build menu=false; menu; set {section}/Show in build menu=true; menu");
        Assert.DoesNotContain(piece, Answer(output, "menu"));
        Assert.Contains(piece, Answer(output, "menu", 1));
    }

    [Fact]
    public void ModelsLeaveHiddenLumpsOutOfTheDistantMeshAndKeepUnreadableBarrelsInPlace()
    {
        InProcess(game =>
        {
            var scene = ZNetScene.instance;
            var root = new GameObject("piece_test");
            Plugin.Visual(scene.GetPrefab("Coal"), root.transform, "CoalLump0");
            // The spilled lump is inactive, so only the one visible lump may end up in the far
            // mesh.
            Plugin.Visual(scene.GetPrefab("Coal"), root.transform, "SpilledCoal0").SetActive(false);
            FuelerLod.Build(root);
            // LOD index 2 must hold exactly one renderer, whose merged mesh has the same vertex
            // count as a single Coal mesh.
            var far = root.GetComponent<LODGroup>().GetLODs()[2].renderers.Single().GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(scene.GetPrefab("Coal").GetComponent<MeshFilter>().sharedMesh.vertexCount, far.vertexCount);

            var barrel = UnityEngine.Object.Instantiate(scene.GetPrefab("piece_chest_barrel"));
            // UploadMeshData(true) makes every barrel mesh unreadable from scripts, and building
            // the model must still cope with this.
            foreach (var filter in barrel.GetComponentsInChildren<MeshFilter>(true)) filter.sharedMesh.UploadMeshData(true);
            var model = BucketModel.Create(root.transform, barrel, null, scene.GetPrefab("bar_bronze_stack"), scene.GetPrefab("Resin"));
            // The model must stay at its parent's origin, with every vertex finite, rather than
            // being moved by bounds it could not read.
            Assert.Equal(Vector3.zero, model.transform.localPosition);
            Assert.All(model.GetComponentsInChildren<MeshFilter>(true).SelectMany(f => f.sharedMesh.vertices.Select(f.transform.TransformPoint)),
                p => Assert.True(float.IsFinite(p.x + p.y + p.z)));
        });
    }
}
