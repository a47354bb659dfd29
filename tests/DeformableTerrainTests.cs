/*
 * Exercises the deformable terrain service by building student, instructor and replay scenes in
 * one process and stepping them with Engine.RunFrame. The tests then check heights, wiring,
 * network sync, resets, the vertex codec and file output. Each test gets a fresh instance whose
 * constructor clears engine state, sets a resolution of 33 and subscribes to log messages, which
 * the byte-limit and reset tests search. Connected builds a student and an instructor and runs two
 * frames; DigAndStep digs one side's terrain and runs a frame so the change can reach the other
 * side. Untouched ground reads 30 through WorldHeight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimuZen.Configuration;
using SimuZen.Services;
using SimuZen.Services.DeformableTerrains;
using SimuZen.Services.Network;
using SimuZen.Services.Network.Messages;
using SimuZen.Vehicles;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using VehicleDynamics;
using Xunit;
using Zenject;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Engine, SceneManager, Input and Application keep static state, so parallel tests are turned off
/// for the assembly, and xUnit runs the constructor for each test on a new instance.
/// </summary>
public class DeformableTerrainTests : IDisposable
{
    /// <summary>
    /// Messages from Application.logMessageReceived, in the order they were logged.
    /// </summary>
    private readonly List<string> logs = new();

    public DeformableTerrainTests()
    {
        // Clears the scenes, queued deliveries and coroutines that a previous test left before
        // anything is built.
        Engine.Reset();
        Scenes.Resolution = 33;
        // ProductInstallerBindsByAlgorixEnabled points this static path at a temporary folder, so
        // each test sets it back.
        Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        Application.logMessageReceived += Log;
    }

    /// <summary>
    /// Unsubscribing keeps a finished test's instance off the static event, so its list stops
    /// growing.
    /// </summary>
    public void Dispose() => Application.logMessageReceived -= Log;
    private void Log(string message, string stackTrace, LogType type) => logs.Add(message);

    private static (Side student, Side instructor) Connected()
    {
        var student = Scenes.Build(SimulatorModes.Mode.Student);
        var instructor = Scenes.Build(SimulatorModes.Mode.Instructor);
        // Start runs in the first frame. RunFrame copies the delivery queue before running it, so
        // messages queued during this frame's deliveries wait for the second frame.
        Engine.RunFrame();
        Engine.RunFrame();
        return (student, instructor);
    }

    private static void DigAndStep(Side side, int size, double depth = 1)
    {
        Scenes.Dig(side.Terrain, size, depth);
        // This frame gives the services their FixedUpdate and Update and delivers queued messages,
        // so both sides can be checked right after the dig.
        Engine.RunFrame();
    }

    [Fact]
    public void StudentStartWiresTerrainsShovelsAndVehicleAndRefusesASecondInstance()
    {
        var student = Scenes.Build(SimulatorModes.Mode.Student);
        Engine.RunFrame();
        var service = student.Service;
        var terrain = student.Terrain;
        Assert.True(service.IsServiceReady);
        Assert.Equal((1, 1, 1), (service.GetDeformableTerrains().Count, service.GetHeightFields().Count, service.GetUnloadZoneCheckers().Count));
        Assert.Equal(2, terrain.GetProperties().soilParticleSizeScaling);
        Assert.Equal("SandMaterial", terrain.TerrainMaterial.name);
        Assert.Equal(Math.PI / 12, terrain.Native.getTerrainMaterial().getBulkProperties().deltaReposeAngle, 5);
        Assert.Equal(1.05, terrain.Native.compaction);
        var shovel = student.Vehicle.GetComponent<ShovelDescriptor>().shovels[0];
        Assert.False(shovel.SandAmountGO.activeSelf);
        Assert.Equal(new[] { shovel.deformableTerrainShovel }, terrain.Shovels);
        Assert.Same(terrain, student.Vehicle.GetComponent<BucketManager>().Terrain);
        Assert.Same(terrain, student.Vehicle.GetComponent<ShovelManager>().Terrain);
        Assert.Same(terrain, student.Vehicle.GetComponent<AGXParticlesDetector>().terrain);
        Assert.Same(student.Vehicle.GetComponent<BucketManager>(), service.GetUserLoadManager());

        // A new GameObject joins the active scene, so the second service is made in the student's
        // scene, where the first one already runs.
        SceneManager.SetActiveScene(student.Scene);
        var second = student.Context.Container.InstantiateComponent<DeformableTerrainAGXService>(new GameObject("Second"));
        SimZenServiceError? error = null;
        second.OnServiceFailed += (_, e, _, _) => error = e;
        second.InitializeInScene(JALTALORMonoInstaller.Configuration);
        Assert.Equal(SimZenServiceError.BasicError_InstanceTwice, error);
        Assert.False(second.IsServiceReady);
    }

    [Fact]
    public void InstructorStartWiresThePIVehicleAndSendsItsVehicleNetIdToTheStudent()
    {
        var (student, instructor) = Connected();
        Assert.True(instructor.Service.IsServiceReady);
        Assert.Same(instructor.Terrain, instructor.RemoteVehicle.GetComponent<BucketManager>().Terrain);
        Assert.Same(instructor.Terrain, instructor.RemoteVehicle.GetComponent<AGXParticlesDetector>().terrain);
        Assert.Contains(instructor.RemoteVehicle.GetComponent<ShovelDescriptor>().shovels[0].deformableTerrainShovel, instructor.Terrain.Shovels);
        // The student looked the instructor's vehicle up by its net id and handed it the student's terrain.
        Assert.Same(student.Terrain, instructor.Vehicle.GetComponent<ShovelManager>().Terrain);
        Assert.Same(student.Terrain, instructor.Vehicle.GetComponent<AGXParticlesDetector>().terrain);
    }

    [Fact]
    public void ReplayStartAddsTheReplayedVehiclesShovelsToTheTerrains()
    {
        var replay = Scenes.Build(SimulatorModes.Mode.Replay);
        Engine.RunFrame();
        Assert.True(replay.Service.IsServiceReady);
        Assert.Equal(new[] { replay.Vehicle.GetComponent<ShovelDescriptor>().shovels[0].deformableTerrainShovel }, replay.Terrain.Shovels);
    }

    [Fact]
    public void InstructorTerrainFollowsInitialStatusStepChangesAndResets()
    {
        var student = Scenes.Build(SimulatorModes.Mode.Student);
        Engine.RunFrame();
        DigAndStep(student, 6);
        var instructor = Scenes.Build(SimulatorModes.Mode.Instructor);
        Engine.RunFrame();
        Engine.RunFrame();
        // The instructor is built after the first dig and already shows 29 after its two frames,
        // while (0, 0), outside the dig, stays at 30.
        Assert.Equal(29, student.WorldHeight(12, 12));
        Assert.Equal(29, instructor.WorldHeight(12, 12));
        Assert.Equal(30, instructor.WorldHeight(0, 0));

        DigAndStep(student, 6);
        Assert.Equal(28, instructor.WorldHeight(12, 12));
        // A dig while that step's send waits follows after the interval, and the instructor's collider takes it.
        DigAndStep(student, 6);
        // The waiting send goes out within these five frames and takes the instructor from 28 to
        // 27.
        for (var i = 0; i < 5; i++) Engine.RunFrame();
        Assert.Equal(27, instructor.WorldHeight(12, 12));
        // Raycast finds colliders through FindObjectsOfType, which looks only in the active scene.
        SceneManager.SetActiveScene(instructor.Scene);
        // Cast from 27.5 with a reach of 1, the ray hits only if the collider surface there lies
        // between 26.5 and 27.5, so the collider holds 27 and not the older 28.
        Assert.True(Physics.Raycast(new Vector3(20, 27.5f, 20), Vector3.down, out _, 1, LayerMask.GetMask("P_Ground")));

        // The vehicle is moved off the terrain, because a reset is refused while the vehicle
        // stands on it; after the reset, heights return to 30 on both sides.
        student.Vehicle.transform.position = new Vector3(100, 30.5f, 100);
        student.Service.ResetDeformableTerrainHeights(1);
        Engine.RunFrame();
        Assert.Equal(30, student.WorldHeight(12, 12));
        Assert.Equal(30, instructor.WorldHeight(12, 12));
    }

    [Fact]
    public void StepsOfThirtyVerticesOrFewerOrOverTheByteLimitAreNotSent()
    {
        var (student, instructor) = Connected();
        // A dig of size 5 changes the student's terrain but is not sent, unlike size 6, so the
        // instructor stays at 30.
        DigAndStep(student, 5);
        Assert.Equal(29, student.WorldHeight(12, 12));
        Assert.Equal(30, instructor.WorldHeight(12, 12));

        // Reset drops the first pair's scenes; the log handler from the constructor stays
        // subscribed, so the later message is still caught.
        Engine.Reset();
        Scenes.Resolution = 65;
        (student, instructor) = Connected();
        // Seed 1 makes the heights repeat on every run; all 65 × 65 = 4225 vertices change, the
        // compressed step exceeds 8000 bytes, and it is logged and not sent.
        var random = new Random(1);
        for (var x = 0; x < 65; x++)
            for (var y = 0; y < 65; y++)
                student.Terrain.Native.setHeight(new agx.Vec2i(x, y), random.NextDouble());
        Engine.RunFrame();
        Assert.Contains(logs, l => l.StartsWith("Compressed vertices length over 8000 bytes"));
        Assert.Equal(30, instructor.WorldHeight(12, 12));
    }

    [Fact]
    public void ResetIsRefusedWithTheLocalizedPopupWhileTheVehicleStandsOnTheTerrain()
    {
        var (student, instructor) = Connected();
        DigAndStep(student, 6);
        // Both reset calls come while the vehicle stands on the terrain, so each is refused and
        // the heights stay at 29 on both sides.
        student.Service.ResetDeformableTerrainHeights(1);
        student.Service.ResetAllDeformableTerrainHeights();
        Engine.RunFrame();
        Assert.Equal(29, student.WorldHeight(12, 12));
        Assert.Equal(29, instructor.WorldHeight(12, 12));
        var localization = File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Localization.txt"));
        foreach (var key in new[] { "Locution_2442", "Locution_2443", "Locution_2444", "Locution_2445" })
        {
            // Takes the text after "key=" on that key's line; Single fails the test if the key is
            // missing or repeated, and Trim drops a trailing carriage return.
            var text = localization.Split('\n').Single(l => l.StartsWith(key + "=")).Substring(key.Length + 1).Trim();
            Assert.Contains(logs, l => l.Contains(text));
        }

        student.Vehicle.transform.position = new Vector3(100, 30.5f, 100);
        student.Service.ResetAllDeformableTerrainHeights();
        Engine.RunFrame();
        Assert.Equal((30f, 30f), (student.WorldHeight(12, 12), instructor.WorldHeight(12, 12)));
    }

    [Fact]
    public void CodecGivesBackWhatItWasGivenAndCloneWritesTheInstructorsHeights()
    {
        // Assert.Equal compares the floats exactly, so the round trip must keep a negative value
        // and a value as small as 3e-5 unchanged.
        var vertices = new List<(int, int, float)> { (1, 2, 0.5f), (32, 0, -1.25f), (7, 7, 3e-5f) };
        Assert.Equal(vertices, DeformableTerrainManager.DecompressModifiedVertices(DeformableTerrainManager.CompressModifiedVertices(vertices)));

        var student = Scenes.Build(SimulatorModes.Mode.Student);
        Engine.RunFrame();
        DigAndStep(student, 6);
        // Worked example: the assertion expects (19 - 10) / 40 = 0.225 at heightmap index (20,
        // 20), that is 32 - 12 on each axis.
        student.Service.TerrainManager.CloneTerrainStatus(1, 1);
        // Cloned heights are (height - MaximumDepth) / size.y, as the instructor receives them.
        Assert.Equal((19 - 10) / 40f, student.Terrain.TerrainData.GetHeights(32 - 12, 32 - 12, 1, 1)[0, 0]);
    }

    [Fact]
    public void ParticlesAreClearedAndFinalizeStopsSyncAndReleasesTheCargoManager()
    {
        var student = Scenes.Build(SimulatorModes.Mode.Student);
        var instructor = Scenes.Build(SimulatorModes.Mode.Instructor);
        // The container is added before the frames, so the student's cargo manager lists one
        // instructor container that it can release later.
        instructor.Vehicle.AddComponent<UnloadZoneContainer>();
        Engine.RunFrame();
        Engine.RunFrame();
        student.Terrain.Native.soilParticleCount = 50;
        student.Service.ClearAllParticlesFromDeformableTerrain();
        Assert.Equal(0, student.Terrain.Native.soilParticleCount);

        var cargo = student.Service.GetComponent<SceneryCargoManager>();
        Assert.Single(cargo.InstructorUnloadZoneContainers);
        // Destroy acts at once in this engine, so the container list and the terrain sync are
        // already gone when checked, and the next dig stays on the student.
        UnityEngine.Object.Destroy(student.Context.gameObject);
        Assert.Empty(cargo.InstructorUnloadZoneContainers);
        DigAndStep(student, 6);
        Assert.Equal(29, student.WorldHeight(12, 12));
        Assert.Equal(30, instructor.WorldHeight(12, 12));
    }

    [Fact]
    public void ParticlesDetectorFindsItsTerrainAndRaisesMassVariation()
    {
        var student = Scenes.Build(SimulatorModes.Mode.Student);
        var detector = new GameObject("Detector").AddComponent<AGXParticlesDetector>();
        Engine.RunFrame();
        Assert.Same(student.Terrain, detector.terrain);
        var mass = 0f;
        detector.OnMassVariation += value => mass = value;
        detector.CallOnMassVariation(2.5f);
        Assert.Equal(2.5f, mass);
    }

    [Fact]
    public void PressingMWritesTheSimulationToFile()
    {
        // File.Delete does nothing when the file is absent, so the test always reads a file
        // written during this run.
        const string path = @"C:\Simulators\scene.agx";
        File.Delete(path);
        Scenes.Build(SimulatorModes.Mode.Student);
        // The pressed key moves into the frame's down set as RunFrame starts, so GetKeyDown(M)
        // holds for that one frame only.
        Engine.PressKey(KeyCode.M);
        Engine.RunFrame();
        Assert.Equal("terrain Terrain1 resolution 33", File.ReadLines(path).First());
        // 34 lines: the header line naming resolution 33, plus 33 more.
        Assert.Equal(34, File.ReadLines(path).Count());
    }

    [Fact]
    public void ClientHandlerRemovedByItsIdNoLongerRunsWhileAnotherStillDoes()
    {
        var (student, instructor) = Connected();
        var client = instructor.Context.Container.Resolve<INetworkMessageService>();
        var received = new List<string>();
        // Registration returns an id, and UnRegisterClientMessageHandler takes that id, so only
        // the first handler is removed.
        var first = client.RegisterClientMessageHandler<IntNetMessage>(NetMessageType.DEFORMABLEMESH_TERRAINRESET, m => received.Add("first"));
        client.RegisterClientMessageHandler<IntNetMessage>(NetMessageType.DEFORMABLEMESH_TERRAINRESET, m => received.Add("second " + ((IntNetMessage)m).value));
        client.UnRegisterClientMessageHandler(first);
        // Sent from the student's server to its first connection; the handlers run only when the
        // next frame delivers the message.
        student.Context.Container.Resolve<INetworkMessageService>()
            .ServerSendMessageToClient(NetworkServer.connections[0], NetMessageType.DEFORMABLEMESH_TERRAINRESET, new IntNetMessage(1));
        Engine.RunFrame();
        Assert.Equal(new[] { "second 1" }, received);
    }

    [Fact]
    public void ProductInstallerBindsByAlgorixEnabled()
    {
        var student = Scenes.Build(SimulatorModes.Mode.Student);
        var factory = student.Context.Container.Resolve<IFactory<int, Action<IUserVehicle>, IUserVehicle>>();
        IUserVehicle handed = null;
        var vehicle = factory.Create(7, v => handed = v);
        Assert.Equal("UserVehicle_7", vehicle.Model3D.name);
        Assert.Same(vehicle, handed);
        // With the shipped configuration, NetworkPhysicsManager is not among the IInitializable
        // bindings.
        Assert.DoesNotContain(student.Context.Container.ResolveAll<IInitializable>(), i => i is NetworkPhysicsManager);

        // A temporary copy of both text files with only Algorix_Enabled set to false; the
        // localization file is copied too because this folder replaces the streaming assets path.
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(Application.streamingAssetsPath, "Localization.txt"), Path.Combine(folder, "Localization.txt"));
        File.WriteAllLines(Path.Combine(folder, "Configuration.txt"), File.ReadLines(Path.Combine(Application.streamingAssetsPath, "Configuration.txt"))
            .Select(l => l.StartsWith("Algorix_Enabled") ? "Algorix_Enabled=false" : l));
        Application.streamingAssetsPath = folder;
        // Reset discards the first build, so the student is rebuilt under the new configuration,
        // which swaps the two bindings.
        Engine.Reset();
        student = Scenes.Build(SimulatorModes.Mode.Student);
        Assert.Contains(student.Context.Container.ResolveAll<IInitializable>(), i => i is NetworkPhysicsManager);
        Assert.Null(student.Context.Container.TryResolve<IFactory<int, Action<IUserVehicle>, IUserVehicle>>());
    }
}
