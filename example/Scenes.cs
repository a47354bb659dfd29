// The engine's part: builds the student's and the instructor's scenes as Unity would load them, then runs their contexts.
using System;
using AGXUnity.Collide;
using AGXUnity.Model;
using Mock;
using SimuZen.Services;
using SimuZen.Services.DeformableTerrains;
using DeformableTerrain = AGXUnity.Model.DeformableTerrain;
using SimuZen.Vehicles;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using VehicleDynamics;
using VehicleDynamics.AGX;
using Zenject;

/// <summary>
/// Builds a student or instructor scene in code and reads terrain heights back from it. Build makes
/// a new named scene active and adds a flat terrain, the wheel loader and one side-specific object
/// to it. It then adds the installer and a SceneContext and runs that context, and the returned
/// Side keeps the scene, context, terrain and vehicles. Side.Service reactivates the scene before
/// resolving from the context. WorldHeight converts the Unity heightmap back into world metres, and
/// Dig lowers a square block of the terrain's native heights directly.
/// </summary>
public class Side
{
    public Scene Scene;
    public SceneContext Context;
    public DeformableTerrain Terrain;
    /// <summary>
    /// RemoteVehicle is set only on the instructor side and stays null on the student side.
    /// </summary>
    public GameObject Vehicle, RemoteVehicle;
    /// <summary>The side's terrain service; its scene becomes the active one, as for a call from that simulator's UI.</summary>
    public DeformableTerrainAGXService Service
    {
        get
        {
            SceneManager.SetActiveScene(Scene);
            // Resolves from this side's own container, where the installer binds the service
            // AsSingle, so each side has its own instance.
            return Context.Container.Resolve<DeformableTerrainAGXService>();
        }
    }

    /// <summary>The world height of the terrain surface at native vertex (x, y), to the millimetre.</summary>
    public float WorldHeight(int x, int y)
    {
        var data = Terrain.TerrainData;
        var res = data.heightmapResolution;
        // Native vertex (x, y) reads heightmap cell (res - 1 - x, res - 1 - y), so with res 33
        // vertex (12, 12) reads cell (20, 20). The normalized value is scaled by size.y and offset
        // by the terrain's y. At the start both sides give 30: the student gives 0 + 0.75 × 40 and
        // the instructor 20 + 0.25 × 40.
        return MathF.Round(Terrain.transform.position.y + data.GetHeights(res - 1 - x, res - 1 - y, 1, 1)[0, 0] * data.size.y, 3);
    }
}

public static class Scenes
{
    /// <summary>
    /// With 33 samples across 32 m, heightmap samples sit 1 m apart.
    /// </summary>
    public static int Resolution = 33;
    public const float MaximumDepth = 10, TerrainHeight = 40;

    public static Side Build(SimulatorModes.Mode mode)
    {
        var side = new Side { Scene = SceneManager.CreateScene(mode.ToString()) };
        // New GameObjects go into the active scene, so everything created below lands in this
        // side's scene.
        SceneManager.SetActiveScene(side.Scene);
        // The instructor's copy receives heights less 2 x MaximumDepth / size.y, so it stands 2 x MaximumDepth higher.
        var instructor = mode == SimulatorModes.Mode.Instructor;
        // With MaximumDepth 10 and TerrainHeight 40 the offset is 2 × 10 / 40 = 0.5, which gives
        // 0.75 for the student and 0.25 for the instructor.
        side.Terrain = BuildTerrain(instructor ? 2 * MaximumDepth : 0, instructor ? 0.25f : 0.75f);
        // (16, 16) is the middle of the 32 m terrain, and 30.5 puts the vehicle 0.5 m above the 30
        // m surface.
        side.Vehicle = BuildVehicle("WheelLoader", new Vector3(16, 30.5f, 16));
        side.Vehicle.AddComponent<UserVehicle>();
        side.Vehicle.AddComponent<NetworkIdentity>();
        // The instructor also gets a PI_WheelLoader carrying RemoteVehicleHelper, the type that
        // VehicleService looks up. The student gets an UnloadZoneChecker instead.
        if (instructor)
            side.RemoteVehicle = BuildVehicle("PI_WheelLoader", new Vector3(8, 30.5f, 8)).AddComponent<RemoteVehicleHelper>().gameObject;
        else
            new GameObject("UnloadZone").AddComponent<UnloadZoneChecker>();
        new GameObject("SceneAGX").AddComponent<SceneAGX>();

        var contextObject = new GameObject("SceneContext");
        // simulatorMode is set before Run because InstallBindings reads it to build the mode
        // object.
        contextObject.AddComponent<JALTALORMonoInstaller>().simulatorMode = mode;
        side.Context = contextObject.AddComponent<SceneContext>();
        side.Context.Run();
        return side;
    }

    private static DeformableTerrain BuildTerrain(float y, float height)
    {
        var go = new GameObject("Terrain1") { layer = LayerMask.NameToLayer("P_Ground") };
        go.transform.position = new Vector3(0, y, 0);
        var data = new TerrainData { heightmapResolution = Resolution, size = new Vector3(32, TerrainHeight, 32) };
        var heights = new float[Resolution, Resolution];
        // Fills the grid flat: i / Resolution is the row and i % Resolution is the column, so i =
        // 34 writes [1, 1].
        for (var i = 0; i < Resolution * Resolution; i++) heights[i / Resolution, i % Resolution] = height;
        data.SetHeights(0, 0, heights);
        go.AddComponent<Terrain>().terrainData = data;
        go.AddComponent<TerrainCollider>();
        go.AddComponent<HeightField>();
        // Id 1 is the value Program passes to ResetDeformableTerrainHeights.
        go.AddComponent<DeformableTerrainDescriptor>().TerrainId = 1;
        var terrain = go.AddComponent<DeformableTerrain>();
        terrain.MaximumDepth = MaximumDepth;
        return terrain;
    }

    private static GameObject BuildVehicle(string name, Vector3 position)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("P_UserVehicle") };
        go.transform.position = position;
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(2, 1, 4);
        var sand = new GameObject("SandAmount");
        var shovel = new GameObject("Shovel").AddComponent<DeformableTerrainShovel>();
        sand.transform.SetParent(go.transform);
        shovel.transform.SetParent(go.transform);
        // Adds one shovel entry whose sand object and shovel are children of the vehicle. Program
        // reads it as shovels[0].
        go.AddComponent<ShovelDescriptor>().shovels = new[] { new ShovelParameters { SandAmountGO = sand, deformableTerrainShovel = shovel } };
        go.AddComponent<BucketManager>();
        go.AddComponent<ShovelManager>();
        go.AddComponent<BucketParticlesDetector>();
        go.AddComponent<MockWheelLoaderInput>();
        go.AddComponent<WheelLoaderDriveTrain>();
        go.AddComponent<WheelLoaderXEController>();
        go.AddComponent<XEGearBox>();
        go.AddComponent<XEThrottle>();
        go.AddComponent<XEBrakes>();
        go.AddComponent<WheelLoaderInputManager>();
        return go;
    }

    /// <summary>Digs a block of side x side native vertices by depth metres, as a shovel would.</summary>
    public static void Dig(DeformableTerrain terrain, int side, double depth)
    {
        for (var x = 0; x < side; x++)
            for (var y = 0; y < side; y++)
            {
                // The block starts at vertex (10, 10), so side 6 covers (10, 10) through (15, 15),
                // which is 36 vertices.
                var vertex = new agx.Vec2i(10 + x, 10 + y);
                // Each height is read and then written back, so digs add up: two 1 m digs lower
                // the block by 2 m.
                terrain.Native.setHeight(vertex, terrain.Native.getHeight(vertex) - depth);
            }
    }
}
