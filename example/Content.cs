// The game's content that the plugin and the commands use: items, the hammer's build table and the
// vanilla prefabs, made as plain cubes with named materials under an inactive root, as prefabs are.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NorleMex.Host
{
    /// <summary>
    /// Everything is built in the constructor, in an order the lookups depend on. Items come first,
    /// because Piece costs and fuels find their ItemDrop by name through Item. Item and
    /// Prefabs.First throw InvalidOperationException for a name that is not listed yet. The
    /// hammer's table is filled last, from prefabs made earlier.
    /// </summary>
    internal sealed class Content
    {
        /// <summary>
        /// Items holds only the item models. Prefabs holds every piece plus the three stack models,
        /// and Game hands both lists to ObjectDB and ZNetScene.
        /// </summary>
        internal readonly List<GameObject> Items = new List<GameObject>(), Prefabs = new List<GameObject>();
        internal PieceTable Hammer;
        /// <summary>
        /// Every model is parented here, so components added under this inactive root do not wake
        /// until Instantiate makes an active copy.
        /// </summary>
        readonly GameObject root = new GameObject("_Prefabs");
        /// <summary>
        /// One shader serves all materials. Each Model call still makes its own Material, whose
        /// name is just the material key.
        /// </summary>
        readonly Shader shader = Shader.Find("Standard");
        /// <summary>
        /// A single cube mesh is shared, through sharedMesh, by every model and child.
        /// </summary>
        readonly Mesh cube = Cube();

        internal Content()
        {
            // The root is switched off before any child is added, so no component added later is
            // woken under it.
            root.SetActive(false);
            // Each tuple is the prefab name, its localization token, its max stack size and a
            // material name. For example, Hammer stacks to 1 and Coal to 50.
            foreach (var (name, token, stack, material) in new[] {
                ("Wood", "$item_wood", 50, "wood"), ("RoundLog", "$item_roundlog", 50, "wood"), ("FineWood", "$item_finewood", 50, "wood"),
                ("Iron", "$item_iron", 30, "iron"), ("Bronze", "$item_bronze", 30, "bronze"), ("BarrelRings", "$item_barrelrings", 10, "iron"),
                ("Resin", "$item_resin", 50, "resin"), ("Coal", "$item_coal", 50, "coal"), ("Guck", "$item_guck", 50, "guck"),
                ("GreydwarfEye", "$item_greydwarfeye", 50, "eye"), ("Hammer", "$item_hammer", 1, "wood"), ("AxeBronze", "$item_axe_bronze", 1, "bronze") })
            {
                var item = Model(name, material).AddComponent<ItemDrop>();
                item.m_itemData.m_shared.m_name = token;
                item.m_itemData.m_shared.m_maxStackSize = stack;
                Items.Add(item.gameObject);
            }
            // The piece table is itself a model under the root. The Hammer item must already be in
            // Items, or the Item call on the next line throws.
            Hammer = Model("_HammerPieceTable", "wood").AddComponent<PieceTable>();
            Item("Hammer").m_itemData.m_shared.m_buildPieces = Hammer;

            // Piece resolves ("Wood", 10) through Item("Wood"), which is why this comes after the
            // item loop.
            var chest = Piece("piece_chest_wood", "$piece_chestwood", "wood", ("Wood", 10));
            chest.AddComponent<BoxCollider>(); chest.AddComponent<Animator>();
            var container = chest.AddComponent<Container>();
            container.m_name = "$piece_chestwood"; container.m_width = 5; container.m_height = 2;
            chest.AddComponent<WearNTear>().m_new = Child(chest, "New", "wood");
            Piece("piece_chest_barrel", "$piece_chestbarrel", "barrelplayer", ("Wood", 10));
            // These stacks are plain models with no ZNetView, Piece or cost. They are added to
            // Prefabs by hand so that ZNetScene can still hand them out by name.
            foreach (var (name, material) in new[] { ("wood_stack", "wood"), ("bar_iron_stack", "iron"), ("bar_bronze_stack", "bronze") })
                Prefabs.Add(Model(name, material));
            var workbench = Piece("piece_workbench", "$piece_workbench", "wood", ("Wood", 10)).AddComponent<CraftingStation>();
            workbench.m_name = "$piece_workbench";
            // The marker is a child model carrying a 20-unit CircleProjector, and it is switched
            // off until something shows it.
            workbench.m_areaMarker = Child(workbench.gameObject, "AreaMarker", "projector_orange");
            workbench.m_areaMarker.AddComponent<CircleProjector>().m_radius = 20;
            workbench.m_areaMarker.SetActive(false);
            Piece("forge", "$piece_forge", "stone", ("Wood", 4)).AddComponent<CraftingStation>().m_name = "$piece_forge";

            // Each tuple is the name, token, fuel item name, max fuel and seconds per fuel. Every
            // one is built as a stone piece costing 5 Wood. For example, piece_groundtorch_wood
            // burns Resin, holds 4 and uses one unit per 10000 seconds.
            foreach (var (name, token, fuel, max, seconds) in new[] {
                ("fire_pit", "$piece_firepit", "Wood", 10f, 5000f), ("fire_pit_iron", "$piece_firepit_iron", "Wood", 10f, 5000f),
                ("hearth", "$piece_hearth", "Wood", 20f, 5000f), ("bonfire", "$piece_bonfire", "Wood", 10f, 5000f),
                ("piece_groundtorch_wood", "$piece_groundtorchwood", "Resin", 4f, 10000f), ("piece_groundtorch", "$piece_groundtorch", "Resin", 6f, 20000f),
                ("piece_walltorch", "$piece_walltorch", "Resin", 6f, 20000f), ("piece_jackoturnip", "$piece_jackoturnip", "Resin", 6f, 20000f),
                ("piece_snowlantern", "$piece_snowlantern", "Resin", 6f, 20000f), ("piece_groundtorch_green", "$piece_groundtorchgreen", "Guck", 6f, 20000f),
                ("piece_groundtorch_blue", "$piece_groundtorchblue", "GreydwarfEye", 6f, 20000f), ("piece_brazierfloor01", "$piece_brazierfloor01", "Coal", 5f, 5000f),
                ("piece_brazierceiling01", "$piece_brazierceiling01", "Coal", 5f, 5000f), ("piece_brazierfloor02", "$piece_brazierfloor02", "GreydwarfEye", 5f, 5000f) })
            {
                var fire = Piece(name, token, "stone", ("Wood", 5)).AddComponent<Fireplace>();
                // The fuel name must match an entry in Items, such as Guck or GreydwarfEye.
                fire.m_name = token; fire.m_fuelItem = Item(fuel); fire.m_maxFuel = max; fire.m_secPerFuel = seconds;
            }
            var oven = Piece("piece_oven", "$piece_oven", "stone", ("Wood", 5)).AddComponent<CookingStation>();
            oven.m_name = "$piece_oven"; oven.m_fuelItem = Item("Wood");
            // The oven takes fuel through this child switch, and Game.Target aims hover and use at
            // it instead of at the oven.
            oven.m_addFuelSwitch = Child(oven.gameObject, "fuel_switch", "wood").AddComponent<Switch>();
            var tub = Piece("piece_bathtub", "$piece_bathtub", "wood", ("Wood", 5)).AddComponent<Smelter>();
            tub.m_name = "$piece_bathtub"; tub.m_fuelItem = Item("Wood");
            tub.m_addWoodSwitch = Child(tub.gameObject, "add_wood", "wood").AddComponent<Switch>();
            // Only these three prefabs go on the hammer, in this array's order rather than
            // creation order.
            Hammer.m_pieces.AddRange(new[] { "piece_workbench", "piece_chest_wood", "fire_pit" }.Select(n => Prefabs.First(p => p.name == n)));
        }

        /// <summary>
        /// Returns the first item model with that exact name and its ItemDrop. An unknown name
        /// throws InvalidOperationException.
        /// </summary>
        internal ItemDrop Item(string name) => Items.First(i => i.name == name).GetComponent<ItemDrop>();

        /// <summary>
        /// Passing false to SetParent keeps the local position at zero, so every model sits at the
        /// root's origin.
        /// </summary>
        GameObject Model(string name, string material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = cube;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader) { name = material };
            return go;
        }

        /// <summary>
        /// The child is made under the root like any model and then moved under the parent, keeping
        /// a zero local offset.
        /// </summary>
        GameObject Child(GameObject parent, string name, string material)
        {
            var child = Model(name, material);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        /// <summary>A buildable network prefab: its view first, as the game's prefabs have it.</summary>
        GameObject Piece(string name, string token, string material, params (string item, int amount)[] cost)
        {
            // Each cost tuple becomes a Requirement holding that item's ItemDrop, so a piece with
            // no tuples gets an empty resource array.
            var go = Model(name, material);
            go.AddComponent<ZNetView>();
            var piece = go.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = Item(c.item), m_amount = c.amount }).ToArray();
            go.AddComponent<WearNTear>();
            Prefabs.Add(go);
            return go;
        }

        /// <summary>
        /// Builds 24 vertices, four for each of the six faces, rather than 8, so that every face
        /// keeps its own normal and UVs. The faces form 12 triangles.
        /// </summary>
        static Mesh Cube()
        {
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            foreach (var normal in new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, -Vector3.forward })
            {
                // u is Vector3.right for the up and down faces and Vector3.up for the others, and
                // v is normal × u. For the up face, Cross((0,1,0),(1,0,0)) gives v = (0,0,-1).
                Vector3 u = Math.Abs(normal.y) > 0 ? Vector3.right : Vector3.up, v = Vector3.Cross(normal, u);
                int start = vertices.Count;
                foreach (var (a, b) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    // Each corner is (normal ± u ± v) / 2, a corner of a unit cube centred on the
                    // origin. For the up face with a = b = -1 this gives (-0.5, 0.5, 0.5). The UV
                    // (a+1)/2 uses integer division, giving exactly 0 or 1.
                    vertices.Add((normal + u * a + v * b) * .5f); normals.Add(normal); uvs.Add(new Vector2((a + 1) / 2, (b + 1) / 2));
                }
                // Each quad is split into the triangles (0,1,2) and (0,2,3) of its four vertices.
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            var mesh = new Mesh { name = "Cube" };
            mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0);
            // Bounds are computed from the vertices once all buffers are set.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
